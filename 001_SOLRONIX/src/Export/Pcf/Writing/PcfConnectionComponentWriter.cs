/*
 * Writes the PCF text for a non-welded joint at one connector: a bolt set and an optional gasket
 * for flanged joints, or a gasket and a clamp for clamped joints. Build chooses the layout from
 * the component's PersistedTypeId. Each block gets point lines from PcfPointWriter, then the
 * component's supplementary attributes for that part type, indented by four spaces. ItemCode and
 * description lines are added last, using numbers from the shared material registry. The caller
 * gets back a fresh StringBuilder that it can append wherever it needs.
 */
using System;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using SOLRONIX.Configuration;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Export.Pcf.Formatting;
using SOLRONIX.Export.Pcf.State;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Infrastructure.Localization;

namespace SOLRONIX.Export.Pcf.Writing
{
    /// <summary>
    /// Builds the PCF text for a non-welded connection between two pipes (flange bolts, or a clamp grip).
    /// </summary>
    internal sealed class PcfConnectionComponentWriter
    {
        /// <summary>
        /// Turns connector origins into output-space point lines and snaps them to points that were
        /// collected earlier.
        /// </summary>
        private readonly PcfPointWriter _points;
        /// <summary>
        /// Gives every distinct description one item code, so the same bolt or gasket description
        /// always gets the same number as other users of this registry instance.
        /// </summary>
        private readonly PcfMaterialRegistry _materials;

        internal PcfConnectionComponentWriter(PcfPointWriter points, PcfMaterialRegistry materials)
        {
            _points = points;
            _materials = materials;
        }

        /// <summary>
        /// Any type id other than "Flanged" or "Clamped" throws, so an unknown connection stops the
        /// build instead of leaving it out silently.
        /// </summary>
        internal StringBuilder Build(Connector connector, ConnectionComponent component)
        => component.PersistedTypeId switch
        {
            "Flanged" => BuildFlanged(connector, component),
            "Clamped" => BuildClamped(connector, component),
            _         => throw new NotSupportedException(
                             LocalizationService.GetString("Error_Message_UnsupportedConnectionType", component.PersistedTypeId))
        };

        /// <summary>A bolt set plus a gasket.</summary>
        private StringBuilder BuildFlanged(Connector connector, ConnectionComponent component)
        {
            StringBuilder text = new();

            text.AppendLine("BOLT");
            // The XYZ overload is called without a radius, so the bolt line is formatted with
            // radius 0 and bore 0.
            text.AppendLine(_points.Format(connector.Origin, PcfPointType.Coordinates));
            // ITEM-DESCRIPTION is left out here because AppendMaterials writes it as the ITEM-CODE
            // and DESCRIPTION pair.
            foreach (var extension in component.SupplementaryAttributes.Where(a => a.ComponentType == "BOLT"))
            {
                if (extension != null && !string.IsNullOrEmpty(extension.Validator.Input)
                    && extension.Name != "ITEM-DESCRIPTION")
                {
                    text.AppendLine("    " + extension.Name + " " + extension.Validator.Input);
                }
            }
            AppendMaterials(component, text, "BOLT");

            //GASKET between the flanges
            foreach (var extension in component.SupplementaryAttributes.Where(a => a.ComponentType == "GASKET"))
            {
                // A gasket block is written once for each GASKET ITEM-DESCRIPTION attribute that
                // has input; if there is none, the flanged joint gets a bolt block only.
                if (extension != null && !string.IsNullOrEmpty(extension.Validator.Input)
                    && extension.Name == "ITEM-DESCRIPTION" && !string.IsNullOrEmpty(extension.Validator.Input))
                {
                    text.AppendLine("GASKET");
                    // Both end points are the connector origin, so the gasket has zero length and
                    // bore 0, because no radius is passed.
                    text.AppendLine(_points.Format(connector.Origin, PcfPointType.EndPoint));
                    text.AppendLine(_points.Format(connector.Origin, PcfPointType.EndPoint));

                    // The inner loop lists every gasket attribute again, so each gasket block
                    // carries the same attribute lines.
                    foreach (var ext in component.SupplementaryAttributes.Where(a => a.ComponentType == "GASKET"))
                    {
                        if (ext != null && !string.IsNullOrEmpty(ext.Validator.Input)
                            && ext.Name != "ITEM-DESCRIPTION")
                        {
                            text.AppendLine("    " + ext.Name + " " + ext.Validator.Input);
                        }
                    }
                    AppendMaterials(component, text, "GASKET");
                }
            }

            return text;
        }

        /// <summary>A gasket ring plus a clamp.</summary>
        private StringBuilder BuildClamped(Connector connector, ConnectionComponent component)
        {
            StringBuilder text = new();

            //GASKET
            text.AppendLine("GASKET");
            // Unlike the flanged case, the clamped gasket is always written and carries the
            // connector radius, so its bore matches the pipe.
            text.AppendLine(_points.Format(connector.Origin, PcfPointType.EndPoint, radius: connector.Radius));
            text.AppendLine(_points.Format(connector.Origin, PcfPointType.EndPoint, radius: connector.Radius));

            foreach (var extension in component.SupplementaryAttributes.Where(a => a.ComponentType == "GASKET"))
            {
                if (extension != null && !string.IsNullOrEmpty(extension.Validator.Input)
                    && extension.Name != "ITEM-DESCRIPTION")
                {
                    text.AppendLine("    " + extension.Name + " " + extension.Validator.Input);
                }
            }
            AppendMaterials(component, text, "GASKET");

            //CLAMP
            text.AppendLine("CLAMP");
            // The clamp has a single end point at the connector and a fixed SKEY of CLMP, followed
            // by its CLAMP attributes.
            text.AppendLine(_points.Format(connector.Origin, PcfPointType.EndPoint));
            text.AppendLine("    SKEY CLMP ");
            foreach (var extension in component.SupplementaryAttributes.Where(a => a.ComponentType == "CLAMP"))
            {
                if (extension != null && !string.IsNullOrEmpty(extension.Validator.Input)
                    && extension.Name != "ITEM-DESCRIPTION")
                {
                    text.AppendLine("    " + extension.Name + " " + extension.Validator.Input);
                }
            }
            AppendMaterials(component, text, "CLAMP");

            return text;
        }

        /// <summary>
        /// Writes the item code and description of the component's ITEM-DESCRIPTION attribute, if any.
        /// </summary>
        private void AppendMaterials(ConnectionComponent component, StringBuilder stringBuilder, string componentType)
        {
            // Only the first ITEM-DESCRIPTION of the requested part type is used; if it is missing
            // or empty, no material lines are written.
            string description = component.SupplementaryAttributes
                .Where(supplementaryAttribute => supplementaryAttribute.Name == "ITEM-DESCRIPTION"
                    && supplementaryAttribute.ComponentType == componentType)
                .FirstOrDefault()?.Validator.Input;

            if (string.IsNullOrEmpty(description)) return;

            // For example, "Gasket DN50" registered after one other description gets "2", and
            // every later gasket with that text also gets "2".
            string itemCode = _materials.GetOrAddItemCode(description);

            stringBuilder.AppendLine("    ITEM-CODE " + itemCode);
            stringBuilder.AppendLine("    DESCRIPTION " + description);
        }
    }
}
