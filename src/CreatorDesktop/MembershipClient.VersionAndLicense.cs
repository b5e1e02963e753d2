/*
 * Keeps the membership client's version-policy and online-license state and derives the readiness
 * flags and status texts the UI reads from them. Public entry points such as InitializeAsync,
 * DemandFreshAsync, HeartbeatAsync and RefreshPolicyAsync wrap their core work in Serial, so
 * policy refresh, closure reconciliation and license renewal run one at a time. A renewal posts to
 * me/license/renew and verifies the signed license in AcceptOnlineLicense. It then records an
 * online window measured from when the request started, and ForgetOnlinePermission clears that
 * window when the clock, the policy or the server fails. It also keeps a remembered password
 * protected with DPAPI for the current user and defines the account-closure steps that call the
 * server through their owner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CreatorDesktop
{
    internal sealed partial class MembershipClient : IDisposable
    {
        /// <summary>
        /// Exception last caught by InitializeAsync when the service could not be reached or
        /// verified; it is set to null when an unlisted exception is rethrown.
        /// </summary>
        private Exception presentationFailure;
        public string CurrentVersion { get; private set; }
        /// <summary>
        /// These four return null, or -1 for the revision, while no verified policy is held.
        /// </summary>
        public string MinimumVersion { get { return versionPolicy == null ? null : versionPolicy.minimum_version; } }
        public string LatestVersion { get { return versionPolicy == null ? null : versionPolicy.latest_version; } }
        public string RequiredReleaseId { get { return versionPolicy == null ? null : versionPolicy.release_id; } }
        public long PolicyRevision { get { return versionPolicy == null ? -1 : versionPolicy.revision; } }
        public MembershipCapabilities Capabilities { get; private set; }
        /// <summary>
        /// The server's update flag counts even when no verified policy is held; the policy check
        /// only adds to it.
        /// </summary>
        public bool UpdateRequired
        {
            get
            {
                return state.ServerUpdateRequired
                    || (versionPolicy != null && VersionPolicyVerification.RequiresUpdate(versionPolicy, CurrentVersion));
            }
        }
        /// <summary>
        /// Valid only with no recorded failure, a policy present, Now in [issued_at - 30,
        /// expires_at), and a wall clock no more than 30 seconds behind state.VersionLastUtc. For
        /// example, with issued_at 1000 and expires_at 1300, Now 975 passes and Now 1300 fails.
        /// </summary>
        public bool VersionPolicyValid
        {
            get
            {
                return !versionValidationFailed && versionPolicy != null &&
                    Now >= versionPolicy.issued_at - 30 && Now < versionPolicy.expires_at &&
                    DateTime.UtcNow.AddSeconds(30) >= state.VersionLastUtc;
            }
        }
        public bool VersionReady { get { return VersionPolicyValid && !UpdateRequired; } }
        /// <summary>
        /// Checks run in priority order, so a required update is reported even when the policy is
        /// also failed, missing or expired.
        /// </summary>
        public string VersionStatus
        {
            get
            {
                if (UpdateRequired)
                    return "当前版本 " + CurrentVersion + " 必须更新" +
                        (LatestVersion == null ? "" : "（最新 " + LatestVersion + "，最低支持 " + MinimumVersion + "）") +
                        (RequiredReleaseId == null ? "；更新包暂不可用，请稍后重试" : "");
                if (versionValidationFailed) return versionError ?? "版本策略核对失败，请重试";
                if (versionPolicy == null) return versionError ?? "尚未取得可信版本策略，请连接会员服务重试";
                if (DateTime.UtcNow.AddSeconds(30) < state.VersionLastUtc || Now < versionPolicy.issued_at - 30)
                    return "系统时间异常，需重新核对版本策略";
                if (Now >= versionPolicy.expires_at) return "版本策略缓存已过期，请联网刷新（最长5分钟）";
                // The newer-version hint appears only when the parsed current version is strictly
                // lower than the latest one.
                return "当前版本 " + CurrentVersion + " 可用" +
                    (VersionPolicyVerification.ParseVersion(CurrentVersion) < VersionPolicyVerification.ParseVersion(LatestVersion) ? "，有新版本 " + LatestVersion : "");
            }
        }
        /// <summary>
        /// Closes only the in-memory online window; the license and the saved state are left as
        /// they are.
        /// </summary>
        private void ForgetOnlinePermission()
        {
            onlineConfirmed = false;
            onlineWindowSeconds = 0;
        }
        /// <summary>
        /// The license is committed only after the clock and latency checks pass, so a rejected
        /// response leaves the previous license in place.
        /// </summary>
        private void AcceptOnlineLicense(string wire, long requestStarted)
        {
            MembershipLicense value = VerifyLicense(wire);
            // Allows the issue time to be up to 30 seconds ahead of the local clock; an already
            // expired license is refused.
            if (value.issued_at > Now + 30 || value.expires_at <= Now) throw new InvalidDataException("在线授权已过期或系统时间不正确，请校准时间后重试。");
            // Age in seconds from the Stopwatch ticks taken before the request was sent, so the
            // network round trip counts against the window.
            double requestAge = (double)(Stopwatch.GetTimestamp() - requestStarted) / Stopwatch.Frequency;
            // The window is the smallest of the configured limit, the license lifetime and its
            // remaining time. With issued 1000, expires 1600 and Now 1100, it is min(limit, 600,
            // 500).
            double window = Math.Min(OnlineWindowSeconds, Math.Min((double)(value.expires_at - value.issued_at), (double)(value.expires_at - Now)));
            if (requestAge >= window) throw new InvalidDataException("在线授权响应过晚，请重新核对。");
            license = value;
            state.SignedLicense = wire;
            state.LicenseIssuedAt = value.issued_at;
            if (value.lease_mode == "online-device-v1") state.StrictOnlineLeaseSeen = true;
            onlineRequestStarted = requestStarted;
            onlineWindowSeconds = window;
            onlineConfirmed = true;
            // If saving fails, the grant is withdrawn and the error propagates, but the license
            // fields assigned above stay in memory.
            try { Save(); }
            catch { ForgetOnlinePermission(); throw; }
            Phase = AccountPhase.Active;
            Status = value.lease_mode == "online-device-v1"
                ? "会员与在线使用权已核对。断网时暂停新操作，进度和结果仍可查看。"
                : "会员已在线核对。服务器尚处旧版设备规则，本客户端每次新操作仍需联网核对。";
            // onlineLegacyUntil is in Unix seconds and is converted to local time for the message.
            if (onlinePolicyKnown && onlineLegacyUntil > Now)
                Status += "旧授权正在后台过渡，原设备可继续使用；换机需等待至 " + new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero).AddSeconds(onlineLegacyUntil).ToLocalTime().ToString("MM-dd HH:mm:ss") + "。";
        }
        private async Task RenewOnlineCoreAsync()
        {
            if (!Authenticated) throw new InvalidOperationException("尚未登录");
            Status = "正在核对会员状态…";
            // Taken before the call so AcceptOnlineLicense can measure how long the response took.
            long started = Stopwatch.GetTimestamp();
            Dictionary<string, object> response = ResponseObject(await CallAsync("me/license/renew", "POST", new { creator_contract_privacy_accepted = state.CreatorContractPrivacyAccepted }, true, null));
            // The policy counts as known only when lease_seconds is exactly 600; if the field is
            // absent, the previous value is kept.
            if (response.ContainsKey("license_renewal_policy") && response["license_renewal_policy"] != null)
                onlinePolicyKnown = ResponseInt(ResponseObjectChild(response, "license_renewal_policy"), "lease_seconds") == 600;
            // Reset to 0 when the server omits the field or sends null, which ends any legacy
            // notice.
            onlineLegacyUntil = response.ContainsKey("legacy_authority_until") && response["legacy_authority_until"] != null ? ResponseInt(response, "legacy_authority_until") : 0;
            AcceptOnlineLicense(ResponseString(response, "license"), started);
        }
        public Task HeartbeatAsync() { return Serial(RenewOnlineCoreAsync); }
        /// <summary>
        /// Order matters: best-effort policy refresh, clock check against the stored license,
        /// closure reconciliation, login and lease checks, then a fresh renewal.
        /// </summary>
        public Task DemandFreshAsync()
        {
            return Serial(async () =>
            {
                await TryRefreshPolicyCoreAsync();
                // DeviceBlocked clears the online grant and throws, so nothing below runs.
                if (Now < state.LicenseIssuedAt) DeviceBlocked("系统时间早于本地授权记录，请校准时间后重试");
                await TryLedgerCoreAsync();
                if (!Authenticated) throw new InvalidOperationException("请先登录");
                if (!OnlineLeaseReady) throw new InvalidOperationException("本次操作需要联网核对会员。");
                await RenewOnlineCoreAsync();
            });
        }
        /// <summary>
        /// The firm 30-second wording is used only after a strict online lease was seen, the policy
        /// is known and any legacy period has ended.
        /// </summary>
        public string DeviceRevocationNotice
        {
            get
            {
                return state.StrictOnlineLeaseSeen && onlinePolicyKnown && onlineLegacyUntil <= Now
                    ? "解除不删除店铺数据；正在交接的使用权最多保留30秒。"
                    : "解除不删除店铺数据。旧版授权仍可能有效，实际换机等待以服务器提示为准。";
            }
        }
        /// <summary>
        /// Does nothing unless current is true. The session is cleared in memory before saving, so
        /// a failed save still leaves the user signed out.
        /// </summary>
        private void ForgetResetSession(bool current, string message)
        {
            if (!current) return;
            ClearSession();
            Phase = AccountPhase.SignedOut;
            Status = message;
            // Only IO and access failures become MembershipPasswordResetUnknown; other exceptions
            // propagate unchanged.
            try { Save(); }
            catch (IOException e) { throw ResetCacheFailure(e); }
            catch (UnauthorizedAccessException e) { throw ResetCacheFailure(e); }
        }
        /// <summary>
        /// Returns the exception rather than throwing it, so the caller's throw carries the
        /// original error as its cause.
        /// </summary>
        private MembershipPasswordResetUnknown ResetCacheFailure(Exception error)
        {
            Status = "服务器可能已改密码，但本机登录状态保存失败。当前内存授权已清除；请先返回登录页，用新密码重新登录核对。本窗口不会再次发送或提交重置。";
            return new MembershipPasswordResetUnknown(Status, error);
        }
        public Task<AlipayOrder> ReadAlipayOrderAsync(string id) { return ReadAlipayOrderCoreAsync(id); }
        public Task CloseExpiredAlipayOrderAsync(string id)
        {
            // Posts an empty body to the order's cancel path with the authentication flag set.
            return CallAsync("alipay/orders/" + id + "/cancel", "POST", new { }, true, null);
        }
        /// <summary>
        /// Stored beside the state file under a fixed suffix.
        /// </summary>
        private string RememberedPasswordFile { get { return stateFile + ".saved-password"; } }
        /// <summary>
        /// Binds the protected blob to the service base URL, so a blob saved for one BaseUrl fails
        /// to unprotect under another and loading returns null.
        /// </summary>
        private byte[] PasswordEntropy { get { return Encoding.UTF8.GetBytes("Tellenor.saved-password.v1|" + trust.BaseUrl); } }
        /// <summary>
        /// Any failure, whether a missing file, a failed unprotect or bad JSON, yields null instead
        /// of an exception.
        /// </summary>
        public RememberedPassword LoadRememberedPassword()
        {
            try
            {
                if (!File.Exists(RememberedPasswordFile)) return null;
                return json.Deserialize<RememberedPassword>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(RememberedPasswordFile), PasswordEntropy, DataProtectionScope.CurrentUser)));
            }
            catch { return null; }
        }
        /// <summary>
        /// Blank emails and empty passwords are ignored silently. The data is written to a temp
        /// file and then swapped in with Replace or Move.
        /// </summary>
        public void SaveRememberedPassword(string email, string password)
        {
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) return;
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(new RememberedPassword { Email = email, Password = password })), PasswordEntropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(RememberedPasswordFile));
            string temp = RememberedPasswordFile + ".tmp";
            try
            {
                File.WriteAllBytes(temp, data);
                if (File.Exists(RememberedPasswordFile)) File.Replace(temp, RememberedPasswordFile, null);
                else File.Move(temp, RememberedPasswordFile);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public void ForgetRememberedPassword()
        {
            if (File.Exists(RememberedPasswordFile)) File.Delete(RememberedPasswordFile);
        }
        /// <summary>
        /// Creates a fresh state with a new installation id when none was loaded, then re-verifies
        /// any cached signed policy.
        /// </summary>
        private void InitializePolicyState(string currentVersion)
        {
            if (state == null) state = new MembershipLocalState { InstallationId = Guid.NewGuid().ToString("N") };
            Assembly entry = Assembly.GetEntryAssembly() ?? typeof(MembershipClient).Assembly;
            Version version = entry.GetName().Version;
            // Uses Major.Minor.Build of the entry assembly, with Build clamped to 0 because
            // Version reports -1 when it is undefined, so 2.3 becomes "2.3.0".
            CurrentVersion = currentVersion ?? new Version(version.Major, version.Minor, Math.Max(0, version.Build)).ToString(3);
            // Both calls discard their results and run here only for any check inside them.
            VersionPolicyVerification.ParseVersion(CurrentVersion);
            MembershipTrust.Channel(trust);
            Capabilities = new MembershipCapabilities();
            // A rejection persisted in a previous session keeps the policy locked after a restart.
            versionValidationFailed = state.VersionPolicyRejected;
            if (versionValidationFailed) versionError = "上次版本策略核对失败，请联网重新核对";
            if (string.IsNullOrEmpty(state.SignedVersionPolicy)) return;
            // Checked against the stored revision, rule hash and issue time. Only
            // InvalidDataException is turned into a failure state; other exceptions propagate.
            try { versionPolicy = VersionPolicyVerification.Verify(state.SignedVersionPolicy, trust, state.VersionRevision, state.VersionRuleHash, state.VersionIssuedAt, VersionChannel, Now, false); }
            catch (InvalidDataException) { versionValidationFailed = true; versionError = "本地版本策略无法核对，请联网刷新"; }
        }
        private string VersionChannel { get { return MembershipTrust.Channel(trust); } }
        /// <summary>
        /// The failure is set in memory before saving, so the lock holds even when Save throws;
        /// exception types other than the two caught propagate.
        /// </summary>
        private void RejectVersionPolicy(string message)
        {
            versionValidationFailed = true;
            state.VersionPolicyRejected = true;
            versionError = message;
            try { Save(); }
            catch (IOException)
            {
                // If its failure state cannot be persisted, keep it locked in
                // memory instead of falling back to weaker locally cached policy.
                versionError = message + "；失败状态保存失败，当前会话仍保持锁定";
            }
            catch (UnauthorizedAccessException)
            {
                versionError = message + "；失败状态无法写入，当前会话仍保持锁定";
            }
        }
        public Task RefreshPolicyAsync() { return Serial(RefreshPolicyCoreAsync); }
        /// <summary>
        /// The release must match the policy's id and channel and equal its latest version exactly.
        /// With latest 2.4.0 and minimum 2.1.0, release 2.4.0 passes and 2.3.9 is refused.
        /// </summary>
        public void DemandUpdateRelease(string releaseId, string releaseVersion, string releaseChannel)
        {
            if (!VersionPolicyValid) throw new InvalidOperationException(VersionStatus);
            if (versionPolicy.release_id == null || releaseId != versionPolicy.release_id || releaseChannel != VersionChannel ||
                VersionPolicyVerification.ParseVersion(releaseVersion) != VersionPolicyVerification.ParseVersion(versionPolicy.latest_version) ||
                VersionPolicyVerification.ParseVersion(releaseVersion) < VersionPolicyVerification.ParseVersion(versionPolicy.minimum_version))
                throw new InvalidDataException("升级包与当前有效版本策略不一致");
        }
        public Task ReadCapabilitiesAsync() { return Serial(ReadCapabilitiesCoreAsync); }
        /// <summary>
        /// Runs serially: it marks a cached, clock-valid license as ServerUnavailable when the
        /// online lease is not ready, then tries to reach the service.
        /// </summary>
        public Task InitializeAsync()
        {
            return Serial(async () =>
            {
                if (license != null && state.LicenseIssuedAt <= Now && Now < license.expires_at)
                {
                    if (!OnlineLeaseReady) Phase = AccountPhase.ServerUnavailable;
                }
                // When signed in, the listed failures degrade to ServerUnavailable and keep the
                // exception; any other exception clears the grant and is rethrown.
                if (Authenticated)
                    try { await TryRefreshPolicyCoreAsync(); await RenewOnlineCoreAsync(); }
                    catch (TimeoutException e) { MarkServerUnavailable("会员服务响应过慢，暂不能新开操作。进度与结果可查看。"); presentationFailure = e; }
                    catch (HttpRequestException e) { MarkServerUnavailable("无法核对会员，暂不能新开操作。进度与结果可查看。"); presentationFailure = e; }
                    catch (WebException e) { MarkServerUnavailable("无法核对会员，暂不能新开操作。进度与结果可查看。"); presentationFailure = e; }
                    catch (IOException e) { MarkServerUnavailable("无法核对会员，暂不能新开操作。进度与结果可查看。"); presentationFailure = e; }
                    catch (ServerClockException e) { MarkServerUnavailable("会员服务时间异常，无法核对授权。进度与结果可查看。"); presentationFailure = e; }
                    catch (JavaScriptException e) { MarkServerUnavailable("会员服务返回异常，无法核对授权（技术详情：" + SanitizedMessage(e) + "）。进度与结果可查看。"); presentationFailure = e; }
                    catch (License45Exception e) { MarkServerUnavailable("会员服务暂不可用，无法核对授权（" + e.Message + "）。进度与结果可查看。"); presentationFailure = e; }
                    catch (LicenseDeviceException e) { MarkServerUnavailable("会员服务暂不可用，无法核对授权（" + e.Message + "）。进度与结果可查看。"); presentationFailure = e; }
                    catch (LicenseServerBlockedException e) { MarkServerUnavailable("会员服务暂不可用，无法核对授权（" + e.Message + "）。进度与结果可查看。"); presentationFailure = e; }
                    catch (TrustEnvelopeDecodeException e) { MarkServerUnavailable("会员服务暂不可用，无法核对授权（" + e.Message + "）。进度与结果可查看。"); presentationFailure = e; }
                    catch (TrustVerificationException e) { MarkServerUnavailable("会员服务暂不可用，无法核对授权（" + e.Message + "）。进度与结果可查看。"); presentationFailure = e; }
                    catch (TrustStateException e) { MarkServerUnavailable("会员服务暂不可用，无法核对授权（" + e.Message + "）。进度与结果可查看。"); presentationFailure = e; }
                    catch { MarkServerUnavailable("无法核对会员，暂不能新开操作。进度与结果可查看。"); presentationFailure = null; throw; }
                else
                    try { await TryRefreshPolicyCoreAsync(); }
                    catch (TimeoutException e) { Status = "版本策略连接较慢。"; presentationFailure = e; }
                    catch (HttpRequestException e) { Status = "无法连接版本策略服务。"; presentationFailure = e; }
                    catch (WebException e) { Status = "无法连接版本策略服务。"; presentationFailure = e; }
                    catch (IOException e) { Status = "无法连接版本策略服务。"; presentationFailure = e; }
                    catch (ServerClockException e) { Status = "版本策略服务时间异常。"; presentationFailure = e; }
                    catch (JavaScriptException e) { Status = "版本策略服务返回异常。"; presentationFailure = e; }
                    catch (License45Exception e) { Status = "版本策略服务暂不可用。"; presentationFailure = e; }
                    catch (LicenseDeviceException e) { Status = "版本策略服务暂不可用。"; presentationFailure = e; }
                    catch (LicenseServerBlockedException e) { Status = "版本策略服务暂不可用。"; presentationFailure = e; }
                    catch (TrustEnvelopeDecodeException e) { Status = "版本策略服务暂不可用。"; presentationFailure = e; }
                    catch (TrustVerificationException e) { Status = "版本策略服务暂不可用。"; presentationFailure = e; }
                    catch (TrustStateException e) { Status = "版本策略服务暂不可用。"; presentationFailure = e; }
                    catch (Exception e) { Status = "版本策略服务暂不可用。"; presentationFailure = e; }
                // Reached only when no exception was rethrown; failures here propagate to the
                // caller.
                if (Authenticated) await ReadCapabilitiesCoreAsync();
            });
        }
        /// <summary>
        /// Fetches the closure preview and accepts it only when its policy_version equals
        /// ClosurePolicy; a null result is refused too.
        /// </summary>
        private sealed class ClosurePreviewStep
        {
            public AccountClosurePreview result;
            public MembershipClient owner;
            public async Task RunAsync()
            {
                if (!owner.Authenticated) throw new InvalidOperationException("请先登录要注销的软件账号。");
                result = owner.json.Deserialize<AccountClosurePreview>(await owner.CallAsync("me/account-closure-preview", "GET", null, true, null));
                if (result == null || result.policy_version != ClosurePolicy)
                    throw new InvalidDataException("注销规则尚未提供或版本不兼容，未允许注销。");
            }
        }

        /// <summary>
        /// Refuses while an earlier closure is unresolved. On success it saves a receipt with a new
        /// random Key and stage challenge_ready through the owner.
        /// </summary>
        private sealed class ClosureChallengeStep
        {
            public MembershipClient owner;
            public string password;
            public async Task RunAsync()
            {
                if (!owner.Authenticated) throw new InvalidOperationException("请先登录要注销的软件账号。");
                if (owner.ClosurePending) throw new InvalidOperationException("上次注销结果未核对，请先查询结果。");
                Dictionary<string, object> response = owner.ResponseObject(await owner.CallAsync(
                    "me/account-closure-challenges", "POST", new { password }, true, null));
                string policy = ResponseString(response, "policy_version");
                if (policy != ClosurePolicy) throw new InvalidDataException("注销规则版本不一致。");
                AccountClosureReceipt value = new AccountClosureReceipt
                {
                    Account = owner.Account,
                    Challenge = ResponseString(response, "challenge_id"),
                    Receipt = ResponseString(response, "receipt_token"),
                    Policy = policy,
                    Key = Guid.NewGuid().ToString("N"),
                    Stage = "challenge_ready",
                    CreatedUtc = DateTime.UtcNow
                };
                owner.SaveClosure(value);
            }
        }

        /// <summary>
        /// Holds only the confirmation inputs: owner, password and code.
        /// </summary>
        private sealed class ClosureConfirmStep
        {
            public MembershipClient owner;
            public string password;
            public string code;
        }

        private enum VersionUpdateDecision { Allow, UpdateRequired }
        /// <summary>
        /// Clears the online grant first, so no new operation can start while the service is
        /// unavailable.
        /// </summary>
        private void MarkServerUnavailable(string message)
        {
            ForgetOnlinePermission();
            Phase = AccountPhase.ServerUnavailable;
            Status = message;
        }
        /// <summary>
        /// A null message becomes an empty string; the result is the first line, at most 200
        /// characters.
        /// </summary>
        private static string SanitizedMessage(Exception e)
        {
            string message = (e.Message ?? "").Split(new[] { '\r', '\n' })[0];
            return message.Length > 200 ? message.Substring(0, 200) : message;
        }
        /// <summary>
        /// Never returns normally: it clears the grant and throws.
        /// </summary>
        private void DeviceBlocked(string message)
        {
            ForgetOnlinePermission();
            throw new InvalidOperationException(message);
        }
        private async Task TryLedgerCoreAsync()
        {
            // Runs only when a closure is pending, and swallows every exception.
            if (!ClosurePending) return;
            // The record stays on failure, so Demand keeps blocking.
            try { await ReconcileClosureAsync(); }
            catch (Exception) { }
        }
        private void EnsurePolicyVerified()
        {
            if (versionValidationFailed) ForgetOnlinePermission();
        }
        /// <summary>
        /// Reads the account id from the protected state file on disk and compares it with the
        /// in-memory id; a missing file or null ids count as "". An unreadable file returns false
        /// without refreshing. The result reports whether the account is unchanged, not whether the
        /// refresh succeeded.
        /// </summary>
        private async Task<bool> ValidateVersionPolicyAsync(bool requireFresh)
        {
            string saved = null;
            if (File.Exists(stateFile))
                try { saved = json.Deserialize<MembershipLocalState>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(stateFile), null, DataProtectionScope.CurrentUser))).AccountId; }
                catch (Exception e) when (!(e is OutOfMemoryException)) { return false; }
            bool unchanged = (saved ?? "") == (state.AccountId ?? "");
            try { if (requireFresh) await RefreshPolicyCoreAsync(); else await TryRefreshPolicyCoreAsync(); }
            catch (MembershipApiFailure) { }
            catch (InvalidDataException) { }
            catch (IOException) { }
            return unchanged;
        }
        private void ValidateVersionPolicyFreshness()
        {
            if (!VersionPolicyValid) ForgetOnlinePermission();
        }
        /// <summary>
        /// Skipped once the online policy is known unless forced; API and data failures are
        /// ignored.
        /// </summary>
        private async Task ValidateOnlinePolicyAsync(bool force)
        {
            if (!force && onlinePolicyKnown) return;
            try { await ReadCapabilitiesCoreAsync(); }
            catch (MembershipApiFailure) { }
            catch (InvalidDataException) { }
        }
        /// <summary>
        /// Returns false without a saved session or when the server or response is rejected. Both
        /// tokens are replaced together before saving, and a failed Save propagates.
        /// </summary>
        private async Task<bool> TryRefreshAsync()
        {
            if (!HasSavedSession) return false;
            try
            {
                Dictionary<string, object> refreshed = ResponseObject(await CallAsync("auth/refresh", "POST", new { refresh_token = state.RefreshToken }, false, null));
                string access = ResponseString(refreshed, "access_token"), refresh = ResponseString(refreshed, "refresh_token");
                state.AccessToken = access; state.RefreshToken = refresh; Save();
                return true;
            }
            catch (MembershipApiFailure) { return false; }
            catch (InvalidDataException) { return false; }
        }
        private void ValidatePinsAndState()
        {
            if (!Authenticated || string.IsNullOrEmpty(state.AccountId) || string.IsNullOrEmpty(state.AccessToken)) throw new InvalidOperationException("请先登录软件账号");
        }
        /// <summary>
        /// The policy is handed out even when the return value says it is not valid.
        /// </summary>
        private bool TryReadVersionPolicy(out ClientVersionPolicy policy)
        {
            policy = versionPolicy;
            return VersionPolicyValid;
        }
        /// <summary>
        /// The product compares case-insensitively and the channel ordinally; a mismatch on either
        /// one counts as UpdateRequired.
        /// </summary>
        private static VersionUpdateDecision VersionDecision(ClientVersionPolicy policy, string product, string component, string channel)
        {
            if (!string.Equals(policy.product, product, StringComparison.OrdinalIgnoreCase) || policy.channel != channel ||
                VersionPolicyVerification.RequiresUpdate(policy, component)) return VersionUpdateDecision.UpdateRequired;
            return VersionUpdateDecision.Allow;
        }
        /// <summary>
        /// Accepts only boxed int or long values within int range: a long 600 returns 600, while a
        /// double 600.0 or the string "600" throws.
        /// </summary>
        private static int ResponseInt(Dictionary<string, object> value, string key)
        {
            object raw;
            if (!value.TryGetValue(key, out raw) || !(raw is int || raw is long) || Convert.ToInt64(raw) < int.MinValue || Convert.ToInt64(raw) > int.MaxValue) throw new InvalidDataException("会员响应缺少必要字段：" + key);
            return Convert.ToInt32(raw);
        }
        /// <summary>
        /// Throws InvalidDataException unless the value is a nested JSON object.
        /// </summary>
        private static Dictionary<string, object> ResponseObjectChild(Dictionary<string, object> value, string key)
        {
            object raw;
            if (!value.TryGetValue(key, out raw) || !(raw is Dictionary<string, object>)) throw new InvalidDataException("会员响应缺少必要字段：" + key);
            return (Dictionary<string, object>)raw;
        }
    }
}
