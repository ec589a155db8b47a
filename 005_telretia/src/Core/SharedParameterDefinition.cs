/*
 * Holds one shared parameter's definition as plain settable data. Visible and UserModifiable
 * default to true, and the category list starts empty rather than null, so a new definition can
 * take category ids without a null check.
 */
using System;
using System.Collections.Generic;

namespace telretia.Core
{
    public sealed class SharedParameterDefinition
    {
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public string DataTypeId { get; set; }
        public string Datatype { get; set; }
        public string Description { get; set; }
        public bool Visible { get; set; } = true;
        public bool HideWhenNoValue { get; set; }
        public bool IsTypeParameter { get; set; }
        public string ParameterGroupId { get; set; }
        public int BuiltInParameterGroupId { get; set; }
        public bool UserModifiable { get; set; } = true;
        public List<int> BuiltInCategoryIds { get; set; } = new List<int>();
    }
}
