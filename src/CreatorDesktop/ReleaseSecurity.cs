/*
 * Checks an update release before it is installed, and inspects a downloaded package file. Verify
 * first requires distinct root, metadata and licence keys. It then accepts the metadata key only
 * if a root-signed key authorization names it by id and by the SHA-256 of its public XML. Next it
 * requires a root-signed release authorization whose fields equal the descriptor's. Finally it
 * returns the release's normalized signature policy, refusing one weaker than the client's
 * minimum. HasEmbeddedSignature walks a package's PE headers to report whether it lists a
 * certificate table.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CreatorDesktop {
    internal sealed class ReleaseSecurityRecord {
        public string product, channel, policy, rule_hash;
        public long revision;
        public DateTime last_utc;
    }
    internal sealed class ReleaseSecurityLease : IDisposable {
        readonly FileStream guard;
        internal ReleaseSecurityLease(FileStream guard, ReleaseMetadata release) {
            this.guard = guard;
            Release = release;
        }
        public ReleaseMetadata Release { get; private set; }
        public void Dispose() { guard.Dispose(); }
    }
    internal sealed class ReleaseSecurityDescriptor {
        public string id, product, version, channel, os, arch, url, sha256, min_version, migration;
        public string signature_policy, release_authorization, release_key_authorization;
        public long size;
    }
    internal sealed class ReleaseSecurityTrust {
        public string RootKeyId, RootPublicXml, MetadataKeyId, MetadataPublicXml, LicenseKeyId, LicensePublicXml, MinimumPolicy, Channel;
    }
    internal static class ReleaseSecurityCore {
        internal const string OptionalPolicy = "authenticode-optional-v1";
        internal const string RequiredPolicy = "authenticode-required-v1";
        sealed class KeyAuthorization {
            public string purpose, product, channel, key_id, public_key_sha256;
            public long expires_at;
        }
        sealed class ReleaseAuthorization {
            public string purpose, id, product, version, channel, os, arch, url, sha256, min_version, migration, signature_policy;
            public long size;
        }
        /// <summary>
        /// Null or empty means the optional policy, so an unset value never demands a signature.
        /// The two known names pass through unchanged, and anything else, even a different letter
        /// case, throws.
        /// </summary>
        internal static string NormalizePolicy(string policy) {
            if (string.IsNullOrEmpty(policy)) return OptionalPolicy;
            if (policy == OptionalPolicy || policy == RequiredPolicy) return policy;
            throw new InvalidDataException("更新签名策略无法识别，未执行安装。");
        }
        internal static string Verify(ReleaseSecurityDescriptor d, ReleaseSecurityTrust trust, Func<string, Type, object> deserialize, long now) {
            // The three public keys must differ pairwise. The licence key may be left unset, but
            // even then it is compared, so it may not equal either of the other two.
            if (d == null || trust == null || string.IsNullOrEmpty(trust.RootKeyId) || string.IsNullOrEmpty(trust.RootPublicXml) ||
                string.IsNullOrEmpty(trust.MetadataKeyId) || string.IsNullOrEmpty(trust.MetadataPublicXml) ||
                trust.RootPublicXml == trust.MetadataPublicXml || trust.RootPublicXml == trust.LicensePublicXml || trust.MetadataPublicXml == trust.LicensePublicXml)
                throw new InvalidDataException("更新审批根密钥与发布密钥必须独立配置；未执行安装。");
            // The deserializer's result is cast with as, so a payload of the wrong shape becomes
            // null and is rejected by the next check.
            var key = deserialize(MembershipClient.VerifySigned(d.release_key_authorization, trust.RootKeyId, trust.RootPublicXml), typeof(KeyAuthorization)) as KeyAuthorization;
            string keyHash;
            // Uppercase hex with no dashes, compared ordinally below, so the key authorization
            // must carry the hash in exactly this form.
            using (var sha = SHA256.Create()) keyHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(trust.MetadataPublicXml))).Replace("-", "");
            // The key authorization is accepted only while now is strictly before expires_at, in
            // whatever units the caller passes.
            if (key == null || key.purpose != "release-key-authorization-v1" || key.product != "batchstudio" || key.channel != trust.Channel ||
                key.key_id != trust.MetadataKeyId || key.public_key_sha256 != keyHash || key.expires_at <= now)
                throw new InvalidDataException("发布密钥未获审批根授权或授权已过期；未执行安装。");
            var approved = deserialize(MembershipClient.VerifySigned(d.release_authorization, trust.RootKeyId, trust.RootPublicXml), typeof(ReleaseAuthorization)) as ReleaseAuthorization;
            // Every field must match exactly except sha256, which ignores case. A null on only one
            // side fails the comparison.
            if (approved == null || approved.purpose != "release-authorization-v1" || approved.id != d.id || approved.product != d.product ||
                approved.version != d.version || approved.channel != d.channel || approved.os != d.os || approved.arch != d.arch ||
                approved.url != d.url || approved.size != d.size || !string.Equals(approved.sha256, d.sha256, StringComparison.OrdinalIgnoreCase) ||
                approved.min_version != d.min_version || approved.migration != d.migration || approved.signature_policy != d.signature_policy)
                throw new InvalidDataException("升级清单与审批根授权的发布不一致；未执行安装。");
            string policy = NormalizePolicy(approved.signature_policy);
            // Example: a client whose MinimumPolicy is authenticode-required-v1 refuses a release
            // approved with an empty policy, since that normalizes to the optional one. The same
            // release passes when MinimumPolicy is empty.
            if (NormalizePolicy(trust.MinimumPolicy) == RequiredPolicy && policy != RequiredPolicy)
                throw new InvalidDataException("此客户端要求正式代码签名，升级策略不能放宽；未执行安装。");
            return policy;
        }
    }
    internal static class PeSignaturePresence {
        const string NotPe = "升级包不是有效的 Windows 程序文件；未执行安装。";
        /// <summary>
        /// Reports only whether the PE optional header lists a non-empty certificate table; it
        /// reads no certificate and checks no signature. A file too short for any header read
        /// raises InvalidDataException rather than EndOfStreamException.
        /// </summary>
        internal static bool HasEmbeddedSignature(string path) {
            using (var input = new BinaryReader(File.OpenRead(path))) {
                try {
                    if (input.ReadUInt16() != 0x5A4D) throw new InvalidDataException(NotPe);
                    input.BaseStream.Position = 0x3C;
                    input.BaseStream.Position = input.ReadUInt32();
                    if (input.ReadUInt32() != 0x00004550) throw new InvalidDataException(NotPe);
                    input.BaseStream.Position += 20;
                    ushort magic = input.ReadUInt16();
                    if (magic != 0x10B && magic != 0x20B) throw new InvalidDataException(NotPe);
                    // Moves to the count of data directories. That count sits 92 bytes into a PE32
                    // optional header and 108 bytes into a PE32+ one, less the two magic bytes
                    // already read.
                    input.BaseStream.Position += (magic == 0x10B ? 92 : 108) - 2;
                    // The certificate table is data directory 4, so a count of four or fewer means
                    // the file has none.
                    if (input.ReadUInt32() <= 4) return false;
                    // Skips directories 0 to 3 at 8 bytes each, then the certificate table's
                    // 4-byte file offset, landing on its size.
                    input.BaseStream.Position += 4 * 8 + 4;
                    return input.ReadUInt32() != 0;
                } catch (EndOfStreamException e) {
                    throw new InvalidDataException(NotPe, e);
                }
            }
        }
    }
}
