/*
 * Exercises the updater against setups published by the shared fixture. The first test silently
 * installs 4.8.6 into a temporary folder and runs UpdateProgram.Main with a cached 4.8.7 package
 * and a signed manifest, then checks the installed version, the attempt journal, its backup and
 * the result file. The second checks that VerifyInstallPackage refuses both a package of the wrong
 * version and one with a single flipped byte. The third drives UpdateTransaction.Execute with an
 * installer callback that changes files and then fails, and expects the earlier files back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace CreatorDesktop {
    [Collection("stand-in")]
    public class UpdateJobTests {
        readonly StandInFixture standIn;
        public UpdateJobTests(StandInFixture standIn) { this.standIn = standIn; }

        static string InstallStandIn(string version) {
            string root = Path.Combine(StandInFixture.TempFolder(), "Batch Studio");
            // Runs the published setup silently with /S and the target folder after /D=, and a
            // nonzero exit code fails the test.
            using (var setup = Process.Start(new ProcessStartInfo(StandInFixture.StandInExe(version), "/S /D=" + root) { UseShellExecute = false })) {
                setup.WaitForExit();
                Assert.Equal(0, setup.ExitCode);
            }
            return root;
        }
        /// <summary>
        /// Starts a short process and waits for it to end, so the id handed to the updater names a
        /// process that has already exited.
        /// </summary>
        static int ExitedProcess() {
            using (var process = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { process.WaitForExit(); return process.Id; }
        }

        [Fact]
        public void Updater_installs_the_signed_setup_verifies_and_restarts() {
            string root = InstallStandIn("4.8.6"), folder = StandInFixture.TempFolder(), cache = Path.Combine(folder, "cache");
            Directory.CreateDirectory(cache);
            string package = Path.Combine(cache, "BatchStudio-Setup.exe"), manifest = Path.Combine(cache, "release.json");
            File.Copy(StandInFixture.StandInExe("4.8.7"), package);
            File.WriteAllText(manifest, standIn.Service.SignedReleaseManifest());
            // XDG_DATA_HOME is process-wide, so it points into the test folder only for the Main
            // call and is restored in finally.
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            try { Assert.Equal(0, UpdateProgram.Main(new[] { package, manifest, ExitedProcess().ToString(), root })); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
            Assert.Equal("4.8.7", File.ReadAllText(Path.Combine(root, "version.txt")));
            // Single asserts that exactly one update-attempt journal was written to the cache.
            var journal = new JavaScriptSerializer().Deserialize<UpdateAttempt>(File.ReadAllText(Directory.GetFiles(cache, "update-attempt-*.json").Single()));
            Assert.Equal("installed_restart_requested", journal.stage);
            Assert.True(File.Exists(Path.Combine(journal.backup, "backup-index.json")));
            // Exactly one update-result.txt must exist under the redirected data folder, and its
            // path must start with data/BatchStudio/Workspace.
            Assert.StartsWith(Path.Combine(folder, "data", "BatchStudio", "Workspace"), Directory.GetFiles(Path.Combine(folder, "data"), "update-result.txt", SearchOption.AllDirectories).Single());
        }

        [Fact]
        public void A_package_that_differs_from_its_manifest_is_refused_before_install() {
            string cache = StandInFixture.TempFolder(), package = Path.Combine(cache, "BatchStudio-Setup.exe");
            File.Copy(StandInFixture.StandInExe("4.8.6"), package);
            var release = ReleaseVerification.Verify(standIn.Service.SignedReleaseManifest(), standIn.Trust, "4.8.6");
            // The 4.8.6 setup is checked against the 4.8.7 release verified from the manifest, so
            // it must be refused.
            Assert.Throws<InvalidDataException>(() => UpdateProgram.VerifyInstallPackage(package, standIn.Trust, release));
            // This copies the 4.8.7 setup with the lowest bit of byte 100 flipped, so the file
            // keeps its length but its content differs, and the refusal message must contain the
            // expected text.
            File.WriteAllBytes(package, File.ReadAllBytes(StandInFixture.StandInExe("4.8.7")).Select((b, i) => i == 100 ? (byte)(b ^ 1) : b).ToArray());
            Assert.Contains("摘要", Assert.Throws<InvalidDataException>(() => UpdateProgram.VerifyInstallPackage(package, standIn.Trust, release)).Message);
        }

        [Fact]
        public void A_failed_setup_that_changed_files_leaves_the_previous_files_restored() {
            string root = InstallStandIn("4.8.6"), folder = StandInFixture.TempFolder();
            string markets = File.ReadAllText(Path.Combine(root, "official-markets.json"));
            var transaction = new UpdateTransaction(Path.Combine(folder, "workspace"), Path.Combine(folder, "cache"), root, "4.8.7");
            // The installer callback mimics a setup that started, overwrote version.txt and
            // official-markets.json, wrote a failed receipt and then threw. The other callbacks do
            // nothing.
            var state = transaction.Execute("4.8.6", () => { }, attempt => {
                transaction.InstallerStarted(4242);
                File.WriteAllText(Path.Combine(root, "version.txt"), "4.8.7");
                File.WriteAllText(Path.Combine(root, "official-markets.json"), "half written");
                UpdateFiles.WriteInstallerReceipt(root, "4.8.7", attempt.id, "failed");
                attempt.installer_finished = true;
                throw new InvalidOperationException("Installer failed: 2");
            }, () => { }, () => { });
            // The transaction must report a restore, and both files and the 4.8.6 installation
            // check must match the state before the update.
            Assert.Equal("previous_files_restored", state.stage);
            Assert.Equal("4.8.6", File.ReadAllText(Path.Combine(root, "version.txt")));
            Assert.Equal(markets, File.ReadAllText(Path.Combine(root, "official-markets.json")));
            UpdateFiles.VerifyInstallation(root, "4.8.6");
        }
    }
}
