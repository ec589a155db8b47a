// Stand-in for CoreNodeModels.Watch of Dynamo for Revit (host program, not served by any registry):
// the watch node keeps the value arriving at its input.
using System.Collections.Generic;
using Dynamo.Graph.Nodes;

namespace CoreNodeModels
{
    public class Watch : NodeModel
    {
        public object CachedValue { get; set; }
        public bool HasRunOnce { get; private set; }

        protected override object Evaluate(IList<object> inputs)
        {
            CachedValue = inputs.Count > 0 ? inputs[0] : null;
            HasRunOnce = true;
            return CachedValue;
        }
    }
}
