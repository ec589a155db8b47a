/*
 * Holds one element's parse outcome and folds a list of outcomes into a single severity, ranked
 * Error over Warning over Okay.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace SOLRONIX.Export.Pcf
{
    public class ParsingResult
    {
        public string Message { get; set; }

        public PcfBuilder.ParsingErrorType Type { get; set; }

        public Element Element { get; set; }

        public ParsingResult(PcfBuilder.ParsingErrorType type, Element element, string message)
        {
            Message = message;
            Type = type;
            Element = element;
        }

        /// <summary>
        /// An empty list returns Okay, and any type other than Error or Warning leaves the running
        /// result unchanged.
        /// </summary>
        public static PcfBuilder.ParsingErrorType GetWorstResult(List<ParsingResult> results)
        {
            PcfBuilder.ParsingErrorType worst = PcfBuilder.ParsingErrorType.Okay;
            foreach (ParsingResult res in results)
            {
                // Nothing ranks above Error, so the rest of the list is skipped; for example,
                // Warning, Error, Warning returns Error after the second item.
                if (res.Type == PcfBuilder.ParsingErrorType.Error) return PcfBuilder.ParsingErrorType.Error;
                if (res.Type == PcfBuilder.ParsingErrorType.Warning) worst = PcfBuilder.ParsingErrorType.Warning;
            }
            return worst;
        }
    }
}
