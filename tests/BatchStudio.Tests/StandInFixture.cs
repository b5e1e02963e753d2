using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CreatorDesktop {
    // The stand-in service in-process on the port of the embedded trust, with the stand-in setup of
    // 4.8.7 published; every test keeps its files in a folder of its own under the temporary folder.
    public sealed class StandInFixture : IDisposable {
        internal readonly MembershipService Service = new MembershipService();
        internal readonly MembershipTrust Trust = MembershipClient.ReadEmbeddedTrust();
        internal static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        internal static string StandInExe(string version) { return Path.Combine(Base, "stand-in", version, "BatchStudio.exe"); }

        public StandInFixture() {
            Service.Publish(StandInExe("4.8.7"), "4.8.7");
            Service.Start(8787);
        }
        public void Dispose() { Service.Dispose(); }

        static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "batchstudio-tests-" + Guid.NewGuid().ToString("N"));
        static StandInFixture() {
            // Only IOException is swallowed, which covers a run where TempRoot was never created,
            // since DirectoryNotFoundException derives from IOException.
            EventHandler cleanUp = (sender, e) => { try { Directory.Delete(TempRoot, true); } catch (IOException) { } };
            AppDomain.CurrentDomain.ProcessExit += cleanUp;
            AppDomain.CurrentDomain.DomainUnload += cleanUp;
        }
        internal static string TempFolder() {
            string folder = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
        /// <summary>
        /// The default version 4.8.6 is below the published 4.8.7, and a null stateFile gives each
        /// client its own state file.
        /// </summary>
        internal MembershipClient NewClient(string stateFile = null, string version = "4.8.6") {
            return new MembershipClient(Trust, stateFile ?? Path.Combine(TempFolder(), "membership.dat"), version);
        }
        /// <summary>
        /// Picks the most recent message sent to that address; Last throws if none was sent.
        /// </summary>
        internal string LastCode(string email) { return Service.Outbox.Last(m => m.To == email).Code; }
        internal async Task<string> RegisterAsync(string password = "secret123") {
            string email = "user-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.com";
            using (var client = NewClient()) {
                await client.RegisterWithEmailCodeAsync(email, password);
                await client.SendEmailVerificationAsync(email);
            }
            return email;
        }
        /// <summary>
        /// Logs in with "secret123", so this only works for addresses registered through
        /// RegisterAsync with its default password.
        /// </summary>
        internal async Task<MembershipClient> SignedInAsync(string email, string stateFile = null) {
            var client = NewClient(stateFile);
            await client.LoginAsync(email, "secret123");
            return client;
        }
    }

    [CollectionDefinition("stand-in")]
    public sealed class StandInCollection : ICollectionFixture<StandInFixture> { }
}
