/*
 * Checks that a file carries a valid Authenticode signature and that the signing certificate names
 * the expected publisher. Verify first asks WinVerifyTrust through VerifyTrust, then reads the
 * signer certificate from the file itself, throwing on either failure. VerifyTrust copies the
 * file-info structure into unmanaged memory, points the trust data at it and frees that memory
 * after the call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace loader
{
    internal static class PackageSignature
    {
        internal const string Publisher = "Example Publisher Ltd";
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref TrustData data);
        internal static void Verify(string path)
        {
            // Any non-zero result fails; the code prints as eight hex digits, so -1 appears as
            // FFFFFFFF.
            int result = VerifyTrust(path);
            if (result != 0)
                throw new InvalidOperationException("The package file has no valid Authenticode signature: " + Path.GetFileName(path) + " (0x" + result.ToString("X8") + ").");
            // The certificate's simple name is compared with Publisher exactly and
            // case-sensitively.
            using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                if (certificate.GetNameInfo(X509NameType.SimpleName, false) != Publisher)
                    throw new InvalidOperationException("The package file has an unexpected signing publisher: " + Path.GetFileName(path));
            }
        private static int VerifyTrust(string path)
        {
            // StructSize gives the native API the structure's size, so it comes from
            // Marshal.SizeOf, the unmanaged size, rather than the managed one.
            var info = new TrustFileInfo { StructSize = (uint)Marshal.SizeOf(typeof(TrustFileInfo)), FilePath = path };
            IntPtr infoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(info, infoPointer, false);
                var data = new TrustData { StructSize = (uint)Marshal.SizeOf(typeof(TrustData)), UIChoice = 2, RevocationChecks = 0, UnionChoice = 1, FileInfo = infoPointer, ProvFlags = 0x1000 };
                return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            }
            finally
            {
                // DestroyStructure frees the string that StructureToPtr allocated for FilePath,
                // and it must run before FreeHGlobal releases the block that holds the pointer.
                Marshal.DestroyStructure(infoPointer, typeof(TrustFileInfo));
                Marshal.FreeHGlobal(infoPointer);
            }
        }
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// TrustData and TrustFileInfo are read by native code field by field, so their sequential
        /// order and field types must stay as declared.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SIPClientData;
            public uint UIChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string URLReference;
            public uint ProvFlags;
            public uint UIContext;
            public IntPtr SignatureSettings;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustFileInfo
        {
            public uint StructSize;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }
    }
}
