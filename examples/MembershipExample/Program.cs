// Example of the membership library: mono MembershipExample.exe EMAIL PASSWORD
// and of the update download:         mono MembershipExample.exe --download DIRECTORY
using System;
using System.IO;
using System.Threading.Tasks;

namespace CreatorDesktop {
    internal static class Program {
        static int Main(string[] args) {
            // Exactly two arguments are needed in either mode; any other count prints usage and
            // exits with 2, which keeps it apart from the 1 returned for a failure at run time.
            if (args.Length != 2) { Console.Error.WriteLine("usage: MembershipExample.exe EMAIL PASSWORD | --download DIRECTORY"); return 2; }
            // The first argument picks the mode: "--download" makes the second argument a
            // directory, and anything else is taken as an email with a password. GetResult blocks
            // until the task ends and rethrows its exception unwrapped, so the catch below prints
            // that exception's own type name and message.
            try { (args[0] == "--download" ? DownloadAsync(args[1]) : RunAsync(args[0], args[1])).GetAwaiter().GetResult(); return 0; }
            catch (Exception e) { Console.Error.WriteLine(e.GetType().Name + ": " + e.Message); return 1; }
        }
        /// <summary>
        /// Both modes give the client this same path under the user's local application data
        /// folder.
        /// </summary>
        static readonly string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BatchStudio", "MembershipExample", "membership.dat");
        static async Task DownloadAsync(string directory) {
            // The same trust value goes to the client and again to the download step.
            var trust = MembershipClient.ReadEmbeddedTrust();
            using (var client = new MembershipClient(trust, StateFile)) {
                // A relative directory is resolved against the current working directory before
                // the download uses it.
                var update = await ReleaseVerification.DownloadAsync(client, trust, client.CurrentVersion, Path.GetFullPath(directory));
                Console.WriteLine("Downloaded " + update.Release.version + ": " + update.Package);
                Console.WriteLine("Manifest: " + update.Manifest);
            }
        }
        static async Task RunAsync(string email, string password) {
            using (var client = new MembershipClient(MembershipClient.ReadEmbeddedTrust(), StateFile)) {
                await client.RefreshOnStartupAsync();
                try {
                    await client.RegisterWithEmailCodeAsync(email, password);
                    await client.SendEmailVerificationAsync(email);
                    Console.WriteLine("Registered " + email + "; verification sent");
                } catch (MembershipApiFailure failure) when (failure.Code == "EMAIL_EXISTS") {
                    Console.WriteLine(email + " is already registered");
                }
                await client.LoginAsync(email, password);
                Console.WriteLine("Phase: " + client.Phase);
                Console.WriteLine("Status: " + client.Status);
                Console.WriteLine("VersionStatus: " + client.VersionStatus);
                var devices = await client.ReadDevicesAsync();
                Console.WriteLine("Devices: " + devices.Length);
                foreach (var device in devices)
                    Console.WriteLine("Device: " + device.Name + (device.Active ? " (active)" : " (deactivated)") + (device.IsCurrent ? " this computer" : ""));
                // Logout runs only after every step above has succeeded, and the status printed
                // next shows the client after logout.
                await client.LogoutAsync();
                Console.WriteLine("Logged out: " + client.Status);
            }
        }
    }
}
