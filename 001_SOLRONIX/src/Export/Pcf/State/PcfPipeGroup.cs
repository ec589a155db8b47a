/*
 * Groups pipes that are exported as one unit, together with the connectors at the group's outer
 * ends.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace SOLRONIX.Export.Pcf.State
{
    /// <summary>
    /// A set of pipes that is exported together as one group, with the connectors on its outer ends.
    /// </summary>
    internal sealed class PcfPipeGroup
    {
        internal PcfPipeGroup(IReadOnlyList<Pipe> pipes, IReadOnlyList<Connector> outerConnectors)
        {
            Pipes = pipes;
            OuterConnectors = outerConnectors;
        }

        /// <summary>
        /// Uses the first pipe; a group with no pipes fails here.
        /// </summary>
        internal Pipe Representative => Pipes[0];
        internal IReadOnlyList<Pipe> Pipes { get; }

        internal IReadOnlyList<Connector> OuterConnectors { get; }
    }
}
