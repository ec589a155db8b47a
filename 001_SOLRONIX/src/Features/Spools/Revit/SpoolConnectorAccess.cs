/*
 * Returns an element's connector manager: directly for MEP curves such as pipes, through the MEP
 * model for family instances, and null for anything else or for instances without an MEP model.
 */
using Autodesk.Revit.DB;

namespace SOLRONIX.Features.Spools.Revit;

internal static class SpoolConnectorAccess
{
    public static ConnectorManager? GetConnectorManager(Element element)
    {
        if (element is MEPCurve mepCurve)
        {
            return mepCurve.ConnectorManager;
        }

        if (element is FamilyInstance familyInstance && familyInstance.MEPModel is not null)
        {
            return familyInstance.MEPModel.ConnectorManager;
        }

        return null;
    }
}
