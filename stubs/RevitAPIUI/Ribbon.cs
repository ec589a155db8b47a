// Stand-in for Autodesk RevitAPIUI (host program, not served by any registry): ribbon panels and
// buttons, kept as plain objects so a caller can list what an add-in created.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public enum RibbonItemType { PushButton, PulldownButton, SplitButton, ToggleButton, RadioButtonGroup, ComboBox, ComboBoxMember, TextBox }

    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        public RibbonPanel(string name) { Name = name; Title = name; }
        public string Name { get; set; }
        public string Title { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public IList<RibbonItem> GetItems() => _items.ToList();

        public RibbonItem AddItem(RibbonItemData data)
        {
            if (_items.Any(i => i.Name == data.Name)) throw new Exceptions.ArgumentException("An item named " + data.Name + " already exists in panel " + Name + ".");
            var item = data.Create();
            _items.Add(item);
            RibbonRegistry.AddItem(this, item);
            return item;
        }

        /// <summary>
        /// The items are added one after another as ordinary panel items, each checked for a
        /// duplicate name by AddItem; Revit stacks them vertically in one column.
        /// </summary>
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b) => new[] { AddItem(a), AddItem(b) };
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b, RibbonItemData c) => new[] { AddItem(a), AddItem(b), AddItem(c) };
        /// <summary>
        /// This stub adds nothing, unlike Revit, which puts a separator between panel items, so
        /// GetItems shows no trace of it.
        /// </summary>
        public void AddSeparator() { }
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        // Images are kept in object fields so the class loads where WPF is absent (Mono).
        private object _toolTipImage;
        public ImageSource ToolTipImage { get => (ImageSource)_toolTipImage; set => _toolTipImage = value; }
        /// <summary>
        /// The help is dropped in this stub, unlike Revit, which keeps it as the item's contextual
        /// help.
        /// </summary>
        public void SetContextualHelp(ContextualHelp help) { }
        internal abstract RibbonItem Create();
    }

    public partial class ButtonData : RibbonItemData
    {
        public ButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        private object _image, _largeImage;
        public ImageSource Image { get => (ImageSource)_image; set => _image = value; }
        public ImageSource LargeImage { get => (ImageSource)_largeImage; set => _largeImage = value; }
        internal override RibbonItem Create() => new PushButton(this);
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text, assemblyName, className) { }
        public string AvailabilityClassName { get; set; }
    }

    public partial class ToggleButtonData : ButtonData
    {
        /// <summary>
        /// There is no Create override here, so this data builds a PushButton whose ItemType is
        /// PushButton, unlike Revit, which makes a ToggleButton.
        /// </summary>
        public ToggleButtonData(string name, string text, string assemblyName, string className) : base(name, text, assemblyName, className) { }
    }

    public partial class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text, null, null) { }
        internal override RibbonItem Create() => new PulldownButton(this);
    }

    public partial class SplitButtonData : PulldownButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
        internal override RibbonItem Create() => new SplitButton(this);
    }

    public partial class RibbonItem
    {
        protected RibbonItem(RibbonItemData data)
        {
            Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; LongDescription = data.LongDescription; _toolTipImage = data.ToolTipImage;
        }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        private object _toolTipImage;
        public ImageSource ToolTipImage { get => (ImageSource)_toolTipImage; set => _toolTipImage = value; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public virtual RibbonItemType ItemType => RibbonItemType.PushButton;
        public void SetContextualHelp(ContextualHelp help) { }
    }

    public partial class RibbonButton : RibbonItem
    {
        protected RibbonButton(ButtonData data) : base(data) { Image = data.Image; LargeImage = data.LargeImage; }
        private object _image, _largeImage;
        public ImageSource Image { get => (ImageSource)_image; set => _image = value; }
        public ImageSource LargeImage { get => (ImageSource)_largeImage; set => _largeImage = value; }
    }

    public partial class PushButton : RibbonButton
    {
        internal PushButton(ButtonData data) : base(data)
        {
            AssemblyName = data.AssemblyName; ClassName = data.ClassName; AvailabilityClassName = (data as PushButtonData)?.AvailabilityClassName;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }

    public partial class PulldownButton : RibbonButton
    {
        private readonly List<PushButton> _buttons = new List<PushButton>();
        internal PulldownButton(ButtonData data) : base(data) { }
        public override RibbonItemType ItemType => RibbonItemType.PulldownButton;
        public PushButton AddPushButton(PushButtonData data) { var b = new PushButton(data); _buttons.Add(b); RibbonRegistry.AddSubItem(this, b); return b; }
        /// <summary>
        /// This stub adds nothing; Revit inserts a separator in the pulldown list.
        /// </summary>
        public void AddSeparator() { }
        public IList<PushButton> GetItems() => _buttons.ToList();
    }

    public partial class SplitButton : PulldownButton
    {
        internal SplitButton(ButtonData data) : base(data) { }
        public override RibbonItemType ItemType => RibbonItemType.SplitButton;
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }

    public enum ContextualHelpType { None, Url, ChmFile, ContextId }

    public partial class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType type, string path) { HelpType = type; HelpPath = path; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }
}
