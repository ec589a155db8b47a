using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace telretia.Core.Tests
{
    public class DefaultStylesTests
    {
        /// <summary>
        /// The chat window, the DynamoVault tools and inputs windows, the collector window, the
        /// assembly drawing generator and the start page merge DefaultStyles.xaml and look these
        /// keys up; FindResource throws on a missing key, and a style of another TargetType or a
        /// badge colour that is no SolidColorBrush throws when it is used.
        /// </summary>
        [Fact]
        public void DefinesEveryKeyTheWindowsLookUpWithItsType()
        {
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            XDocument xaml;
            using (var stream = typeof(DefaultStylesTests).Assembly.GetManifestResourceStream("DefaultStyles.xaml"))
                xaml = XDocument.Load(stream);
            // ToDictionary also throws on a key defined twice, which the dictionary's load would.
            var types = xaml.Root.Elements().Where(e => e.Attribute(x + "Key") != null).ToDictionary(e => (string)e.Attribute(x + "Key"),
                e => e.Name.LocalName == "Style" ? (string)e.Attribute("TargetType") : e.Name.LocalName);

            string expected =
                "Text.Primary:SolidColorBrush Text.Muted:SolidColorBrush Text.Disabled:SolidColorBrush " +
                "Status.Error.Background:SolidColorBrush Status.Error.Border:SolidColorBrush " +
                "Status.Warning.Background:SolidColorBrush Status.Info.Background:SolidColorBrush " +
                "Accent.Background:SolidColorBrush Border.Subtle:SolidColorBrush Surface.Card:SolidColorBrush " +
                "Surface.Panel.Light:SolidColorBrush Surface.Input:SolidColorBrush Radius.Large:CornerRadius " +
                "Layout.Padding.Content:Thickness Layout.Margin.SectionTop:Thickness Layout.Margin.RelatedTop:Thickness " +
                "Layout.Margin.RelatedBottom:Thickness Layout.Margin.RelatedLeft:Thickness Layout.Margin.RelatedRight:Thickness " +
                "Layout.Margin.LabelTop:Thickness Layout.Margin.WrapItem:Thickness Layout.Margin.WrapCompensation:Thickness " +
                "Layout.Column.Gap.Related:GridLength Layout.Column.Gap.Section:GridLength Control.Height.Compact:Double " +
                "DefaultWindowStyle:Window WindowBorder:Border CardSectionBorderStyle:Border LabelLeft:Label LabelTop:Label " +
                "CalendarHeaderTextStyle:TextBlock ConsoleRichTextBoxStyle:RichTextBox PrimaryButtonStyle:Button " +
                "SecondaryButtonStyle:Button SecondaryIconButtonStyle:Button InnerButtonStyle:Button RightButtonStyle:Button " +
                "CalendarDayButtonStyle:Button Checkbox:CheckBox ToggleSwitch:CheckBox TextBoxWithIcon:TextBox " +
                "TextBoxForRightButton:TextBox InputTextBoxStyle:TextBox NumberInputTextBoxStyle:TextBox " +
                "IntegerInputTextBoxStyle:TextBox ComboBoxStyle:ComboBox HorizontalSliderStyle:Slider ThinProgressBarStyle:ProgressBar";
            foreach (string entry in expected.Split(' '))
            {
                string key = entry.Split(':')[0];
                Assert.True(types.TryGetValue(key, out string type), key + " is missing");
                Assert.Equal(entry, key + ":" + type);
            }
        }
    }
}
