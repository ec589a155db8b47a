/*
 * Defines the flanged joint by seeding bolt fields and gasket fields, each identified by name and
 * group, so ITEM-DESCRIPTION and WEIGHT exist once per group. Deserialization rebuilds this class
 * from a stored type id and fills in only the attributes created here. A stored pair that is no
 * longer in this list is logged as unknown and dropped.
 */
using SOLRONIX.Features.ElementEditor.Models.Attributes;
using SOLRONIX.Features.ElementEditor.Models.Catalog;

namespace SOLRONIX.Features.ElementEditor.Models.Connections
{
    /// <summary>
    /// Represents a flanged connection between two components.
    /// </summary>
    public class FlangedConnection : ConnectionComponent
    {
        /// <summary>
        /// Must match the case Deserialize checks for; stored text carries it before the caret.
        /// </summary>
        internal override string PersistedTypeId => "Flanged";

        /// <summary>
        /// Initializes a new instance of the <see cref="FlangedConnection"/> class.
        /// </summary>
        public FlangedConnection()
        {
            //bolt = huellenverschaubung
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("ITEM-DESCRIPTION", null, "BOLT"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("BOLT-DIA", null, "BOLT"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("BOLT-ITEM-CODE", null, "BOLT"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("BOLT-QUANTITY", null, "BOLT"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("BOLT-LENGTH", null, "BOLT"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("WEIGHT", null, "BOLT"));

            //gasket =  dichtung || zwischenlage
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("ITEM-DESCRIPTION", null, "GASKET"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("GASKET-CLASS", null, "GASKET"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("GASKET-RATING", null, "GASKET"));
            this.SupplementaryAttributes.Add(new SupplementaryAttribute("WEIGHT", null, "GASKET"));
        }
    }
}
