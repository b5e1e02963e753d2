/*
 * Checks an installer file's Authenticode signature through the Windows trust API and accepts it
 * only if the signer matches a pinned publisher. Verify opens the file, and ReadNative asks
 * WinVerifyTrust to check signature, chain and revocation. ReadNative then reads the primary
 * signer and its counter-signers into an AuthenticodeEvidence. RequireEvidence turns that evidence
 * into pass or fail against the MembershipTrust pin list, and RequirePublishers validates the pin
 * list first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Linq;
namespace CreatorDesktop {
    /// <summary>
    /// Filled by ReadNative and judged by RequireEvidence; every field left at its default fails
    /// RequireEvidence, so partly filled evidence is rejected rather than accepted.
    /// </summary>
    internal sealed class AuthenticodeEvidence {
        public bool SystemTrusted;
        public bool CodeSigningEku;
        public bool TrustedTimestamp;
        public string PublisherSha256;
        public DateTime TimestampUtc;
    }
    internal static class AuthenticodeVerification {
        const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";
        const string TimestampOid = "1.3.6.1.5.5.7.3.8";
        /// <summary>
        /// Passed by ref to WinVerifyTrust, so ReadNative copies it into a local and uses the same
        /// copy for both the verify call and the closing call.
        /// </summary>
        static readonly Guid Action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        const uint TimestampSigner = 16;
        const uint CheckChainExceptRoot = 0x00000080;
        const uint DisableMd2Md4 = 0x00002000;
        /// <summary>
        /// Size is set from Marshal.SizeOf so the native side can check the layout; Path is
        /// marshalled as an unmanaged wide string, which is why ReadNative calls DestroyStructure
        /// before freeing the block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct TrustFile { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public IntPtr Handle; public IntPtr KnownSubject; }
        /// <summary>
        /// Field order must match the native layout; StateData is filled by the verify call and
        /// must be handed back in the close call made in ReadNative's finally block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct TrustData {
            public uint Size; public IntPtr PolicyCallback; public IntPtr SipClient; public uint UiChoice;
            public uint RevocationChecks; public uint UnionChoice; public IntPtr File; public uint StateAction;
            public IntPtr StateData; public IntPtr UrlReference; public uint ProviderFlags; public uint UiContext; public IntPtr SignatureSettings;
        }
        [DllImport("wintrust.dll", ExactSpelling = true)] static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
        [DllImport("wintrust.dll", ExactSpelling = true)] static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
        [DllImport("wintrust.dll", ExactSpelling = true)] static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider, uint signer, [MarshalAs(UnmanagedType.Bool)] bool counter, uint counterSigner);
        [DllImport("wintrust.dll", ExactSpelling = true)] static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint certificate);
        /// <summary>
        /// Only the leading fields of the native chain context are read; an ErrorStatus of zero is
        /// what ChainTrusted treats as a trusted chain.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct ChainHeader { public uint Size; public uint ErrorStatus; public uint InfoStatus; }
        [StructLayout(LayoutKind.Sequential)] struct ProviderCertificateHeader { public uint Size; public IntPtr Certificate; }
        /// <summary>
        /// VerifyTimeLow and VerifyTimeHigh are the two 32-bit halves of a FILETIME, which
        /// ReadNative joins back into one 64-bit value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct ProviderSigner {
            public uint Size; public uint VerifyTimeLow; public uint VerifyTimeHigh; public uint CertificateCount;
            public IntPtr CertificateChain; public uint SignerType; public IntPtr SignerInfo; public uint Error;
            public uint CounterSignerCount; public IntPtr CounterSigners; public IntPtr ChainContext;
        }
        /// <summary>
        /// Requires at least one pin, each exactly 64 uppercase hex characters, with no duplicates;
        /// a null entry becomes "" and fails the pattern, and lowercase hex is rejected because
        /// PublisherSha256 is compared ordinally in uppercase.
        /// </summary>
        internal static void RequirePublishers(MembershipTrust trust) {
            if (trust == null || trust.AuthenticodePublishers == null || trust.AuthenticodePublishers.Length == 0) throw new InvalidDataException("此客户端尚未配置受信任的软件发布者证书；已下载文件不会自动安装，请联系软件提供方获取签名版本。");
            if (trust.AuthenticodePublishers.Any(p => !Regex.IsMatch(p ?? "", @"\A[A-F0-9]{64}\z")) || trust.AuthenticodePublishers.Distinct(StringComparer.Ordinal).Count() != trust.AuthenticodePublishers.Length) throw new InvalidDataException("软件发布者证书配置无效；未启动安装。");
        }
        /// <summary>
        /// Checks run in a fixed order: pin list, then system trust with code-signing EKU, then the
        /// timestamp, then the publisher pin; the first failure throws with its own message.
        /// </summary>
        internal static void RequireEvidence(AuthenticodeEvidence evidence, MembershipTrust trust) {
            RequirePublishers(trust);
            if (evidence == null || !evidence.SystemTrusted || !evidence.CodeSigningEku) throw new InvalidDataException("安装包的代码签名或系统证书信任验证失败；未启动安装，请获取可信签名版本。");
            // The timestamp must be UTC, later than the Unix epoch, and at most five minutes ahead
            // of the local clock; the default DateTime fails because its Kind is not Utc.
            if (!evidence.TrustedTimestamp || evidence.TimestampUtc.Kind != DateTimeKind.Utc || evidence.TimestampUtc <= new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) || evidence.TimestampUtc > DateTime.UtcNow.AddMinutes(5)) throw new InvalidDataException("安装包缺少有效的可信时间戳；未启动安装，请联系软件提供方重新签名。");
            // Contains with the ordinal comparer needs PublisherSha256 as 64 uppercase hex
            // characters without separators, which is the form ReadNative produces.
            if (!trust.AuthenticodePublishers.Contains(evidence.PublisherSha256, StringComparer.Ordinal)) throw new InvalidDataException("安装包签名发布者与此客户端固定的证书不一致；未启动安装。");
        }
        /// <summary>
        /// The pin list is checked before the file is touched. The stream stays open through
        /// ReadNative and RequireEvidence, and FileShare.Read keeps other writers out while the
        /// native API reads through the same handle.
        /// </summary>
        public static void Verify(string path, MembershipTrust trust) {
            RequirePublishers(trust);
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                RequireEvidence(ReadNative(Path.GetFullPath(path), input.SafeFileHandle.DangerousGetHandle()), trust);
        }
        /// <summary>
        /// Only extensions with the enhanced-key-usage OID are parsed; a certificate with no such
        /// extension gives false.
        /// </summary>
        static bool HasEku(X509Certificate2 certificate, string oid) {
            foreach (X509Extension extension in certificate.Extensions) {
                if (extension.Oid.Value != "2.5.29.37") continue;
                X509EnhancedKeyUsageExtension usage = new X509EnhancedKeyUsageExtension(extension, extension.Critical);
                foreach (Oid usageOid in usage.EnhancedKeyUsages) if (usageOid.Value == oid) return true;
            }
            return false;
        }
        /// <summary>
        /// A null context counts as untrusted instead of being dereferenced.
        /// </summary>
        static bool ChainTrusted(IntPtr context) { return context != IntPtr.Zero && ((ChainHeader)Marshal.PtrToStructure(context, typeof(ChainHeader))).ErrorStatus == 0; }
        /// <summary>
        /// Reads certificate index 0 of the signer's chain; the caller owns and disposes the
        /// returned certificate.
        /// </summary>
        static X509Certificate2 SignerCertificate(IntPtr signer) {
            IntPtr container = WTHelperGetProvCertFromChain(signer, 0);
            if (container == IntPtr.Zero) throw new InvalidDataException("代码签名缺少已验证的发布者证书。");
            ProviderCertificateHeader header = (ProviderCertificateHeader)Marshal.PtrToStructure(container, typeof(ProviderCertificateHeader));
            if (header.Certificate == IntPtr.Zero) throw new InvalidDataException("代码签名证书不可用。");
            return new X509Certificate2(header.Certificate);
        }
        /// <summary>
        /// Hands the file to WinVerifyTrust with UI off, revocation checked across the whole chain
        /// and state kept open. It then reads the provider's first signer and scans its
        /// counter-signers for a trusted timestamp. The finally block always attempts cleanup.
        /// </summary>
        static AuthenticodeEvidence ReadNative(string path, IntPtr handle) {
            TrustFile file = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), Path = path, Handle = handle };
            IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
            Marshal.StructureToPtr(file, filePtr, false);
            TrustData trust = new TrustData {
                Size = (uint)Marshal.SizeOf(typeof(TrustData)), UiChoice = 2 /* no UI */, RevocationChecks = 1 /* whole chain */,
                UnionChoice = 1 /* file */, File = filePtr, StateAction = 1 /* verify */,
                ProviderFlags = CheckChainExceptRoot | DisableMd2Md4, UiContext = 1 /* install context */
            };
            Guid action = Action;
            try {
                int status = WinVerifyTrust(new IntPtr(-1), ref action, ref trust);
                // A nonzero status is shown as unsigned hex; for example -1 is cast to 4294967295
                // and formatted as FFFFFFFF.
                if (status != 0) throw new InvalidDataException("安装包签名、证书链或撤销状态无法通过系统核验（0x" + ((uint)status).ToString("X8", CultureInfo.InvariantCulture) + "）；未启动安装。请检查网络或获取可信签名版本。");
                // A null provider short-circuits, so the signer lookup runs only on valid provider
                // data.
                IntPtr provider = WTHelperProvDataFromStateData(trust.StateData), signerPtr = provider == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
                if (signerPtr == IntPtr.Zero) throw new InvalidDataException("系统没有返回已验证的安装包签名。");
                ProviderSigner signer = (ProviderSigner)Marshal.PtrToStructure(signerPtr, typeof(ProviderSigner));
                // SystemTrusted needs no signer error, at least one certificate and a chain with
                // no error bits.
                AuthenticodeEvidence evidence = new AuthenticodeEvidence { SystemTrusted = signer.Error == 0 && signer.CertificateCount > 0 && ChainTrusted(signer.ChainContext) };
                using (X509Certificate2 publisher = SignerCertificate(signerPtr)) {
                    evidence.CodeSigningEku = HasEku(publisher, CodeSigningOid);
                    // Hashes the certificate's raw DER bytes; BitConverter gives dash-separated
                    // uppercase pairs, and stripping the dashes leaves the 64-character form the
                    // pins use.
                    using (SHA256 sha = SHA256.Create()) evidence.PublisherSha256 = BitConverter.ToString(sha.ComputeHash(publisher.RawData)).Replace("-", "");
                    // At most 32 counter-signers are examined, whatever count the native data
                    // reports.
                    for (uint i = 0; i < signer.CounterSignerCount && i < 32; i++) {
                        IntPtr counterPtr = WTHelperGetProvSignerFromChain(provider, 0, true, i);
                        if (counterPtr == IntPtr.Zero) continue;
                        ProviderSigner counter = (ProviderSigner)Marshal.PtrToStructure(counterPtr, typeof(ProviderSigner));
                        // Skips counter-signers that report an error, lack the timestamp signer
                        // flag, have no certificates or have an untrusted chain.
                        if (counter.Error != 0 || (counter.SignerType & TimestampSigner) == 0 || counter.CertificateCount == 0 || !ChainTrusted(counter.ChainContext)) continue;
                        using (X509Certificate2 timestampCertificate = SignerCertificate(counterPtr)) {
                            if (!HasEku(timestampCertificate, TimestampOid)) continue;
                            DateTime signingUtc;
                            // The time comes from the primary signer's VerifyTime halves, high
                            // half shifted left by 32; a value outside DateTime's range skips this
                            // counter-signer instead of failing.
                            try { signingUtc = DateTime.FromFileTimeUtc(((long)signer.VerifyTimeHigh << 32) | signer.VerifyTimeLow); } catch (ArgumentOutOfRangeException) { continue; }
                            // The time must lie inside the publisher certificate's validity
                            // window, with both bounds converted to UTC.
                            if (signingUtc < publisher.NotBefore.ToUniversalTime() || signingUtc > publisher.NotAfter.ToUniversalTime()) continue;
                            // The first qualifying counter-signer wins and ends the scan.
                            evidence.TrustedTimestamp = true; evidence.TimestampUtc = signingUtc; break;
                        }
                    }
                }
                // Evidence is returned even when flags are false; the pass or fail decision
                // belongs to RequireEvidence.
                return evidence;
            } catch (DllNotFoundException exception) { throw new InvalidDataException("系统代码签名验证组件不可用；未启动安装。", exception); }
            catch (EntryPointNotFoundException exception) { throw new InvalidDataException("系统代码签名验证组件不受支持；未启动安装。", exception); }
            finally {
                // Runs on success and on thrown errors alike. The close call is made only when the
                // verify call left state to release, and DestroyStructure frees the marshalled
                // path string before FreeHGlobal frees the block that holds it.
                trust.StateAction = 2 /* close */;
                if (trust.StateData != IntPtr.Zero) WinVerifyTrust(new IntPtr(-1), ref action, ref trust);
                Marshal.DestroyStructure(filePtr, typeof(TrustFile));
                Marshal.FreeHGlobal(filePtr);
            }
        }
    }
}
