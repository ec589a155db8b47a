// Stand-in for Autodesk RevitAPI (host program, not served by any registry): element versions and
// groups with their members, kept in memory (assemblies and family sub-components are in
// ModAssembly, locations in sol-export).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Changes whenever the element is changed in a committed transaction; a caller sets it here.</summary>
        public Guid VersionGuid { get; set; } = Guid.NewGuid();
    }

    public partial class Group : Element
    {
        public Group() { }
        /// <summary>Stand-in only: the members of the group.</summary>
        public List<ElementId> MemberIds { get; } = new List<ElementId>();
        public IList<ElementId> GetMemberIds() => MemberIds.ToList();
    }
}
