// Stand-in for Autodesk RevitAPI (host program, not served by any registry): assembly instances and
// types. An assembly keeps its member ids, its type and its transform in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class AssemblyInstance
    {
        internal List<ElementId> _memberIds = new List<ElementId>();

        public AssemblyInstance() { Category = new Category("Assemblies", BuiltInCategory.OST_Assemblies); }

        /// <summary>Stand-in only: the placement of the assembly (what Revit keeps on the instance).</summary>
        public Transform Transform { get; set; } = Transform.Identity;

        /// <summary>The type name; renaming renames the assembly type, as in Revit.</summary>
        public string AssemblyTypeName
        {
            get => (Document?.GetElement(TypeId) as AssemblyType)?.Name ?? Name;
            set
            {
                Document?.RequireTransaction();
                if (Document?.GetElement(TypeId) is AssemblyType type) { type.Name = value; Document.NoteModified(type.Id); }
                else Name = value;
            }
        }

        public ICollection<ElementId> GetMemberIds() => _memberIds.ToList();

        public void SetMemberIds(ICollection<ElementId> memberIds)
        {
            Document?.RequireTransaction();
            foreach (var id in _memberIds) { var e = Document?.GetElement(id); if (e != null) e.AssemblyInstanceId = ElementId.InvalidElementId; }
            _memberIds.Clear();
            AddMemberIds(memberIds);
        }

        public void AddMemberIds(ICollection<ElementId> memberIds)
        {
            Document?.RequireTransaction();
            foreach (var id in memberIds)
            {
                if (_memberIds.Contains(id)) continue;
                _memberIds.Add(id);
                var element = Document?.GetElement(id);
                if (element != null) element.AssemblyInstanceId = Id;
            }
            Document?.NoteModified(Id);
        }


        public ICollection<ElementId> Disassemble()
        {
            var members = GetMemberIds();
            SetMemberIds(new List<ElementId>());
            Document.Delete(Id);
            return members;
        }

        public Transform GetTransform() => new Transform(Transform);
        public void SetTransform(Transform transform) { Document?.RequireTransaction(); Transform = new Transform(transform); Document?.NoteModified(Id); }

        /// <summary>Stand-in only: whether assembly views may be created (Revit refuses for some assemblies).</summary>
        public bool ViewCreationAllowed { get; set; } = true;
        public bool AllowsAssemblyViewCreation() => ViewCreationAllowed;

        /// <summary>Creates an assembly of a new type from the members, as AssemblyInstance.Create does.</summary>
        public static AssemblyInstance Create(Document document, ICollection<ElementId> assemblyMemberIds, ElementId namingCategoryId)
        {
            document.RequireTransaction();
            var type = document.AddElement(new AssemblyType { Name = "Assembly " + (document.AllElements.OfType<AssemblyType>().Count() + 1) });
            var instance = document.AddElement(new AssemblyInstance { TypeId = type.Id, NamingCategoryId = namingCategoryId });
            instance.AddMemberIds(assemblyMemberIds);
            return instance;
        }

        public ElementId NamingCategoryId { get; set; } = ElementId.InvalidElementId;

        public static bool AreElementsValidForAssembly(Document document, ICollection<ElementId> assemblyMemberIds, ElementId assemblyInstanceId) =>
            assemblyMemberIds.All(id =>
            {
                var element = document.GetElement(id);
                return element != null && !(element is ElementType) && !(element is View) && !(element is AssemblyInstance) &&
                       (element.AssemblyInstanceId == ElementId.InvalidElementId || element.AssemblyInstanceId == assemblyInstanceId);
            });
    }

    public partial class AssemblyType
    {
        public AssemblyType() { Category = new Category("Assemblies", BuiltInCategory.OST_Assemblies); }
    }

    public partial class View
    {
        /// <summary>The assembly this view belongs to (an assembly view), or invalid.</summary>
        public ElementId AssociatedAssemblyInstanceId { get; set; } = ElementId.InvalidElementId;
    }
}
