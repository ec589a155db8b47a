using System.IO;
using telretia.Core.Settings;
using Xunit;
using S = telretia.Core.Settings.Settings;

namespace telretia.Core.Tests
{
    [Collection("Runtime statics")]
    public class SettingsTests
    {
        /// <summary>
        /// Settings are read from and written back to Settings.ini. A change made on disk by
        /// another writer to a different entry is merged into the save; a change to the same
        /// entry is a conflict that keeps the file as the other writer left it.
        /// </summary>
        [Fact]
        public void SaveMergesOtherWritersRefusesConflictingChangesAndResets()
        {
            string root = RuntimeFixture.UseTemporaryFolders();
            try
            {
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "Settings")).FullName, "Settings.ini"),
                    "[General]\nProjectCode=P-1\nRetryCount=4\n");
                S.Reload();
                Assert.False(S.HasLoadFailure);
                Assert.Equal("P-1", S.ProjectCode.Value);
                Assert.Equal(4, S.RetryCount.Value);

                // Another writer changes RetryCount; this process changes ProjectCode (saved at once).
                File.WriteAllText(S.IniFilePath, File.ReadAllText(S.IniFilePath).Replace("RetryCount=4", "RetryCount=7"));
                S.ProjectCode.Value = "P-2";
                Assert.False(S.HasSaveConflict);
                string merged = File.ReadAllText(S.IniFilePath);
                Assert.Contains("ProjectCode=P-2", merged);
                Assert.Contains("RetryCount=7", merged);
                Assert.Equal(7, S.RetryCount.Value);

                // Both change ProjectCode: the save is refused and the file keeps the other value.
                File.WriteAllText(S.IniFilePath, merged.Replace("ProjectCode=P-2", "ProjectCode=OTHER"));
                S.ProjectCode.Value = "P-3";
                Assert.True(S.HasSaveConflict);
                Assert.Contains("ProjectCode=OTHER", File.ReadAllText(S.IniFilePath));

                // Reset writes every default, the other writer's value included, and deletes a
                // last-used path the other writer added since the load.
                S.Reload();
                File.AppendAllText(S.IniFilePath, "\n[LastUsedPaths]\nExport=/out\n");
                S.ResetAll();
                Assert.False(S.HasSaveConflict);
                Assert.DoesNotContain("Export=", File.ReadAllText(S.IniFilePath));
                Assert.Equal("DefaultProject", S.ProjectCode.Value);
                Assert.Contains("ProjectCode=DefaultProject", File.ReadAllText(S.IniFilePath));
                Assert.Contains("RetryCount=3", File.ReadAllText(S.IniFilePath));
            }
            finally
            {
                RuntimeFixture.Delete(root);
            }
        }
    }
}
