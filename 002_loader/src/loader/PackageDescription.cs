/*
 * Loads a plug-in package only after its manifest, package.xml, checks out. Read validates the
 * contract, Revit version, runtime and entry attributes, then ValidateFiles checks every file's
 * hash and rejects any file that is not declared. ValidateHosts checks the host libraries the
 * package depends on against an installed host folder. Load then loads the declared assemblies and
 * creates the entry type. Each member rebuilds the file map from the same XML through Declared, so
 * the same path rules apply on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace loader
{
    internal sealed class PackageDescription
    {
        /// <summary>
        /// Read accepts a manifest contract only within MinimumContract..Contract inclusive; with
        /// both at 3, only contract 3 passes.
        /// </summary>
        internal const int MinimumContract = 3;
        internal const int Contract = 3;
        /// <summary>
        /// Root element of package.xml, read by every check, and the package folder, which is
        /// already absolute because Read passes the directory of a full entry path.
        /// </summary>
        private readonly XElement _xml;
        private readonly string _directory;
        private PackageDescription(XElement xml, string directory, string entryPath)
        {
            _xml = xml;
            _directory = directory;
            EntryPath = entryPath;
        }
        internal string EntryPath { get; }
        /// <summary>
        /// Reads only the manifest's entry attribute, with no contract or hash checks, and requires
        /// a bare file name: "a.dll" passes, while "sub\a.dll" fails because GetFileName returns
        /// "a.dll".
        /// </summary>
        internal static string ReadEntry(string directory)
        {
            var entry = (string)LoadXml(directory).Attribute("entry");
            if (string.IsNullOrEmpty(entry) || Path.GetFileName(entry) != entry)
                throw new InvalidOperationException("The package entry point is invalid.");
            return entry;
        }
        private static XElement LoadXml(string directory)
        {
            var xmlPath = Path.Combine(directory, "package.xml");
            // DTDs are rejected, so a manifest with a DOCTYPE throws, and with no resolver nothing
            // external is fetched while parsing.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(xmlPath, settings))
                return XElement.Load(reader);
        }
        internal static PackageDescription Read(string entryPath, string revit, int hostRuntime)
        {
            entryPath = Path.GetFullPath(entryPath);
            string directory = Path.GetDirectoryName(entryPath);
            var xml = LoadXml(directory);
            if (!int.TryParse((string)xml.Attribute("contract"), out int contract) || contract < MinimumContract || contract > Contract)
                throw new NotSupportedException(string.Format("The package requires loader contract {0}; this loader supports {1}-{2}.", (string)xml.Attribute("contract"), MinimumContract, Contract));
            // The Revit value must match as an exact, case-sensitive string, and a missing or
            // non-numeric contract is reported the same way as an out-of-range one.
            if ((string)xml.Attribute("revit") != revit || !IsRuntimeCompatible((string)xml.Attribute("runtime"), hostRuntime))
                throw new InvalidOperationException("The package does not match the Revit version or host runtime.");
            if (!string.Equals((string)xml.Attribute("entry"), Path.GetFileName(entryPath), StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty((string)xml.Attribute("entryType")))
                throw new InvalidOperationException("The package entry point does not match the selected assembly.");
            // Files are checked before the description is returned, so every instance a caller
            // receives passed ValidateFiles when it was read.
            var description = new PackageDescription(xml, directory, entryPath);
            description.ValidateFiles();
            return description;
        }
        internal IEnumerable<string> Files { get { return Declared().Keys; } }
        /// <summary>
        /// Maps each File element's absolute path to its element, with case-insensitive keys. A
        /// path must resolve below the package folder: "..\x.dll" escapes and throws. An empty or
        /// missing path resolves to the folder itself, which lacks the trailing separator, so it
        /// also throws. Two entries naming the same file in different case throw as duplicates.
        /// </summary>
        private Dictionary<string, XElement> Declared()
        {
            string directory = Path.GetFullPath(_directory), prefix = directory + Path.DirectorySeparatorChar;
            var result = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement item in _xml.Elements("File"))
            {
                string relative = (string)item.Attribute("path") ?? string.Empty;
                string full = Path.GetFullPath(Path.Combine(_directory, relative));
                if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || result.ContainsKey(full))
                    throw new InvalidOperationException("The package file list is invalid: " + relative);
                result[full] = item;
            }
            return result;
        }
        private void ValidateFiles()
        {
            var declared = Declared();
            foreach (var item in declared)
            {
                // The manifest may give the SHA-256 in either case, since Hash returns upper-case
                // hex and the comparison ignores case.
                if (!File.Exists(item.Key) || !string.Equals(Hash(item.Key), (string)item.Value.Attribute("sha256"), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("A package file is missing or changed: " + (string)item.Value.Attribute("path"));
            }
            string metadata = Path.GetFullPath(Path.Combine(_directory, "package.xml"));
            // Every file anywhere under the package folder must be declared; only package.xml
            // itself is exempt, so one extra file blocks the whole package.
            foreach (string existing in Directory.GetFiles(_directory, "*", SearchOption.AllDirectories).Select(Path.GetFullPath))
                if (!declared.ContainsKey(existing) && !string.Equals(existing, metadata, StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("The package contains an undeclared file: " + Path.GetFileName(existing));
            // The entry file needs an identity attribute because Load only loads entries that
            // carry one.
            if (!declared.TryGetValue(EntryPath, out XElement entry) || entry.Attribute("identity") == null)
                throw new InvalidOperationException("The package entry assembly is not declared.");
        }
        /// <summary>
        /// Host paths follow the same containment and duplicate rules as package files. Each file
        /// must then exist, its metadata identity, read without loading it, must satisfy
        /// IsHostCompatible, and no assembly with the same simple name but another full name may
        /// already be loaded in the domain.
        /// </summary>
        internal void ValidateHosts(string hostDirectory)
        {
            // Trimming the trailing separator first leaves the prefix with exactly one separator,
            // whether or not the caller passes one.
            string directory = Path.GetFullPath(hostDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string prefix = directory + Path.DirectorySeparatorChar;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement item in _xml.Elements("Host"))
            {
                string relative = (string)item.Attribute("path") ?? string.Empty;
                string full = Path.GetFullPath(Path.Combine(prefix, relative));
                if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !seen.Add(full))
                    throw new InvalidOperationException("The package host library path is invalid: " + relative);
                if (!File.Exists(full))
                    throw new NotSupportedException("The product requires a missing Revit/Dynamo host library: " + relative);
                var required = new AssemblyName((string)item.Attribute("identity"));
                var available = AssemblyName.GetAssemblyName(full);
                if (!IsHostCompatible(required, available, (string)item.Attribute("accept")))
                    throw new NotSupportedException("The product requires a compatible Revit/Dynamo host library: " + relative + "; required=" + required.FullName + "; installed=" + available.FullName + ".");
                if (AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetName().Name == available.Name && assembly.FullName != available.FullName))
                    throw new NotSupportedException("A different shared host assembly is already loaded: " + available.Name);
            }
        }
        internal ITelretiaRuntime Load()
        {
            Assembly entry = null;
            // Ordering by the boolean key puts false first, so the package libraries load before
            // the entry assembly, which loads last. Assemblies with a culture are skipped below as
            // satellites.
            foreach (var item in Declared().Where(item => item.Value.Attribute("identity") != null).OrderBy(item => string.Equals(item.Key, EntryPath, StringComparison.OrdinalIgnoreCase)))
            {
                var identity = new AssemblyName((string)item.Value.Attribute("identity"));
                if (!string.IsNullOrEmpty(identity.CultureName))
                    continue;
                var loaded = Assembly.LoadFrom(item.Key);
                // LoadFrom can return an already loaded assembly of the same identity from another
                // location; comparing Location and FullName rejects that case and any file whose
                // built identity differs from the manifest.
                if (!string.Equals(loaded.Location, item.Key, StringComparison.OrdinalIgnoreCase) || loaded.FullName != identity.FullName)
                    throw new InvalidOperationException("A package assembly has no unique build identity or was resolved from another package: " + identity.Name);
                if (string.Equals(item.Key, EntryPath, StringComparison.OrdinalIgnoreCase))
                    entry = loaded;
            }
            if (entry == null)
                throw new InvalidOperationException("The package entry assembly could not be loaded.");
            // GetType with throwOnError true throws if entryType is absent, Activator needs a
            // public parameterless constructor, and the cast throws if the type does not implement
            // ITelretiaRuntime.
            return (ITelretiaRuntime)Activator.CreateInstance(entry.GetType((string)_xml.Attribute("entryType"), true));
        }
        /// <summary>
        /// Returns the file's SHA-256 as 64 upper-case hex characters with no separators.
        /// </summary>
        internal static string Hash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        /// <summary>
        /// Runtime numbers below 5 must match the host exactly, while 5 and above accept that host
        /// or any later one: target "6" passes on host 8, target "4" fails on host 8, and a
        /// non-numeric target always fails.
        /// </summary>
        internal static bool IsRuntimeCompatible(string target, int host)
        {
            return int.TryParse(target, out int value) && (value == host || (value >= 5 && host >= value));
        }
        internal static bool IsHostCompatible(AssemblyName required, AssemblyName available, string accept)
        {
            if (!string.Equals(required.Name, available.Name, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(required.CultureName ?? "", available.CultureName ?? "", StringComparison.OrdinalIgnoreCase)
                || !(required.GetPublicKeyToken() ?? Array.Empty<byte>()).SequenceEqual(available.GetPublicKeyToken() ?? Array.Empty<byte>())
                || required.Version == null || available.Version == null)
                return false;
            if (required.Version.Major == available.Version.Major && available.Version >= required.Version)
                return true;
            return (accept ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Any(version =>
                Version.TryParse(version.Trim(), out Version value) && value == available.Version);
        }
    }
}
