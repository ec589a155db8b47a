/*
 * Defines the clamped joint by seeding its attribute list with clamp fields and gasket fields.
 * Each attribute is identified by its name together with its group, which is why ITEM-DESCRIPTION,
 * REVISION, STATUS and WEIGHT can appear under both CLAMP and GASKET. Deserialization builds a new
 * instance and then fills in values by this name-and-group pair, so a stored value is kept only if
 * its pair is created here.
 */
using SOLRONIX.Features.ElementEditor.Models.Attributes;
using SOLRONIX.Features.ElementEditor.Models.Catalog;

namespace SOLRONIX.Features.ElementEditor.Models.Connections
{
    /// <summary>
    /// Represents a clamped connection between two components.
    /// </summary>
    public class ClampedConnection : ConnectionComponent
    {
        /// <summary>
        /// The serializer writes this before the caret, and Deserialize matches it to rebuild this
        /// class; stored text carrying a different id would no longer deserialize as a clamped
        /// joint.
        /// </summary>
        internal override string PersistedTypeId => "Clamped";

        /// <summary>
        /// Initializes a new instance of the <see cref="ClampedConnection"/> class.
        /// </summary>
        public ClampedConnection()
        {
            //clamped;
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("ITEM-DESCRIPTION", null, "CLAMP"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("REVISION", null, "CLAMP"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("STATUS", null, "CLAMP"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("WEIGHT", null, "CLAMP"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE1", null, "CLAMP"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE2", null, "CLAMP"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE3", null, "CLAMP"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE4", null, "CLAMP"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE5", null, "CLAMP"));

            //gasket =  dichtung || zwischenlage
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("ITEM-DESCRIPTION", null, "GASKET"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("GASKET-CLASS", null, "GASKET"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("GASKET-RATING", null, "GASKET"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("REVISION", null, "GASKET"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("STATUS", null, "GASKET"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("WEIGHT", null, "GASKET"));
        }
    }
}
