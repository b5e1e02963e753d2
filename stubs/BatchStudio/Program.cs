// Stand-in for the installed Batch Studio application and for its setup package, which are the
// rest of the product and not in this code. With /S /UPDATEATTEMPT=ID /D=DIR it installs itself
// into DIR as BatchStudio.exe and records the installer receipt; with --check-runtime it passes;
// without arguments it is the application, and exits.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace StandIn {
    internal static class Program {
        static readonly string[] Placeholders = { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll",
            "WEBVIEW2-LICENSE.txt", "official-markets.json", "Uninstall.exe" };

        static int Main(string[] args) {
            string line = string.Join(" ", args);
            if (line == "--check-runtime") return 0;
            if (args.Length == 0) { Console.WriteLine("Batch Studio (stand-in) " + Version()); return 0; }
            int folder = line.IndexOf("/D=", StringComparison.Ordinal);
            if (args[0] != "/S" || folder < 0) { Console.Error.WriteLine("usage: BatchStudio.exe /S [/UPDATEATTEMPT=ID] /D=DIR"); return 2; }
            string attempt = "manual";
            foreach (string arg in args) if (arg.StartsWith("/UPDATEATTEMPT=", StringComparison.Ordinal)) attempt = arg.Substring(15);
            return Install(line.Substring(folder + 3), attempt);
        }

        static string Version() {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return v.Major + "." + v.Minor + "." + v.Build;
        }

        static int Updater(string updater, string arguments) {
            using (var process = Process.Start(new ProcessStartInfo(updater, arguments) { UseShellExecute = false })) {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        static int Install(string root, string attempt) {
            root = Path.GetFullPath(root);
            string self = Assembly.GetExecutingAssembly().Location, version = Version();
            string updater = Path.Combine(root, "BatchStudio.Update.exe");
            if (!File.Exists(updater)) updater = Path.Combine(Path.GetDirectoryName(self), "BatchStudio.Update.exe");
            int preflight = Updater(updater, "--installer-preflight \"" + root + "\" " + version);
            if (preflight != 0) return preflight;
            Directory.CreateDirectory(root);
            if (!File.Exists(Path.Combine(root, "BatchStudio.Update.exe"))) File.Copy(updater, Path.Combine(root, "BatchStudio.Update.exe"));
            File.Copy(self, Path.Combine(root, "BatchStudio.exe"), true);
            foreach (string config in new[] { "BatchStudio.exe.config", "BatchStudio.Update.exe.config" })
                File.WriteAllText(Path.Combine(root, config), "<?xml version=\"1.0\"?>\n<configuration />\n");
            foreach (string name in Placeholders) File.WriteAllText(Path.Combine(root, name), "stand-in placeholder for " + name + "\n");
            File.WriteAllText(Path.Combine(root, "version.txt"), version);
            File.WriteAllText(Path.Combine(root, "installed-layout.marker"), "installed-v1");
            File.WriteAllText(Path.Combine(root, "build-manifest.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
                { "ExeHash", Digest(Path.Combine(root, "BatchStudio.exe")) }, { "UpdaterHash", Digest(Path.Combine(root, "BatchStudio.Update.exe")) },
                { "MarketCatalogHash", Digest(Path.Combine(root, "official-markets.json")) } }));
            return Updater(Path.Combine(root, "BatchStudio.Update.exe"), "--installer-receipt \"" + root + "\" " + version + " " + attempt + " completed");
        }

        static string Digest(string file) {
            using (var input = File.OpenRead(file))
            using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "");
        }
    }
}
