/*
 * Thrown when the cross-process package lock stays taken past its wait; StartupCandidates catches
 * it to fall back to an unlocked read.
 */
using Autodesk.Revit.UI;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
namespace loader {
    internal sealed class PackageCacheBusyException : IOException {
        internal PackageCacheBusyException() : base("The package cache is still in use by another Revit process.") { }
    }
}
