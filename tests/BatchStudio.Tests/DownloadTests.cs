/*
 * Downloads an update through ReleaseVerification and checks the package, the folder it lands in
 * and the saved manifest. A client that is already on the latest version is refused.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CreatorDesktop {
    // Needs the stand-in download host on https://localhost/ (stubs/download-host/start).
    [Collection("stand-in")]
    public class DownloadTests {
        readonly StandInFixture standIn;
        public DownloadTests(StandInFixture standIn) { this.standIn = standIn; }

        [Fact]
        public async Task Download_writes_the_verified_package_and_manifest_or_says_it_is_current() {
            string folder = StandInFixture.TempFolder();
            using (var client = standIn.NewClient(Path.Combine(folder, "membership.dat"))) {
                // The package lands under updates/<release id>/BatchStudio-Setup.exe, and its
                // digest must equal the one the service published for that release.
                var update = await ReleaseVerification.DownloadAsync(client, standIn.Trust, "4.8.6", Path.Combine(folder, "updates"));
                Assert.Equal(standIn.Service.Release.Sha256, UpdateFiles.Digest(update.Package));
                Assert.Equal(Path.Combine(folder, "updates", update.Release.id, "BatchStudio-Setup.exe"), update.Package);
                // The saved manifest is the signed text, so it verifies again with the same trust
                // and running version and still offers 4.8.7.
                Assert.Equal("4.8.7", ReleaseVerification.Verify(File.ReadAllText(update.Manifest), standIn.Trust, "4.8.6").version);
            }
            using (var current = standIn.NewClient(version: "4.8.7")) {
                // When the running version equals the latest, the download throws instead of
                // fetching. UpdateUnavailableReason gives the same already-current message.
                var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ReleaseVerification.DownloadAsync(current, standIn.Trust, "4.8.7", Path.Combine(folder, "again")));
                Assert.Equal("已是最新版本，无需下载或安装。", refused.Message);
                Assert.Equal(refused.Message, ReleaseVerification.UpdateUnavailableReason(current));
            }
        }
    }
}
