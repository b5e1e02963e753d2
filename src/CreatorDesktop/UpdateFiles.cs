/*
 * Guards and file operations that protect the installed application during updates.
 * CheckInstallTarget refuses downgrades. Capture copies the live files into a hashed backup, and
 * Restore puts a verified backup back through a staging folder. Receipts record per-file digests
 * so RequireRecoveryBoundary can spot later changes, and VerifyInstallation checks a finished
 * install against its build manifest. All of these work on the fixed Names list and reject
 * reparse-point paths through RegularPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
namespace CreatorDesktop {
    internal static class UpdateFiles {
        /// <summary>
        /// Kept in the application root; WriteInstallerReceipt writes it and
        /// RequireRecoveryBoundary reads it back.
        /// </summary>
        internal const string ReceiptName = ".update-install-receipt.json";

        /// <summary>
        /// 16 MiB of slack added to every space check; for example a 100 MiB backup needs 116 MiB
        /// free.
        /// </summary>
        const long Headroom= 16L * 1024L * 1024L;
        /// <summary>
        /// Streams the whole file and returns 64 uppercase hex characters; callers compare digests
        /// case-insensitively.
        /// </summary>
        internal static string Digest(string file) {
            using (FileStream input= File.OpenRead(file))
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "");
        }
        /// <summary>
        /// Paths that don't exist pass; an existing file or directory with the reparse-point
        /// attribute (such as a symbolic link or junction) is refused.
        /// </summary>
        static void RegularPath(string path) {
            if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Update paths must not be redirected: " + path);
        }
        static Version InstallVersion(string value) {
            Version version;
            if (!Regex.IsMatch(value ?? "", @"^[0-9]+\.[0-9]+\.[0-9]+$") || !Version.TryParse(value, out version)) throw new InvalidDataException("Installed or target version is invalid; no automatic overwrite is permitted");
            return version;
        }
        /// <summary>
        /// A root with neither version.txt nor BatchStudio.exe is treated as a fresh install.
        /// Otherwise both the version text and the executable's assembly version must be at or
        /// below the target, so reinstalling the same version is allowed. For example, installed
        /// "1.4.0" with target "1.3.9" is refused.
        /// </summary>
        internal static void CheckInstallTarget(string root, string targetVersion) {
            RegularPath(root);
            Version target = InstallVersion(targetVersion);
            string versionFile = Path.Combine(root, "version.txt");
            RegularPath(versionFile);
            if (!File.Exists(versionFile)) {
                if (File.Exists(Path.Combine(root, "BatchStudio.exe"))) throw new InvalidDataException("Existing application has no version; inspect it before installing");
                return;
            }
            Version existing = InstallVersion(File.ReadAllText(versionFile).Trim());
            if (existing > target) throw new InvalidDataException("A newer version is already installed; downgrade refused before writing application files");
            string executable = Path.Combine(root, "BatchStudio.exe");
            RegularPath(executable);
            if (!File.Exists(executable)) throw new InvalidDataException("Existing version has no executable; inspect the incomplete installation before overwriting it");
            Version assembly = AssemblyName.GetAssemblyName(executable).Version;
            // Build is negative when the assembly version has only two parts, so it can't be
            // compared.
            if (assembly == null || assembly.Build < 0) throw new InvalidDataException("Existing executable version is unreadable; no automatic overwrite is permitted");
            if (new Version(assembly.Major, assembly.Minor, assembly.Build) > target) throw new InvalidDataException("The executable is newer than the target despite its version text; downgrade refused before writing application files");
        }
        /// <summary>
        /// Maps every name in Names to its digest, or to null when the file is absent, so an absent
        /// file is recorded as well.
        /// </summary>
        static Dictionary<string, string> Snapshot(string root) {
            RegularPath(root);
            Dictionary<string, string> files = new Dictionary<string, string>();
            foreach (string name in Names) { string path = Path.Combine(root, name); RegularPath(path); files.Add(name, File.Exists(path) ? Digest(path) : null); }
            return files;
        }
        /// <summary>
        /// "manual" is replaced by a fresh lowercase 32-hex id; any other attempt must already
        /// match that form, and result must be "failed" or "completed".
        /// </summary>
        internal static void WriteInstallerReceipt(string root, string version, string attempt, string result) {
            InstallVersion(version);
            if (attempt == "manual") attempt = Guid.NewGuid().ToString("N");
            if (!Regex.IsMatch(attempt ?? "", "^[0-9a-f]{32}$") || (result != "failed" && result != "completed")) throw new InvalidDataException("Invalid installer receipt identity");
            string path = Path.Combine(root, ReceiptName);
            RegularPath(path);
            InstallerFileReceipt receipt = new InstallerFileReceipt { attempt_id = attempt, target_version = version, result = result, recorded_utc = DateTime.UtcNow, files = Snapshot(root) };
            // Writes to a uniquely named temporary file first, so the receipt path holds either
            // the old receipt or the new complete one.
            string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(receipt));
            // File.Replace requires an existing destination, hence the Move branch for the first
            // receipt.
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }
        /// <summary>
        /// The receipt must name this attempt and version and hold exactly one entry per name; each
        /// current digest must still equal the recorded one, and a recorded null matches only a
        /// still-absent file.
        /// </summary>
        internal static void RequireRecoveryBoundary(string root, string version, string attempt) {
            string path = Path.Combine(root, ReceiptName);
            RegularPath(path);
            if (!File.Exists(path)) throw new InvalidDataException("No installer file receipt; recovery ownership is unknown, no files restored");
            InstallerFileReceipt receipt = new JavaScriptSerializer().Deserialize<InstallerFileReceipt>(File.ReadAllText(path));
            if (receipt == null || receipt.attempt_id != attempt || receipt.target_version != version || (receipt.result != "failed" && receipt.result != "completed") || receipt.files == null || receipt.files.Count != Names.Length)
                throw new InvalidDataException("Installer receipt belongs to another or incomplete attempt; no files restored");
            Dictionary<string, string> current = Snapshot(root);
            foreach (string name in Names) { string expected; if (!receipt.files.TryGetValue(name, out expected) || !string.Equals(expected, current[name], StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Application files changed after this installer released its lock; no files restored"); }
        }
        /// <summary>
        /// UNC paths are refused; the result is the free space of the path's root drive.
        /// </summary>
        internal static long AvailableBytes(string path) {
            string full = Path.GetFullPath(path);
            if (new Uri(full).IsUnc) throw new IOException("Updates require a local application and cache directory");
            return new DriveInfo(Path.GetPathRoot(full)).AvailableFreeSpace;
        }
        /// <summary>
        /// Negative sizes fail; the checked addition throws OverflowException instead of
        /// IOException if bytes plus Headroom overflows. The available function is passed in, so
        /// the free-space measure can be supplied by the caller.
        /// </summary>
        internal static void RequireSpace(string path, long bytes, Func<string,long> available) {
            if (bytes < 0 || available(path) < checked(bytes + Headroom)) throw new IOException("Insufficient free space for a verified application backup or recovery; application files were not changed");
        }
        /// <summary>
        /// The 13 application files every method here works on. Changing the list changes the count
        /// that RequireRecoveryBoundary expects, so receipts written with the old list stop
        /// matching.
        /// </summary>
        internal static readonly string[] Names = { "BatchStudio.exe","BatchStudio.exe.config","BatchStudio.Update.exe","BatchStudio.Update.exe.config",
            "Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll","WEBVIEW2-LICENSE.txt",
            "official-markets.json","build-manifest.json","installed-layout.marker","version.txt","Uninstall.exe" };
        /// <summary>
        /// Needs BatchStudio.exe and version.txt in the index and rejects any key outside Names, so
        /// entries can only point at known filenames; each backup copy is re-hashed against its
        /// recorded digest.
        /// </summary>
        static Dictionary<string,string> ReadIndex(string backup){RegularPath(backup);Dictionary<string,string> index=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(backup,"backup-index.json")));if(index==null||!index.ContainsKey("BatchStudio.exe")||!index.ContainsKey("version.txt"))throw new InvalidDataException("Incomplete application backup");
            foreach(KeyValuePair<string,string> pair in index){if(Array.IndexOf(Names,pair.Key)<0)throw new InvalidDataException("Unexpected application backup filename");RegularPath(Path.Combine(backup,pair.Key));if(!string.Equals(Digest(Path.Combine(backup,pair.Key)),pair.Value,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Application backup validation failed; no files restored");}return index;}
        /// <summary>
        /// Sums the sizes of the existing files with overflow checking and requires that space,
        /// plus Headroom, in the cache. It then copies the files into a new uniquely named backup
        /// folder.
        /// </summary>
        public static string Capture(string root,string cache){root=Path.GetFullPath(root);cache=Path.GetFullPath(cache);RegularPath(root);RegularPath(cache);if(!File.Exists(Path.Combine(root,"BatchStudio.exe"))||!File.Exists(Path.Combine(root,"version.txt")))throw new InvalidDataException("Cannot back up an incomplete installation");long bytes=0;foreach(string name in Names){string source=Path.Combine(root,name);RegularPath(source);if(File.Exists(source))bytes=checked(bytes+new FileInfo(source).Length);}RequireSpace(cache,bytes,AvailableBytes);string backup=Path.Combine(cache,"application-backup-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(backup);Dictionary<string,string> index=new Dictionary<string,string>();
            // The digest is taken from the copy, so the index describes what was actually written
            // to the backup.
            foreach(string name in Names){string source=Path.Combine(root,name);if(File.Exists(source)){File.Copy(source,Path.Combine(backup,name));index.Add(name,Digest(Path.Combine(backup,name)));}}
            // Reading the index back re-hashes every copy before the backup path is returned.
            File.WriteAllText(Path.Combine(backup,"backup-index.json"),new JavaScriptSerializer().Serialize(index));ReadIndex(backup);return backup;}
        /// <summary>
        /// Uses the real drive free space; the internal overload accepts another measure.
        /// </summary>
        public static void Restore(string root,string backup){Restore(root,backup,AvailableBytes);}
        /// <summary>
        /// Validates the backup, requires space in root for its total size, and stages inside root,
        /// so the later Replace and Move calls stay on the same volume.
        /// </summary>
        internal static void Restore(string root,string backup,Func<string,long> available){root=Path.GetFullPath(root);RegularPath(root);Dictionary<string,string> index=ReadIndex(backup);long bytes=0;foreach(KeyValuePair<string,string> pair in index)bytes=checked(bytes+new FileInfo(Path.Combine(backup,pair.Key)).Length);RequireSpace(root,bytes,available);string staging=Path.Combine(root,".update-restore-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);List<FileStream> handles=new List<FileStream>();
            // Every staged copy is re-verified before any live file is touched.
            try{foreach(KeyValuePair<string,string> pair in index){string file=Path.Combine(staging,pair.Key);File.Copy(Path.Combine(backup,pair.Key),file);if(!string.Equals(Digest(file),pair.Value,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Recovery staging validation failed; no files restored");}
                // Opens each existing live file for read and write while sharing only read and
                // delete; this fails if another process has it open for writing, and
                // FileShare.Delete still allows the Replace and Delete calls that follow.
                foreach(string name in Names){string destination=Path.Combine(root,name);RegularPath(destination);if(File.Exists(destination))handles.Add(new FileStream(destination,FileMode.Open,FileAccess.ReadWrite,FileShare.Read|FileShare.Delete));}
                // Backed-up names are replaced or moved in; live files missing from the backup are
                // deleted, so the root ends up with the backup's file set.
                foreach(string name in Names){string destination=Path.Combine(root,name);if(index.ContainsKey(name)){string replacement=Path.Combine(staging,name);if(File.Exists(destination))File.Replace(replacement,destination,null);else File.Move(replacement,destination);}else if(File.Exists(destination))File.Delete(destination);}
                // Live files are re-hashed after the swap; a mismatch throws, and the backup
                // folder is left where it is.
                foreach(KeyValuePair<string,string> pair in index){if(!string.Equals(Digest(Path.Combine(root,pair.Key)),pair.Value,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Recovery verification incomplete; backup preserved");}
            }finally{foreach(FileStream handle in handles)handle.Dispose();foreach(string name in Names){string file=Path.Combine(staging,name);try{if(File.Exists(file))File.Delete(file);}catch{}}try{Directory.Delete(staging);}catch{}}
        }
        /// <summary>
        /// The manifest value must be a string of exactly 64 hex characters in either case,
        /// compared case-insensitively with the file's digest.
        /// </summary>
        static void VerifyManifestFile(string root, Dictionary<string,object> manifest, string key, string filename) {
            object raw;
            if (manifest == null || !manifest.TryGetValue(key, out raw) || !(raw is string) || !Regex.IsMatch((string)raw, @"\A[0-9a-fA-F]{64}\z")) throw new InvalidDataException("Installed build manifest has a missing or invalid SHA256 field: " + key);
            if (!string.Equals((string)raw, Digest(Path.Combine(root,filename)), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Installed file does not match its build manifest: " + filename);
        }
        /// <summary>
        /// Every name in Names must exist as a regular file; then the marker, the version text, the
        /// manifest hashes and the assembly version are checked in that order.
        /// </summary>
        internal static void VerifyInstallation(string root,string expectedVersion){RegularPath(root);foreach(string name in Names){string path=Path.Combine(root,name);RegularPath(path);if(!File.Exists(path))throw new InvalidDataException("Installed application is incomplete: "+name);}
            // Both files are trimmed; version.txt must equal expectedVersion exactly as text, so
            // "2.1.0" does not match "2.1".
            if(File.ReadAllText(Path.Combine(root,"installed-layout.marker")).Trim()!="installed-v1"||File.ReadAllText(Path.Combine(root,"version.txt")).Trim()!=expectedVersion)throw new InvalidDataException("Installed layout or version does not match the signed release");
            // Only the main executable, the updater and the market catalog are checked against the
            // manifest; the other names are checked only for existence.
            Dictionary<string,object> manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(root,"build-manifest.json")));VerifyManifestFile(root,manifest,"ExeHash","BatchStudio.exe");VerifyManifestFile(root,manifest,"UpdaterHash","BatchStudio.Update.exe");VerifyManifestFile(root,manifest,"MarketCatalogHash","official-markets.json");
            Version assembly=AssemblyName.GetAssemblyName(Path.Combine(root,"BatchStudio.exe")).Version,expected;
            if(!Version.TryParse(expectedVersion,out expected)||assembly.Major!=expected.Major||assembly.Minor!=expected.Minor||assembly.Build!=expected.Build)throw new InvalidDataException("Installed assembly version does not match the signed release");}
    }
}
