/*
 * A new version for every compilation of the runtime assembly, so each runtime package carries its
 * own assembly identity and the loader can load a rebuilt package beside the running one.
 */
using System.Reflection;

[assembly: AssemblyVersion("1.0.*")]
