/*
 * Wraps a start-page entry as a bindable tile whose shown facts are computed on read. These facts
 * are the icon, type group, tooltip, version hints, size, dates, publish state, favourite colour,
 * click heat and preview. They come from the entry, or from its indexed copy once one is set.
 * Changes arrive through the internal setters, SetFavorite and RefreshInfo. Because computed
 * properties never notify by themselves, these raise change notices for the changed value and for
 * every property computed from it. Favourite rows group tiles in an observable collection, and
 * crumbs carry a name, a section and a folder entry for a breadcrumb trail.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using telretia.Core;

namespace telretia.Modules.StartPage
{
    public abstract class StartPageObservable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and raises PropertyChanged only when the default comparer sees a difference, and
        /// returns whether it did, so callers can use a true result to raise dependent properties.
        /// The name defaults to the calling member, so callers outside that property's setter pass
        /// it explicitly.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) 
                return false;
            field = value;
            Raise(name);
            return true;
        }
        protected void Raise([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // A single tile: a file or a folder, local or in the cloud.
    public sealed class StartPageItem : StartPageObservable
    {
        // Segoe MDL2 glyphs
        internal const string FolderGlyph="\uF12B";
        internal const string ProjectGlyph="\uE821";

        /// <summary>
        /// _isMissing gates CanOpen, and _isFavorite and _color are changed together only through
        /// SetFavorite.
        /// </summary>
        private bool _isFavorite,_isMissing;
        private string _color;
        private int _heat;
        private ImageSource _preview;

        /// <summary>
        /// Heat, preview, missing state, file count and folder time start at their defaults and are
        /// filled in later through the internal setters.
        /// </summary>
        internal StartPageItem(StartPageEntry entry,bool isFavorite,string color)
        {
            Entry=entry;
            _isFavorite=isFavorite;
            _color=color;
        }

        internal StartPageEntry Entry{get;}

        public string Name=>Entry.Name;
        public string Location=>Entry.Location;
        /// <summary>
        /// Takes the last non-empty segment of the location, split on either slash and then
        /// trimmed. For example, C:\Work\Tower\ gives Tower, while a null or empty location gives
        /// null.
        /// </summary>
        public string ParentName=>Entry.Location?.Split(new[]{'\\','/'},StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim();

        // Icon of the tile, by what it is
        public string KindGlyph
        {get
        {
            // Folders are checked before Kind, so a folder's Kind is never consulted.
            if(Entry.IsFolder)
            {
                // A cloud folder without a path is a cloud project.
                bool bare=Entry.IsCloudFolder&&Entry.FolderPath==null;
                return bare ? ProjectGlyph : FolderGlyph;
            }
            // Any kind other than the three listed falls to the default glyph.
            switch(Entry.Kind)
            {
                case StartPageFileKind.Family:return "\uE7B8";
                case StartPageFileKind.Template:return "\uE8F1";
                case StartPageFileKind.FamilyTemplate:return "\uE8B9";
                default:return "\uE8A5";
            }
        }}

        // For the per-type grid straps, regardless of how the tile looks
        public string KindGroup=>Entry.IsFolder
            ? (IsCloud ? "CloudFolder" : "Folder")
            : (Entry.Kind==StartPageFileKind.Family ? "Family" : Entry.Kind==StartPageFileKind.Template||Entry.Kind==StartPageFileKind.FamilyTemplate ? "Template" : "Project");

        // Tooltip for the icon
        public string TypeText=>(Entry.IsFolder
            ? Entry.IsCloudFolder ? (Entry.FolderPath==null ? "StartPage_TypeCloudProject" : "StartPage_TypeCloudFolder") : "StartPage_TypeFolder"
            : Entry.IsCloud ? "StartPage_TypeCloudModel" : "StartPage_Type"+Entry.Kind).Translate();

        /// <summary>
        /// Either the model flag or the folder flag makes a tile cloud, which is what KindGroup
        /// uses to pick CloudFolder.
        /// </summary>
        public bool IsCloud=>Entry.IsCloud||Entry.IsCloudFolder;
        public bool IsFolder=>Entry.IsFolder;

        // Anything that is a revit file has a version
        public bool HasVersion=>!Entry.IsFolder;

        public bool IsWorkshared=>Entry.Workshared==true;

        // The indexed copy of this local file; file facts come from it when present.
        internal StartPageEntry Indexed{get;set;}
        /// <summary>
        /// Falls back to the tile's own entry when no indexed copy has been set, so central,
        /// created and owner facts always have a source.
        /// </summary>
        internal StartPageEntry FileInfo=>Indexed??Entry;

        // Central model of a workshared file
        public bool IsCentralMoved=>FileInfo.IsCentralMoved;
        public string CentralPath=>FileInfo.CentralPath;

        /// <summary>
        /// A version of zero or less shows as "?", while a version of 23 shows as "23".
        /// </summary>
        public string VersionText=>Entry.RevitVersion>0 ? Entry.RevitVersion+"" : "?";

        public bool IsOlder=>Entry.VersionState==StartPageVersionState.Older;
        public bool IsNewer=>Entry.VersionState==StartPageVersionState.Newer;
        /// <summary>
        /// A newer file or a missing one cannot be opened, but an older one still can.
        /// </summary>
        public bool CanOpen=>!IsNewer&&!_isMissing;
        /// <summary>
        /// CanOpen is computed from this field, so it is raised whenever the value actually
        /// changes.
        /// </summary>
        public bool IsMissing{get=>_isMissing;internal set{if(Set(ref _isMissing,value)) Raise(nameof(CanOpen));}}
        internal int FileCount{get;set;}
        internal DateTime? FolderModified{get;set;}

        public bool IsEmpty{get;internal set;}

        /// <summary>
        /// The entry's own timestamp wins, and a folder without one falls back to the folder time
        /// set from outside.
        /// </summary>
        internal DateTime? Modified=>Entry.Modified??FolderModified;
        /// <summary>
        /// Converts to local time and formats with the current culture's short general pattern; a
        /// null time gives an empty string.
        /// </summary>
        public string ModifiedText=>Modified?.ToLocalTime().ToString("g")??string.Empty;
        public string CreatedText=>FileInfo.Created?.ToLocalTime().ToString("g")??string.Empty;
        // Publish state: when the model was last published, and whether it has changed since.
        public string PublishedText=>Entry.Published?.ToLocalTime().ToString("g")??string.Empty;
        /// <summary>
        /// With a publish date but no modified date the lifted comparison is false, so the status
        /// reads current. IsPublishPending agrees, since it needs both dates.
        /// </summary>
        public string PublishStatusText=>Entry.Published!=null
            ? (Entry.Modified>Entry.Published?"StartPage_PublishPending":"StartPage_PublishCurrent").Translate()
            : string.Empty;
        public bool IsPublishPending=>Entry.Modified is DateTime m && Entry.Published is DateTime p && m>p;
        public string Owner => FileInfo.Owner;
        public string ModifiedBy=>Entry.ModifiedBy;
        public string PublishedBy=>Entry.PublishedBy;

        public string SizeText
        {get
        {
            // For folders this cell shows the file count instead, and it is empty when the count
            // is zero.
            if(Entry.IsFolder) return FileCount>0 ? "StartPage_FileCount".Translate(FileCount) : string.Empty;
            // Rounds bytes up to whole kilobytes with the culture's grouping. For example, 1,500
            // bytes is 1.46 KB, which rounds up to "2 KB", and 2,500,000 bytes gives "2,442 KB".
            return Entry.Size>0 ? string.Format("{0:N0} KB",System.Math.Ceiling(Entry.Size/1024.0)) : string.Empty;
        }}

        public string Hint
        {get
        {
            // VersionState decides which message applies, with newer tested first. The file's
            // version and StartPageStore.CurrentVersion only fill the message text.
            if(IsNewer) return "StartPage_VersionNewer".Translate(Entry.RevitVersion,StartPageStore.CurrentVersion);
            if(IsOlder) return "StartPage_VersionOlder".Translate(Entry.RevitVersion,StartPageStore.CurrentVersion);
            return string.Empty;
        }}
        public bool HasHint=>IsOlder||IsNewer;

        public bool IsFavorite=>_isFavorite;
        internal string ColorName=>_color;

        // Preset colours, so they behave the same whatever theme they are on
        internal static readonly IReadOnlyDictionary<string,Color> FavoriteColors=new Dictionary<string,Color>
        {
            {"Red",Color.FromRgb(229,83,75)},
            {"Orange",Color.FromRgb(224,130,61)},
            {"Yellow",Color.FromRgb(217,181,38)},
            {"Green",Color.FromRgb(87,171,90)},
            {"Blue",Color.FromRgb(74,144,217)},
            {"Purple",Color.FromRgb(154,107,216)},
            {"Pink",Color.FromRgb(214,107,168)}
        };

        // The heat levels, yellow to red
        static readonly Color[] HeatColors=
        {
            Color.FromRgb(217,161,59),
            Color.FromRgb(229,133,58),
            Color.FromRgb(232,103,60),
            Color.FromRgb(240,72,62)
        };

        // Solid for the selected tile, a wash behind the rest
        public Brush ColorBrush=>ColorWithAlpha(255);
        /// <summary>
        /// Alpha 64 of 255 is about a quarter opacity. Both brushes are null when no known colour
        /// name is set, and that is what HasColor tests.
        /// </summary>
        public Brush TintBrush=>ColorWithAlpha(64);
        public bool HasColor=>ColorBrush!=null;

        // HeatScore is the running value, HeatCount the clicks it was built from.
        internal double HeatScore{get;set;}
        /// <summary>
        /// Heat is set through its own internal setter and is not computed from these two values
        /// here. HeatCount feeds only the tooltip.
        /// </summary>
        internal int HeatCount{get;set;}
        /// <summary>
        /// The brushes read HeatColors at Heat minus one, so levels 1 to 4 map to the four colours
        /// and 0 gives null brushes. This is why the three names are raised together with Heat.
        /// </summary>
        public int Heat {get=>_heat;internal set{if (Set(ref _heat,value)){foreach(var p in new[]{nameof(HasHeat),nameof(HeatBrush),nameof(HeatTint)}) Raise(p);}}}
        public bool HasHeat=>_heat>0;
        public Brush HeatBrush=>_heat>0 ? new SolidColorBrush(HeatColors[_heat-1]) : null;
        /// <summary>
        /// Fades horizontally from the heat colour at alpha 0x12 times the level down to fully
        /// transparent at 60% of the width. For example, level 3 starts at alpha 54.
        /// </summary>
        public Brush HeatTint=>_heat>0 ? new LinearGradientBrush(HeatColor((byte)(0x12*_heat)),HeatColor(0),new System.Windows.Point(0,.5),new System.Windows.Point(.6,.5)) : null;
        Color HeatColor(byte alpha) => Color.FromArgb(alpha,HeatColors[_heat-1].R,HeatColors[_heat-1].G,HeatColors[_heat-1].B);

        public string HeatTooltip=>"StartPage_HeatTooltip".Translate(HeatCount);

        // Files only, on disc
        internal bool CanPreview=>!Entry.IsFolder&&!Entry.IsCloud&&Entry.Path!=null;
        /// <summary>
        /// HasPreview is computed from the preview, so it is raised whenever the preview changes.
        /// </summary>
        public ImageSource Preview {get=>_preview;internal set{if (Set(ref _preview,value)) Raise(nameof(HasPreview));}}
        public bool HasPreview=>_preview!=null;

        Brush ColorWithAlpha(byte alpha)
        {
            Color c;
            // A null or unknown colour name yields no brush, so a favourite whose name is not in
            // FavoriteColors shows uncoloured.
            if(_color==null||!FavoriteColors.TryGetValue(_color,out c)) return null;
            return new SolidColorBrush(Color.FromArgb(alpha,c.R,c.G,c.B));
        }

        // The worksharing, the version and the open-state change once the file has been read
        internal void RefreshInfo()
        {
            // Call this after the entry or its indexed copy has been updated in place, because
            // these computed properties have no setters that would notify.
            foreach(var p in new[]{nameof(IsWorkshared),nameof(VersionText),nameof(IsOlder),nameof(IsNewer),nameof(CanOpen),nameof(Hint),nameof(HasHint),nameof(IsCentralMoved),nameof(CentralPath),nameof(CreatedText),nameof(Owner)}) Raise(p);
        }

        internal void SetFavorite(bool favorite,string color)
        {
            // Unfavouriting clears the colour, so ColorBrush and TintBrush become null. The brush
            // names are raised only when the colour actually changes, not when only the flag does.
            Set(ref _isFavorite,favorite,nameof(IsFavorite));
            if(Set(ref _color,favorite ? color : null,nameof(ColorName))) foreach(var p in new[]{nameof(ColorBrush),nameof(TintBrush),nameof(HasColor)}) Raise(p);
        }
    }

    // One row of the favourites.
    public sealed class StartPageFavoriteRow
    {
        /// <summary>
        /// The collection is created once and is read-only, so bindings keep the same instance
        /// while tiles are added or removed.
        /// </summary>
        public ObservableCollection<StartPageItem> Items{get;}=new ObservableCollection<StartPageItem>();
    }

    public sealed class StartPageCrumb
    {
        /// <summary>
        /// A crumb cannot change once built, so a changed trail needs new crumbs. Section zero is
        /// the only value for which HasChildren reports false.
        /// </summary>
        internal StartPageCrumb(string name,int section,StartPageEntry folder)
        {
            Name=name;Section=section;Folder=folder;
        }
        public string Name{get;}
        internal int Section{get;}
        internal StartPageEntry Folder{get;}
        public bool HasChildren=>Section!=StartPageViewModel.StartSection;
    }
}
