/*
 * Keeps the stored list of reference file paths, null until assigned.
 */
using System.Collections.Generic;

namespace telretia.Modules.LRPS
{
    public class Preference
    {
        public List<string> ReferenceFilePaths { get; set; }
    }
}
