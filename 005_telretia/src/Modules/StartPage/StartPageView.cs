/*
 * Builds the whole start page at run time from one XAML string and wires every interaction in
 * code. The constructor fills placeholders in the markup with the style dictionary location, three
 * column sets and translated texts, then parses it. It installs routed handlers on this control,
 * so clicks, double clicks, right clicks, tooltips and keys from any nested element reach a few
 * methods that identify the element by its Name and Tag. Those methods call the view model held as
 * DataContext and StartPageHost, while favorites dragging, column fitting and context menus are
 * built here. Failures are logged and, where the user acted, also reported through a toast.
 */
using telretia.Core;
using telretia.Core.Notifications;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace telretia.Modules.StartPage
{
    /// <summary>
    /// The start page content: the layout spine with the create row, the quick access favorites,
    /// the recent files and the active drill-down list.
    /// </summary>
    internal sealed class StartPageView : UserControl
    {
        /// <summary>
        /// Item under the last left press inside a favorites panel, or null when the press hit no
        /// item. StartDrag clears it once a drag begins, so one press starts at most one drag.
        /// </summary>
        private StartPageItem _dragItem;
        /// <summary>
        /// Widest width, in device-independent units, that FitColumns lets an automatic column
        /// take. Wider columns are pinned to exactly this value and remembered in _cappedColumns.
        /// </summary>
        private const double MaxColumnWidth = 520;
        /// <summary>
        /// Press position relative to the favorites panel that took the press. StartDrag measures
        /// the pointer's travel from here against the system drag thresholds.
        /// </summary>
        private Point _dragStart;

        /// <summary>
        /// Markup of the whole page, parsed once per instance by the constructor. Before parsing,
        /// {{Styles}} and the three column markers are replaced by text, and every [[Key]] token by
        /// its translated, XML-escaped text. Buttons carry an x:Name that OnClick switches on, and
        /// buttons in item templates carry their item as Tag; several templates reuse the name
        /// OpenItem. A ListView Tag of Location makes NameCell show the location line. The ItemList
        /// style swaps its GridView by ColumnSet. Brushes and styles are looked up in this root's
        /// resources.
        /// </summary>
        private const string Layout = @"<Grid xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
      Background=""{DynamicResource Page}"" TextElement.Foreground=""{DynamicResource Ink}"" TextElement.FontSize=""13"">
  <Grid.Resources>
   <ResourceDictionary>
    <ResourceDictionary.MergedDictionaries><ResourceDictionary Source=""{{Styles}}"" /></ResourceDictionary.MergedDictionaries>
    <BooleanToVisibilityConverter x:Key=""Visible"" />
    <!-- The start page has its own calm palette with clear contrast; states and kinds use fixed colours. -->
    <SolidColorBrush x:Key=""Page"" Color=""#1E1F22"" />
    <SolidColorBrush x:Key=""Side"" Color=""#18191B"" />
    <SolidColorBrush x:Key=""Card"" Color=""#26282C"" />
    <SolidColorBrush x:Key=""Hover"" Color=""#2B2E33"" />
    <SolidColorBrush x:Key=""Selected"" Color=""#353940"" />
    <SolidColorBrush x:Key=""Line"" Color=""#33363B"" />
    <SolidColorBrush x:Key=""Ink"" Color=""#EDEEF0"" />
    <SolidColorBrush x:Key=""InkMuted"" Color=""#A3A8B0"" />
    <SolidColorBrush x:Key=""InkFaint"" Color=""#757A83"" />
    <SolidColorBrush x:Key=""FavoriteStar"" Color=""#FFC83D"" />
    <SolidColorBrush x:Key=""ProjectBrush"" Color=""#5AA9E6"" />
    <SolidColorBrush x:Key=""FamilyBrush"" Color=""#6CC46A"" />
    <SolidColorBrush x:Key=""TemplateBrush"" Color=""#B48CF2"" />
    <SolidColorBrush x:Key=""FolderBrush"" Color=""#E8B84A"" />
    <SolidColorBrush x:Key=""CloudBrush"" Color=""#5AA2F0"" />
    <SolidColorBrush x:Key=""CloudTint"" Color=""#335AA2F0"" />
    <SolidColorBrush x:Key=""WarningBrush"" Color=""#F0A23C"" />
    <SolidColorBrush x:Key=""WarningTint"" Color=""#33F0A23C"" />
    <SolidColorBrush x:Key=""MissingBrush"" Color=""#E5534B"" />
    <Style x:Key=""Glyph"" TargetType=""TextBlock"">
      <Setter Property=""FontFamily"" Value=""Segoe Fluent Icons, Segoe MDL2 Assets"" />
      <Setter Property=""VerticalAlignment"" Value=""Center"" />
    </Style>
    <Style x:Key=""SectionHeader"" TargetType=""TextBlock"">
      <Setter Property=""FontSize"" Value=""15"" />
      <Setter Property=""FontWeight"" Value=""SemiBold"" />
      <Setter Property=""Margin"" Value=""0,0,0,12"" />
    </Style>
    <Style x:Key=""SideHeader"" TargetType=""TextBlock"">
      <Setter Property=""FontSize"" Value=""11"" />
      <Setter Property=""FontWeight"" Value=""SemiBold"" />
      <Setter Property=""Foreground"" Value=""{StaticResource InkFaint}"" />
      <Setter Property=""VerticalAlignment"" Value=""Center"" />
      <Setter Property=""Height"" Value=""32"" />
      <Setter Property=""Padding"" Value=""20,9,0,0"" />
    </Style>
    <Style x:Key=""Muted"" TargetType=""TextBlock"">
      <Setter Property=""Foreground"" Value=""{StaticResource InkMuted}"" />
      <Setter Property=""TextTrimming"" Value=""CharacterEllipsis"" />
    </Style>
    <!-- Name and location of entries; deleted files and folders show struck through in red. -->
    <Style x:Key=""EntryText"" TargetType=""TextBlock"">
      <Setter Property=""TextTrimming"" Value=""CharacterEllipsis"" />
      <Style.Triggers>
        <DataTrigger Binding=""{Binding IsMissing}"" Value=""True""><Setter Property=""Foreground"" Value=""{StaticResource MissingBrush}"" /><Setter Property=""TextDecorations"" Value=""Strikethrough"" /></DataTrigger>
      </Style.Triggers>
    </Style>
    <Style x:Key=""EntryMuted"" TargetType=""TextBlock"" BasedOn=""{StaticResource Muted}"">
      <Style.Triggers>
        <DataTrigger Binding=""{Binding IsMissing}"" Value=""True""><Setter Property=""Foreground"" Value=""{StaticResource MissingBrush}"" /><Setter Property=""TextDecorations"" Value=""Strikethrough"" /></DataTrigger>
      </Style.Triggers>
    </Style>
    <Style x:Key=""Cell"" TargetType=""TextBlock"" BasedOn=""{StaticResource Muted}"">
      <Setter Property=""FontSize"" Value=""12"" />
      <Setter Property=""VerticalAlignment"" Value=""Center"" />
    </Style>
    <Style x:Key=""SortArrow"" TargetType=""TextBlock"" BasedOn=""{StaticResource Glyph}"">
      <Setter Property=""FontSize"" Value=""9"" />
      <Setter Property=""Margin"" Value=""6,1,0,0"" />
    </Style>
    <!-- Expand state of a collapsible side bar section, given as Tag. -->
    <Style x:Key=""Chevron"" TargetType=""TextBlock"" BasedOn=""{StaticResource Glyph}"">
      <Setter Property=""FontSize"" Value=""9"" />
      <Setter Property=""Margin"" Value=""8,0,0,0"" />
      <Setter Property=""Foreground"" Value=""{StaticResource InkFaint}"" />
      <Setter Property=""Text"" Value=""&#xE76C;"" />
      <Style.Triggers><DataTrigger Binding=""{Binding Tag, RelativeSource={RelativeSource Self}}"" Value=""True""><Setter Property=""Text"" Value=""&#xE70D;"" /></DataTrigger></Style.Triggers>
    </Style>
    <Style x:Key=""KindIcon"" TargetType=""TextBlock"" BasedOn=""{StaticResource Glyph}"">
      <Setter Property=""Text"" Value=""{Binding KindGlyph}"" />
      <Setter Property=""Foreground"" Value=""{StaticResource ProjectBrush}"" />
      <Style.Triggers>
        <DataTrigger Binding=""{Binding KindGroup}"" Value=""Family""><Setter Property=""Foreground"" Value=""{StaticResource FamilyBrush}"" /></DataTrigger>
        <DataTrigger Binding=""{Binding KindGroup}"" Value=""Template""><Setter Property=""Foreground"" Value=""{StaticResource TemplateBrush}"" /></DataTrigger>
        <DataTrigger Binding=""{Binding KindGroup}"" Value=""Folder""><Setter Property=""Foreground"" Value=""{StaticResource FolderBrush}"" /></DataTrigger>
        <DataTrigger Binding=""{Binding KindGroup}"" Value=""CloudFolder""><Setter Property=""Foreground"" Value=""{StaticResource CloudBrush}"" /></DataTrigger>
      </Style.Triggers>
    </Style>
    <!-- The Telretia button styles only present text; tiles and navigation rows need composed content. Hover lights the tile in its border colour. -->
    <Style x:Key=""TileButton"" TargetType=""Button"">
      <Setter Property=""Foreground"" Value=""{StaticResource Ink}"" />
      <Setter Property=""Background"" Value=""{StaticResource Card}"" />
      <Setter Property=""BorderBrush"" Value=""{StaticResource Line}"" />
      <Setter Property=""Padding"" Value=""12"" />
      <Setter Property=""HorizontalContentAlignment"" Value=""Stretch"" />
      <Setter Property=""Cursor"" Value=""Hand"" />
      <Setter Property=""FocusVisualStyle"" Value=""{x:Null}"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border Background=""{TemplateBinding Background}"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""1"" CornerRadius=""2"">
              <Grid>
                <Border x:Name=""Glow"" Background=""{TemplateBinding BorderBrush}"" Opacity=""0"" />
                <ContentPresenter Margin=""{TemplateBinding Padding}"" VerticalAlignment=""Center"" />
              </Grid>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Glow"" Property=""Opacity"" Value=""0.12"" /></Trigger>
              <Trigger Property=""IsKeyboardFocused"" Value=""True""><Setter TargetName=""Glow"" Property=""Opacity"" Value=""0.12"" /></Trigger>
              <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""Glow"" Property=""Opacity"" Value=""0.22"" /></Trigger>
              <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.45"" /></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""FlatButton"" TargetType=""Button"">
      <Setter Property=""Foreground"" Value=""{StaticResource Ink}"" />
      <Setter Property=""Background"" Value=""Transparent"" />
      <Setter Property=""Padding"" Value=""8,6"" />
      <Setter Property=""HorizontalContentAlignment"" Value=""Stretch"" />
      <Setter Property=""FocusVisualStyle"" Value=""{x:Null}"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""Bd"" Background=""{TemplateBinding Background}"" CornerRadius=""2"" Padding=""{TemplateBinding Padding}"">
              <ContentPresenter HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}"" VerticalAlignment=""Center"" />
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Hover}"" /></Trigger>
              <Trigger Property=""IsKeyboardFocused"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Hover}"" /></Trigger>
              <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Selected}"" /></Trigger>
              <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.35"" /></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <!-- Create/open tile: BorderBrush is the kind colour of fill, edge and icon, Tag the kind glyph. -->
    <Style x:Key=""CreateTile"" TargetType=""Button"" BasedOn=""{StaticResource TileButton}"">
      <Setter Property=""Height"" Value=""48"" />
      <Setter Property=""Margin"" Value=""0,0,0,4"" />
      <Setter Property=""Padding"" Value=""0,0,12,0"" />
      <Setter Property=""FontSize"" Value=""14"" />
      <Setter Property=""FontWeight"" Value=""SemiBold"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Grid>
              <Border x:Name=""Fill"" Background=""{TemplateBinding BorderBrush}"" CornerRadius=""2"" Opacity=""0.1"" />
              <Border x:Name=""Edge"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""1"" CornerRadius=""2"" Opacity=""0.45"" />
              <DockPanel>
                <TextBlock DockPanel.Dock=""Left"" Style=""{StaticResource Glyph}"" Text=""{TemplateBinding Tag}"" Foreground=""{TemplateBinding BorderBrush}"" FontSize=""16"" FontWeight=""Normal"" Width=""16"" TextAlignment=""Center"" Margin=""20,0,12,0"" />
                <ContentPresenter Margin=""{TemplateBinding Padding}"" HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}"" VerticalAlignment=""Center"" />
              </DockPanel>
            </Grid>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Fill"" Property=""Opacity"" Value=""0.18"" /><Setter TargetName=""Edge"" Property=""Opacity"" Value=""0.8"" /></Trigger>
              <Trigger Property=""IsKeyboardFocused"" Value=""True""><Setter TargetName=""Edge"" Property=""Opacity"" Value=""1"" /></Trigger>
              <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""Fill"" Property=""Opacity"" Value=""0.26"" /></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""ToolButton"" TargetType=""Button"" BasedOn=""{StaticResource FlatButton}"">
      <Setter Property=""Margin"" Value=""0,0,4,0"" />
      <Setter Property=""Width"" Value=""32"" />
      <Setter Property=""Height"" Value=""32"" />
      <Setter Property=""Padding"" Value=""0"" />
      <Setter Property=""HorizontalContentAlignment"" Value=""Center"" />
    </Style>
    <Style x:Key=""CrumbButton"" TargetType=""Button"" BasedOn=""{StaticResource FlatButton}"">
      <Setter Property=""Padding"" Value=""8,0"" />
      <Setter Property=""Height"" Value=""24"" />
    </Style>
    <Style x:Key=""SideRow"" TargetType=""Button"" BasedOn=""{StaticResource FlatButton}"">
      <Setter Property=""Height"" Value=""32"" />
      <Setter Property=""Padding"" Value=""8,0"" />
    </Style>
    <Style x:Key=""Marker"" TargetType=""Border"">
      <Setter Property=""DockPanel.Dock"" Value=""Left"" />
      <Setter Property=""Width"" Value=""3"" />
      <Setter Property=""Height"" Value=""16"" />
      <Setter Property=""Margin"" Value=""0,0,9,0"" />
    </Style>
    <Style x:Key=""SideLine"" TargetType=""Border"">
      <Setter Property=""Height"" Value=""1"" />
      <Setter Property=""Margin"" Value=""8"" />
      <Setter Property=""Background"" Value=""{StaticResource Line}"" />
    </Style>
    <Style x:Key=""Badge"" TargetType=""Border"">
      <Setter Property=""CornerRadius"" Value=""2"" />
      <Setter Property=""Padding"" Value=""6,2"" />
      <Setter Property=""VerticalAlignment"" Value=""Center"" />
      <Setter Property=""Background"" Value=""{StaticResource Selected}"" />
      <Style.Triggers>
        <DataTrigger Binding=""{Binding IsOlder}"" Value=""True""><Setter Property=""Background"" Value=""{DynamicResource Status.Warning.Background}"" /></DataTrigger>
        <DataTrigger Binding=""{Binding IsNewer}"" Value=""True""><Setter Property=""Background"" Value=""{DynamicResource Text.Disabled}"" /></DataTrigger>
      </Style.Triggers>
    </Style>
    <Style x:Key=""Chip"" TargetType=""Border"">
      <Setter Property=""CornerRadius"" Value=""2"" />
      <Setter Property=""Padding"" Value=""6,2"" />
      <Setter Property=""Margin"" Value=""4,0,0,0"" />
      <Setter Property=""VerticalAlignment"" Value=""Center"" />
      <Setter Property=""Background"" Value=""{StaticResource Selected}"" />
    </Style>
    <!-- Version, cloud and worksharing state, shared by rows and cards. -->
    <DataTemplate x:Key=""BadgesTemplate"">
      <StackPanel Orientation=""Horizontal"" TextElement.FontSize=""10"">
        <Border Style=""{StaticResource Badge}"" Visibility=""{Binding HasVersion, Converter={StaticResource Visible}}""><TextBlock Text=""{Binding VersionText}"" FontWeight=""SemiBold"" /></Border>
        <Border Style=""{StaticResource Chip}"" Background=""{StaticResource CloudTint}"" Visibility=""{Binding IsCloud, Converter={StaticResource Visible}}"" ToolTip=""[[StartPage_CloudTooltip]]"">
          <StackPanel Orientation=""Horizontal""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE753;"" Margin=""0,0,4,0"" Foreground=""{StaticResource CloudBrush}"" /><TextBlock Text=""[[StartPage_CloudBadge]]"" /></StackPanel>
        </Border>
        <Border Style=""{StaticResource Chip}"" Visibility=""{Binding IsWorkshared, Converter={StaticResource Visible}}"" ToolTip=""[[StartPage_WorksharedTooltip]]"">
          <StackPanel Orientation=""Horizontal""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE716;"" Margin=""0,0,4,0"" /><TextBlock Text=""[[StartPage_WorksharedBadge]]"" /></StackPanel>
        </Border>
        <Border Style=""{StaticResource Chip}"" Background=""{StaticResource WarningTint}"" Visibility=""{Binding IsCentralMoved, Converter={StaticResource Visible}}"">
          <Border.ToolTip><TextBlock><Run Text=""[[StartPage_CentralMovedTooltip]]"" /><LineBreak /><Run Text=""{Binding CentralPath, Mode=OneWay}"" /></TextBlock></Border.ToolTip>
          <StackPanel Orientation=""Horizontal""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE7BA;"" Margin=""0,0,4,0"" Foreground=""{StaticResource WarningBrush}"" /><TextBlock Text=""[[StartPage_CentralMovedBadge]]"" /></StackPanel>
        </Border>
      </StackPanel>
    </DataTemplate>
    <!-- Name, location in search results and the recent list, and version hints; the bar shows how often files were opened from here. -->
    <DataTemplate x:Key=""NameCell"">
      <Grid MinHeight=""36"">
        <Grid.ColumnDefinitions><ColumnDefinition Width=""6"" /><ColumnDefinition Width=""28"" /><ColumnDefinition Width=""*"" /></Grid.ColumnDefinitions>
        <Grid.ToolTip>
          <ToolTip>
            <StackPanel MaxWidth=""360"">
              <Border Background=""White"" CornerRadius=""2"" Padding=""4"" Margin=""0,0,0,8"" HorizontalAlignment=""Left"" Visibility=""{Binding HasPreview, Converter={StaticResource Visible}}"">
                <Image Source=""{Binding Preview}"" Width=""128"" Height=""128"" Stretch=""Uniform"" />
              </Border>
              <TextBlock Text=""{Binding Name}"" FontWeight=""SemiBold"" TextWrapping=""Wrap"" />
              <TextBlock Text=""{Binding Location}"" TextWrapping=""Wrap"" />
              <TextBlock Text=""{Binding HeatTooltip}"" Margin=""0,4,0,0"" Visibility=""{Binding HasHeat, Converter={StaticResource Visible}}"" />
              <TextBlock Text=""[[StartPage_MissingTooltip]]"" Margin=""0,4,0,0"" Foreground=""{StaticResource MissingBrush}"" Visibility=""{Binding IsMissing, Converter={StaticResource Visible}}"" />
            </StackPanel>
          </ToolTip>
        </Grid.ToolTip>
        <Border Width=""3"" Margin=""0,8"" HorizontalAlignment=""Left"" Background=""{Binding HeatBrush}"" Visibility=""{Binding HasHeat, Converter={StaticResource Visible}}"" />
        <TextBlock Grid.Column=""1"" Style=""{StaticResource KindIcon}"" Width=""16"" FontSize=""16"" TextAlignment=""Center"" HorizontalAlignment=""Left"" />
        <StackPanel Grid.Column=""2"" VerticalAlignment=""Center"" Margin=""0,4,8,4"">
          <TextBlock Text=""{Binding Name}"" Style=""{StaticResource EntryText}"" />
          <TextBlock Text=""{Binding Location}"" FontSize=""11"">
            <TextBlock.Style>
              <Style TargetType=""TextBlock"" BasedOn=""{StaticResource EntryMuted}"">
                <Setter Property=""Visibility"" Value=""Collapsed"" />
                <Style.Triggers>
                  <DataTrigger Binding=""{Binding Tag, RelativeSource={RelativeSource AncestorType=ListView}}"" Value=""Location""><Setter Property=""Visibility"" Value=""Visible"" /></DataTrigger>
                </Style.Triggers>
              </Style>
            </TextBlock.Style>
          </TextBlock>
          <TextBlock Text=""{Binding Hint}"" FontSize=""11"" TextWrapping=""Wrap"" Foreground=""{DynamicResource Status.Warning.Background}"" Visibility=""{Binding HasHint, Converter={StaticResource Visible}}"" />
        </StackPanel>
      </Grid>
    </DataTemplate>
    <!-- Shown on the hovered or selected row only, like in the Explorer; a favorite keeps its star. -->
    <Style x:Key=""RowAction"" TargetType=""Button"" BasedOn=""{StaticResource ToolButton}"">
      <Setter Property=""Width"" Value=""30"" />
      <Setter Property=""Height"" Value=""30"" />
      <Setter Property=""Opacity"" Value=""0"" />
      <Style.Triggers>
        <DataTrigger Binding=""{Binding IsMouseOver, RelativeSource={RelativeSource AncestorType=ListViewItem}}"" Value=""True""><Setter Property=""Opacity"" Value=""1"" /></DataTrigger>
        <DataTrigger Binding=""{Binding IsSelected, RelativeSource={RelativeSource AncestorType=ListViewItem}}"" Value=""True""><Setter Property=""Opacity"" Value=""1"" /></DataTrigger>
      </Style.Triggers>
    </Style>
    <DataTemplate x:Key=""ActionsCell"">
      <StackPanel Orientation=""Horizontal"">
        <Button x:Name=""Favorite"" Tag=""{Binding}"" ToolTip=""[[StartPage_FavoriteTooltip]]"" VerticalAlignment=""Center"">
          <Button.Style>
            <Style TargetType=""Button"" BasedOn=""{StaticResource RowAction}"">
              <Style.Triggers><DataTrigger Binding=""{Binding IsFavorite}"" Value=""True""><Setter Property=""Opacity"" Value=""1"" /></DataTrigger></Style.Triggers>
            </Style>
          </Button.Style>
          <TextBlock IsHitTestVisible=""False"">
            <TextBlock.Style>
              <Style TargetType=""TextBlock"" BasedOn=""{StaticResource Glyph}"">
                <Setter Property=""Text"" Value=""&#xE734;"" />
                <Setter Property=""Foreground"" Value=""{StaticResource InkMuted}"" />
                <Style.Triggers>
                  <DataTrigger Binding=""{Binding IsFavorite}"" Value=""True""><Setter Property=""Text"" Value=""&#xE735;"" /><Setter Property=""Foreground"" Value=""{StaticResource FavoriteStar}"" /></DataTrigger>
                </Style.Triggers>
              </Style>
            </TextBlock.Style>
          </TextBlock>
        </Button>
        <Button x:Name=""More"" Tag=""{Binding}"" Style=""{StaticResource RowAction}"" ToolTip=""[[StartPage_MoreTooltip]]"" VerticalAlignment=""Center"">
          <TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE712;"" IsHitTestVisible=""False"" />
        </Button>
      </StackPanel>
    </DataTemplate>
    <Style x:Key=""ColumnHeader"" TargetType=""GridViewColumnHeader"">
      <Setter Property=""Padding"" Value=""4,0,8,0"" />
      <Setter Property=""Foreground"" Value=""{StaticResource InkMuted}"" />
      <Setter Property=""FontSize"" Value=""12"" />
      <Setter Property=""HorizontalContentAlignment"" Value=""Left"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""GridViewColumnHeader"">
            <Grid>
              <Border x:Name=""Bd"" Background=""Transparent"" BorderBrush=""{StaticResource Line}"" BorderThickness=""0,0,0,1"" Padding=""{TemplateBinding Padding}"" Height=""32"">
                <ContentPresenter HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}"" VerticalAlignment=""Center"" />
              </Border>
              <Thumb x:Name=""PART_HeaderGripper"" HorizontalAlignment=""Right"" Width=""9"" Margin=""0,0,-4,0"" Cursor=""SizeWE"">
                <Thumb.Template>
                  <ControlTemplate TargetType=""Thumb""><Border Background=""Transparent""><Rectangle Width=""1"" Margin=""0,8"" Fill=""{StaticResource Line}"" /></Border></ControlTemplate>
                </Thumb.Template>
              </Thumb>
            </Grid>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Hover}"" /></Trigger>
              <Trigger Property=""Tag"" Value=""Name""><Setter Property=""Padding"" Value=""8,0,8,0"" /></Trigger>
              <Trigger Property=""Role"" Value=""Padding""><Setter TargetName=""PART_HeaderGripper"" Property=""Visibility"" Value=""Collapsed"" /></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <!-- Subtle selection and hover; the row actions stay at the right edge outside the columns; often used entries keep a faint tint of their heat colour. -->
    <Style x:Key=""EntryRow"" TargetType=""ListViewItem"">
      <Setter Property=""HorizontalContentAlignment"" Value=""Stretch"" />
      <Setter Property=""FocusVisualStyle"" Value=""{x:Null}"" />
      <Setter Property=""Foreground"" Value=""{StaticResource Ink}"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""ListViewItem"">
            <Border x:Name=""Bd"" Background=""Transparent"" CornerRadius=""2"">
              <Grid>
                <Grid.ColumnDefinitions><ColumnDefinition Width=""*"" /><ColumnDefinition Width=""Auto"" /></Grid.ColumnDefinitions>
                <Border Grid.ColumnSpan=""2"" Background=""{Binding HeatTint}"" CornerRadius=""2"" />
                <GridViewRowPresenter Content=""{TemplateBinding Content}"" Columns=""{TemplateBinding GridView.ColumnCollection}"" VerticalAlignment=""Center"" />
                <ContentPresenter Grid.Column=""1"" Content=""{TemplateBinding Content}"" ContentTemplate=""{StaticResource ActionsCell}"" Margin=""8,0,4,0"" />
              </Grid>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Hover}"" /></Trigger>
              <Trigger Property=""IsSelected"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Selected}"" /></Trigger>
              <DataTrigger Binding=""{Binding IsNewer}"" Value=""True""><Setter Property=""Opacity"" Value=""0.45"" /></DataTrigger>
              <DataTrigger Binding=""{Binding IsEmpty}"" Value=""True""><Setter Property=""Opacity"" Value=""0.5"" /></DataTrigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""EntryList"" TargetType=""ListView"">
      <Setter Property=""Background"" Value=""Transparent"" />
      <Setter Property=""BorderThickness"" Value=""0"" />
      <Setter Property=""Foreground"" Value=""{StaticResource Ink}"" />
      <Setter Property=""ItemContainerStyle"" Value=""{StaticResource EntryRow}"" />
      <Setter Property=""TextSearch.TextPath"" Value=""Name"" />
      <Setter Property=""VirtualizingPanel.IsVirtualizing"" Value=""True"" />
      <Setter Property=""VirtualizingPanel.VirtualizationMode"" Value=""Recycling"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""ListView"">
            <ScrollViewer Style=""{DynamicResource {x:Static GridView.GridViewScrollViewerStyleKey}}"" Focusable=""False""><ItemsPresenter /></ScrollViewer>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""StartMenu"" TargetType=""ContextMenu"">
      <Setter Property=""HasDropShadow"" Value=""False"" />
      <Setter Property=""MinWidth"" Value=""260"" />
      <Setter Property=""MaxHeight"" Value=""520"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""ContextMenu"">
            <Border Background=""{StaticResource Card}"" BorderBrush=""{StaticResource Line}"" BorderThickness=""1"" CornerRadius=""2"" Padding=""0,4"">
              <ScrollViewer VerticalScrollBarVisibility=""Auto""><ItemsPresenter /></ScrollViewer>
            </Border>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""StartMenuItem"" TargetType=""MenuItem"">
      <Setter Property=""Foreground"" Value=""{StaticResource Ink}"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""MenuItem"">
            <Border x:Name=""Bd"" Background=""Transparent"" CornerRadius=""2"" Padding=""12,6"" Margin=""4,0"">
              <ContentPresenter ContentSource=""Header"" RecognizesAccessKey=""False"" />
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsHighlighted"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Selected}"" /></Trigger>
              <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.4"" /></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""StartMenuSeparator"" TargetType=""Separator"">
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Separator""><Border Height=""1"" Margin=""0,4"" Background=""{StaticResource Line}"" /></ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <!-- Favorite card with the preview Revit saves in the file, otherwise the kind icon. -->
    <DataTemplate x:Key=""CardTemplate"">
      <Button x:Name=""OpenItem"" Tag=""{Binding}"" Width=""288"" Height=""80"" Margin=""0,0,8,8"" Padding=""12"" ToolTip=""{Binding Location}"">
        <Button.Style>
          <Style TargetType=""Button"" BasedOn=""{StaticResource TileButton}"">
            <Style.Triggers>
              <!-- Deleted favorites stay enabled, so the context menu can remove them; opening checks CanOpen. -->
              <DataTrigger Binding=""{Binding IsNewer}"" Value=""True""><Setter Property=""IsEnabled"" Value=""False"" /></DataTrigger>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter Property=""BorderBrush"" Value=""{StaticResource InkFaint}"" /></Trigger>
              <DataTrigger Binding=""{Binding HasColor}"" Value=""True""><Setter Property=""Background"" Value=""{Binding TintBrush}"" /><Setter Property=""BorderBrush"" Value=""{Binding ColorBrush}"" /></DataTrigger>
            </Style.Triggers>
          </Style>
        </Button.Style>
        <Grid>
          <Grid.ColumnDefinitions><ColumnDefinition Width=""56"" /><ColumnDefinition Width=""*"" /></Grid.ColumnDefinitions>
          <Border Width=""56"" Height=""56"" CornerRadius=""2"" Background=""White"" Padding=""2"" Visibility=""{Binding HasPreview, Converter={StaticResource Visible}}"">
            <Image Source=""{Binding Preview}"" Stretch=""Uniform"" />
          </Border>
          <TextBlock FontSize=""26"" HorizontalAlignment=""Center"">
            <TextBlock.Style>
              <Style TargetType=""TextBlock"" BasedOn=""{StaticResource KindIcon}"">
                <Style.Triggers><DataTrigger Binding=""{Binding HasPreview}"" Value=""True""><Setter Property=""Visibility"" Value=""Collapsed"" /></DataTrigger></Style.Triggers>
              </Style>
            </TextBlock.Style>
          </TextBlock>
          <StackPanel Grid.Column=""1"" VerticalAlignment=""Center"" Margin=""12,0,0,0"">
            <TextBlock Text=""{Binding Name}"" FontWeight=""SemiBold"" Style=""{StaticResource EntryText}"" />
            <TextBlock Text=""{Binding Location}"" Style=""{StaticResource EntryMuted}"" FontSize=""11"" />
            <ContentControl Content=""{Binding}"" ContentTemplate=""{StaticResource BadgesTemplate}"" Focusable=""False"" HorizontalAlignment=""Left"" Margin=""0,4,0,0"" />
          </StackPanel>
        </Grid>
      </Button>
    </DataTemplate>
    <!-- Side bar rows share one grid: 3 px marker, 16 px icon and the text, each 32 px high. -->
    <DataTemplate x:Key=""FavoriteNavTemplate"">
      <Button x:Name=""OpenItem"" Tag=""{Binding}"" ToolTip=""{Binding Location}"">
        <Button.Style>
          <Style TargetType=""Button"" BasedOn=""{StaticResource SideRow}"">
            <Style.Triggers><DataTrigger Binding=""{Binding IsNewer}"" Value=""True""><Setter Property=""IsEnabled"" Value=""False"" /></DataTrigger></Style.Triggers>
          </Style>
        </Button.Style>
        <DockPanel>
          <Border DockPanel.Dock=""Left"" Style=""{StaticResource Marker}"" Background=""{Binding ColorBrush}"" />
          <TextBlock DockPanel.Dock=""Left"" Style=""{StaticResource KindIcon}"" Width=""16"" FontSize=""14"" TextAlignment=""Center"" Margin=""0,0,12,0"" />
          <TextBlock Text=""{Binding Name}"" Style=""{StaticResource EntryText}"" VerticalAlignment=""Center"" />
        </DockPanel>
      </Button>
    </DataTemplate>
    <DataTemplate x:Key=""RecentFolderTemplate"">
      <Button x:Name=""OpenItem"" Tag=""{Binding}"" Style=""{StaticResource SideRow}"">
        <Button.ToolTip>
          <StackPanel><TextBlock Text=""{Binding Location}"" /><TextBlock Text=""{Binding HeatTooltip}"" /></StackPanel>
        </Button.ToolTip>
        <DockPanel>
          <Border DockPanel.Dock=""Left"" Style=""{StaticResource Marker}"" Background=""{Binding HeatBrush}"" />
          <TextBlock DockPanel.Dock=""Left"" Style=""{StaticResource KindIcon}"" Width=""16"" FontSize=""14"" TextAlignment=""Center"" Margin=""0,0,12,0"" />
          <TextBlock TextTrimming=""CharacterEllipsis"" VerticalAlignment=""Center"">
            <Run Text=""{Binding Name, Mode=OneWay}"" /><Run Text=""  "" /><Run Text=""{Binding ParentName, Mode=OneWay}"" Foreground=""{StaticResource InkFaint}"" FontSize=""11"" />
          </TextBlock>
        </DockPanel>
      </Button>
    </DataTemplate>
   </ResourceDictionary>
  </Grid.Resources>
  <Grid.ColumnDefinitions><ColumnDefinition Width=""272"" /><ColumnDefinition Width=""*"" /></Grid.ColumnDefinitions>

  <Border Background=""{StaticResource Side}"" BorderBrush=""{StaticResource Line}"" BorderThickness=""0,0,1,0"">
    <DockPanel Margin=""8,8,8,8"">
      <StackPanel DockPanel.Dock=""Top"">
        <Button x:Name=""ToggleCreate"" Style=""{StaticResource SideRow}"" Height=""24"" ToolTip=""[[StartPage_CreateSectionTooltip]]"">
          <StackPanel Orientation=""Horizontal"" IsHitTestVisible=""False"" Margin=""12,0,0,0"">
            <TextBlock Text=""[[StartPage_CreateSection]]"" Style=""{StaticResource SideHeader}"" Height=""Auto"" Padding=""0"" />
            <TextBlock Style=""{StaticResource Chevron}"" Tag=""{Binding ShowCreate}"" />
          </StackPanel>
        </Button>
        <StackPanel Margin=""0,8,0,0"" Visibility=""{Binding ShowCreate, Converter={StaticResource Visible}}"">
          <Button x:Name=""NewProject"" Style=""{StaticResource CreateTile}"" Tag=""&#xE8A5;"" BorderBrush=""{StaticResource ProjectBrush}"">
            <DockPanel><TextBlock DockPanel.Dock=""Right"" Style=""{StaticResource Glyph}"" Text=""&#xE710;"" FontSize=""12"" FontWeight=""Normal"" Foreground=""{StaticResource InkMuted}"" /><TextBlock Text=""[[StartPage_NewProject]]"" /></DockPanel>
          </Button>
          <Button x:Name=""OpenProject"" Style=""{StaticResource CreateTile}"" Tag=""&#xE8A5;"" BorderBrush=""{StaticResource ProjectBrush}"">
            <DockPanel><TextBlock DockPanel.Dock=""Right"" Style=""{StaticResource Glyph}"" Text=""&#xE838;"" FontSize=""12"" FontWeight=""Normal"" Foreground=""{StaticResource InkMuted}"" /><TextBlock Text=""[[StartPage_OpenProject]]"" /></DockPanel>
          </Button>
          <Button x:Name=""NewFamily"" Style=""{StaticResource CreateTile}"" Tag=""&#xE7B8;"" BorderBrush=""{StaticResource FamilyBrush}"">
            <DockPanel><TextBlock DockPanel.Dock=""Right"" Style=""{StaticResource Glyph}"" Text=""&#xE710;"" FontSize=""12"" FontWeight=""Normal"" Foreground=""{StaticResource InkMuted}"" /><TextBlock Text=""[[StartPage_NewFamily]]"" /></DockPanel>
          </Button>
          <Button x:Name=""OpenFamily"" Style=""{StaticResource CreateTile}"" Tag=""&#xE7B8;"" BorderBrush=""{StaticResource FamilyBrush}"">
            <DockPanel><TextBlock DockPanel.Dock=""Right"" Style=""{StaticResource Glyph}"" Text=""&#xE838;"" FontSize=""12"" FontWeight=""Normal"" Foreground=""{StaticResource InkMuted}"" /><TextBlock Text=""[[StartPage_OpenFamily]]"" /></DockPanel>
          </Button>
        </StackPanel>
        <Border Style=""{StaticResource SideLine}"" />
        <Button x:Name=""NavStart"">
          <Button.Style><Style TargetType=""Button"" BasedOn=""{StaticResource SideRow}""><Style.Triggers><DataTrigger Binding=""{Binding IsStartSection}"" Value=""True""><Setter Property=""Background"" Value=""{StaticResource Selected}"" /></DataTrigger></Style.Triggers></Style></Button.Style>
          <DockPanel IsHitTestVisible=""False""><Border Style=""{StaticResource Marker}"" /><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE80F;"" Width=""16"" FontSize=""14"" TextAlignment=""Center"" Margin=""0,0,12,0"" /><TextBlock Text=""[[StartPage_Overview]]"" VerticalAlignment=""Center"" /></DockPanel>
        </Button>
        <Button x:Name=""NavCloud"">
          <Button.Style><Style TargetType=""Button"" BasedOn=""{StaticResource SideRow}""><Style.Triggers><DataTrigger Binding=""{Binding IsCloudSection}"" Value=""True""><Setter Property=""Background"" Value=""{StaticResource Selected}"" /></DataTrigger></Style.Triggers></Style></Button.Style>
          <DockPanel IsHitTestVisible=""False""><Border Style=""{StaticResource Marker}"" /><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE753;"" Width=""16"" FontSize=""14"" TextAlignment=""Center"" Margin=""0,0,12,0"" Foreground=""{StaticResource CloudBrush}"" /><TextBlock Text=""[[StartPage_Cloud]]"" VerticalAlignment=""Center"" /></DockPanel>
        </Button>
        <Button x:Name=""NavFolders"">
          <Button.Style><Style TargetType=""Button"" BasedOn=""{StaticResource SideRow}""><Style.Triggers><DataTrigger Binding=""{Binding IsFolderSection}"" Value=""True""><Setter Property=""Background"" Value=""{StaticResource Selected}"" /></DataTrigger></Style.Triggers></Style></Button.Style>
          <DockPanel IsHitTestVisible=""False""><Border Style=""{StaticResource Marker}"" /><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xF12B;"" Width=""16"" FontSize=""14"" TextAlignment=""Center"" Margin=""0,0,12,0"" Foreground=""{StaticResource FolderBrush}"" /><TextBlock Text=""[[StartPage_Folders]]"" VerticalAlignment=""Center"" /></DockPanel>
        </Button>
        <Border Style=""{StaticResource SideLine}"" />
      </StackPanel>
      <StackPanel DockPanel.Dock=""Bottom"">
        <Border Style=""{StaticResource SideLine}"" />
        <TextBlock Text=""{Binding CloudStatus}"" Style=""{StaticResource Muted}"" Foreground=""{StaticResource InkFaint}"" FontSize=""11"" TextWrapping=""Wrap"" Margin=""20,0,8,4"" />
        <TextBlock Text=""{Binding IndexStatus}"" Style=""{StaticResource Muted}"" Foreground=""{StaticResource InkFaint}"" FontSize=""11"" TextWrapping=""Wrap"" Margin=""20,0,8,8"" />
        <Button x:Name=""RevitHome"" Style=""{StaticResource SideRow}"">
          <DockPanel IsHitTestVisible=""False""><Border Style=""{StaticResource Marker}"" /><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE8AB;"" Width=""16"" FontSize=""14"" TextAlignment=""Center"" Margin=""0,0,12,0"" Foreground=""{StaticResource InkMuted}"" /><TextBlock Text=""[[StartPage_RevitHome]]"" Foreground=""{StaticResource InkMuted}"" VerticalAlignment=""Center"" /></DockPanel>
        </Button>
      </StackPanel>
      <ScrollViewer VerticalScrollBarVisibility=""Auto"">
        <StackPanel>
          <TextBlock Text=""[[StartPage_Favorites]]"" Style=""{StaticResource SideHeader}"" />
          <TextBlock Text=""[[StartPage_NoFavoritesShort]]"" Style=""{StaticResource Muted}"" Foreground=""{StaticResource InkFaint}"" FontSize=""11"" TextWrapping=""Wrap"" Margin=""20,0,8,8"" Visibility=""{Binding HasNoFavorites, Converter={StaticResource Visible}}"" />
          <ItemsControl x:Name=""FavoriteNav"" ItemsSource=""{Binding Favorites}"" ItemTemplate=""{StaticResource FavoriteNavTemplate}"" AllowDrop=""True"" Background=""Transparent"" />
          <Button x:Name=""ToggleRecentFolders"" Style=""{StaticResource SideRow}"" Margin=""0,8,0,0"" Visibility=""{Binding HasRecentFolders, Converter={StaticResource Visible}}"" ToolTip=""[[StartPage_RecentFoldersTooltip]]"">
            <StackPanel Orientation=""Horizontal"" IsHitTestVisible=""False"" Margin=""12,0,0,0"">
              <TextBlock Text=""[[StartPage_RecentFolders]]"" Style=""{StaticResource SideHeader}"" Height=""Auto"" Padding=""0"" />
              <TextBlock Style=""{StaticResource Chevron}"" Tag=""{Binding ShowRecentFolders}"" />
            </StackPanel>
          </Button>
          <ItemsControl ItemsSource=""{Binding RecentFolders}"" ItemTemplate=""{StaticResource RecentFolderTemplate}"" Visibility=""{Binding ShowRecentFolders, Converter={StaticResource Visible}}"" />
        </StackPanel>
      </ScrollViewer>
    </DockPanel>
  </Border>

  <Grid Grid.Column=""1"" Margin=""24,16,24,0"">
    <Grid.RowDefinitions><RowDefinition Height=""Auto"" /><RowDefinition Height=""Auto"" /><RowDefinition Height=""*"" /><RowDefinition Height=""Auto"" /></Grid.RowDefinitions>
    <Grid>
      <Grid.ColumnDefinitions><ColumnDefinition Width=""Auto"" /><ColumnDefinition Width=""*"" /><ColumnDefinition Width=""340"" /></Grid.ColumnDefinitions>
      <StackPanel Orientation=""Horizontal"">
        <Button x:Name=""Back"" Style=""{StaticResource ToolButton}"" IsEnabled=""{Binding CanGoBack}"" ToolTip=""[[StartPage_Back]]""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE72B;"" IsHitTestVisible=""False"" /></Button>
        <Button x:Name=""Forward"" Style=""{StaticResource ToolButton}"" IsEnabled=""{Binding CanGoForward}"" ToolTip=""[[StartPage_Forward]]""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE72A;"" IsHitTestVisible=""False"" /></Button>
        <Button x:Name=""Up"" Style=""{StaticResource ToolButton}"" IsEnabled=""{Binding CanGoUp}"" ToolTip=""[[StartPage_Up]]""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE74A;"" IsHitTestVisible=""False"" /></Button>
        <Button x:Name=""Refresh"" Style=""{StaticResource ToolButton}"" ToolTip=""[[StartPage_RefreshTooltip]]""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE72C;"" IsHitTestVisible=""False"" /></Button>
      </StackPanel>
      <Border Grid.Column=""1"" Margin=""4,0,8,0"" Height=""32"" Background=""{StaticResource Card}"" BorderBrush=""{StaticResource Line}"" BorderThickness=""1"" CornerRadius=""2"" Padding=""4,0"" ClipToBounds=""True"">
        <ItemsControl ItemsSource=""{Binding Crumbs}"" VerticalAlignment=""Center"" Focusable=""False"">
          <ItemsControl.ItemsPanel><ItemsPanelTemplate><StackPanel Orientation=""Horizontal"" /></ItemsPanelTemplate></ItemsControl.ItemsPanel>
          <ItemsControl.ItemTemplate>
            <DataTemplate>
              <StackPanel Orientation=""Horizontal"">
                <Button x:Name=""Crumb"" Tag=""{Binding}"" Style=""{StaticResource CrumbButton}""><TextBlock Text=""{Binding Name}"" IsHitTestVisible=""False"" /></Button>
                <Button x:Name=""CrumbMenu"" Tag=""{Binding}"" Style=""{StaticResource CrumbButton}"" Padding=""4,0"" ToolTip=""[[StartPage_SubfoldersTooltip]]"" Visibility=""{Binding HasChildren, Converter={StaticResource Visible}}"">
                  <TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE76C;"" FontSize=""9"" Foreground=""{StaticResource InkMuted}"" IsHitTestVisible=""False"" />
                </Button>
              </StackPanel>
            </DataTemplate>
          </ItemsControl.ItemTemplate>
        </ItemsControl>
      </Border>
      <Grid Grid.Column=""2"">
        <TextBox Style=""{DynamicResource TextBoxWithIcon}"" Tag=""&#xE721;"" Height=""32"" FontSize=""13"" Text=""{Binding Query, UpdateSourceTrigger=PropertyChanged}"" ToolTip=""[[StartPage_SearchTooltip]]"" />
        <TextBlock Text=""{Binding SearchHint}"" IsHitTestVisible=""False"" Margin=""11,0,30,0"" VerticalAlignment=""Center"" Foreground=""{StaticResource InkFaint}"" TextTrimming=""CharacterEllipsis"">
          <TextBlock.Style>
            <Style TargetType=""TextBlock"">
              <Setter Property=""Visibility"" Value=""Collapsed"" />
              <Style.Triggers><DataTrigger Binding=""{Binding Query}"" Value=""""><Setter Property=""Visibility"" Value=""Visible"" /></DataTrigger></Style.Triggers>
            </Style>
          </TextBlock.Style>
        </TextBlock>
      </Grid>
    </Grid>
    <DockPanel Grid.Row=""1"" Margin=""0,16,0,8"" Visibility=""{Binding ShowFilters, Converter={StaticResource Visible}}"">
      <Button x:Name=""AddFolder"" DockPanel.Dock=""Right"" Style=""{DynamicResource SecondaryButtonStyle}"" Content=""[[StartPage_AddFolder]]"" Visibility=""{Binding CanAddFolder, Converter={StaticResource Visible}}"" />
      <WrapPanel VerticalAlignment=""Center"">
        <CheckBox Style=""{DynamicResource ToggleSwitch}"" IsChecked=""{Binding SearchEverywhere}"" Content=""[[StartPage_SearchEverywhere]]"" Margin=""0,0,16,0"" Visibility=""{Binding IsScoped, Converter={StaticResource Visible}}"" />
        <StackPanel Orientation=""Horizontal"" Visibility=""{Binding ShowSourceFilters, Converter={StaticResource Visible}}"">
          <CheckBox Style=""{DynamicResource ToggleSwitch}"" IsChecked=""{Binding SearchCloud}"" Content=""[[StartPage_FilterCloud]]"" Margin=""0,0,16,0"" />
          <CheckBox Style=""{DynamicResource ToggleSwitch}"" IsChecked=""{Binding SearchFolders}"" Content=""[[StartPage_FilterFolders]]"" Margin=""0,0,16,0"" />
        </StackPanel>
        <Border Width=""1"" Height=""16"" Background=""{StaticResource Line}"" Margin=""0,0,16,0"" VerticalAlignment=""Center"" />
        <CheckBox Style=""{DynamicResource ToggleSwitch}"" IsChecked=""{Binding IncludeProjects}"" Content=""[[StartPage_FilterProjects]]"" Margin=""0,0,16,0"" />
        <CheckBox Style=""{DynamicResource ToggleSwitch}"" IsChecked=""{Binding IncludeFamilies}"" Content=""[[StartPage_FilterFamilies]]"" Margin=""0,0,16,0"" />
        <CheckBox Style=""{DynamicResource ToggleSwitch}"" IsChecked=""{Binding IncludeTemplates}"" Content=""[[StartPage_FilterTemplates]]"" />
      </WrapPanel>
    </DockPanel>

    <DockPanel Grid.Row=""2"" Margin=""0,24,0,0"" Visibility=""{Binding ShowStart, Converter={StaticResource Visible}}"">
      <TextBlock DockPanel.Dock=""Top"" Text=""[[StartPage_Favorites]]"" Style=""{StaticResource SectionHeader}"" />
      <TextBlock DockPanel.Dock=""Top"" Text=""[[StartPage_NoFavorites]]"" Style=""{StaticResource Muted}"" Margin=""0,0,0,16"" Visibility=""{Binding HasNoFavorites, Converter={StaticResource Visible}}"" />
      <ScrollViewer DockPanel.Dock=""Top"" MaxHeight=""408"" VerticalScrollBarVisibility=""Auto"" Margin=""0,0,0,16"">
        <StackPanel x:Name=""FavoriteCards"" AllowDrop=""True"" Background=""Transparent"">
          <ItemsControl ItemsSource=""{Binding FavoriteRows}"">
            <ItemsControl.ItemTemplate>
              <DataTemplate>
                <ItemsControl ItemsSource=""{Binding Items}"" ItemTemplate=""{StaticResource CardTemplate}"" Background=""Transparent"">
                  <ItemsControl.ItemsPanel><ItemsPanelTemplate><WrapPanel /></ItemsPanelTemplate></ItemsControl.ItemsPanel>
                </ItemsControl>
              </DataTemplate>
            </ItemsControl.ItemTemplate>
          </ItemsControl>
          <Grid x:Name=""NewFavoriteRow"" Width=""288"" Height=""48"" HorizontalAlignment=""Left"" Margin=""0,0,0,8"" Background=""Transparent"" Visibility=""{Binding IsDraggingFavorite, Converter={StaticResource Visible}}"">
            <Rectangle Stroke=""{StaticResource InkFaint}"" StrokeDashArray=""4 3"" RadiusX=""2"" RadiusY=""2"" />
            <TextBlock Text=""[[StartPage_NewFavoriteRow]]"" Style=""{StaticResource Muted}"" HorizontalAlignment=""Center"" VerticalAlignment=""Center"" />
          </Grid>
        </StackPanel>
      </ScrollViewer>
      <TextBlock DockPanel.Dock=""Top"" Text=""[[StartPage_Recent]]"" Style=""{StaticResource SectionHeader}"" />
      <TextBlock DockPanel.Dock=""Top"" Text=""[[StartPage_NoRecent]]"" Style=""{StaticResource Muted}"" Visibility=""{Binding HasNoRecent, Converter={StaticResource Visible}}"" />
      <ListView x:Name=""RecentList"" Style=""{StaticResource EntryList}"" Tag=""Location"" ItemsSource=""{Binding Recent}""><ListView.View>{{MixedColumns}}</ListView.View></ListView>
    </DockPanel>

    <Grid Grid.Row=""2"" Visibility=""{Binding ShowList, Converter={StaticResource Visible}}"">
      <ListView x:Name=""ItemList"" ItemsSource=""{Binding Items}"">
        <ListView.Style>
          <Style TargetType=""ListView"" BasedOn=""{StaticResource EntryList}"">
            <Setter Property=""View""><Setter.Value>{{MixedColumns}}</Setter.Value></Setter>
            <Style.Triggers>
              <DataTrigger Binding=""{Binding IsSearching}"" Value=""True""><Setter Property=""Tag"" Value=""Location"" /></DataTrigger>
              <DataTrigger Binding=""{Binding ColumnSet}"" Value=""Files""><Setter Property=""View""><Setter.Value>{{FileColumns}}</Setter.Value></Setter></DataTrigger>
              <DataTrigger Binding=""{Binding ColumnSet}"" Value=""Cloud""><Setter Property=""View""><Setter.Value>{{CloudColumns}}</Setter.Value></Setter></DataTrigger>
            </Style.Triggers>
          </Style>
        </ListView.Style>
      </ListView>
      <TextBlock Text=""{Binding EmptyText}"" Style=""{StaticResource Muted}"" HorizontalAlignment=""Center"" VerticalAlignment=""Top"" Margin=""0,64,0,0"" Visibility=""{Binding HasNoItems, Converter={StaticResource Visible}}"" />
      <TextBlock Text=""[[StartPage_Loading]]"" Style=""{StaticResource Muted}"" HorizontalAlignment=""Center"" VerticalAlignment=""Top"" Margin=""0,64,0,0"" Visibility=""{Binding IsLoading, Converter={StaticResource Visible}}"" />
    </Grid>
    <TextBlock Grid.Row=""3"" Text=""{Binding ItemCountText}"" Style=""{StaticResource Muted}"" Foreground=""{StaticResource InkFaint}"" FontSize=""11"" Margin=""6,8,0,8"" />
  </Grid>
</Grid>";

        /// <summary>
        /// Columns that the last FitColumns pass pinned at MaxColumnWidth. One set serves both
        /// lists. Membership lets a later pass tell a cap set by this code from a width the user
        /// dragged to, and lets it release the cap when the content shrinks.
        /// </summary>
        private readonly HashSet<GridViewColumn> _cappedColumns = new HashSet<GridViewColumn>();

        /// <summary>
        /// Order matters here: the markup must be parsed and set as Content before Find,
        /// EnableFavoriteDrag and EnableColumnFit can reach named elements. The routed handlers are
        /// added on this control, so they receive events bubbling up from any element of the parsed
        /// tree, but only events that no inner element has already marked handled.
        /// </summary>
        public StartPageView()
        {
            // Pack URI of the shared style dictionary in this assembly. It is built from the
            // assembly's name so that the merged dictionary in the markup resolves to it, and it
            // is inserted where the markup holds {{Styles}}.
            var styles = $"pack://application:,,,/{typeof(StartPageView).Assembly.GetName().Name};component/UI/Styles/DefaultStyles.xaml";
            // Column markers are replaced before the regular expression runs, because the column
            // markup carries its own [[StartPage_Column...]] header tokens that must be translated
            // too. Each [[word]] token becomes its key's translation, escaped with
            // SecurityElement.Escape so that quotes, angle brackets or ampersands in a translation
            // cannot break the XAML. For example, [[StartPage_Back]] gives the key StartPage_Back,
            // and its translation becomes the value of the Back button's ToolTip attribute.
            var xaml = System.Text.RegularExpressions.Regex.Replace(
                Layout.Replace("{{Styles}}", styles).Replace("{{MixedColumns}}", MixedColumns).Replace("{{FileColumns}}", FileColumns)
                    .Replace("{{CloudColumns}}", CloudColumns), @"\[\[(\w+)\]\]",
                match => SecurityElement.Escape(match.Groups[1].Value.Translate()));
            // The root Grid holds the resources and the namescope of all x:Name elements. Find and
            // the resource lookups in the menu code therefore search from it, not from this
            // control.
            Content = (UIElement)XamlReader.Parse(xaml);
            // One click handler serves every button in the page, including the column headers of
            // both lists, which are buttons too.
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnClick));
            // Double clicks open the row under the pointer through OpenFrom. OpenFrom stops at
            // buttons, so double clicking a card or a row's own buttons does not open an entry a
            // second time on top of what their click already did.
            AddHandler(Control.MouseDoubleClickEvent, new MouseButtonEventHandler((_, e) => OpenFrom(e.OriginalSource as DependencyObject, e)));
            // A right click on a row, card or side bar entry opens that entry's context menu and
            // marks the event handled. Right clicks anywhere else pass on unhandled.
            AddHandler(UIElement.MouseRightButtonUpEvent, new MouseButtonEventHandler((_, e) =>
            {
                if (FindItem(e.OriginalSource as DependencyObject) is StartPageItem item)
                {
                    // The element the pointer hit becomes the menu's PlacementTarget, so the menu
                    // opens next to it; a text run hit in a row's name is no element, so the view
                    // takes its place.
                    ShowMenu(e.OriginalSource as FrameworkElement ?? this, item);
                    e.Handled = true;
                }
            }));
            // The NameCell tooltip binds Preview and HasPreview. Asking the model for previews
            // here ties that request to the moment a tooltip is about to show for the item under
            // the pointer, one item at a time.
            AddHandler(ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler((_, e) =>
            {
                if (FindItem(e.OriginalSource as DependencyObject) is StartPageItem item) Model.RequestPreviews(new[] { item });
            }));
            // Keys are caught in the tunnelling phase, so Enter, Backspace and Alt+arrows reach
            // OnKey before the focused list or text box reacts to them.
            PreviewKeyDown += OnKey;
            // The mouse side buttons go back and forward.
            PreviewMouseDown += (_, e) =>
            {
                // XButton1 goes back and XButton2 goes forward. Other buttons fall through
                // untouched, and this handler never marks the event handled.
                if (e.ChangedButton == MouseButton.XButton1) Go(Model.GoBack());
                else if (e.ChangedButton == MouseButton.XButton2) Go(Model.GoForward());
            };
            // Both favorites views can be reordered by dragging: the cards on the start section
            // and the compact list in the side bar.
            EnableFavoriteDrag((FrameworkElement)Find("FavoriteCards"));
            EnableFavoriteDrag((ItemsControl)Find("FavoriteNav"));
            // Both list views get automatic column fitting. Each list gets its own pending and
            // outdated flags inside EnableColumnFit, but the two share _cappedColumns.
            foreach (var name in new[] { "RecentList", "ItemList" }) EnableColumnFit((ListView)Find(name));
        }

        /// <summary>
        /// The view model is whatever DataContext the host assigned. Every call through Model
        /// assumes it is a StartPageViewModel.
        /// </summary>
        private StartPageViewModel Model { get { return (StartPageViewModel)DataContext; } }
        /// <summary>
        /// Named elements live in the parsed root's namescope, so they are looked up there. A name
        /// that is not found yields null.
        /// </summary>
        private object Find(string name) { return ((FrameworkElement)Content).FindName(name); }

        // Fitting waits until the list is visible and laid out - fitting during layout would reenter it.
        // A list hidden at that time is fitted once it is shown again.
        private void EnableColumnFit(ListView list)
        {
            // pending is true while a fit is queued, so a burst of item changes produces one fit.
            // outdated is true when the last queued fit found the list hidden and skipped it.
            bool pending = false, outdated = false;
            // Queues a single fit. Calls that arrive while a fit is pending are dropped, because
            // the queued fit will see their changes anyway.
            Action refit = () =>
            {
                if (pending) return;
                pending = true;
                // Loaded priority runs after the dispatcher's data binding and render work. The
                // queued fit therefore sees the list's new content already measured, instead of
                // reentering a layout pass.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    pending = false;
                    // Assigns and tests in one step: a hidden list is marked outdated and left
                    // alone until it becomes visible again.
                    if (outdated = !list.IsVisible) return;
                    FitColumns(list);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            };
            // Showing a list refits it only when a fit was skipped while it was hidden. Visibility
            // toggles with nothing new to fit do no work.
            list.IsVisibleChanged += (_, _) => { if (list.IsVisible && outdated) refit(); };
            ((INotifyCollectionChanged)list.Items).CollectionChanged += (_, _) => refit();
            // The InfoRefreshed subscription follows the DataContext. A refreshed model refits the
            // list, and a replaced model stops triggering it. Each list adds its own handler here.
            DataContextChanged += (_, e) =>
            {
                if (e.OldValue is StartPageViewModel old) old.InfoRefreshed -= refit;
                if (e.NewValue is StartPageViewModel model) model.InfoRefreshed += refit;
            };
            // Swapping the GridView, as the ItemList style does when ColumnSet changes, brings
            // columns that have never been fitted.
            DependencyPropertyDescriptor.FromProperty(ListView.ViewProperty, typeof(ListView)).AddValueChanged(list, (_, _) => refit());
        }

        // Auto columns and columns capped at the last fit take their natural width for one pass; wider ones are capped.
        private void FitColumns(ListView list)
        {
            // Only GridView lists have columns to fit.
            if (!(list.View is GridView view)) return;
            // Picks columns still sized automatically (Width is NaN) and columns this code capped
            // that are still exactly at the cap. A column the user dragged to 400 has Width 400,
            // so it is in neither group and keeps the width the user set.
            var refitColumns = view.Columns.Where(column => double.IsNaN(column.Width) || _cappedColumns.Contains(column) && column.Width == MaxColumnWidth).ToList();
            // Setting NaN alone would change nothing on a width that is already NaN. The width is
            // first pinned to its current actual width, so switching back to NaN makes GridView
            // measure the column anew.
            foreach (var column in refitColumns) { column.Width = column.ActualWidth; column.Width = double.NaN; }
            // Forces the measure now, so that ActualWidth below reports the natural width of the
            // current content.
            list.UpdateLayout();
            // A column at or under the cap stays automatic and loses any earlier cap, while a
            // wider one is pinned. Example: a natural width of 700 gives Width 520 and an entry in
            // _cappedColumns. If later content needs only 300, the next pass finds Width 520 in
            // the set, frees it, measures 300 and removes the entry.
            foreach (var column in refitColumns)
                if (column.ActualWidth <= MaxColumnWidth) _cappedColumns.Remove(column);
                else { column.Width = MaxColumnWidth; _cappedColumns.Add(column); }
        }

        // A favorite is picked up on a plain left button drag.
        private void EnableFavoriteDrag(FrameworkElement favorites)
        {
            // Records the pressed item without handling the event. Clicks on cards and side bar
            // rows therefore still work as normal button clicks when no drag follows.
            favorites.PreviewMouseLeftButtonDown += (_, e) =>
            {
                _dragItem = FindItem(e.OriginalSource as DependencyObject);
                _dragStart = e.GetPosition(favorites);
            };
            // Each move while the left button is down checks whether the press has turned into a
            // drag.
            favorites.PreviewMouseMove += (_, e) => StartDrag(favorites, e);
            // Reorders live while hovering. Over another favorite, the moving one takes its place;
            // over a row area or the new-row placeholder, it moves into that row. The model
            // changes during the drag, and StartDrag later either saves or reloads the order.
            favorites.DragOver += (_, e) =>
            {
                // Only data that carries a StartPageItem is accepted. Anything else dragged over
                // the panel shows the no-drop effect and changes nothing.
                var moving = e.Data.GetData(typeof(StartPageItem)) as StartPageItem;
                e.Effects = moving == null ? DragDropEffects.None : DragDropEffects.Move;
                if (moving != null)
                {
                    // FindItem is tried first, so hovering a card inside a row moves the favorite
                    // next to that card rather than just into the row.
                    if (FindItem(e.OriginalSource as DependencyObject) is StartPageItem target) Model.MoveFavorite(moving, target);
                    else if (FindRow(e.OriginalSource as DependencyObject) is int row) Model.MoveFavoriteToRow(moving, row);
                }
                e.Handled = true;
            };
            // The move already happened in DragOver. Drop only reports Move, so that DoDragDrop
            // returns it and the new order is stored.
            favorites.Drop += (_, e) => { e.Effects = DragDropEffects.Move; e.Handled = true; };
        }

        /// <summary>
        /// Turns a recorded press into a drag once the pointer has moved far enough.
        /// </summary>
        private void StartDrag(FrameworkElement favorites, MouseEventArgs e)
        {
            // Nothing happens without a pressed item, or once the left button has been released.
            if (_dragItem == null || e.LeftButton != MouseButtonState.Pressed) return;
            var offset = e.GetPosition(favorites) - _dragStart;
            // The drag starts when the pointer has moved at least the system drag distance along
            // either axis. A move below both thresholds still counts as part of a click.
            if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // The press is consumed before the drag, so later moves cannot start another drag from
            // it.
            var dragged = _dragItem;
            _dragItem = null;
            // The pressed element may hold mouse capture. Releasing it lets the drag-and-drop loop
            // track the pointer across all elements.
            Mouse.Capture(null);
            Model.IsDraggingFavorite = true;   // keeps the row after the last favorite visible, so the drop can go there
            // DoDragDrop blocks until the drop or cancel and returns the effect reported at the
            // end. The favorites panels' Drop handlers set that effect to Move.
            var effect = DragDrop.DoDragDrop(favorites, new DataObject(typeof(StartPageItem), dragged), DragDropEffects.Move);
            Model.IsDraggingFavorite = false;
            // A drop on a favorites panel keeps the order built up during DragOver and stores it;
            // SaveFavorites reloads the order if storing fails.
            if (effect == DragDropEffects.Move)
                SaveFavorites(Model.SaveFavoriteOrder);
            else
                // Dropped elsewhere - snap back to the stored order.
                Model.ReloadFavorites();
        }

        /// <summary>
        /// Removes an entry from the recent files. A failure is logged with the entry name and
        /// shown as an error toast instead of escaping into the menu's click handler.
        /// </summary>
        private void RemoveRecent(StartPageItem item)
        {
            try
            {
                Model.RemoveRecent(item);
            }
            catch (Exception ex)
            {
                // The name goes into the log line and, as an argument of the translated text, into
                // the toast.
                Logger.Write($"Start page could not remove '{item.Name}' from the recent files.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
                ToastService.Show("StartPage_Title".Translate(), "StartPage_RecentNotRemoved".Translate(item.Name), 10, ToastKind.Error, null, null);
            }
        }

        /// <summary>
        /// Runs a favorites change that stores data. On failure, the favorites are reloaded from
        /// storage, so the view drops any change that was shown but not stored, and an error toast
        /// follows.
        /// </summary>
        private void SaveFavorites(Action change)
        {
            try
            {
                change();
            }
            catch (Exception ex)
            {
                Logger.Write("Start page favorites could not be saved.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
                // Reloading comes before the toast, so the page already shows the stored state
                // when the message appears.
                Model.ReloadFavorites();
                ToastService.Show("StartPage_Title".Translate(), "StartPage_FavoritesNotSaved".Translate(), 10, ToastKind.Error, null, null);
            }
        }

        /// <summary>
        /// Buttons are told apart by x:Name, not by reference, because they come from parsed markup
        /// and templates. Template buttons pass their item through Tag.
        /// </summary>
        private void OnClick(object sender, RoutedEventArgs e)
        {
            // Column headers are buttons whose Tag is the sort key written by Column. A header
            // click sorts by that key and goes no further.
            if (e.OriginalSource is GridViewColumnHeader header && header.Tag is string sort)
            {
                Model.SortBy(sort);
                e.Handled = true;
                return;
            }
            // Unnamed buttons, such as the filter toggle switches, are ignored, and their click
            // keeps bubbling unhandled.
            if (!(e.OriginalSource is FrameworkElement element) || element.Name.Length == 0) return;
            switch (element.Name)
            {
                // The four create and open tiles post Revit commands by their command ids and
                // leave the rest to Revit.
                case "NewProject": StartPageHost.PostCommand("ID_FILE_NEW_CHOOSE_TEMPLATE"); break;
                case "OpenProject": StartPageHost.PostCommand("ID_REVIT_FILE_OPEN"); break;
                case "NewFamily": StartPageHost.PostCommand("ID_FAMILY_NEW"); break;
                case "OpenFamily": StartPageHost.PostCommand("ID_FAMILY_OPEN"); break;
                case "RevitHome": StartPageHost.ShowRevitHome(); break;
                // Refresh asks the host to refresh both the cloud data and the index, then reloads
                // the model.
                case "Refresh": StartPageHost.RefreshCloud(); StartPageHost.RefreshIndex(); Model.Reload(); break;
                // Sections are given by the view model's constants: StartSection for the overview
                // button, CloudSection for the cloud button and FolderSection for the folders
                // button. Each starts at the section's top level, since no folder is passed.
                case "NavStart": Go(Model.Navigate(StartPageViewModel.StartSection, null)); break;
                case "NavCloud": Go(Model.Navigate(StartPageViewModel.CloudSection, null)); break;
                case "NavFolders": Go(Model.Navigate(StartPageViewModel.FolderSection, null)); break;
                case "Back": Go(Model.GoBack()); break;
                case "Forward": Go(Model.GoForward()); break;
                case "Up": Go(Model.GoUp()); break;
                // A breadcrumb carries its section and folder, so clicking it navigates straight
                // there. The when clause skips a Crumb button whose Tag is not a crumb.
                case "Crumb" when element.Tag is StartPageCrumb crumb: Go(Model.Navigate(crumb.Section, crumb.Folder)); break;
                // The chevron next to a crumb lists that crumb's subfolders in a menu.
                case "CrumbMenu" when element.Tag is StartPageCrumb crumb: ShowCrumbMenu(element, crumb); break;
                case "ToggleRecentFolders": Model.ShowRecentFolders = !Model.ShowRecentFolders; break;
                case "ToggleCreate": Model.ShowCreate = !Model.ShowCreate; break;
                case "AddFolder": AddFolder(); break;
                // The row star toggles the favorite through SaveFavorites, so a storing failure
                // reloads the favorites and reports the error.
                case "Favorite" when element.Tag is StartPageItem item: SaveFavorites(() => Model.ToggleFavorite(item)); break;
                // The name OpenItem is shared by cards, side bar favorites and recent folder rows,
                // and all of them pass their item in Tag.
                case "OpenItem" when element.Tag is StartPageItem item: Open(item); break;
                case "More" when element.Tag is StartPageItem item: ShowMenu(element, item); break;
                // Named buttons not listed here stay unhandled.
                default: return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Keyboard navigation for the whole page, seen in the tunnelling phase before the focused
        /// element reacts.
        /// </summary>
        private void OnKey(object sender, KeyEventArgs e)
        {
            // Enter on a focused row opens it. The original source is the ListBoxItem itself,
            // because the row container holds the focus.
            if (e.Key == Key.Return && e.OriginalSource is ListBoxItem)
            {
                OpenFrom((DependencyObject)e.OriginalSource, e);
                e.Handled = true;
                return;
            }
            // Backspace goes up one level except while typing, so editing the search box still
            // deletes characters.
            if (e.Key == Key.Back && !(e.OriginalSource is TextBox))
            {
                Go(Model.GoUp());
                e.Handled = true;
                return;
            }
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            // Requiring Alt alone leaves combinations such as Ctrl+Alt or Shift+Alt alone.
            var alt = e.Key == Key.System && Keyboard.Modifiers == ModifierKeys.Alt;
            if (alt && (e.SystemKey == Key.Left || e.SystemKey == Key.Right || e.SystemKey == Key.Up))
            {
                // Alt+Left goes back, Alt+Right goes forward and Alt+Up goes one level up.
                Go(e.SystemKey == Key.Left ? Model.GoBack() : e.SystemKey == Key.Right ? Model.GoForward() : Model.GoUp());
                e.Handled = true;
            }
        }

        /// <summary>
        /// Opens the entry that owns the source element, for double click and Enter. Because it
        /// stops at buttons, it finds nothing for a card, a side bar row or a row's star and more
        /// buttons, whose own clicks act instead.
        /// </summary>
        private void OpenFrom(DependencyObject source, RoutedEventArgs e)
        {
            if (FindItem(source, true) is StartPageItem item)
            {
                Open(item);
                e.Handled = true;
            }
        }

        // The favorite row under a drop point - a card's own row, the row the new-row placeholder stands in, or null between rows.
        private int? FindRow(DependencyObject source)
        {
            // Walks up the visual tree, and switches to the logical parent for non-visual nodes
            // such as text runs, which have no visual parent.
            for (var node = source; node != null; node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            {
                // The new-row placeholder maps to the index one past the last existing row: with
                // three rows it returns 3.
                if (node is FrameworkElement element && element.Name == "NewFavoriteRow") return Model.FavoriteRows.Count;
                // Any element whose DataContext is a favorite row gives that row's index. Cards
                // have their item as DataContext, so the walk passes them and reaches the row's
                // inner ItemsControl. A row not found in FavoriteRows gives -1 from IndexOf.
                if (node is FrameworkElement { DataContext: StartPageFavoriteRow row }) return Model.FavoriteRows.IndexOf(row);
            }
            // null means the point lies outside every row, for example between rows or on the
            // panel background; DragOver then moves nothing.
            return null;
        }

        /// <summary>
        /// Finds the StartPageItem behind an element by walking up the tree. A list row gives its
        /// DataContext, and a button named OpenItem gives its Tag. Visual and Visual3D nodes use
        /// the visual parent; other nodes use the logical parent.
        /// </summary>
        private static StartPageItem FindItem(DependencyObject source, bool stopAtButtons = false)
        {
            for (var node = source; node != null; node = node is Visual || node is Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            {
                // With stopAtButtons, the first button met ends the search with null. Callers
                // reacting to double click or Enter thus leave button presses to the buttons.
                if (stopAtButtons && node is ButtonBase) return null;
                // A row container counts only when its DataContext is a StartPageItem; other
                // ListBoxItems are passed over.
                if ((node as ListBoxItem)?.DataContext is StartPageItem item) return item;
                if (node is ButtonBase { Name: "OpenItem", Tag: StartPageItem tagged }) return tagged;
            }
            return null;
        }

        /// <summary>
        /// Folders are browsed within the page. Files go to the host with the chosen mode only when
        /// CanOpen allows it; otherwise the call does nothing.
        /// </summary>
        private void Open(StartPageItem item, StartPageOpenMode mode = StartPageOpenMode.Default)
        {
            if (item.IsFolder) ShowFolder(item.Entry);
            else if (item.CanOpen) StartPageHost.Open(item.Entry, mode);
        }

        /// <summary>
        /// Declared async void so that click and key handlers can start navigation without awaiting
        /// it. The try block logs a failed navigation instead of letting it escape onto the
        /// dispatcher. After the task completes, the list gets focus, and select can name an entry
        /// key to select.
        /// </summary>
        private async void Go(Task navigation, string select = null)
        {
            try
            {
                await navigation;
                // Focus moves only after the model has switched its content, so the list already
                // holds the new entries.
                FocusList(select);
            }
            catch (Exception ex)
            {
                Logger.Write("Start page could not change the shown location.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Navigates into a folder entry. When the model reports false, the folder could not be
        /// shown, and a warning toast names it, with separate texts for cloud and local folders.
        /// </summary>
        private async void ShowFolder(StartPageEntry folder, string select = null)
        {
            try
            {
                if (await Model.Navigate(folder)) FocusList(select);
                else ToastService.Show("StartPage_Title".Translate(), (folder.IsCloudFolder ? "StartPage_CloudFolderNotFound" : "StartPage_FolderNotFound").Translate(folder.Name), 10, ToastKind.Warning, null, null);
            }
            catch (Exception ex)
            {
                Logger.Write($"Start page could not show the folder '{folder.Name}'.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Browses to the folder that holds a file and selects the file there by its entry key.
        /// When the model finds no containing folder, a warning toast names the file's location
        /// instead.
        /// </summary>
        private void ShowContainingFolder(StartPageItem item)
        {
            if (Model.ContainingFolder(item.Entry) is StartPageEntry folder)
                ShowFolder(folder, item.Entry.Key);
            else
                ToastService.Show("StartPage_Title".Translate(), (item.IsCloud ? "StartPage_CloudFolderNotFound" : "StartPage_FolderNotFound").Translate(item.Location), 10, ToastKind.Warning, null, null);
        }

        // Selects the given entry if the list holds it and focuses it, otherwise the first entry.
        private void FocusList(string select)
        {
            // Only the drill-down list takes focus; on the start section nothing happens.
            if (!Model.ShowList) return;
            var list = (ListView)Find("ItemList");
            // Brings the list's items and containers up to date with the just-changed Items before
            // they are searched.
            list.UpdateLayout();
            // The entry is matched by Key; select is null for plain navigation.
            var target = Model.Items.FirstOrDefault(item => item.Entry.Key == select);
            if (target != null)
            {
                list.SelectedItem = target;
                // With virtualization, a row may have no container until it is scrolled into view.
                // The second layout pass creates one, so ContainerFromItem can return it.
                list.ScrollIntoView(target);
                list.UpdateLayout();
            }
            // Focus goes to the selected row, or to the first row when nothing matched. When there
            // is no container, as in an empty list, the list itself takes focus.
            if (list.ItemContainerGenerator.ContainerFromItem(target ?? Model.Items.FirstOrDefault()) is ListViewItem container) container.Focus();
            else list.Focus();
        }

        /// <summary>
        /// A menu is created fresh each time it opens, placed at the clicked element and styled
        /// from the root's resources, where the StartMenu style is defined.
        /// </summary>
        private ContextMenu CreateMenu(FrameworkElement target)
        {
            return new ContextMenu
            {
                PlacementTarget = target,
                Style = (Style)((FrameworkElement)Content).FindResource("StartMenu")
            };
        }

        /// <summary>
        /// The header may be text or composed content such as the colour row. A disabled item is
        /// dimmed by the StartMenuItem style and raises no Click.
        /// </summary>
        private void AddMenuItem(ContextMenu menu, object header, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled, Style = (Style)((FrameworkElement)Content).FindResource("StartMenuItem") };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        /// <summary>
        /// Lists the crumb's subfolders asynchronously, then opens a menu of them in which each
        /// entry navigates into its folder. Errors while listing are logged, and no menu opens.
        /// </summary>
        private async void ShowCrumbMenu(FrameworkElement target, StartPageCrumb crumb)
        {
            try
            {
                var folders = await Model.ListFolders(crumb);
                var menu = CreateMenu(target);
                foreach (var folder in folders)
                {
                    // The foreach variable is captured per iteration, so each menu item opens its
                    // own folder.
                    AddMenuItem(menu, folder.Name, () => ShowFolder(folder), true);
                }

                if (folders.Count == 0)
                {
                    // An empty result still opens a menu, holding one disabled line with the
                    // no-subfolders text.
                    AddMenuItem(menu, "StartPage_NoSubfolders".Translate(), () => { }, false);
                }

                menu.IsOpen = true;
            }
            catch (Exception ex)
            {
                Logger.Write("Start page could not list the subfolders of '" + crumb.Name + "'.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Builds the context menu for an entry. Folders get a short menu and return early; files
        /// get the open modes, location commands and favorite state.
        /// </summary>
        private void ShowMenu(FrameworkElement target, StartPageItem item)
        {
            var entry = item.Entry;
            var menu = CreateMenu(target);
            var separatorStyle = (Style)((FrameworkElement)Content).FindResource("StartMenuSeparator");
            // A local function, so keys are translated in one place. It is passed on to
            // AddFavoriteState as a delegate, which drops the optional parameter, so that method
            // passes enabled explicitly.
            void add(string key, Action action, bool enabled = true) => AddMenuItem(menu, key.Translate(), action, enabled);
            Action separate = () => menu.Items.Add(new Separator { Style = separatorStyle });
            if (entry.IsFolder)
            {
                add("StartPage_MenuOpen", () => Open(item));
                if (!entry.IsCloudFolder)
                {
                    // Opening in Explorer and copying the path are offered for local folders only.
                    add("StartPage_MenuOpenInExplorer", () => Start("explorer.exe", "\"" + entry.Path + "\""));
                    add("StartPage_MenuCopyPath", () => Clipboard.SetText(entry.Path));
                }

                // Only a configured root folder can be removed. Stored paths are compared after
                // trimming trailing backslashes and ignoring case, so a stored D:\Work\ matches an
                // entry path D:\Work. ChangeFolders then stores the list, reloads and refreshes
                // the index.
                if (Model.IsRootFolder(entry))
                    add("StartPage_RemoveFolder", () => ChangeFolders(folders => folders.RemoveAll(folder => string.Equals(folder.TrimEnd('\\'), entry.Path, StringComparison.OrdinalIgnoreCase))));
                separate();
                AddFavoriteState(menu, item, add);
                menu.IsOpen = true;
                return;
            }
            // Each open command stays listed but is disabled when CanOpen is false, so the menu
            // keeps the same shape.
            add("StartPage_MenuOpen", () => Open(item), item.CanOpen);
            // The workset choices appear for projects only.
            if (entry.Kind == StartPageFileKind.Project)
            {
                add("StartPage_MenuWorksetsAll", () => Open(item, StartPageOpenMode.AllWorksets), item.CanOpen);
                add("StartPage_MenuWorksetsEditable", () => Open(item, StartPageOpenMode.EditableWorksets), item.CanOpen);
                add("StartPage_MenuWorksetsLastViewed", () => Open(item, StartPageOpenMode.LastViewedWorksets), item.CanOpen);
                add("StartPage_MenuWorksetsSpecify", () => Open(item, StartPageOpenMode.SpecifyWorksets), item.CanOpen);
            }
            add("StartPage_MenuOpenAudit", () => Open(item, StartPageOpenMode.Audit), item.CanOpen);
            // Workshared is a nullable flag. != false keeps the detach command for workshared
            // projects and for projects whose state is unknown, and hides it only when the project
            // is known not to be workshared.
            if (entry.Kind == StartPageFileKind.Project && entry.Workshared != false)
                add("StartPage_MenuOpenDetached", () => Open(item, StartPageOpenMode.Detached), item.CanOpen);
            // Skipping links is offered for cloud models only. It is enabled only when both
            // CanOpen and OpenOptionsExtensions.CanSkipLinks are true.
            if (entry.IsCloud)
                add("StartPage_MenuOpenWithoutLinks", () => Open(item, StartPageOpenMode.WithoutLinks), item.CanOpen && telretia.Core.Helper.Revit.OpenOptionsExtensions.CanSkipLinks);
            // Choosing links is offered only for local files whose name ends in .rvt, in any
            // letter case.
            if (!entry.IsCloud && entry.Name.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                add("StartPage_MenuOpenSelectLinks", () => Open(item, StartPageOpenMode.SelectLinks), item.CanOpen);
            // When the central model has moved, the repair command receives the recorded
            // CentralPath that the badge tooltip also shows.
            if (item.IsCentralMoved)
                add("StartPage_MenuRepairCentral", () => StartPageHost.RepairCentral(entry, item.CentralPath), item.CanOpen);
            separate();
            // Showing the containing folder is left out when the page already lists a folder's
            // content.
            if (!Model.ShowsFolderContent)
                add("StartPage_MenuShowFolder", () => ShowContainingFolder(item));
            if (entry.IsCloud)
            {
                // Publishing needs the cloud item id, and viewing online needs the web address.
                // Without them, the commands show disabled.
                add("StartPage_MenuPublish", () => StartPageHost.Publish(entry, false), entry.ItemId != null);
                add("StartPage_MenuPublishWithoutLinks", () => StartPageHost.Publish(entry, true), entry.ItemId != null);
                add("StartPage_MenuViewOnline", () => Start(entry.WebUrl), entry.WebUrl != null);
            }
            else
            {
                // The /select switch opens Explorer on the file's folder with the file selected.
                // The path is quoted so that spaces in it survive.
                add("StartPage_MenuShowInExplorer", () => Start("explorer.exe", "/select,\"" + entry.Path + "\""));
                add("StartPage_MenuCopyPath", () => Clipboard.SetText(entry.Path));
            }

            separate();
            AddFavoriteState(menu, item, add);
            // Removal from the recent files is offered only for entries held in the Recent list
            // itself.
            if (Model.Recent.Contains(item))
                add("StartPage_MenuRemoveRecent", () => RemoveRecent(item));
            menu.IsOpen = true;
        }

        /// <summary>
        /// Adds the favorite toggle and, for favorites only, a row of colour swatches.
        /// </summary>
        private void AddFavoriteState(ContextMenu menu, StartPageItem item, Action<string, Action, bool> add)
        {
            add(item.IsFavorite ? "StartPage_MenuRemoveFavorite" : "StartPage_MenuAddFavorite", () => SaveFavorites(() => Model.ToggleFavorite(item)), true);
            // The colour row sits in a MenuItem with StaysOpenOnClick, so a click beside the
            // swatches leaves the menu open; a swatch closes the menu itself.
            if (item.IsFavorite)
                menu.Items.Add(new MenuItem { Header = CreateColorRow(menu, item), StaysOpenOnClick = true, Style = (Style)((FrameworkElement)Content).FindResource("StartMenuItem") });
        }

        /// <summary>
        /// Builds the swatch row: a no-colour swatch first, then one swatch per entry of
        /// FavoriteColors, in the order of its keys.
        /// </summary>
        private StackPanel CreateColorRow(ContextMenu menu, StartPageItem item)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = "StartPage_MenuColor".Translate(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
            // Prepending null lets the no-colour choice take the same code path as the named
            // colours.
            foreach (var name in new string[] { null }.Concat(StartPageItem.FavoriteColors.Keys))
            {
                // The current choice gets a border of 2. The transparent no-colour swatch
                // otherwise gets 1, so it stays visible, and the other swatches get none. For an
                // item without a colour, ColorName is null, so the first swatch matches and gets
                // 2. Tooltip keys are StartPage_ColorNone, or StartPage_Color followed by the
                // colour name.
                var swatch = new Border
                {
                    Width = 16,
                    Height = 16,
                    CornerRadius = new CornerRadius(2),
                    Margin = new Thickness(0, 0, 6, 0),
                    Cursor = Cursors.Hand,
                    Background = name == null ? Brushes.Transparent : new SolidColorBrush(StartPageItem.FavoriteColors[name]),
                    BorderBrush = (Brush)((FrameworkElement)Content).FindResource("InkMuted"),
                    BorderThickness = new Thickness(name == item.ColorName ? 2 : name == null ? 1 : 0),
                    ToolTip = (name == null ? "StartPage_ColorNone" : "StartPage_Color" + name).Translate()
                };
                // A Border raises no Click, so the mouse-up on the swatch acts instead. The menu
                // closes first, then the choice is stored through SaveFavorites, with null
                // standing for the no-colour swatch.
                swatch.MouseLeftButtonUp += (_, _) =>
                {
                    menu.IsOpen = false;
                    SaveFavorites(() => Model.SetFavoriteColor(item, name));
                };
                row.Children.Add(swatch);
            }

            return row;
        }

        /// <summary>
        /// Starts a program, document or web address through the shell; UseShellExecute lets a URL
        /// open in the default browser. Null arguments become an empty string, and start failures
        /// are logged, never thrown.
        /// </summary>
        private static void Start(string file, string arguments = null)
        {
            try
            {
                Process.Start(new ProcessStartInfo(file, arguments ?? string.Empty) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Write($"Start page could not start '{file}'.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Asks for a folder through the shared folder dialog, owned by this page's window. An
        /// empty or null result counts as cancelled and changes nothing.
        /// </summary>
        private void AddFolder()
        {
            var folder = telretia.Core.Helper.FileDialogHelper.SelectFolder("StartPageFolder", "StartPage_AddFolder", "", Window.GetWindow(this));
            if (!string.IsNullOrEmpty(folder)) ChangeFolders(folders => folders.Add(folder));
        }

        /// <summary>
        /// Applies an edit to the stored folder list, then reloads the model's folders and
        /// refreshes the index so searches cover the new set. A failure is only logged: no toast is
        /// shown, and the steps after the failing one are skipped.
        /// </summary>
        private void ChangeFolders(Action<List<string>> change)
        {
            try
            {
                StartPageStore.ChangeFolders(change);
                Model.LoadFolders();
                StartPageHost.RefreshIndex();
            }
            catch (Exception ex)
            {
                Logger.Write("Start page folder list could not be saved.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
            }
        }

        // Each column carries its sort key as header Tag, a bound sort arrow and a translated header.
        private static string MixedColumns { get { return Columns(NameColumn, TextColumn("Modified", "ModifiedText"), TextColumn("Type", "TypeText"), TextColumn("Size", "SizeText"), VersionColumn); } }
        /// <summary>
        /// The folder view adds creation date and owner to the shared columns. Modified, Type and
        /// Size keep the same sort keys as in the mixed view.
        /// </summary>
        private static string FileColumns { get { return Columns(NameColumn, TextColumn("Created", "CreatedText"), TextColumn("Modified", "ModifiedText"), TextColumn("Type", "TypeText"), TextColumn("Size", "SizeText"), TextColumn("Owner", "Owner"), VersionColumn); } }
        /// <summary>
        /// The cloud view replaces type and size with who modified the file and its publish status,
        /// date and author.
        /// </summary>
        private static string CloudColumns { get { return Columns(NameColumn, TextColumn("Modified", "ModifiedText"), TextColumn("ModifiedBy", "ModifiedBy"), PublishStatusColumn, TextColumn("Published", "PublishedText"), TextColumn("PublishedBy", "PublishedBy"), VersionColumn); } }
        /// <summary>
        /// The name column reuses NameCell, whose location line depends on the ListView Tag.
        /// </summary>
        private static string NameColumn { get { return Column("Name", @"<ContentControl Content=""{Binding}"" ContentTemplate=""{StaticResource NameCell}"" Focusable=""False"" />"); } }
        /// <summary>
        /// The version column shows the full badge set: version, cloud, worksharing and moved
        /// central.
        /// </summary>
        private static string VersionColumn { get { return Column("Version", @"<ContentControl Content=""{Binding}"" ContentTemplate=""{StaticResource BadgesTemplate}"" Focusable=""False"" VerticalAlignment=""Center"" />"); } }
        /// <summary>
        /// The publish status is shown in the folder colour while IsPublishPending is true.
        /// </summary>
        private static string PublishStatusColumn { get { return Column("PublishStatus", @"<TextBlock Text=""{Binding PublishStatusText}"">
  <TextBlock.Style>
    <Style TargetType=""TextBlock"" BasedOn=""{StaticResource Cell}"">
      <Style.Triggers><DataTrigger Binding=""{Binding IsPublishPending}"" Value=""True""><Setter Property=""Foreground"" Value=""{StaticResource FolderBrush}"" /></DataTrigger></Style.Triggers>
    </Style>
  </TextBlock.Style>
</TextBlock>"); } }
        /// <summary>
        /// A plain text cell bound to one property, with the sort key passed separately because the
        /// shown text and the sort key differ; for example, ModifiedText is sorted by Modified.
        /// </summary>
        private static string TextColumn(string sort, string property) { return Column(sort, @"<TextBlock Text=""{Binding " + property + @"}"" Style=""{StaticResource Cell}"" />"); }
        /// <summary>
        /// Wraps column markup in a GridView whose headers use the ColumnHeader style. That style
        /// widens the padding of the Name header and hides the gripper on padding headers.
        /// </summary>
        private static string Columns(params string[] columns) { return @"<GridView ColumnHeaderContainerStyle=""{StaticResource ColumnHeader}"">" + string.Concat(columns) + "</GridView>"; }
        /// <summary>
        /// Emits one column with automatic width, so FitColumns treats it as auto. The sort key
        /// goes into the header Tag for OnClick, into the translation token of the header text,
        /// which the constructor replaces, and into the SortGlyphs index binding. Example:
        /// TextColumn("Size", "SizeText") yields Tag Size, header text [[StartPage_ColumnSize]], an
        /// arrow bound to SortGlyphs[Size] and a cell bound to SizeText.
        /// </summary>
        private static string Column(string sort, string cell)
        {
            return @"<GridViewColumn Width=""Auto"">
  <GridViewColumn.Header>
    <GridViewColumnHeader Tag=""" + sort + @""">
      <StackPanel Orientation=""Horizontal"">
        <TextBlock Text=""[[StartPage_Column" + sort + @"]]"" />
        <TextBlock Style=""{StaticResource SortArrow}"" Text=""{Binding DataContext.SortGlyphs[" + sort + @"], RelativeSource={RelativeSource AncestorType=ListView}}"" />
      </StackPanel>
    </GridViewColumnHeader>
  </GridViewColumn.Header>
  <GridViewColumn.CellTemplate><DataTemplate>" + cell + "</DataTemplate></GridViewColumn.CellTemplate>\n</GridViewColumn>";
        }
    }
}
