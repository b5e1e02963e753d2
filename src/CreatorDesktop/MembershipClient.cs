/*
 * Keeps a desktop client's software-membership session. It talks to the membership service over
 * HTTP, keeps account, token and device state in a file encrypted with Windows DPAPI for the
 * current user, and accepts licenses and device replies only after an RSA signature check. Account
 * closure runs as a staged record on disk: RequestClosureAsync creates it as challenge_ready,
 * ConfirmClosureAsync moves it to submitting, and ReconcileClosureAsync settles it against the
 * server. Device deactivation and enrollment write a pending entry before the request is sent, so
 * a lost reply can be replayed with the same operation id. Ready and Demand refuse new business
 * work while either kind of record is unsettled. Login lock and online lease deadlines are
 * measured on the Stopwatch clock, not on wall time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CreatorDesktop {
    internal sealed partial class MembershipClient : IDisposable {
        /// <summary>
        /// Written into every closure record and required on read. A record that carries any other
        /// policy string is treated as unreadable.
        /// </summary>
        private const string ClosurePolicy = "test-account-closure-v1";
        /// <summary>
        /// Required value of lease_seconds, and the upper bound on an online-mode license's
        /// lifetime, in VerifyLicense.
        /// </summary>
        private const int OnlineWindowSeconds = 30;
        private readonly HttpClient http;
        private readonly MembershipTrust trust;
        private readonly string stateFile;
        /// <summary>
        /// The 1 MiB JSON limit matches the MaxResponseContentBufferSize given to the HttpClient in
        /// the constructor.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
        private readonly SemaphoreSlim sessionGate = new SemaphoreSlim(1, 1);
        private MembershipLocalState state;
        private MembershipLicense license;
        private long loginWaitUntil;
        private long loginUnlockUnix;
        private bool loginStatusKnown;
        private bool loginWasLocked;
        private string loginStatusProblem;
        /// <summary>
        /// Returns Stopwatch ticks. Login lock deadlines are stored in the same units, so changing
        /// the wall clock cannot shorten or extend a lock.
        /// </summary>
        private Func<long> loginClock = () => Stopwatch.GetTimestamp();
        private bool onlineConfirmed;
        /// <summary>
        /// Stopwatch timestamp of when the confirming online request began. OnlineLeaseReady
        /// measures the window from this point, so time spent waiting for the reply already counts
        /// against the lease.
        /// </summary>
        private long onlineRequestStarted;
        private double onlineWindowSeconds;
        private bool onlinePolicyKnown;
        private long onlineLegacyUntil;
        private long onlineRetryUntil;
        private string onlineRetryCode;
        private string onlineRetryMessage;
        private ClientVersionPolicy versionPolicy;
        private bool versionValidationFailed;
        private string versionError;
        private long lastPolicyRead;
        private string registrationRequestEmail;
        private string registrationRequestToken;

        /// <summary>
        /// The closure record sits beside the state file, in the same directory and under the same
        /// DPAPI user scope.
        /// </summary>
        private string ClosurePath { get { return Path.Combine(Path.GetDirectoryName(stateFile), "account-closure.bin"); } }
        /// <summary>
        /// Returns null only when no record file exists. Every other failure becomes
        /// InvalidDataException, so callers cannot mistake a damaged record for no record. This
        /// covers a size over 64 KiB, a DPAPI or JSON error, a missing account, receipt or
        /// challenge, a foreign policy and an unrecognised stage.
        /// </summary>
        private AccountClosureReceipt ReadClosure() {
            if (!File.Exists(ClosurePath)) return null;
            try {
                // Rejects an oversized file before it is read into memory.
                if (new FileInfo(ClosurePath).Length > 65536) throw new InvalidDataException();
                var receipt = json.Deserialize<AccountClosureReceipt>(
                    Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(ClosurePath), null, DataProtectionScope.CurrentUser)));
                if (receipt == null || string.IsNullOrEmpty(receipt.Account) ||
                    string.IsNullOrEmpty(receipt.Receipt) || string.IsNullOrEmpty(receipt.Challenge) ||
                    receipt.Policy != ClosurePolicy ||
                    Array.IndexOf(new[] { "challenge_ready", "submitting", "unknown", "closed" }, receipt.Stage) < 0)
                    throw new InvalidDataException();
                return receipt;
            } catch (Exception e) when (!(e is OutOfMemoryException)) {
                // OutOfMemoryException is excluded by the filter and propagates unchanged.
                throw new InvalidDataException("注销记录无法核对，请保留现场；未允许新的业务操作。", e);
            }
        }
        /// <summary>
        /// Writes the encrypted record to a uniquely named temporary file, forces it to disk, then
        /// swaps it in. A crash therefore leaves either the old record or the new one, never a
        /// half-written file.
        /// </summary>
        private void SaveClosure(AccountClosureReceipt receipt) {
            Directory.CreateDirectory(Path.GetDirectoryName(ClosurePath));
            var temporary = ClosurePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var secured = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(receipt)), null,
                DataProtectionScope.CurrentUser);
            try {
                // CreateNew fails if the generated name already exists, so two writers never share
                // a temporary file.
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    output.Write(secured, 0, secured.Length);
                    // Flush(true) asks the OS to write through to disk before the file is swapped
                    // in.
                    output.Flush(true);
                }
                // File.Replace needs an existing target, so the first write uses Move instead. No
                // backup copy is kept for this file.
                if (File.Exists(ClosurePath)) File.Replace(temporary, ClosurePath, null);
                else File.Move(temporary, ClosurePath);
            } finally {
                // The temporary file still exists only if writing or swapping failed. It is
                // removed here and the exception carries on.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        /// <summary>
        /// An unreadable record counts as pending. That keeps Ready false and makes Demand throw
        /// until the record is dealt with.
        /// </summary>
        public bool ClosurePending {
            get { try { var receipt = ReadClosure();
                    // A challenge alone does not mean the server saw the
                    // confirming request. Keep normal work available until that
                    // request reaches submitting/unknown/closed.
                    return receipt != null && receipt.Stage != "challenge_ready"; }
                catch (InvalidDataException) { return true; } }
        }
        /// <summary>
        /// Only tests that the file exists, so a damaged record still counts.
        /// </summary>
        public bool HasClosureReceipt {
            get { return File.Exists(ClosurePath); }
        }
        /// <summary>
        /// Unlike ClosurePending, this lets InvalidDataException from ReadClosure escape. It is
        /// true only for the signed-in account's own record at challenge_ready.
        /// </summary>
        public bool ClosureChallengeReady {
            get { var receipt = ReadClosure(); return receipt != null && receipt.Stage == "challenge_ready" && receipt.Account == Account; }
        }
        /// <summary>
        /// Read-only preview request. The reply must hold the preview under the "preview" key; if
        /// the key is missing, the dictionary indexer throws KeyNotFoundException.
        /// </summary>
        public async Task<AccountClosurePreview> PreviewClosureAsync() {
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/account/deactivation-preview");
            request.Headers.Add("Authorization", "Bearer " + state.AccessToken);
            request.Content = new StringContent(json.Serialize(new { device = state.DeviceId }), Encoding.UTF8, "application/json");
            var response = await http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("注销预检被拒绝，请刷新登录和设备状态后重试");
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return json.Deserialize<Dictionary<string, AccountClosurePreview>>(body)["preview"];
        }
        /// <summary>
        /// Asks the server for a closure challenge and stores it as a challenge_ready record.
        /// Normal work stays available until ConfirmClosureAsync moves the record on.
        /// </summary>
        public Task RequestClosureAsync(string password) {
            return Serial(async () => {
                // Refuses to start while an earlier attempt is past challenge_ready or its record
                // is unreadable.
                if (ClosurePending) throw new InvalidOperationException("已有未核对的注销记录，请先查询结果");
                // The login epoch code is SHA-256 over a fixed prefix, the account id and
                // LoginChangedUtc in Unix milliseconds. It is cut to the first 16 hex characters
                // (8 bytes) and lowercased. SpecifyKind makes the stored time count as UTC
                // whatever its Kind.
                var loginEpoch = Encoding.ASCII.GetBytes("约达人-跨端登录代际-v1\n" + state.AccountId + "\n" +
                    ((DateTime.SpecifyKind(state.LoginChangedUtc, DateTimeKind.Utc) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / TimeSpan.TicksPerMillisecond));
                var loginHash = new SHA256Managed().ComputeHash(loginEpoch);
                var loginCode = BitConverter.ToString(loginHash).Replace("-", "").Substring(0, 16).ToLowerInvariant();
                // Local confirmation value of 20 upper-case hex characters from a fresh GUID. It
                // is kept in the record and sent again as deactivation_confirmation.
                var confirmation = Guid.NewGuid().ToString("N").Substring(0, 20).ToUpperInvariant();
                var req = new HttpRequestMessage(HttpMethod.Post, "/api/account/deactivation-challenge");
                req.Headers.Add("Authorization", "Bearer " + state.AccessToken);
                // Two GUIDs in "N" form give a 64-character key, new for every call.
                req.Headers.Add("X-Idempotency-Key", Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"));
                req.Content = new StringContent(json.Serialize(new { account = state.AccountId,
                    device = state.DeviceId, current_password = password, last_refreshed_at = state.LastRefreshedAt,
                    confirmation, login_epoch_code = loginCode }), Encoding.UTF8, "application/json");
                var res = await http.SendAsync(req).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode) {
                    // Uses the server's error text when the body is a string map with a non-empty
                    // "error" entry; otherwise the generic message is used.
                    var error = json.Deserialize<Dictionary<string, string>>(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
                    throw new InvalidOperationException(error != null && error.ContainsKey("error") && !string.IsNullOrEmpty(error["error"]) ? "账号注销已被拒绝：" + error["error"] : "账号注销已被拒绝");
                }
                var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                var challenge = json.Deserialize<Dictionary<string, AccountClosureChallenge>>(body)["challenge"];
                // Receipt and challenge are both needed later to query the result, so a reply
                // without them writes no record.
                if (challenge == null || string.IsNullOrEmpty(challenge.Receipt) || string.IsNullOrEmpty(challenge.Challenge))
                    throw new InvalidDataException("注销响应缺少回执或下限版本");
                // Saved only after a successful and complete reply. A failed request leaves no
                // record and blocks nothing.
                SaveClosure(new AccountClosureReceipt { Account = state.AccountId, Receipt = challenge.Receipt,
                    Challenge = challenge.Challenge, Confirmation = confirmation, Stage = "challenge_ready",
                    Policy = ClosurePolicy, CheckedUtc = DateTime.UtcNow, LedgerVersion = challenge.LedgerVersion, LoginEpochCode = loginCode,
                    PreviewBinding = challenge.PreviewBinding, PreviousChallenge = challenge.PreviousChallenge });
                Status = "账号注销请求已接收；确认前不会解除设备、清除会话或删除记录。";
            });
        }
        /// <summary>
        /// Only a challenge_ready record for the signed-in account can be confirmed. The record is
        /// saved as submitting before the request goes out, so a crash or lost reply after that
        /// point leaves a blocking record rather than one that could be confirmed twice.
        /// </summary>
        public Task ConfirmClosureAsync(string password, string code) {
            return Serial(async () => {
                var receipt = ReadClosure();
                if (receipt == null || receipt.Account != Account || string.IsNullOrEmpty(receipt.Challenge))
                    throw new InvalidOperationException("没有可确认的注销挑战，请刷新查询结果");
                // Submitting, unknown and closed records must first be settled through
                // ReconcileClosureAsync.
                if (receipt.Stage != "challenge_ready") throw new InvalidOperationException("此注销尝试已处于" + receipt.Stage + "状态，请先查询服务器结果，不能重试确认");
                var committed = new AccountClosureReceipt { Account = receipt.Account, Receipt = receipt.Receipt,
                    Challenge = receipt.Challenge, Confirmation = receipt.Confirmation, Stage = "submitting",
                    Policy = receipt.Policy, CheckedUtc = DateTime.UtcNow, LedgerVersion = receipt.LedgerVersion, LoginEpochCode = receipt.LoginEpochCode,
                    PreviewBinding = receipt.PreviewBinding, PreviousChallenge = receipt.PreviousChallenge };
                // From this save on, ClosurePending is true and new work is blocked until the
                // outcome is known.
                SaveClosure(committed);
                try
                {
                var req = new HttpRequestMessage(HttpMethod.Post, "/api/account/deactivate");
                req.Headers.Add("Authorization", "Bearer " + state.AccessToken);
                req.Headers.Add("X-Idempotency-Key", Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"));
                // action_binding and preview_binding both carry the stored PreviewBinding.
                req.Content = new StringContent(json.Serialize(new { account = state.AccountId,
                    device = state.DeviceId, current_password = password, confirmation = code,
                    ledger_version = receipt.LedgerVersion, action_binding = receipt.PreviewBinding,
                    deactivation_receipt = receipt.Receipt, deactivation_challenge = receipt.Challenge,
                    deactivation_confirmation = receipt.Confirmation, preview_binding = receipt.PreviewBinding,
                    previous_deactivation_challenge = receipt.PreviousChallenge }), Encoding.UTF8, "application/json");
                var res = await http.SendAsync(req).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode) {
                    // Once a confirmation was submitted, never replay this
                    // challenge as a fresh operation. Explicit rejections are
                    // not claimed committed; every other state stays unknown
                    // and blocks new work until the server result is checked.
                    try { var rejection = json.Deserialize<Dictionary<string, string>>(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
                        var detail = rejection != null && rejection.ContainsKey("error") && !string.IsNullOrEmpty(rejection["error"]) ? "：" + rejection["error"] : "";
                        // HTTP 400/401/403/423/429 are rejections and therefore
                        // not proof that the account lifecycle committed.
                        receipt.Stage = (int)res.StatusCode == 401 || (int)res.StatusCode == 403 ||
                            (int)res.StatusCode == 400 || (int)res.StatusCode == 423 || (int)res.StatusCode == 429 ? "challenge_ready" : "unknown"; SaveClosure(receipt);
                        throw new InvalidOperationException(receipt.Stage == "challenge_ready" ? "账号注销被拒绝，请检查密码、确认码或服务要求后重新开始" + detail : "账号注销请求可能已被服务器处理，请先刷新查询结果" + detail); }
                    catch (InvalidOperationException) { throw; }
                    catch { receipt.Stage = (int)res.StatusCode == 400 || (int)res.StatusCode == 401 || (int)res.StatusCode == 403 || (int)res.StatusCode == 423 || (int)res.StatusCode == 429 ? "challenge_ready" : "unknown"; SaveClosure(receipt); throw new InvalidOperationException(receipt.Stage == "challenge_ready" ? "账号注销被拒绝，请检查密码、确认码或服务要求后重新开始" : "账号注销请求可能已被服务器处理，请先刷新查询结果"); }
                }
                var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A missing "receipt" key, a null result or a mismatch with the local record all
                // land in the outer catch below, which marks the record unknown.
                var result = json.Deserialize<Dictionary<string, AccountClosureReceipt>>(body)["receipt"];
                if (result.Account != receipt.Account || result.Receipt != receipt.Receipt)
                    throw new InvalidDataException("注销结果与本机记录不匹配，已阻止清除会话");
                // CompleteClosure forces the stage to closed whatever the server's receipt said.
                CompleteClosure(result);
                } catch (InvalidOperationException) {
                    throw;
                } catch {
                    // The result may be lost or fail local verification after
                    // the challenge was consumed. Keep all lifecycle work
                    // blocked until the service returns a fresh status.
                    receipt.Stage = "unknown"; SaveClosure(receipt);
                    throw new InvalidOperationException("账号注销完成回执无法确认，请先查询结果，不能重试确认");
                }
            });
        }
        /// <summary>
        /// Settles an open record against the server and returns text for the user. It clears the
        /// session only when the server confirms closure or reports that the account no longer
        /// exists. Every other outcome keeps the record.
        /// </summary>
        public async Task<string> ReconcileClosureAsync() {
            // A record belonging to another account is refused without contacting the server.
            var receipt = ReadClosure(); if (receipt == null) return "没有未完成的注销记录";
            if (receipt.Account != Account) throw new InvalidDataException("未完成记录属于其他账号，已阻止处理");
            // A closed record left by an interrupted CompleteClosure is finished locally without a
            // request.
            if (receipt.Stage == "closed") { CompleteClosure(receipt); return "注销已由服务器确认，本机退出约达人账号"; }
            // Lets the final catch tell failures while reading a successful reply apart from
            // earlier failures.
            var responseWasOk = false;
            try
            {
            // The account, receipt and challenge are URI-escaped into the query string.
            var req = new HttpRequestMessage(HttpMethod.Get, "/api/account/deactivation?account=" + Uri.EscapeDataString(state.AccountId) + "&receipt=" + Uri.EscapeDataString(receipt.Receipt) + "&challenge=" + Uri.EscapeDataString(receipt.Challenge));
            req.Headers.Add("Authorization", "Bearer " + state.AccessToken);
            var res = await http.SendAsync(req).ConfigureAwait(false);
            var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            responseWasOk = res.IsSuccessStatusCode;
            Dictionary<string, string> error = null;
            if (!res.IsSuccessStatusCode) {
                // An unparseable error body is treated like a body without an error field.
                try { error = json.Deserialize<Dictionary<string, string>>(body); } catch { error = null; }
                var message = error != null && error.ContainsKey("error") && !string.IsNullOrEmpty(error["error"]) ? error["error"] : "服务器拒绝了注销结果查询";
                // Records without the receipt/challenge/confirmation trio
                // cannot be queried. Keep the unknown write blocked.
                if (receipt.Receipt == null || receipt.Challenge == null || receipt.Confirmation == null) {
                    receipt.Stage = "blocked"; receipt.CheckedUtc = DateTime.UtcNow; SaveClosure(receipt);
                    return "该注销记录来自受限测试版本，缺少正式校验码，无法自动查询。为避免误删或误判，其他业务继续阻止；请保留软件目录和客户端日志，并联系技术支持根据服务器记录处理。";
                }
                // Only a 404 whose error text contains the server's account-not-found message
                // closes the session. Any other 404 falls through to unknown.
                if (res.StatusCode == HttpStatusCode.NotFound && message.Contains("账号不存在"))
                { CompleteClosure(new AccountClosureReceipt { Account = receipt.Account, Receipt = receipt.Receipt,
                    Challenge = receipt.Challenge, Confirmation = receipt.Confirmation, Stage = "closed",
                    Policy = receipt.Policy, CheckedUtc = DateTime.UtcNow, AccountDeleted = true, LedgerVersion = receipt.LedgerVersion, LoginEpochCode = receipt.LoginEpochCode,
                    PreviewBinding = receipt.PreviewBinding, PreviousChallenge = receipt.PreviousChallenge }); return "绑定账号已不存在，已按服务器“账号不存在”确认关闭本机会话"; }
                // receipt_stage lets a non-success reply still report the attempt's server-side
                // stage. Only committed, abandoned and unknown are accepted; any other value
                // throws.
                if (error != null && error.ContainsKey("receipt_stage") && !string.IsNullOrEmpty(error["receipt_stage"]))
                {
                    var stage = error["receipt_stage"]; string[] allowedStages = { "committed", "abandoned", "unknown" };
                    if (Array.IndexOf(allowedStages, stage) < 0) throw new InvalidDataException("服务器返回了无法识别的注销状态");
                    // Committed is handled like a success reply and ends in CompleteClosure.
                    if (stage == "committed") { CompleteClosure(receipt); return "服务器已确认注销完成，本机退出约达人账号"; }
                    // Abandoned deletes the record without touching the session, which unblocks
                    // normal work for the account that still exists.
                    if (stage == "abandoned") { File.Delete(ClosurePath); return "服务器已核实该注销尝试已废止；账号未注销，本机记录已解除"; }
                    receipt.Stage = stage; receipt.CheckedUtc = DateTime.UtcNow; SaveClosure(receipt);
                    return "服务器当前无法确认该注销结果，请稍后再查询；本机记录未被删除";
                }
                // Every other authentication/network mismatch keeps the
                // blocking record and never clears the session.
                receipt.Stage = "unknown"; receipt.CheckedUtc = DateTime.UtcNow; SaveClosure(receipt);
                return "无法确认服务器的注销结果，为避免误删，本机会话和记录均未改动。请稍后重试或保存日志联系技术支持。";
            }
            // A successful reply must echo this record's account and receipt and carry a non-empty
            // stage. CompleteClosure then marks it closed.
            var parsed = json.Deserialize<Dictionary<string, AccountClosureReceipt>>(body);
            if (!parsed.ContainsKey("receipt") || parsed["receipt"] == null ||
                parsed["receipt"].Account != receipt.Account || parsed["receipt"].Receipt != receipt.Receipt ||
                string.IsNullOrEmpty(parsed["receipt"].Stage))
                throw new InvalidDataException("注销结果无法匹配本机记录");
            CompleteClosure(parsed["receipt"]);
            return Status;
            } catch (InvalidOperationException e) when (responseWasOk) {
                throw new InvalidDataException("注销结果响应与此前签名记录不匹配，已阻止清除会话", e);
            }
        }
        /// <summary>
        /// Saves the record as closed first. If the process stops before the delete, the next
        /// ReconcileClosureAsync sees closed and finishes the job.
        /// </summary>
        private void CompleteClosure(AccountClosureReceipt receipt) {
            receipt.Stage = "closed"; SaveClosure(receipt);
            // Never let a closure record clear the session of a different
            // account that merely shares the same local state.
            if (string.IsNullOrEmpty(Account) || receipt.Account == Account) {
                // Drops the tokens and the pending order fields. Save keeps the replaced file as
                // .previous, so the next line deletes that backup to keep it from still holding
                // the closed account's tokens.
                ClearSession(); state.OrderAccount = null; state.OrderPlan = null; state.OrderKey = null; state.OrderId = null; Save();
                var legacy = stateFile + ".previous"; if (File.Exists(legacy)) File.Delete(legacy);
                Phase = AccountPhase.SignedOut;
                Status = "约达人软件账号已注销；本机店铺会话、配置、业务历史和防重记录保留。";
            }
            // The record is deleted even when its account did not match, which unblocks this
            // profile.
            File.Delete(ClosurePath);
        }

        public AccountPhase Phase { get; private set; }
        public bool Authenticated { get; private set; }
        public string Email { get; private set; }
        public string MembershipExpiry { get; private set; }
        public bool DeviceLimitReached { get; private set; }
        /// <summary>
        /// Judged only by the presence of a refresh token, not by its validity.
        /// </summary>
        public bool HasSavedSession { get { return !string.IsNullOrEmpty(state.RefreshToken); } }
        public string Status { get; private set; }
        /// <summary>
        /// Read by the constructor to decide whether the installation identity is resolved.
        /// </summary>
        public static bool CommercialBuild { get { return false; } }

        /// <summary>
        /// Validates the trust settings, builds the HTTP client and loads the encrypted state.
        /// Construction fails outright when trust is missing or unsafe.
        /// </summary>
        public MembershipClient(MembershipTrust pins, string file, string currentVersion = null) {
            trust = pins;
            stateFile = file;
            // A released build presents only its independently built trust.
            // An absent/malformed embedding remains fail-closed.
            if (pins == null) throw new InvalidOperationException("此候选未配置会员服务信任信息，不能开通会员或启动收费操作");
            Uri uri;
            // Accepts https for any host and plain http only for loopback. A URI with embedded
            // credentials is refused.
            if (!Uri.TryCreate(pins.BaseUrl, UriKind.Absolute, out uri) ||
                (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http")) ||
                !string.IsNullOrEmpty(uri.UserInfo)) throw new InvalidOperationException("会员服务地址不安全");
            // License and release keys must both be present and must differ, so one key cannot
            // stand for both kinds of signed data.
            if (string.IsNullOrWhiteSpace(pins.LicensePublicXml) ||
                string.IsNullOrWhiteSpace(pins.ReleasePublicXml) ||
                pins.LicensePublicXml == pins.ReleasePublicXml) throw new InvalidOperationException("授权与升级公钥必须独立配置");
            // Automatic redirects could silently send credentials to another
            // origin after the first validated URI. The service API should
            // respond directly; reject any redirect before reading its body.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 1048576 };
            // Starts from a fresh installation id. The whole object is replaced if the saved file
            // loads.
            state = new MembershipLocalState { InstallationId = Guid.NewGuid().ToString("N") };
            if (File.Exists(file)) {
                try {
                    state = json.Deserialize<MembershipLocalState>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)));
                    // A stored license is checked again against the current key and the loaded
                    // account and device on every start.
                    if (!string.IsNullOrEmpty(state.SignedLicense)) license = VerifyLicense(state.SignedLicense);
                } catch {
                    // If only license verification failed, the loaded state is kept; if decryption
                    // or parsing failed, the fresh default stays. The license is dropped in both
                    // cases.
                    license = null;
                    Status = "本地授权无法核对，请重新登录";
                }
            }
            if (CommercialBuild && !uri.IsLoopback) {
                var identity = MembershipInstallationIdentity.Resolve(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BatchStudio", "DeviceIdentity"), pins.BaseUrl, state.InstallationId);
                if (identity != state.InstallationId) {
                    state.InstallationId = identity;
                    // Never reuse the old machine's server-enrolled device id on
                    // another Windows profile.
                    state.DeviceId = null;
                    state.SignedLicense = null;
                    license = null;
                    Save();
                }
            }
            InitializePolicyState(currentVersion);
            Phase = LicenseReady ? AccountPhase.Ready : AccountPhase.SignedOut;
            // Keeps the status set by a failed load rather than overwriting it.
            if (Status == null) Status = LicenseReady ? "会员有效（缓存授权）" : "请登录软件会员账号";
        }

        /// <summary>
        /// Returns null when no trust resource is embedded, which the constructor then rejects.
        /// </summary>
        public static MembershipTrust ReadEmbeddedTrust() {
            using (var resource = typeof(MembershipClient).Assembly.GetManifestResourceStream("membership-trust.json")) {
                if (resource == null) return null;
                using (var reader = new StreamReader(resource, Encoding.UTF8)) {
                    return new JavaScriptSerializer().Deserialize<MembershipTrust>(reader.ReadToEnd());
                }
            }
        }
        /// <summary>
        /// Every condition must hold: a live online lease, a wall clock no more than five minutes
        /// behind the last saved time, issued_at no more than 300 s ahead of now, no expiry, and
        /// all three features. Example: LastUtc 12:00 and now 11:54 gives 11:59 &lt; 12:00, so
        /// false.
        /// </summary>
        public bool LicenseReady {
            get { return OnlineLeaseReady && license != null && DateTime.UtcNow.AddMinutes(5) >= state.LastUtc &&
                Now >= license.issued_at - 300 && Now < license.expires_at && license.features != null &&
                new[] { "invite", "topup", "cleanup" }.All(x => license.features.Contains(x)); }
        }
        /// <summary>
        /// The same conditions Demand enforces, as a bool.
        /// </summary>
        public bool Ready { get { return !ClosurePending && PendingDeviceDeactivationId == null &&
            LicenseReady && VersionReady; } }
        /// <summary>
        /// Whole seconds since the Unix epoch, truncated.
        /// </summary>
        private static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }
        public MembershipTrust Trust { get { return trust; } }
        public string Account { get { return state.AccountId; } }
        /// <summary>
        /// Checks run in a fixed order and the first failure sets the message: closure, pending
        /// device change, version, license.
        /// </summary>
        public void Demand() {
            if (ClosurePending) throw new InvalidOperationException("账号注销结果尚未核对；不能开始新的业务操作，请先在软件账号中查询注销结果。历史、暂停及结果核对仍可使用。");
            if (PendingDeviceDeactivationId != null)
                throw new InvalidOperationException("设备解除结果尚未核对，请先到“管理登录设备”刷新核对。暂停、历史和结果保存仍可使用。");
            if (!VersionReady) throw new InvalidOperationException(VersionStatus + "；不能开始新的业务操作。暂停及结果核对仍可使用。");
            if (!LicenseReady) throw new InvalidOperationException("当前没有可用的在线使用权，请联网刷新账号状态；不能开始新业务。历史、暂停及结果核对仍可使用。");
        }
        /// <summary>
        /// Encrypts the whole state with DPAPI and writes it through a uniquely named temporary
        /// file. The previous file is kept as .previous.
        /// </summary>
        private void Save() {
            // The saved timestamp never moves backward.
            if (DateTime.UtcNow > state.LastUtc) state.LastUtc = DateTime.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(stateFile));
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(state)), null, DataProtectionScope.CurrentUser);
            // Write a uniquely named temporary file, then replace the state
            // file and keep the previous copy.
            var temporary = stateFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, encrypted);
            // File.Replace needs an existing target, so the first save moves the temporary file
            // into place.
            if (File.Exists(stateFile)) File.Replace(temporary, stateFile, stateFile + ".previous"); else File.Move(temporary, stateFile);
        }

        /// <summary>
        /// Checks the RS256 signature over the ASCII bytes of the base64 payload text as sent, then
        /// returns the decoded UTF-8 payload. Algorithm and key id must match exactly. Every
        /// failure except OutOfMemoryException surfaces as InvalidDataException, so callers can
        /// treat all bad signed data alike.
        /// </summary>
        public static string VerifySigned(string wire, string expectedKey, string publicXml) {
            try {
                var signed = new JavaScriptSerializer().Deserialize<MembershipSigned>(wire);
                if (signed == null || signed.algorithm != "RS256" || signed.key_id != expectedKey || string.IsNullOrEmpty(signed.payload) || string.IsNullOrEmpty(signed.signature)) throw new InvalidDataException("签名算法、密钥标识或载荷格式不匹配");
                using (var rsa = new RSACryptoServiceProvider()) {
                    // The key is loaded into a non-persisted provider, so nothing is stored in the
                    // key container.
                    rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicXml);
                    // Keys under 2048 bits are refused even when the signature would verify.
                    if (rsa.KeySize < 2048 || !rsa.VerifyData(Encoding.ASCII.GetBytes(signed.payload), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signed.signature))) throw new InvalidDataException("服务端签名校验失败");
                }
                return Encoding.UTF8.GetString(Convert.FromBase64String(signed.payload));
            } catch (InvalidDataException) {
                throw;
            } catch (Exception e) when (!(e is OutOfMemoryException)) {
                throw new InvalidDataException("服务端签名数据格式无效", e);
            }
        }
        /// <summary>
        /// The license must name the loaded account and device and live at most 3600 s. Online mode
        /// narrows that to 30 s. Example: issued 1000 and expires 1030 with lease 30 passes;
        /// expires 1031 fails. Once StrictOnlineLeaseSeen is set, a license without the online mode
        /// is refused.
        /// </summary>
        private MembershipLicense VerifyLicense(string wire) {
            try {
                var parsed = json.Deserialize<MembershipLicense>(VerifySigned(wire, trust.LicenseKeyId, trust.LicensePublicXml));
                if (parsed == null || parsed.account_id != state.AccountId || parsed.device_id != state.DeviceId || parsed.expires_at <= parsed.issued_at || parsed.expires_at - parsed.issued_at > 3600) throw new InvalidDataException("授权账号、设备或期限不匹配");
                if (parsed.lease_mode != null && (parsed.lease_mode != "online-device-v1" || parsed.lease_seconds != OnlineWindowSeconds || parsed.expires_at - parsed.issued_at > OnlineWindowSeconds) || state.StrictOnlineLeaseSeen && parsed.lease_mode != "online-device-v1") throw new InvalidDataException("在线授权规则或期限不匹配");
                return parsed;
            } catch (InvalidDataException) { throw; } catch (Exception e) when (!(e is OutOfMemoryException)) { throw new InvalidDataException("会员许可载荷格式无效", e); }
        }
        private Dictionary<string, object> ResponseObject(string wire) {
            try {
                var result = json.Deserialize<Dictionary<string, object>>(wire);
                if (result == null) throw new InvalidDataException("会员响应缺少结果对象");
                return result;
            } catch (InvalidDataException) { throw; } catch (Exception e) when (!(e is OutOfMemoryException)) { throw new InvalidDataException("会员响应结果格式无效", e); }
        }
        private static string ResponseString(Dictionary<string, object> value, string key) {
            // The value must be a non-blank string; a JSON number or object under the key fails
            // too.
            object raw; if (!value.TryGetValue(key, out raw) || !(raw is string) || string.IsNullOrWhiteSpace((string)raw)) throw new InvalidDataException("会员响应缺少必要字段：" + key);
            return (string)raw;
        }
        private async Task ReadEntitlementAsync() {
            // Delegates to RefreshAsync.
            await RefreshAsync();
        }
        /// <summary>
        /// Public entry point; the work runs through Serial.
        /// </summary>
        public Task RefreshLicenseAsync() { return Serial(RefreshCoreAsync); }
        /// <summary>
        /// Verifies policy, then version, then online policy, and only then reads identity and
        /// entitlement. A failed version check signs the user out and saves.
        /// </summary>
        private async Task RefreshCoreAsync() {
            if (!string.IsNullOrEmpty(state.AccessToken)) EnsurePolicyVerified();
            if (!await ValidateVersionPolicyAsync(true)) {
                ClearSession(); Save(); Phase = AccountPhase.SignedOut;
                Status = "本地会话已改变，请重新登录后刷新"; return;
            }
            ValidateVersionPolicyFreshness();
            await ValidateOnlinePolicyAsync(false);
            // Without a token, account and device, no identity request is made and Phase is left
            // as it was.
            if (state.AccessToken == null || string.IsNullOrEmpty(state.AccountId) || string.IsNullOrEmpty(state.DeviceId)) return;
            try { await ReadIdentityAsync(); await ReadEntitlementAsync(); Phase = LicenseReady ? AccountPhase.Ready : AccountPhase.SignedIn; }
            catch (Exception ex) {
                // A rejected reply (InvalidDataException) revokes the online lease at once. A
                // network failure leaves the lease to run out on its own.
                if (ex is InvalidDataException) { ForgetOnlinePermission(); }
                // One token refresh and one retry. A failed retry is swallowed and falls through
                // to the status below, based on the first exception.
                if (await TryRefreshAsync()) {
                    try { await ReadIdentityAsync(); await ReadEntitlementAsync(); Phase = LicenseReady ? AccountPhase.Ready : AccountPhase.SignedIn; return; } catch { }
                }
                Phase = HasSavedSession ? AccountPhase.SignedIn : AccountPhase.SignedOut;
                Status = ex is InvalidDataException ? "会员授权已被服务端拒绝" : "无法联网核对会员；软件仍保持暂停，恢复后再尝试";
            }
        }
        /// <summary>
        /// Clears the session in memory and in state but does not save, so callers call Save.
        /// InstallationId and ClientInstanceId are kept.
        /// </summary>
        private void ClearSession() {
            ForgetOnlinePermission();
            ClearOnlineRetry();
            license = null; state.SignedLicense = null; state.AccessToken = null;
            state.RefreshToken = null; state.AccountId = null; state.DeviceId = null; Authenticated = false; Email = null; MembershipExpiry = null; DeviceLimitReached = false;
        }
        public Task LogoutAsync() {
            return Serial(async () => {
                // Server logout is best-effort. The local sign-out happens even when offline.
                try { await CallAsync("/api/logout", "POST", new { refresh_token = state.RefreshToken }, false, null); } catch { }
                ClearSession(); state.OrderAccount = null; state.OrderPlan = null; state.OrderKey = null; state.OrderId = null; Save();
                Phase = AccountPhase.SignedOut; Status = "已退出当前会员账号";
            });
        }
        public void Dispose() { http.Dispose(); }

        /// <summary>
        /// Returns the current account's first entry. Entries of other accounts stay in the file
        /// but are not visible here. A null array and null entries are tolerated.
        /// </summary>
        private MembershipPendingDeviceChange PendingDeviceChange {
            get {
                return (state.PendingDeviceChanges ?? new MembershipPendingDeviceChange[0])
                    .FirstOrDefault(x => x != null && x.Account == state.AccountId);
            }
        }
        public string PendingDeviceDeactivationId { get { var pending = PendingDeviceChange; return pending == null ? null : pending.Device; } }
        /// <summary>
        /// Exactly 32 lowercase hex characters; null fails.
        /// </summary>
        private static bool DeviceIdValid(string value) {
            return Regex.IsMatch(value ?? "", @"\A[a-f0-9]{32}\z");
        }
        /// <summary>
        /// Each device action first refreshes the session. It then needs version readiness, an
        /// authenticated session and an Allow decision from the version policy, or it throws before
        /// the action runs.
        /// </summary>
        private Task DeviceOperationAsync(Func<Task> action) {
            return Serial(async () => {
                await RefreshCoreAsync();
                ClientVersionPolicy policy;
                if (!VersionReady || !Authenticated || !TryReadVersionPolicy(out policy) ||
                    VersionDecision(policy, "BatchStudio", CurrentVersion, VersionChannel) != VersionUpdateDecision.Allow)
                    throw new InvalidOperationException("会员授权或当前版本未通过服务端及互锁子组件核验，暂不能管理设备。");
                await action();
            });
        }
        private async Task DeviceIdentityAsync() {
            await ReadIdentityAsync();
            Save();
        }
        /// <summary>
        /// Reads the device list from a reply signed with the license key and cross-checks it. The
        /// account must match, and the current device must match unless no local device is enrolled
        /// and the stage is limited. device_limit must be a plain decimal with no leading zero.
        /// </summary>
        public async Task<MembershipDevice[]> ListDevicesAsync() {
            ValidatePinsAndState();
            await ValidateVersionPolicyAsync(false);
            var result = ResponseObject(VerifySigned(await CallAsync("/api/devices", "GET", null, true, null), trust.LicenseKeyId, trust.LicensePublicXml));
            var text = ResponseString(result, "installations");
            var expected = ResponseString(result, "device_limit");
            var account = ResponseString(result, "account_id");
            var current = ResponseString(result, "current_device");
            var currentEmail = ResponseString(result, "current_email");
            var currentStage = ResponseString(result, "current_stage");
            if (account != state.AccountId || (current != state.DeviceId && (state.DeviceId != null || currentStage != "limited")) ||
                !Regex.IsMatch(expected, @"\A(0|[1-9][0-9]*)\z"))
                throw new InvalidDataException("设备数量或账号元数据无效");
            var devices = json.Deserialize<MembershipDevice[]>(text);
            if (devices == null) throw new InvalidDataException("设备列表缺少结果");
            // Null entries are skipped. Each listed id must be valid and unique, with a label, one
            // of two status values and fixed-form timestamps; revoked_at may be empty.
            var unique = new HashSet<string>();
            bool containsCurrent = false;
            foreach (var device in devices.Where(x => x != null))
                if (!DeviceIdValid(device.id) || !unique.Add(device.id) || string.IsNullOrWhiteSpace(device.device_label) ||
                    !new[] { "已启用", "已解除" }.Contains(device.status) ||
                    !Regex.IsMatch(device.last_seen_at, @"\A\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\z") ||
                    !Regex.IsMatch(device.revoked_at, @"\A(|\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\z")) throw new InvalidDataException("设备列表元数据无效");
                else if (device.id == state.DeviceId) containsCurrent = true;
            // Example: with device_limit "3", a list that includes this device must have 3
            // entries, and one without it must have 4.
            if (containsCurrent ? devices.Length != int.Parse(expected) : devices.Length != int.Parse(expected) + 1)
                throw new InvalidDataException("设备总数与实际列表不一致");
            // The current device sorts first, because false orders before true. The rest follow by
            // latest last_seen_at, and the fixed timestamp format makes string order match time
            // order.
            return devices.Where(x => x != null).OrderBy(x => x.id != state.DeviceId).ThenByDescending(x => x.last_seen_at).Select(x => {
                // When there is no local device id, the server's current_device is marked as this
                // device, but only at the limited stage.
                x.this_device = state.DeviceId != null ? x.id == state.DeviceId : currentStage == "limited" && x.id == current;
                x.this_email = x.this_device && Email == currentEmail;
                x.finished_at = x.revoked_at;
                // Only devices with the active status count toward capacity.
                x.capacity_counted = x.status == "已启用";
                return x;
            }).ToArray();
        }
        /// <summary>
        /// Drops the license and device id but keeps the tokens, so Phase falls to SignedIn rather
        /// than SignedOut.
        /// </summary>
        private void ForgetDeviceLicense() { ForgetOnlinePermission();
            license = null; state.SignedLicense = null; state.DeviceId = null; Phase = AccountPhase.SignedIn; }
        /// <summary>
        /// Entries are matched on account, device, installation, client instance and operation.
        /// OperationId and SessionEpoch are not compared.
        /// </summary>
        private void ClearDevicePending(MembershipPendingDeviceChange pending) {
            // Remove only the matching request; any other account/device
            // request stays.
            state.PendingDeviceChanges = (state.PendingDeviceChanges ?? new MembershipPendingDeviceChange[0])
                .Where(x => !(x != null && x.Account == pending.Account && x.Device == pending.Device &&
                    x.InstallationId == pending.InstallationId && x.ClientInstanceId == pending.ClientInstanceId &&
                    x.Operation == pending.Operation)).ToArray();
        }
        /// <summary>
        /// Deactivates another device. If a deactivation is already pending for this account, only
        /// the same device may be retried, and the saved request is replayed with its original
        /// operation id. Otherwise a new request is recorded before it is sent.
        /// </summary>
        public Task DeactivateDeviceAsync(string id) {
            return DeviceOperationAsync(async () => {
                if (!DeviceIdValid(id) || id == state.DeviceId) throw new InvalidOperationException("请选择其他登录设备");
                var existing = PendingDeviceChange;
                if (existing != null) {
                    if (existing.Device != id || existing.Operation != "deactivate" ||
                        existing.StateCode < 0 || existing.StateCode > 1 ||
                        !Regex.IsMatch(existing.OperationId ?? "", @"\A[a-f0-9]{64}\z"))
                        throw new InvalidOperationException("已有其他设备操作结果未核对，请先刷新确认");
                    // Replays the stored body unchanged so the server can match it to the earlier
                    // attempt.
                    var resumed = await CallAsync("/api/device/deactivate", "POST",
                        new { account = existing.Account, device = existing.Device, installation_id = existing.InstallationId,
                            session_epoch = existing.SessionEpoch, client_instance_id = existing.ClientInstanceId,
                            operation_id = existing.OperationId }, true, null);
                    var response = ResponseObject(resumed);
                    var phase = ResponseString(response, "operation");
                    // A replay accepts both committed and deactivated as done.
                    if (phase != "committed" && phase != "deactivated")
                        throw new InvalidDataException("设备服务返回无效操作阶段");
                    ClearDevicePending(existing);
                    if (existing.Device == state.DeviceId) {
                        if (string.IsNullOrEmpty(state.RefreshToken)) ForgetDeviceLicense();
                        else { await RefreshCoreAsync();
                            Status = LicenseReady ? "设备解除已完成；此登录设备仍有效" : "设备解除已完成，当前登录设备已失效"; }
                    } else Status = "上次未确认的设备解除已完成";
                    return;
                }
                // A new request needs a refresh token, an account and a valid local device id.
                if (string.IsNullOrWhiteSpace(state.RefreshToken) || string.IsNullOrWhiteSpace(state.AccountId) || !DeviceIdValid(state.DeviceId))
                    throw new InvalidDataException("本机缺少登录状态或设备标识");
                // 32 random bytes give a 64-character lowercase hex operation id, the same form
                // the replay path checks.
                var random = RandomNumberGenerator.Create(); var raw = new byte[32];
                random.GetBytes(raw); var operation = BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
                // The epoch wraps from ulong.MaxValue to 1, skipping 0.
                ulong epoch = state.SessionEpoch == ulong.MaxValue ? 1UL : state.SessionEpoch + 1UL;
                var body = new { account = state.AccountId, device = id, installation_id = state.InstallationId,
                    session_epoch = epoch, client_instance_id = state.ClientInstanceId, operation_id = operation };
                state.PendingDeviceChanges = (state.PendingDeviceChanges ?? new MembershipPendingDeviceChange[0])
                    .Concat(new[] { new MembershipPendingDeviceChange { Account = state.AccountId, Device = id, Operation = "deactivate",
                        InstallationId = state.InstallationId, SessionEpoch = epoch, ClientInstanceId = state.ClientInstanceId,
                        OperationId = operation, StateCode = 0 } }).ToArray();
                // Saved before the call, so a crash mid-request leaves a pending entry that keeps
                // Ready false until it is replayed.
                Save();
                string text;
                try {
                    text = await CallAsync("/api/device/deactivate", "POST", body, true, null);
                    var response = ResponseObject(text);
                    if (ResponseString(response, "operation") != "deactivated") throw new InvalidDataException("设备解除结果无效");
                } catch (InvalidDataException) {
                    // A malformed success may still have committed; keep the
                    // pending request for a later check.
                    throw;
                } catch (HttpRequestException) {
                    // The request may have committed before the response was
                    // lost; keep the pending request for a later check.
                    throw;
                } catch (Exception) {
                    // Any other exception type drops the pending entry and saves before
                    // rethrowing.
                    ClearDevicePending(new MembershipPendingDeviceChange { Account = state.AccountId, Device = id, InstallationId = state.InstallationId, SessionEpoch = epoch, ClientInstanceId = state.ClientInstanceId, OperationId = operation, Operation = "deactivate" }); Save(); throw;
                }
                // Success drops the pending entry and saves.
                ClearDevicePending(new MembershipPendingDeviceChange { Account = state.AccountId, Device = id, InstallationId = state.InstallationId, SessionEpoch = epoch, ClientInstanceId = state.ClientInstanceId, OperationId = operation, Operation = "deactivate" }); Save();
                if (id == state.DeviceId) {
                    ForgetDeviceLicense();
                }
                else Status = "设备已解除；请查看“管理登录设备”的最终结果";
            });
        }
        /// <summary>
        /// Re-enrolls this installation as the account's device using the refresh token. The reply
        /// must be signed with the license key, say enrolled, and carry new tokens and a valid
        /// device id. A pending enrollment is replayed with its original operation id.
        /// </summary>
        public Task UseCurrentDeviceAsync() {
            return DeviceOperationAsync(async () => {
                if (string.IsNullOrWhiteSpace(state.RefreshToken) || string.IsNullOrWhiteSpace(state.AccountId) ||
                    string.IsNullOrWhiteSpace(state.InstallationId)) throw new InvalidDataException("本机缺少登录状态");
                var existing = PendingDeviceChange;
                if (existing == null) {
                    var random = RandomNumberGenerator.Create(); var bytes = new byte[32];
                    random.GetBytes(bytes); var operation = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                    var request = new { account = state.AccountId, refresh_token = state.RefreshToken,
                        installation_id = state.InstallationId, client_instance_id = state.ClientInstanceId,
                        operation_id = operation };
                    state.PendingDeviceChanges = (state.PendingDeviceChanges ?? new MembershipPendingDeviceChange[0])
                        .Concat(new[] { new MembershipPendingDeviceChange { Account = state.AccountId, Device = null,
                            Operation = "enrollment", InstallationId = state.InstallationId,
                            ClientInstanceId = state.ClientInstanceId, OperationId = operation, StateCode = 0 } }).ToArray();
                    // As with deactivation, the pending entry is on disk before the request
                    // leaves.
                    Save();
                    string text;
                    try { text = await CallAsync("/api/device/use-current", "POST", request, false, null); }
                    catch (InvalidDataException) { throw; } catch (HttpRequestException) { throw; }
                    catch (Exception) { ClearDevicePending(new MembershipPendingDeviceChange { Account = state.AccountId, InstallationId = state.InstallationId, ClientInstanceId = state.ClientInstanceId, OperationId = operation, Operation = "enrollment" }); Save(); throw; }
                    var result = ResponseObject(VerifySigned(text, trust.LicenseKeyId, trust.LicensePublicXml));
                    if (ResponseString(result, "operation") != "enrolled") throw new InvalidDataException("设备服务返回无效操作阶段");
                    var accessToken = ResponseString(result, "access_token");
                    var device = ResponseString(result, "device_id");
                    var refreshToken = ResponseString(result, "refresh_token");
                    if (!DeviceIdValid(device)) throw new InvalidDataException("修复设备标识无效");
                    // ForgetDeviceLicense clears DeviceId, so the new values are assigned after
                    // it.
                    ForgetDeviceLicense(); state.DeviceId = device; state.AccessToken = accessToken;
                    state.RefreshToken = refreshToken;
                    ClearDevicePending(new MembershipPendingDeviceChange { Account = state.AccountId, InstallationId = state.InstallationId, ClientInstanceId = state.ClientInstanceId, OperationId = operation, Operation = "enrollment" });
                    // The pending entry is dropped and saved before the identity read. A later
                    // failure there therefore does not leave an enrollment to replay.
                    Save();
                    await DeviceIdentityAsync();
                    await RefreshCoreAsync();
                    Status = LicenseReady ? "已修复本机登录设备绑定" : "本机已改为当前登录设备，但授权仍无效";
                    return;
                }
                // A pending entry for a device, for another operation, with StateCode outside 0..1
                // or with a malformed id blocks the repair.
                if (existing.Device != null || existing.Operation != "enrollment" || existing.StateCode < 0 ||
                    existing.StateCode > 1 || !Regex.IsMatch(existing.OperationId ?? "", @"\A[a-f0-9]{64}\z"))
                    throw new InvalidOperationException("设备结果尚未核对，请先查询结果");
                var response = await CallAsync("/api/device/use-current", "POST", new { account = state.AccountId,
                    refresh_token = state.RefreshToken, installation_id = existing.InstallationId,
                    client_instance_id = existing.ClientInstanceId, operation_id = existing.OperationId }, false, null);
                var replay = ResponseObject(VerifySigned(response, trust.LicenseKeyId, trust.LicensePublicXml));
                if (ResponseString(replay, "operation") != "enrolled") throw new InvalidDataException("设备服务返回无效操作阶段");
                var replayAccessToken = ResponseString(replay, "access_token");
                var replayed = ResponseString(replay, "device_id");
                var replayRefreshToken = ResponseString(replay, "refresh_token");
                if (!DeviceIdValid(replayed)) throw new InvalidDataException("修复设备标识无效");
                ForgetDeviceLicense();
                state.DeviceId = replayed; state.AccessToken = replayAccessToken; state.RefreshToken = replayRefreshToken;
                ClearDevicePending(existing); Save(); await DeviceIdentityAsync(); await RefreshCoreAsync();
                Status = LicenseReady ? "上次未确认的设备修复已完成" : "设备绑定已改为当前设备，但授权仍无效";
            });
        }
        /// <summary>
        /// Remaining lock time in whole seconds, rounded up and clamped to 0..86400. Example: 1.2 s
        /// of ticks left gives 2; a deadline already passed gives 0.
        /// </summary>
        public int LoginRetryAfterSeconds {
            get { return (int)Math.Min(86400, Math.Max(0, Math.Ceiling((loginWaitUntil - loginClock()) / (double)Stopwatch.Frequency))); }
        }
        public bool LoginDeviceLocked { get { return LoginRetryAfterSeconds > 0; } }
        public string LoginDeviceStatusText {
            get {
                var wait = LoginRetryAfterSeconds;
                if (wait > 0) {
                    var time = TimeSpan.FromSeconds(wait);
                    // An unlock time of 0, meaning not reported or out of range, is shown as
                    // awaiting server check.
                    var unlock = loginUnlockUnix <= 0 ? "待服务器核对" :
                        (new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).AddSeconds(loginUnlockUnix).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz");
                    // Hours come from TotalHours. Example: 3725 s prints as "01:02:05".
                    return "账号或密码连续输错超过10次，本设备登录已锁定24小时。剩余 " +
                        ((int)time.TotalHours).ToString("00") + ":" + time.Minutes.ToString("00") + ":" +
                        time.Seconds.ToString("00") + "；解锁时间：" + unlock +
                        "。找回密码、软件更新和关闭仍可使用。" +
                        (loginStatusProblem == null ? "" : "\r\n" + loginStatusProblem);
                }
                // Precedence: active lock, then check problem, then expired lock, then unchecked
                // state. A clean server answer gives an empty string.
                if (loginStatusProblem != null) return loginStatusProblem;
                return loginWasLocked ? "本机等待时间已到；请重新登录，由服务器再次核对。" :
                    (loginStatusKnown ? "" : "本设备登录限制尚未核对，登录是否允许以服务器判定为准。");
            }
        }
        /// <summary>
        /// Accepts 1..86400 seconds and sets the deadline in Stopwatch ticks. Example: 90 s at a
        /// Frequency of 10,000,000 puts it 900,000,000 ticks ahead.
        /// </summary>
        private void AcceptLoginDeviceLock(int seconds, long until) {
            if (seconds < 1 || seconds > 86400) throw new InvalidDataException("登录限制等待时间无效，请重新核对服务器状态。");
            loginWaitUntil = loginClock() + seconds * (long)Stopwatch.Frequency;
            // An unlock time outside the accepted range is stored as 0 instead of failing.
            loginUnlockUnix = until > 0 && until <= 253402300799 ? until : 0;
            loginStatusKnown = true; loginWasLocked = true; loginStatusProblem = null;
        }
        private void ClearLoginDeviceLock() {
            loginWaitUntil = 0; loginUnlockUnix = 0; loginStatusKnown = true; loginWasLocked = false; loginStatusProblem = null;
        }
        private static long LoginInteger(Dictionary<string, object> data, string name) {
            object value;
            // JavaScriptSerializer boxes integral JSON numbers as int or long. A fractional
            // number, string or boolean is refused.
            if (!data.TryGetValue(name, out value) || !(value is int || value is long)) throw new InvalidDataException("登录限制响应字段无效：" + name);
            return Convert.ToInt64(value);
        }
        /// <summary>
        /// Always completes normally. Any failure only sets loginStatusProblem and keeps the
        /// previous lock values for display.
        /// </summary>
        public Task RefreshLoginDeviceStatusAsync() {
            return Serial(async () => {
                loginStatusProblem = null;
                try {
                    // The email is trimmed and lowercased, and omitted when none is known.
                    var result = await CallAsync("/api/login/status?installation_id=" + Uri.EscapeDataString(state.InstallationId) +
                        (string.IsNullOrEmpty(Email) ? "" : "&email=" + Uri.EscapeDataString(Email.Trim().ToLowerInvariant())), "GET", null, false, null);
                    var data = json.Deserialize<Dictionary<string, object>>(result);
                    // The checked cast throws on a value beyond the int range; the catch below
                    // handles it.
                    var seconds = checked((int)LoginInteger(data, "retry_seconds"));
                    // locked must be a boolean that agrees with the wait, true exactly when
                    // seconds > 0. A missing field throws and is caught below.
                    if (seconds < 0 || seconds > 86400 || data["locked"] as bool? != (seconds > 0)) throw new InvalidDataException();
                    var until = LoginInteger(data, "unlock_at_unix");
                    if (seconds == 0) ClearLoginDeviceLock(); else AcceptLoginDeviceLock(seconds, until);
                } catch {
                    // Offline/stale local values may be shown to help the user,
                    // but they are never proof that login is permitted.
                    loginStatusProblem = "无法联网核对本设备登录限制；以下时间可能已经过期。登录成功或失败都以服务器返回为准。";
                }
            });
        }
        private void ClearOnlineRetry() {
            onlineRetryUntil = 0;
            onlineRetryCode = null;
            onlineRetryMessage = null;
        }
        /// <summary>
        /// Drops online permission at once and sets the retry deadline on the Stopwatch clock.
        /// </summary>
        private void DeferOnlineRetry(int seconds, string code, string message) {
            ForgetOnlinePermission();
            onlineRetryUntil = Stopwatch.GetTimestamp() + seconds * (long)Stopwatch.Frequency;
            onlineRetryCode = code;
            onlineRetryMessage = message;
        }
        /// <summary>
        /// Example: with a 30 s window and a request that started 29.5 s ago, the lease is ready.
        /// At 30 s or later, or with a zero window, it is not.
        /// </summary>
        private bool OnlineLeaseReady {
            get {
                return onlineConfirmed && onlineWindowSeconds > 0 &&
                    (Stopwatch.GetTimestamp() - onlineRequestStarted) / (double)Stopwatch.Frequency < onlineWindowSeconds;
            }
        }
    }
}
