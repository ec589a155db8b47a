/*
 * Builds a per-tool command assembly from a template embedded as a manifest resource. It
 * overwrites fixed-length marker byte runs with a namespace identity, the tool id, the module
 * version id and two text values. Every replacement must match its marker's byte length, so the
 * template's layout never shifts. The result goes into a folder named by its content hash; it is
 * written once under a lock file and checked against that hash when it already exists.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using telretia.Core;
using telretia.Core.Helper;

namespace telretia.Modules.DynamoVault
{
    internal static class PersonalToolCommands
    {
        internal static string ClassName(string id)
        {
            return "Telretia.DynamoTools.Tool_"+id;
        }

        internal static string Create(string id)
        {
            if(!PersonalToolStore.IsId(id))
            {
                throw new ArgumentException("Invalid personal tool ID.","id");
            }
            Assembly source=typeof(PersonalToolCommands).Assembly;
            using(var stream=source.GetManifestResourceStream(
                      "DynamoVault.CommandTemplate"))
            {
                if(stream==null)
                {
                    throw new InvalidOperationException(
                        "The Dynamo command template is missing.");
                }
                using(var memory=new MemoryStream())
                {
                    stream.CopyTo(memory);
                    byte[] bytes=memory.ToArray();

                    // The identity depends only on the assembly's full name, its module version id
                    // and the tool id, so the same tool in the same build always gets the same 32
                    // characters.
                    string namespaceIdentity=PersonalToolStore.Hash(
                            Encoding.UTF8.GetBytes(
                                source.FullName+
                                source.ManifestModule.ModuleVersionId.ToString()+
                                id))
                        .Substring(0,32);
                    Replace(
                        bytes,
                        Encoding.UTF8.GetBytes(new string('3',32)),
                        Encoding.UTF8.GetBytes(namespaceIdentity));
                    // The id is written both as UTF-8 and as UTF-16. Each form must match the byte
                    // length of the 32-character marker in that encoding, or Replace throws.
                    Replace(
                        bytes,
                        Encoding.UTF8.GetBytes(new string('1',32)),
                        Encoding.UTF8.GetBytes(id));
                    Replace(
                        bytes,
                        Encoding.Unicode.GetBytes(new string('1',32)),
                        Encoding.Unicode.GetBytes(id));
                    // The GUID's "N" format is 32 hex digits, the same length as the marker.
                    Replace(
                        bytes,
                        Encoding.Unicode.GetBytes(new string('2',32)),
                        Encoding.Unicode.GetBytes(
                            source.ManifestModule.ModuleVersionId.ToString("N")));
                    // Text slots are 256 space-padded characters in UTF-16, so values up to that
                    // length fit without moving any other byte.
                    ReplacePadded(
                        bytes,
                        "RUNTIME_IDENTITY_PLACEHOLDER",
                        source.FullName);
                    ReplacePadded(
                        bytes,
                        "RUNTIME_UNAVAILABLE_PLACEHOLDER",
                        i18n.GetString("DynamoVault.Tools.RuntimeUnavailable"));

                    // The hash of the finished bytes names the folder, so a different id, build or
                    // text lands in a different folder.
                    string hash=PersonalToolStore.Hash(bytes);
                    string folder=Path.Combine(
                        Globals.AddinSettingsDirectory,
                        "DynamoVault",
                        "Commands",
                        Globals.RevitVersionNumber,
                        hash);
                    string path=Path.Combine(
                        folder,
                        "Telretia.DynamoTool."+namespaceIdentity+".dll");
                    // The lock file serializes concurrent creators. An existing file must hash to
                    // the same value or the call fails with AssetInvalid; otherwise the bytes are
                    // written once.
                    TextFileHelper.UpdateFileAtomically(path+".lock",
                        _=>
                        {
                            if(File.Exists(path))
                            {
                                if(PersonalToolStore.Hash(File.ReadAllBytes(path))!=hash)
                                {
                                    throw new PersonalToolException(
                                        "DynamoVault.Tools.AssetInvalid");
                                }
                            }
                            else
                            {
                                TextFileHelper.WriteBytesAtomically(path,bytes,false);
                            }
                            return null;
                        });
                    return path;
                }
            }
        }

        /// <summary>
        /// For example, a 20-character value gets 236 trailing spaces, giving 512 UTF-16 bytes, the
        /// same as the padded marker.
        /// </summary>
        private static void ReplacePadded(byte[] bytes,string marker,string value)
        {
            if(value.Length>256)
            {
                throw new InvalidOperationException(
                    "The command template text limit was exceeded.");
            }
            Replace(
                bytes,
                Encoding.Unicode.GetBytes(marker.PadRight(256)),
                Encoding.Unicode.GetBytes(value.PadRight(256)));
        }

        /// <summary>
        /// Scans for every occurrence of marker and overwrites it in place. minimum is the number
        /// of matches required, one by default, so a template lacking the slot fails.
        /// </summary>
        private static void Replace(
            byte[] bytes,byte[] marker,byte[] value,int minimum=1)
        {
            if(value.Length!=marker.Length)
            {
                throw new InvalidOperationException(
                    "Command template slot lengths differ.");
            }
            int replaced=0;
            for(int i=0;i<=bytes.Length-marker.Length;i++)
            {
                if(bytes[i]!=marker[0])
                {
                    continue;
                }
                int j=1;
                for(;j<marker.Length&&bytes[i+j]==marker[j];j++)
                {
                }
                if(j==marker.Length)
                {
                    Array.Copy(value,0,bytes,i,value.Length);
                    replaced++;
                    // Jumping past the match keeps matches from overlapping: a two-byte marker of
                    // equal bytes in three such bytes replaces only the first two.
                    i+=marker.Length-1;
                }
            }
            if(replaced<minimum)
            {
                throw new InvalidOperationException(
                    "A Dynamo command template slot is missing.");
            }
        }
    }
}
