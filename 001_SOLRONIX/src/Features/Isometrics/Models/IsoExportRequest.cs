/*
 * Carries one export or validation request from the pane to the handler. After checking, the
 * handler writes ValidationMessage, ValidationIssues and PcfWriteFailed back onto the request
 * before the pane callback.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace SOLRONIX.Features.Isometrics.Models
{
    public sealed class IsoExportRequest
    {
        public List<object> Items { get; set; }

        /// <summary>
        /// Each inner list is checked as one group; one group is written on its own, while several
        /// are combined into PcfPath.
        /// </summary>
        public List<List<Element>> ElementGroups { get; set; }

        public bool GenerateIso { get; set; }

        public bool OpenViewer { get; set; }

        public string JobName { get; set; }

        public string PcfPath { get; set; }

        public string IsoOutputFolder { get; set; }

        public string PnpIsoPath { get; set; }

        public string IsoConfigPath { get; set; }

        public string RegRoot { get; set; }

        public string ValidationMessage { get; set; }

        public bool PcfWriteFailed { get; set; }

        /// <summary>
        /// Starts as an empty list, so readers get an empty list rather than null before any
        /// validation has run.
        /// </summary>
        public List<IsoValidationIssue> ValidationIssues { get; set; } = new List<IsoValidationIssue>();
    }
}
