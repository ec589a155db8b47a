/*
 * Holds process-wide add-in state as static properties: fixed add-in identity values, Revit
 * session and machine details captured once, local folder paths, and the current Revit context.
 * Initialize stores the controlled application, reads session, system and assembly details, and
 * creates the local folders. SetContext refreshes the application, window handle, active document,
 * view and family flag from a live UIApplication. ClearContext resets all of those to null, zero
 * or false. Every value is shared, so it reflects whichever of these calls ran last.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using telretia.Core.Helper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace telretia.Core;

/// <summary>
/// A class containing properties and methods for global project data.
/// </summary>
internal static class Globals
{
    #region Context

    /// <summary>
    /// These three are set together by SetContext from the active UI document. They are null when
    /// no document is open or after ClearContext, and their setters also allow direct assignment
    /// from elsewhere.
    /// </summary>
    internal static Document CurrentDocument { get; set; } = null;
    internal static View CurrentView { get; set; } = null;
    internal static UIDocument CurrentUIDocument { get; set; } = null;

    #endregion Context

    #region Control Properties

    /// <summary>
    /// UIConApp is assigned only by Initialize; SetContext doesn't restore it, so after
    /// ClearContext it stays null until Initialize runs again.
    /// </summary>
    internal static UIControlledApplication UIConApp { get; private set; } = null;
    internal static UIApplication UIApp { get; private set; } = null;
    internal static Autodesk.Revit.ApplicationServices.Application App { get; private set; } = null;

    #endregion Control Properties

    #region Revit Properties

    /// <summary>
    /// The product name of the current session of Revit, e.g. Autodesk Revit.
    /// </summary>
    internal static string RevitProduct { get; private set; }

    /// <summary>
    /// The name of the current version and language of Revit, e.g. Autodesk Revit 2021 (English).
    /// </summary>
    internal static string RevitVersionName { get; private set; }

    /// <summary>
    /// The version of the current session of Revit as a string, e.g. 2021.
    /// </summary>
    internal static string RevitVersionNumber { get; private set; }

    /// <summary>
    /// The subversion of the current session of Revit as a string, e.g. 1.
    /// </summary>
    internal static string RevitSubVersionNumber { get; private set; }

    /// <summary>
    /// The build number of the current session of Revit, e.g. 20200925_1440(x64).
    /// </summary>
    internal static string RevitVersionBuild { get; private set; }

    /// <summary>
    /// The language of the current session of Revit, e.g. English-USA.
    /// </summary>
    internal static LanguageType RevitLanguage { get; private set; }

    /// <summary>
    /// The user's Revit username.
    /// </summary>
    internal static string RevitUserName { get; private set; }

    /// <summary>
    /// The user's login id.
    /// </summary>
    internal static string RevitLoginUserId { get; private set; }

    #endregion Revit Properties

    #region Machine Properties

    /// <summary>
    /// The name of the machine.
    /// </summary>
    internal static string MachineName { get; private set; }

    /// <summary>
    /// The version of the operation system, e.g. Windows 11
    /// </summary>
    internal static string OsVersion { get; private set; }

    /// <summary>
    /// The Windows sign-in name.
    /// </summary>
    internal static string UserName { get; private set; }

    /// <summary>
    /// The uptime of the PC in a human-readable format, e.g. 1 days and 4 hours since last restart
    /// </summary>
    internal static string SystemUptimeString { get; private set; }

    /// <summary>
    /// The processor name, e.g. AMD Ryzen 7 5700G with Radeon Graphics
    /// </summary>
    internal static string ProcessorName { get; private set; }

    /// <summary>
    /// The installed RAM in GB, e.g. 32 GB
    /// </summary>
    internal static string SystemRamString { get; private set; }

    /// <summary>
    /// The free space on the C drive in GB, e.g. 100.12 GB
    /// </summary>
    internal static string CDriveFreeSpaceString { get; private set; }

    /// <summary>
    /// The installed graphics cards, e.g. NVIDIA RTX 3080, Intel(R) UHD Graphics
    /// </summary>
    internal static string GraphicsAdaptersString { get; private set; }

    #endregion Machine Properties

    #region SOLRONIX Properties

    /// <summary>
    /// Mirrors CurrentDocument.IsFamilyDocument as of the last SetContext, and is false when no
    /// document was active.
    /// </summary>
    internal static bool IsFamilyDocument { get; set; } = false;
    /// <summary>
    /// Full path of the loaded add-in assembly, set in Initialize and written to the log by
    /// DocumentIdentifierService.
    /// </summary>
    public static string AssemblyPath { get; internal set; }
    /// <summary>
    /// Stays IntPtr.Zero until Initialize or SetContext runs and returns to zero after
    /// ClearContext, so zero means no Revit window handle is known.
    /// </summary>
    internal static IntPtr MainWindowHandle { get; private set; } = IntPtr.Zero;
    public static string SessionStartTimeString { get; internal set; }
    public static string DotNetRuntime { get; internal set; }
    public static string UiCulture { get; internal set; }

    #endregion SOLRONIX Properties

    #region Add-in Properties

    internal static string AddinVendorName { get; private set; } = "CalreTor Germany GmbH";
    internal static string AddinLongProductName { get; private set; } = "RX Toolbox";
    internal static string AddinInternalName { get; private set; } = "telretia";
    internal static string AddinProductName { get; private set; } = "R2X";
    internal static string AddinDescription { get; private set; } = "RX Toolbox Add-in";
    /// <summary>
    /// Read from the executing assembly's version when Globals is first used; it is null if the
    /// assembly name has no version.
    /// </summary>
    internal static string AddinVersionNumber { get; private set; } = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
    /// <summary>
    /// AddinId and AddinVendorId are written into the document identifier schema as its application
    /// GUID and vendor id. Changing either changes which add-in may read or write identities
    /// already stored in documents.
    /// </summary>
    internal static Guid AddinId { get; private set; } = new Guid("52B1E615-9852-4101-B413-2B7E2DFFC036");
    internal static string AddinVendorId { get; private set; } = "rx-design.de";
    internal static string AddinTabName { get; private set; } = "RX Toolbox";
    internal static string AddinRibbonPanelName { get; private set; } = "RX Toolbox";
    internal static string AddinMainNameSpace { get; private set; } = "telretia";
    /// <summary>
    /// These folder paths stay empty strings until Initialize runs to the end. They are not set
    /// when uiApp or its Application is null.
    /// </summary>
    internal static string AddinBaseDirectory { get; private set; } = string.Empty;
    internal static string AddinLogDirectory { get; private set; } = string.Empty;
    internal static string AddinSettingsDirectory { get; private set; } = string.Empty;
    internal static string AddinDebugDirectory { get; private set; } = string.Empty;
    internal static string ModuleDirectory_LRPS { get; private set; } = string.Empty;
    internal static string ModuleDirectory_DialogHandler { get; private set; } = string.Empty;
    internal static string ModuleDirectory_DocumentEditHistory { get; private set; } = string.Empty;
    internal static LogLevel LogLevelDebug { get; private set; } = LogLevel.Debug;
    internal static LogLevel LogLevelRelease { get; private set; } = LogLevel.Info;
    internal static bool OpenLogExpert { get; private set; } = false;
    internal static bool KillLogExpertInstances { get; private set; } = true;
    internal static int MaxLogFiles { get; private set; } = 10;
    internal static int MaxUnattendedLogFiles { get; private set; } = 1000;

    #endregion Add-in Properties

    #region Methods

    /// <summary>
    /// Initializes global properties for the add-in and Revit session.
    /// </summary>
    internal static void Initialize(UIControlledApplication uiApp, UIApplication context = null)
    {
        // With no controlled application nothing is stored, so all session, machine and folder
        // properties keep their defaults.
        if (uiApp == null)
        {
            return;
        }

        UIConApp = uiApp;
        // When no UIApplication is passed in, one is taken from a newly created
        // RibbonItemEventArgs.
        UIApp = context ?? new RibbonItemEventArgs().Application;

        App = UIApp.Application;
        // Returning here leaves UIConApp and UIApp set, but every session, machine and path
        // property unset.
        if (App == null)
        {
            return;
        }

        // Revit session properties
        RevitProduct = App.Product.ToString();
        RevitVersionName = App.VersionName;
        RevitVersionNumber = App.VersionNumber;
        RevitSubVersionNumber = App.SubVersionNumber;
        RevitVersionBuild = App.VersionBuild;
        RevitLanguage = App.Language;
        RevitUserName = App.Username;
        RevitLoginUserId = App.LoginUserId;
        // MachineName and UserName come from the process environment, not from Revit, unlike
        // RevitUserName and RevitLoginUserId above.
        MachineName = Environment.MachineName;
        OsVersion = SystemInfoHelper.GetReadableOsVersion();
        UserName = Environment.UserName;
        // Local time when Initialize ran, as year-month-day followed by 24-hour time with seconds.
        SessionStartTimeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        DotNetRuntime = SystemInfoHelper.GetDotNetRuntimeDescription();
        // Culture name plus English name, e.g. de-DE (German (Germany)).
        UiCulture = CultureInfo.CurrentUICulture.Name + " (" + CultureInfo.CurrentUICulture.EnglishName + ")";

        // System properties
        SystemUptimeString = SystemInfoHelper.GetPcUptimeString();
        // These machine details come from SystemInfoHelper as ready-made strings and are read only
        // once. Later changes, such as uptime or free disk space, are not reflected.
        ProcessorName = SystemInfoHelper.GetProcessorName();
        SystemRamString = SystemInfoHelper.GetInstalledMemoryInGb();
        CDriveFreeSpaceString = SystemInfoHelper.GetDriveCFreeSpaceString();
        GraphicsAdaptersString = SystemInfoHelper.GetGraphicsCardList();

        // Assembly Path
        AssemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

        // Taken from the same UIApplication used for App; SetContext refreshes it later.
        MainWindowHandle = UIApp.MainWindowHandle;

        // Set up add-in storage paths
        AddinBaseDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AddinInternalName);
        Directory.CreateDirectory(AddinBaseDirectory);
        AddinLogDirectory = Path.Combine(AddinBaseDirectory, "Logs");
        Directory.CreateDirectory(AddinLogDirectory);
        AddinSettingsDirectory = Path.Combine(AddinBaseDirectory, "Settings");
        Directory.CreateDirectory(AddinSettingsDirectory);
        ModuleDirectory_LRPS = Path.Combine(AddinBaseDirectory, "LRPS");
        Directory.CreateDirectory(ModuleDirectory_LRPS);
        ModuleDirectory_DialogHandler = Path.Combine(AddinBaseDirectory, "DialogHandler");
        Directory.CreateDirectory(ModuleDirectory_DialogHandler);
        ModuleDirectory_DocumentEditHistory = Path.Combine(AddinBaseDirectory, "DocumentEditHistory");
        Directory.CreateDirectory(ModuleDirectory_DocumentEditHistory);
    }

    /// <summary>
    /// Precondition: application must not be null, because its members are read without a check.
    /// ActiveUIDocument is null when no document is open, which leaves the document, view and
    /// family flag at null and false.
    /// </summary>
    internal static void SetContext(UIApplication application)
    {
        UIApp = application;
        App = application.Application;
        MainWindowHandle = application.MainWindowHandle;
        CurrentUIDocument = application.ActiveUIDocument;
        CurrentDocument = CurrentUIDocument?.Document;
        CurrentView = CurrentUIDocument?.ActiveView;
        IsFamilyDocument = CurrentDocument?.IsFamilyDocument ?? false;
    }

    /// <summary>
    /// Resets the same state SetContext fills, plus UIConApp. Machine, session, add-in and folder
    /// properties are kept.
    /// </summary>
    internal static void ClearContext()
    {
        CurrentView = null;
        CurrentDocument = null;
        CurrentUIDocument = null;
        UIApp = null;
        UIConApp = null;
        App = null;
        MainWindowHandle = IntPtr.Zero;
        IsFamilyDocument = false;
    }

    #endregion Methods

    /// <summary>
    /// Maps a Revit product version and sub-version number to the linked Dynamo Core package version.
    /// Keys use the format "&lt;Major&gt;.&lt;SubVersionNumber&gt;".
    /// To add a new Revit version, simply add a new entry here.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> DynamoCoreByRevitVersion =
        new Dictionary<string, string>
        {
            { "2021.0",   "2.5.2.7915"  },
            { "2021.1",   "2.6.1.8786"  },
            { "2022.0",   "2.10.1.3976" },
            { "2022.1",   "2.12.0.5650" },
            { "2022.1.5", "2.12.1.8246" },
            { "2023.0",   "2.13.1.3887" },
            { "2023.1",   "2.16.1.2727" },
            { "2023.1.3", "2.16.2.5624" },
            { "2024.0",   "2.17.0.3472" },
            { "2024.0.2", "2.17.1.4055" },
            { "2024.1",   "2.18.1.5096" },
            { "2024.2",   "2.19.3.6394" },
            { "2025.0",   "3.0.3.7597"  },
            { "2025.1",   "3.0.3.7597"  },
            { "2025.2",   "3.2.1.5366"  },
            { "2025.4",   "3.3.0.0"     },
            { "2026.0",   "3.4.1.7055"  },
            { "2026.1",   "3.5.0.8297"  },
            { "2026.2",   "3.5.2.8914"  },
            { "2026.3",   "3.6.0.9395"  },
            { "2026.4",   "3.6.1.9595"  },
            { "2027.0",   "4.0.2"       },
            { "2027.3",   "4.2.1"       },
        };
}
