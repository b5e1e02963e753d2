/*
 * Checks signed release manifests, keeps a per-channel update trust record that cannot be rolled
 * back, and downloads and checks the installer. DownloadAsync refreshes the membership policy and
 * fetches the manifest. Verify checks its signature and fields. ReleaseSecurityState.Accept
 * compares it with the user-protected record and rewrites that record under an exclusive lock
 * file. The package is streamed with a size cap and hashed. The manifest is then fetched again,
 * compared field by field and accepted a second time before the file is moved into place and its
 * Authenticode state is checked. The record lives in an UpdateTrust folder beside the download
 * directory, shared by every call for the same channel.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Windows.Forms;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace CreatorDesktop {
    internal static class ReleaseSecurityState {
        /// <summary>
        /// Serializes a fixed-order JSON array led by a version tag, with size as an
        /// invariant-culture string, and returns its SHA-256 as 64 uppercase hex digits. Notes,
        /// status, policy_revision, issued_at and expires_at are left out, so a re-signed manifest
        /// with fresh timestamps keeps the same hash.
        /// </summary>
        internal static string RuleHash(ReleaseMetadata release) {
            var json = new JavaScriptSerializer();
            string canonical = json.Serialize(new object[] {
                "release-security-rule-v2", release.id, release.product, release.version, release.channel,
                release.os, release.arch, release.url,
                release.size.ToString(System.Globalization.CultureInfo.InvariantCulture), release.sha256,
                release.min_version, release.migration, release.signature_policy, release.release_authorization,
                release.release_key_authorization
            });
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical))).Replace("-", "");
        }
        internal static void Check(ReleaseSecurityRecord record, ReleaseMetadata release, string policy, DateTime now) {
            // A null record means the channel has no stored state yet, so there is nothing to
            // compare against.
            if (record == null) return;
            if (record.product != "batchstudio" || record.channel != release.channel ||
                record.revision < 0 || string.IsNullOrEmpty(record.rule_hash) ||
                record.last_utc.Kind != DateTimeKind.Utc)
                throw new InvalidDataException("本地更新信任状态无效；未重置或放宽校验。");
            string previous = ReleaseSecurityCore.NormalizePolicy(record.policy);
            // Allows five minutes of clock skew: with last_utc at 12:00, a current time of 11:56
            // passes (11:56 + 5 = 12:01) and 11:54 is rejected.
            if (now.AddMinutes(5) < record.last_utc)
                throw new InvalidDataException("本机时间回退，无法确认更新信任期限。");
            // Revisions may only stay equal or rise; a lower one is treated as a replayed
            // manifest.
            if (release.policy_revision < record.revision) throw new InvalidDataException("拒绝重放旧更新安全策略。");
            // Once a channel has stored the required-signature policy, any later policy that
            // differs from it is refused.
            if (previous == "authenticode-required-v1" && policy != "authenticode-required-v1")
                throw new InvalidDataException("此渠道已经要求正式代码签名，不能降级为允许未签名。");
            // An equal revision must carry identical rules; only a higher revision may change
            // them.
            if (release.policy_revision == record.revision && record.rule_hash != RuleHash(release))
                throw new InvalidDataException("同一策略修订对应不同发布规则，未执行安装。");
        }
        /// <summary>
        /// Runs the full Hold sequence and disposes the returned lease immediately, so the caller
        /// receives only the verified release.
        /// </summary>
        internal static ReleaseMetadata Accept(string workspace, MembershipTrust trust, string wire, string currentVersion) {
            using (var hold = Hold(workspace, trust, wire, currentVersion)) return hold.Release;
        }
        internal static ReleaseSecurityLease Hold(string workspace, MembershipTrust trust, string wire, string currentVersion) {
            // Both the signature and the security checks run before anything on disk is read or
            // created.
            ReleaseMetadata release = ReleaseVerification.Verify(wire, trust, currentVersion);
            string policy = ReleaseVerification.VerifySecurity(release, trust);
            string directory = Path.Combine(Path.GetFullPath(workspace), "UpdateTrust");
            Directory.CreateDirectory(directory);
            string state = Path.Combine(directory, "batchstudio-" + MembershipTrust.Channel(trust));
            string path = state + ".dat";
            string initialized = state + ".initialized";
            // Reparse points are refused before the lock is opened, so the lock, record and marker
            // cannot point outside the folder.
            RejectRedirect(directory); RejectRedirect(path); RejectRedirect(initialized); RejectRedirect(state + ".lock");
            // FileShare.None makes this file an exclusive lock, so a second process opening it
            // fails until the handle is released. On success the handle passes to the lease; on
            // any exception it is disposed and the error rethrown.
            FileStream guard = new FileStream(state + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try {
            var json = new JavaScriptSerializer();
            ReleaseSecurityRecord existing = null;
            // If the record is missing while the marker or the backup exists, the record was
            // removed after setup. This is refused rather than treated as a first run, which would
            // skip every rollback check.
            if (!File.Exists(path) && (File.Exists(initialized) || File.Exists(path + ".previous")))
                throw new InvalidDataException("已初始化的更新信任记录丢失；需要核对恢复，不能作为首次启动降级。");
            if (File.Exists(path)) {
                try {
                    byte[] protectedBytes = File.ReadAllBytes(path);
                    // Current-user protection means the record can only be decrypted by the same
                    // Windows account.
                    byte[] plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                    existing = json.Deserialize<ReleaseSecurityRecord>(Encoding.UTF8.GetString(plain));
                    if (existing == null) throw new InvalidDataException();
                } catch (Exception ex) {
                    // Every read, decrypt or parse failure except OutOfMemoryException becomes
                    // InvalidDataException, and the unreadable file is left untouched.
                    if (ex is OutOfMemoryException) throw;
                    throw new InvalidDataException("更新信任记录无法读取；已保留现场，未重置安全策略。", ex);
                }
            }
            DateTime observed = DateTime.UtcNow;
            Check(existing, release, policy, observed);
            // last_utc keeps the later of the stored and observed times, so the stored time never
            // moves backwards.
            ReleaseSecurityRecord next = new ReleaseSecurityRecord {
                product = "batchstudio", channel = release.channel, policy = policy, revision = release.policy_revision,
                rule_hash = RuleHash(release),
                last_utc = existing != null && existing.last_utc > observed ? existing.last_utc : observed
            };
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(next)), null, DataProtectionScope.CurrentUser);
            // The marker is written before the first record, so a later missing .dat file is
            // caught by the check above.
            if (!File.Exists(initialized)) File.WriteAllText(initialized, "update-trust-v1");
            // A random suffix plus CreateNew keeps concurrent or leftover temp files from being
            // reused.
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    // Flush(true) forces the bytes to disk before the temp file replaces the live
                    // record.
                    output.Write(cipher, 0, cipher.Length); output.Flush(true);
                }
                RejectRedirect(path + ".previous");
                // Replace keeps the prior record as .previous; on the first write there is nothing
                // to replace, so the temp file is moved instead.
                if (File.Exists(path)) File.Replace(temp, path, path + ".previous"); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
            return new ReleaseSecurityLease(guard, release);
            } catch { guard.Dispose(); throw; }
        }
        /// <summary>
        /// Paths that do not exist yet pass; only an existing file or folder flagged as a reparse
        /// point is rejected.
        /// </summary>
        static void RejectRedirect(string path) {
            if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("更新信任目录或文件不能重定向。");
        }
    }
    /// <summary>
    /// Field names match the JSON keys of the signed manifest, so JavaScriptSerializer fills them
    /// by name.
    /// </summary>
    internal sealed class ReleaseMetadata {
        public string product, id, version, channel, os, arch, url, sha256, min_version, notes, migration, status;
        public string signature_policy, release_authorization, release_key_authorization;
        public long size, policy_revision, issued_at, expires_at;
    }
    internal sealed class PreparedUpdate {
        public string Package, Manifest;
        public ReleaseMetadata Release;
    }
    internal static class ReleaseVerification {
        /// <summary>
        /// Returns null when a download may proceed; otherwise it returns the first reason found.
        /// The checks run in order: no client, invalid policy, same version, older offered version,
        /// no release id.
        /// </summary>
        internal static string UpdateUnavailableReason(MembershipClient client) {
            if (client == null) return "会员服务尚未配置，暂时无法检查更新。";
            if (!client.VersionPolicyValid) return client.VersionStatus;
            int relation = VersionPolicyVerification.ParseVersion(client.LatestVersion)
                .CompareTo(VersionPolicyVerification.ParseVersion(client.CurrentVersion));
            if (relation == 0) return "已是最新版本，无需下载或安装。";
            if (relation < 0) return "当前版本高于服务器提供的版本，无需更新；不会降级安装。";
            if (string.IsNullOrEmpty(client.RequiredReleaseId)) return "当前没有可下载的有效升级包；请稍后重试。";
            return null;
        }
        internal static bool CanDownloadUpdate(MembershipClient client) {
            return UpdateUnavailableReason(client) == null;
        }
        /// <summary>
        /// The manifest body is accepted only after VerifySigned checks it with the pinned release
        /// key. It must then be a published x64 Windows release for the pinned channel, newer than
        /// the current version.
        /// </summary>
        public static ReleaseMetadata Verify(string wire, MembershipTrust pins, string currentVersion) {
            ReleaseMetadata release = new JavaScriptSerializer().Deserialize<ReleaseMetadata>(
                MembershipClient.VerifySigned(wire, pins.ReleaseKeyId, pins.ReleasePublicXml));
            Uri uri;
            bool valid = release != null && release.product == "batchstudio" &&
                Regex.IsMatch(release.id ?? "", "\\A[a-f0-9]{32}\\z") && release.status == "published" &&
                release.migration == "none" && release.os == "windows" && release.arch == "x64" &&
                release.channel == MembershipTrust.Channel(pins) &&
                VersionPolicyVerification.ParseVersion(release.version) > VersionPolicyVerification.ParseVersion(currentVersion) &&
                release.size > 0 && release.size <= 512L * 1024 * 1024 && Regex.IsMatch(release.sha256 ?? "", "\\A[a-fA-F0-9]{64}\\z") &&
                Uri.TryCreate(release.url, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Port == 443 &&
                uri.HostNameType == UriHostNameType.Dns && !uri.Host.EndsWith(".", StringComparison.Ordinal) &&
                uri.UserInfo == "" && uri.Fragment == "" && pins.DownloadHosts != null &&
                Array.Find(pins.DownloadHosts, h => string.Equals(h, uri.IdnHost, StringComparison.OrdinalIgnoreCase)) != null;
            if (!valid) throw new InvalidDataException("升级清单产品、频道、版本、下载地址或大小不可信；未执行安装");
            // Current Unix time in seconds, used for the validity window below.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // issued_at may be at most 30 s ahead of now, and the lifetime may not exceed 900 s.
            // For example, issued 1000 and expiring 1900 passes, while expiring 1901 fails.
            // min_version may not exceed version.
            if (VersionPolicyVerification.ParseVersion(release.min_version) > VersionPolicyVerification.ParseVersion(release.version) ||
                release.policy_revision < 0 || release.issued_at <= 0 || release.issued_at > now + 30 ||
                release.expires_at <= now || release.expires_at <= release.issued_at || release.expires_at - release.issued_at > 900)
                throw new InvalidDataException("升级清单期限或最低版本无效；请重新检查更新");
            // The returned policy is not used here; the call only has to succeed.
            VerifySecurity(release, pins);
            return release;
        }

        /// <summary>
        /// Copies the same fields that RuleHash covers, so the security check and the stored rule
        /// hash see the same release data.
        /// </summary>
        internal static ReleaseSecurityDescriptor SecurityDescriptor(ReleaseMetadata r) {
            return new ReleaseSecurityDescriptor {
                id = r.id, product = r.product, version = r.version, channel = r.channel, os = r.os, arch = r.arch,
                url = r.url, size = r.size, sha256 = r.sha256, min_version = r.min_version, migration = r.migration,
                signature_policy = r.signature_policy, release_authorization = r.release_authorization,
                release_key_authorization = r.release_key_authorization
            };
        }
        /// <summary>
        /// Assembles the pinned root, metadata and license keys with the minimum policy and
        /// channel. It passes a deserializer limited to 1 MB of JSON and the current Unix time, and
        /// returns the policy name that Hold stores.
        /// </summary>
        internal static string VerifySecurity(ReleaseMetadata r, MembershipTrust pins) {
            var trust = new ReleaseSecurityTrust {
                RootKeyId = pins.ApprovalRootKeyId, RootPublicXml = pins.ApprovalRootPublicXml,
                MetadataKeyId = pins.ReleaseKeyId, MetadataPublicXml = pins.ReleasePublicXml,
                LicenseKeyId = pins.LicenseKeyId, LicensePublicXml = pins.LicensePublicXml,
                MinimumPolicy = pins.MinimumArtifactPolicy, Channel = MembershipTrust.Channel(pins)
            };
            var json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
            return ReleaseSecurityCore.Verify(SecurityDescriptor(r), trust,
                (value, type) => json.Deserialize(value, type),
                (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
        }

        internal static void VerifyArtifact(string path, MembershipTrust pins, ReleaseMetadata release) {
            string policy = VerifySecurity(release, pins);
            // An embedded signature is always verified. An unsigned file passes only when the
            // policy is not the required-signature one.
            if (PeSignaturePresence.HasEmbeddedSignature(path) || policy == "authenticode-required-v1")
                AuthenticodeVerification.Verify(path, pins);
        }

        public static void VerifyFile(string path, ReleaseMetadata release) {
            // The length is compared first, so a file of the wrong size is never hashed.
            if (new FileInfo(path).Length != release.size) throw new InvalidDataException("升级包大小不一致");
            using (var input = File.OpenRead(path))
            using (var sha = SHA256.Create()) {
                string hex = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                // The manifest digest may be in either case, so the comparison ignores case.
                if (!string.Equals(hex, release.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("升级包摘要不一致");
            }
        }
        public static async Task<PreparedUpdate> DownloadAsync(MembershipClient client, MembershipTrust pins, string current, string directory) {
            await client.RefreshPolicyAsync();
            string unavailable = UpdateUnavailableReason(client);
            if (unavailable != null) throw new InvalidOperationException(unavailable);
            string releasePath = "client/releases/" + client.RequiredReleaseId;
            string wire = await client.CallAsync(releasePath, "GET", null, false, null);
            ReleaseMetadata release = Verify(wire, pins, current);
            client.DemandUpdateRelease(release.id, release.version, release.channel);
            // The manifest must carry the same revision as the policy just refreshed.
            if (release.policy_revision != client.PolicyRevision)
                throw new InvalidDataException("升级清单策略修订已变化，请重新检查更新");
            // The trust record sits in the parent of the download directory, not inside it.
            string workspace = Directory.GetParent(Path.GetFullPath(directory)).FullName;
            // The trust state is checked and updated before any bytes are downloaded.
            ReleaseSecurityState.Accept(workspace, pins, wire, current);
            string sub = Path.Combine(directory, release.id);
            Directory.CreateDirectory(sub);
            string final = Path.Combine(sub, "BatchStudio-Setup.exe");
            string partial = final + ".part";
            string manifestPath = Path.Combine(sub, "release.json");
            try {
                // With redirects disabled, a 3xx response is not a success code and throws below.
                // The token and the client timeout both cap the transfer at ten minutes.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
                using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) })
                using (HttpResponseMessage response = await http.GetAsync(release.url, HttpCompletionOption.ResponseHeadersRead, timeout.Token)) {
                    if (!response.IsSuccessStatusCode)
                        throw new IOException("升级下载失败或发生未授权重定向：" + (int)response.StatusCode);
                    // A declared length must equal the signed size; a missing length is allowed
                    // because the loop below enforces the cap.
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.size)
                        throw new InvalidDataException("下载响应长度不一致");
                    using (Stream body = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        byte[] buffer = new byte[65536];
                        long total = 0;
                        int read;
                        while ((read = await body.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) != 0) {
                            total += read;
                            // Stops as soon as the running total exceeds the signed size, so an
                            // oversized body is never fully written.
                            if (total > release.size) throw new InvalidDataException("下载超过签名清单大小");
                            await output.WriteAsync(buffer, 0, read, timeout.Token);
                        }
                    }
                }
                // The size and hash of the partial file are checked before the manifest is fetched
                // again.
                VerifyFile(partial, release);
                await client.RefreshPolicyAsync();
                client.DemandUpdateRelease(release.id, release.version, release.channel);
                // A second fetch catches a manifest that changed during the download. Any
                // difference in revision, id, version, URL, size, digest or authorizations aborts
                // the update.
                string latestWire = await client.CallAsync(releasePath, "GET", null, false, null);
                ReleaseMetadata latest = Verify(latestWire, pins, current);
                client.DemandUpdateRelease(latest.id, latest.version, latest.channel);
                if (latest.policy_revision != client.PolicyRevision || latest.id != release.id ||
                    latest.version != release.version || latest.url != release.url || latest.size != release.size ||
                    latest.signature_policy != release.signature_policy ||
                    latest.release_authorization != release.release_authorization ||
                    latest.release_key_authorization != release.release_key_authorization ||
                    !string.Equals(latest.sha256, release.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("下载期间升级记录发生变化，未启动安装");
                // The newer manifest is recorded, so its timestamps and revision are checked
                // against the state just written.
                ReleaseSecurityState.Accept(workspace, pins, latestWire, current);
                VerifyFile(partial, latest);
                if (File.Exists(final)) File.Delete(final);
                // The verified file is moved into place only after both manifests agree; any older
                // package of the same name is deleted first.
                File.Move(partial, final);
                // The manifest saved beside the package is the second, latest copy.
                File.WriteAllText(manifestPath, latestWire);
                VerifyArtifact(final, pins, latest);
                return new PreparedUpdate { Package = final, Manifest = manifestPath, Release = latest };
            } finally {
                // Runs on every exit path; after a successful move the partial file no longer
                // exists, so nothing is deleted.
                if (File.Exists(partial)) File.Delete(partial);
            }
        }
    }
    /// <summary>
    /// Plain fields filled by name from a version policy JSON document.
    /// </summary>
    internal sealed class ClientVersionPolicy {
        public string policy_id, product, channel, os, arch, minimum_version, latest_version, release_id, message;
        public long revision, issued_at, expires_at;
        public bool mandatory;
    }

    internal sealed class MembershipCapabilities {
        /// <summary>
        /// Defaults used until real values are set: email verification on, minimum password length
        /// 1, Known false.
        /// </summary>
        public bool EmailVerificationRequired = true;
        public int PasswordMinLength = 1;
        public bool Known;
        public string RegistrationMode;
        public bool? EmailDeliveryConfigured;
        public string EmailDeliveryMode;
    }
}
