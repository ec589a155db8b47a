// Stand-in for Autodesk RevitAPI (host program, not served by any registry): built-in enumerations.
// Values are the names the code uses; numbers are the stand-in's own.
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Dimensions = -2000260, OST_IOSModelGroups = -2000095, OST_Mass = -2003400, OST_MechanicalEquipment = -2001140,
        OST_MultiCategoryTags = -2008031, OST_PipeAccessory = -2008055, OST_PipeCurves = -2008044, OST_PipeFitting = -2008049,
        OST_PipeInsulations = -2008122, OST_PlanRegion = -2000191, OST_ProjectBasePoint = -2001271, OST_RvtLinks = -2001352,
        OST_SectionBox = -2000301, OST_Viewers = -2000278,
        OST_Walls = -2000011, OST_Doors = -2000023, OST_Windows = -2000014, OST_GenericModel = -2000151, OST_Rooms = -2000160,
        OST_Views = -2000279, OST_Sheets = -2003100, OST_Materials = -2000700, OST_PointClouds = -2008077,
        OST_Assemblies = -2000267, OST_DuctCurves = -2008000, OST_Conduit = -2008132, OST_CableTray = -2008130,
        OST_PipeSegments = -2008163, OST_PipingSystem = -2008043, OST_Tags = -2005050, OST_TextNotes = -2000300,
        OST_Viewports = -2000510,
    }

    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106, ALL_MODEL_MARK = -1001203, ALL_MODEL_TYPE_NAME = -1002002,
        DESIGN_OPTION_ID = -1002003, DESIGN_OPTION_PARAM = -1002004, RBS_PIPE_DIAMETER_PARAM = -1140226,
        RBS_PIPE_OUTER_DIAMETER = -1140227, RBS_REFERENCE_INSULATION_TYPE = -1140228, SHEET_NAME = -1005101,
        SHEET_NUMBER = -1005102, STRUCTURAL_MATERIAL_PARAM = -1005103, SYMBOL_NAME_PARAM = -1002005,
        VIEWER_ANNOTATION_CROP_ACTIVE = -1005104, VIEWER_BOUND_FAR_CLIPPING = -1005105, VIEWER_BOUND_OFFSET_FAR = -1005106,
        VIEWPORT_ATTR_SHOW_LABEL = -1005107, VIEWPORT_DETAIL_NUMBER = -1005108, VIEW_BACK_CLIPPING = -1005109,
        VIEW_DESCRIPTION = -1005110, VIEW_PHASE = -1005111, VIEW_PHASE_FILTER = -1005112, VIS_GRAPHICS_FILTERS = -1005113,
        ELEM_FAMILY_PARAM = -1002110, ELEM_TYPE_PARAM = -1002051, ELEM_FAMILY_AND_TYPE_PARAM = -1002052,
        VIEW_NAME = -1005114, ELEM_CATEGORY_PARAM = -1140362,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }
    public enum ViewType
    {
        Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD, Schedule,
        DraftingView, DrawingSheet, Legend, Report, ProjectBrowser, SystemBrowser, CostReport, LoadsReport,
        PresureLossReport, PanelSchedule, ColumnSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal,
    }
    public enum WorksharingSaveAsOption { }
    public enum ModelUpdatesStatus { CurrentWithCentral, NotCurrentWithCentral, DeletedInCentral, UpdatedInCentral }
    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }
}
