// Stand-in for Autodesk RevitAPIUI (host program, not served by any registry): posting one of
// Revit's own commands. The UI application keeps the posted commands in order; a caller reads them.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum PostableCommand { ExitRevit }

    public partial class RevitCommandId
    {
        private RevitCommandId(string name) { Name = name; }
        public string Name { get; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId(command.ToString());
        public static RevitCommandId LookupCommandId(string name) => new RevitCommandId(name);
    }

    public partial class UIApplication
    {
        /// <summary>Stand-in only: commands posted so far, in order.</summary>
        public List<RevitCommandId> PostedCommands { get; } = new List<RevitCommandId>();
        public void PostCommand(RevitCommandId commandId) => PostedCommands.Add(commandId);
    }
}
