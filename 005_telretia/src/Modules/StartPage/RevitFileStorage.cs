/*
 * Reads and changes the file facts a Revit file keeps in the "BasicFileInfo" stream of its OLE
 * compound file, without Revit: the release it was saved in, whether it is workshared and the path
 * of its central model. The stream holds UTF-16 text lines such as "Worksharing: Central",
 * "Central Model Path: \\server\share\A.rvt" and "Format: 2024" after a binary head; a stream in
 * the block coding of RevitStreamCode is decoded first and coded again when it is written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using OpenMcdf;

namespace telretia.Modules.StartPage
{
    internal static class RevitFileStorage
    {
        private const string StreamName = "BasicFileInfo";
        private const string PreviewStreamName = "RevitPreview4.0";

        /// <summary>
        /// Version 0 when the release cannot be found; Workshared and Worksharing (the kind, such
        /// as "Central" or "Local") null when the stream does not say; Central null when there is
        /// none; a local copy names its central there. A file that is no compound file, or has no
        /// BasicFileInfo, throws an IOException, as an unreadable file does.
        /// </summary>
        internal static (int Version, bool? Workshared, string Central, string Worksharing) Read(string path)
        {
            byte[] data;
            try
            {
                using (var root = RootStorage.OpenRead(path))
                    data = ReadStream(root);
            }
            catch (OpenMcdf.FileFormatException exception)
            {
                throw new IOException("The file is no Revit file: " + path, exception);
            }
            var text = Text(Decode(data, out _));

            var version = 0;
            var format = Regex.Match(text, @"Format:[ \t]*(\d{4})");
            var build = Regex.Match(text, @"Autodesk Revit (\d{4})");
            if (format.Success) version = int.Parse(format.Groups[1].Value);
            else if (build.Success) version = int.Parse(build.Groups[1].Value);

            bool? workshared = null;
            var sharing = Regex.Match(text, @"Worksharing:[ \t]*([^\r\n\0]*)");
            var kind = sharing.Success ? sharing.Groups[1].Value.Trim() : null;
            if (sharing.Success)
                workshared = !kind.StartsWith("Not enabled", StringComparison.OrdinalIgnoreCase);

            var centralMatch = Regex.Match(text, @"Central Model Path:[ \t]*([^\r\n\0]*)");
            var central = centralMatch.Success ? centralMatch.Groups[1].Value.Trim() : null;
            return (version, workshared, string.IsNullOrEmpty(central) ? null : central, kind);
        }

        /// <summary>
        /// Replaces every occurrence of the old central path in BasicFileInfo with the new one, and
        /// the character count stored just before a length-prefixed occurrence. Throws
        /// InvalidDataException when the old path is not in the stream.
        /// </summary>
        internal static void WriteCentralPath(string path, string oldCentral, string newCentral)
        {
            if (string.IsNullOrEmpty(oldCentral) || newCentral == null)
                throw new ArgumentException("Both central paths are needed.");
            try
            {
                using (var root = RootStorage.Open(path, FileMode.Open, FileAccess.ReadWrite))
                {
                    var decoded = Decode(ReadStream(root), out var coded);
                    var changed = Replace(decoded, Encoding.Unicode.GetBytes(oldCentral), Encoding.Unicode.GetBytes(newCentral), oldCentral.Length, newCentral.Length);
                    if (changed == null)
                        throw new InvalidDataException("The central path '" + oldCentral + "' is not stored in " + path + ".");
                    var result = coded ? RevitStreamCode.Encode(changed) : changed;
                    using (var stream = root.OpenStream(StreamName))
                    {
                        stream.SetLength(0);
                        stream.Write(result, 0, result.Length);
                    }
                    root.Flush(true);
                }
            }
            catch (OpenMcdf.FileFormatException exception)
            {
                throw new IOException("The file is no Revit file: " + path, exception);
            }
        }

        /// <summary>
        /// The PNG thumbnail in the "RevitPreview4.0" stream, or null when the file has none.
        /// </summary>
        internal static byte[] ReadPreview(string path)
        {
            byte[] data;
            try
            {
                using (var root = RootStorage.OpenRead(path))
                {
                    if (!root.ContainsEntry(PreviewStreamName))
                        return null;
                    data = ReadStream(root, PreviewStreamName);
                }
            }
            catch (OpenMcdf.FileFormatException exception)
            {
                throw new IOException("The file is no Revit file: " + path, exception);
            }
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            for (var i = 0; i <= data.Length - png.Length; i++)
                if (Matches(data, i, png))
                    return data.Skip(i).ToArray();
            return null;
        }

        private static byte[] ReadStream(RootStorage root, string name = StreamName)
        {
            if (!root.TryOpenStream(name, out var stream))
                throw new IOException("The file has no " + name + ".");
            using (stream)
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// A stream in RevitStreamCode's coding decodes; any other stream is taken as it is.
        /// </summary>
        private static byte[] Decode(byte[] data, out bool coded)
        {
            try
            {
                var decoded = RevitStreamCode.Decode(data);
                coded = decoded.Length > 0;
                return coded ? decoded : data;
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is ArgumentException || exception is IndexOutOfRangeException)
            {
                coded = false;
                return data;
            }
        }

        /// <summary>
        /// The UTF-16 text of the stream, read at both byte alignments, since the binary head can
        /// end at an odd offset.
        /// </summary>
        private static string Text(byte[] data) =>
            Encoding.Unicode.GetString(data) + "\n" + (data.Length > 1 ? Encoding.Unicode.GetString(data, 1, data.Length - 1) : string.Empty);

        private static byte[] Replace(byte[] data, byte[] oldBytes, byte[] newBytes, int oldLength, int newLength)
        {
            using (var result = new MemoryStream())
            {
                var found = false;
                var start = 0;
                for (var i = 0; i <= data.Length - oldBytes.Length;)
                {
                    if (!Matches(data, i, oldBytes))
                    {
                        i++;
                        continue;
                    }
                    found = true;
                    var copyEnd = i;
                    // A 32-bit character count right before the text is the string's length prefix.
                    if (i >= 4 && BitConverter.ToInt32(data, i - 4) == oldLength && start <= i - 4)
                        copyEnd = i - 4;
                    result.Write(data, start, copyEnd - start);
                    if (copyEnd != i)
                        result.Write(BitConverter.GetBytes(newLength), 0, 4);
                    result.Write(newBytes, 0, newBytes.Length);
                    i += oldBytes.Length;
                    start = i;
                }
                if (!found)
                    return null;
                result.Write(data, start, data.Length - start);
                return result.ToArray();
            }
        }

        private static bool Matches(byte[] data, int offset, byte[] pattern)
        {
            for (var j = 0; j < pattern.Length; j++)
                if (data[offset + j] != pattern[j])
                    return false;
            return true;
        }
    }
}
