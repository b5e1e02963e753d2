/*
 * Runs the installer commands of UpdateProgram.Main and the UpdateFiles backup helpers on
 * throwaway install folders that Installed builds. Preflight answers 0 to go ahead and 78 to
 * refuse, and receipt writing answers 0 or 79. Capture and Restore round-trip an install folder.
 * Restore throws InvalidDataException on a tampered backup and leaves the folder as it was.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace CreatorDesktop {
    public class InstallerTests {
        static string Installed(string version) {
            string root = StandInFixture.TempFolder();
            File.Copy(StandInFixture.StandInExe(version), Path.Combine(root, "BatchStudio.exe"));
            File.WriteAllText(Path.Combine(root, "version.txt"), version);
            return root;
        }

        [Fact]
        public void Preflight_allows_a_new_or_older_installation_and_refuses_a_downgrade_or_an_unversioned_one() {
            // An empty folder counts as a new installation and is allowed.
            Assert.Equal(0, UpdateProgram.Main(new[] { "--installer-preflight", StandInFixture.TempFolder(), "4.8.6" }));
            string installed = Installed("4.8.6");
            Assert.Equal(0, UpdateProgram.Main(new[] { "--installer-preflight", installed, "4.8.7" }));
            // An installed 4.8.6 may go up to 4.8.7 but not down to 4.8.5.
            Assert.Equal(78, UpdateProgram.Main(new[] { "--installer-preflight", installed, "4.8.5" }));
            File.Delete(Path.Combine(installed, "version.txt"));
            // Without version.txt the installed version is unknown, and preflight refuses with the
            // same code as a downgrade.
            Assert.Equal(78, UpdateProgram.Main(new[] { "--installer-preflight", installed, "4.8.7" }));
        }

        [Fact]
        public void Receipt_records_the_application_digests_and_refuses_a_bad_attempt_or_result() {
            string installed = Installed("4.8.6");
            // The attempt id is 32 lowercase hex characters; the malformed id below exits 79.
            string attempt = "0123456789abcdef0123456789abcdef";
            Assert.Equal(0, UpdateProgram.Main(new[] { "--installer-receipt", installed, "4.8.6", attempt, "completed" }));
            var receipt = new JavaScriptSerializer().Deserialize<InstallerFileReceipt>(File.ReadAllText(Path.Combine(installed, UpdateFiles.ReceiptName)));
            Assert.Equal(attempt, receipt.attempt_id);
            Assert.Equal(UpdateFiles.Digest(Path.Combine(installed, "BatchStudio.exe")), receipt.files["BatchStudio.exe"]);
            // An expected file that is absent is still listed in the receipt, with a null digest.
            Assert.Null(receipt.files["Uninstall.exe"]);
            Assert.Equal(79, UpdateProgram.Main(new[] { "--installer-receipt", installed, "4.8.6", "not-an-attempt", "completed" }));
            // Only an accepted result word passes: "completed" works, while "done" exits 79.
            Assert.Equal(79, UpdateProgram.Main(new[] { "--installer-receipt", installed, "4.8.6", attempt, "done" }));
        }

        [Fact]
        public void Backup_restores_the_captured_files_and_refuses_a_tampered_backup() {
            string root = Installed("4.8.6"), cache = StandInFixture.TempFolder();
            File.WriteAllText(Path.Combine(root, "official-markets.json"), "[\"cn\"]");
            // Capture copies the install folder into a backup under the cache folder and returns
            // the backup's path.
            string backup = UpdateFiles.Capture(root, cache);
            File.WriteAllText(Path.Combine(root, "version.txt"), "4.8.7");
            File.Delete(Path.Combine(root, "official-markets.json"));
            File.WriteAllText(Path.Combine(root, "Uninstall.exe"), "new");
            // Restore undoes all three kinds of change: edited files come back, deleted files
            // reappear and files added after the capture are removed.
            UpdateFiles.Restore(root, backup);
            Assert.Equal("4.8.6", File.ReadAllText(Path.Combine(root, "version.txt")));
            Assert.Equal("[\"cn\"]", File.ReadAllText(Path.Combine(root, "official-markets.json")));
            Assert.False(File.Exists(Path.Combine(root, "Uninstall.exe")));

            // Editing the backup makes it fail validation, so Restore throws and root keeps the
            // 4.8.7 written after the edit.
            File.WriteAllText(Path.Combine(backup, "version.txt"), "4.9.9");
            File.WriteAllText(Path.Combine(root, "version.txt"), "4.8.7");
            var refused = Assert.Throws<InvalidDataException>(() => UpdateFiles.Restore(root, backup));
            Assert.Contains("backup validation failed", refused.Message);
            Assert.Equal("4.8.7", File.ReadAllText(Path.Combine(root, "version.txt")));
        }
    }
}
