/*
 * Runs account-closure confirmation and status queries, login with identity checks, and the shared
 * HTTP helper for the membership service. The public operations run their work through Serial,
 * which holds sessionGate so those session-changing steps do not overlap. CallAsync builds each
 * request, attaches the bearer token and idempotency key, and turns failed or malformed replies
 * into MembershipApiFailure with a clamped retry delay; on success it returns the "data" member
 * re-serialized as JSON. Closure confirmation saves the receipt stage before and after the call,
 * so an interrupted or unexpected result becomes "unknown" and can only be settled by
 * QueryClosureStatusAsync.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CreatorDesktop
{
    internal sealed partial class MembershipClient : IDisposable
    {
        public async Task ConfirmAccountClosureAsync(string code, string password)
        {
            await Serial(async delegate
            {
                var receipt = ReadClosure();
                // Confirmation needs a saved receipt for the current, signed-in account in stage
                // "challenge_ready"; a receipt left in "submitting" or "unknown" can only be
                // queried.
                if (receipt == null || receipt.Account != Account || !Authenticated || receipt.Stage != "challenge_ready") throw new InvalidOperationException("请先为当前软件账号申请注销验证码；未知结果只允许查询。");
                string challengeCode = (code ?? "").Trim();
                // After trimming, the code must be exactly 64 hex characters; a null code becomes
                // empty and is rejected here.
                if (!Regex.IsMatch(challengeCode, "^[a-fA-F0-9]{64}$")) throw new InvalidOperationException("请输入本次注销邮件中的完整验证码。");
                // The stage is saved before the request, so if the process stops mid-call the
                // stored receipt is no longer "challenge_ready" and cannot be resubmitted.
                receipt.Stage = "submitting"; SaveClosure(receipt);
                // The signed license is dropped and saved before the server is contacted, so it is
                // gone whatever the outcome.
                license = null; state.SignedLicense = null; Save();
                try
                {
                    // The receipt's Key is sent as the Idempotency-Key header.
                    var response = await CallAsync("auth/account-closures/confirm", "POST", new Dictionary<string, object> { { "challenge", receipt.Challenge }, { "code", challengeCode }, { "password", password }, { "receipt", receipt.Receipt }, { "policy", receipt.Policy } }, true, receipt.Key);
                    var document = ResponseObject(response);
                    // A successful reply whose status is not "closed" throws InvalidDataException,
                    // which the general catch below turns into "unknown".
                    if (ResponseString(document, "status") != "closed") throw new InvalidDataException("注销响应未确认完成，请查询原结果。");
                    CompleteClosure(receipt);
                }
                catch (MembershipApiFailure failure)
                {
                    // Only a 400 CHALLENGE_INVALID or a 403 PASSWORD_INVALID puts the receipt back
                    // to "challenge_ready" for another try; every other API failure, including
                    // timeouts with status 0, marks it "unknown".
                    bool correctable = (failure.Status == 400 && failure.Code == "CHALLENGE_INVALID") || (failure.Status == 403 && failure.Code == "PASSWORD_INVALID");
                    receipt.Stage = correctable ? "challenge_ready" : "unknown"; SaveClosure(receipt);
                    Status = correctable ? "注销未执行，请修正密码或验证码后重新确认。" : "注销结果尚未核实，新的业务操作已阻止；请查询结果，不要重复提交。";
                    throw;
                }
                catch
                {
                    // Any non-API exception, including the InvalidDataException above, leaves the
                    // receipt "unknown".
                    receipt.Stage = "unknown"; SaveClosure(receipt);
                    Status = "注销结果尚未核实，新的业务操作已阻止；请查询结果，不要重复提交。";
                    throw;
                }
            });
        }

        /// <summary>
        /// Returns "none" without a network call when no receipt is stored; otherwise it sends only
        /// the receipt, unauthenticated, so it works with no live session.
        /// </summary>
        public async Task<string> QueryClosureStatusAsync()
        {
            string status = null;
            await Serial(async delegate
            {
                var receipt = ReadClosure();
                if (receipt == null) { status = "none"; return; }
                var response = await CallAsync("auth/account-closures/status", "POST", new Dictionary<string, object> { { "receipt", receipt.Receipt } }, false, null);
                var document = ResponseObject(response);
                status = ResponseString(document, "status");
                // "closed" completes the closure; "not_completed" deletes the receipt file so a
                // new request can start; "pending" keeps it; any other value throws and keeps it.
                if (status == "closed") CompleteClosure(receipt);
                else if (status == "not_completed") { File.Delete(ClosurePath); Status = "服务端确认上次注销未完成；账号未注销，可重新核实后申请。"; }
                else if (status == "pending") Status = "注销请求仍待核实；请稍后查询原结果。";
                else throw new InvalidDataException("注销状态无法识别，未解除保护。");
            });
            // If the delegate throws, the exception surfaces from the await and this return is not
            // reached.
            return status;
        }

        /// <summary>
        /// The gate is released in finally, so a failing action does not keep it held.
        /// </summary>
        private async Task Serial(Func<Task> action)
        {
            await sessionGate.WaitAsync();
            try { await action(); }
            finally { sessionGate.Release(); }
        }

        internal async Task<string> CallAsync(string path, string method, object body = null, bool authenticated = false, string key = null)
        {
            // The URL comes from MembershipRequestRoute using both trusted base URLs, the path,
            // the method and whether the call is authenticated.
            using (var request = new HttpRequestMessage(new HttpMethod(method), MembershipRequestRoute.Resolve(trust.BaseUrl, trust.UpdateBaseUrl, path, method, authenticated)))
            {
                if (authenticated)
                {
                    // With no stored access token the call fails locally with 401 AUTH_REQUIRED
                    // before anything is sent.
                    if (string.IsNullOrEmpty(state.AccessToken)) throw new MembershipApiFailure(401, "AUTH_REQUIRED", "请登录软件账号", 0, 0L);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", state.AccessToken);
                }
                if (key != null) request.Headers.Add("Idempotency-Key", key);
                if (body != null) request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                // Timeouts and connection or TLS errors both forget online permission and become
                // status-0 failures; nothing is resent.
                try { response = await http.SendAsync(request); }
                catch (TaskCanceledException) { ForgetOnlinePermission(); throw new MembershipApiFailure(0, "TIMEOUT", "会员服务器请求超时；写操作须核对原结果，不自动重发", 0, 0L); }
                catch (HttpRequestException) { ForgetOnlinePermission(); throw new MembershipApiFailure(0, "CONNECTION_FAILED", "会员服务连接或TLS验证失败，未认定为会员到期", 0, 0L); }
                using (response)
                {
                    string text = await response.Content.ReadAsStringAsync();
                    Dictionary<string, object> document = null;
                    // Parse errors leave document null, so a non-JSON error body still maps to
                    // "HTTP_ERROR" and a default message.
                    try { document = json.Deserialize<Dictionary<string, object>>(text); }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                    if (!response.IsSuccessStatusCode)
                    {
                        int status = (int)response.StatusCode;
                        string code = document != null && document.ContainsKey("code") ? Convert.ToString(document["code"]) : "HTTP_ERROR";
                        // Any 426 is reported as UPDATE_REQUIRED unless the server sent the
                        // login-specific update code.
                        if (status == 426 && code != "LOGIN_CLIENT_UPDATE_REQUIRED") code = "UPDATE_REQUIRED";
                        // The retry delay is capped at 86400 seconds for a device lock and 3600
                        // otherwise.
                        int maxRetry = status == 429 && code == "LOGIN_DEVICE_LOCKED" ? 86400 : 3600;
                        int retryAfter = 0;
                        object retryValue;
                        // The body's retry_after_seconds is read first; a Retry-After header, when
                        // present, replaces it.
                        if (document != null && document.TryGetValue("retry_after_seconds", out retryValue)) int.TryParse(Convert.ToString(retryValue), out retryAfter);
                        var retryHeader = response.Headers.RetryAfter;
                        if (retryHeader != null)
                        {
                            if (retryHeader.Delta.HasValue) retryAfter = (int)Math.Min(maxRetry, Math.Max(0d, retryHeader.Delta.Value.TotalSeconds));
                            else if (retryHeader.Date.HasValue)
                            {
                                // For a device lock a date-form Retry-After is measured from the
                                // server's Date header when present, else from the local UTC
                                // clock.
                                DateTimeOffset now = code == "LOGIN_DEVICE_LOCKED" && response.Headers.Date.HasValue ? response.Headers.Date.Value : DateTimeOffset.UtcNow;
                                retryAfter = (int)Math.Min(maxRetry, Math.Max(0d, (retryHeader.Date.Value - now).TotalSeconds));
                            }
                        }
                        // This clamp also covers the body value: a body value of -5 becomes 0, and
                        // 100000 on a device lock becomes 86400; a header delta of 7200 on another
                        // 429 becomes 3600.
                        retryAfter = Math.Min(maxRetry, Math.Max(0, retryAfter));
                        long lockedUntil = 0L;
                        object lockedValue;
                        // locked_until is read only for a device lock; a missing or unparsable
                        // value stays 0.
                        if (code == "LOGIN_DEVICE_LOCKED" && document != null && document.TryGetValue("locked_until", out lockedValue)) long.TryParse(Convert.ToString(lockedValue), out lockedUntil);
                        string message = document != null && document.ContainsKey("message") ? Convert.ToString(document["message"]) : status == 426 ? "当前版本需要更新，请检查版本要求" : "会员服务请求失败（HTTP " + status + "）";
                        // Only a positive delay on licenses/refresh or one of the three lease wait
                        // codes defers online retries.
                        if (retryAfter > 0 && (path == "licenses/refresh" || code == "LEASE_TRANSITION_WAIT" || code == "LEASE_SLOT_WAIT" || code == "LEASE_RECOVERY_WAIT")) DeferOnlineRetry(retryAfter, code, message);
                        throw new MembershipApiFailure(status, code, message, retryAfter, lockedUntil);
                    }
                    // A success status still needs "ok" equal to boolean true and a "data" member;
                    // otherwise the reply is rejected as RESPONSE_INVALID.
                    if (document == null || !document.ContainsKey("ok") || !Equals(document["ok"], true) || !document.ContainsKey("data")) throw new MembershipApiFailure(0, "RESPONSE_INVALID", "会员响应缺少可信结果对象", 0, 0L);
                    // Callers receive the data as a JSON string and parse it again with
                    // ResponseObject.
                    return json.Serialize(document["data"]);
                }
            }
        }

        private async Task ReadIdentityAsync()
        {
            var response = await CallAsync("me", "GET", null, true);
            var document = ResponseObject(response);
            string id = ResponseString(document, "id"), email = ResponseString(document, "email");
            // A stored account id that differs from the server's raises InvalidDataException; when
            // none is stored, the returned id is adopted.
            if (!string.IsNullOrEmpty(state.AccountId) && state.AccountId != id) throw new InvalidDataException("保存的账号身份不一致，请重新登录");
            state.AccountId = id;
            Email = email;
            Authenticated = true;
            Phase = AccountPhase.SignedIn;
        }

        public async Task LoginAsync(string email, string password)
        {
            await Serial(async delegate
            {
                // While locked, login fails without a network call, carrying the remaining seconds
                // and the unlock time.
                if (LoginDeviceLocked) { Status = LoginDeviceStatusText; throw new MembershipApiFailure(429, "LOGIN_DEVICE_LOCKED", Status, LoginRetryAfterSeconds, loginUnlockUnix); }
                // The previous session is cleared and saved first, so a failed attempt leaves the
                // client signed out.
                ClearSession(); Save(); Phase = AccountPhase.SignedOut;
                try
                {
                    await TryRefreshPolicyCoreAsync();
                    var response = await CallAsync("auth/login", "POST", new Dictionary<string, object> { { "email", email }, { "password", password }, { "device_id", state.InstallationId }, { "client_version", CurrentVersion } });
                    var document = ResponseObject(response);
                    string access = ResponseString(document, "access_token"), refresh = ResponseString(document, "refresh_token");
                    // Tokens are stored and any device lock is cleared only after the login reply
                    // has been read.
                    state.AccessToken = access; state.RefreshToken = refresh; ClearLoginDeviceLock();
                    // Identity is checked before the state is saved, then entitlement is read.
                    await ReadIdentityAsync(); Save(); await ReadEntitlementAsync();
                }
                catch (MembershipApiFailure failure)
                {
                    // A device lock reported by the server is recorded with its delay and unlock
                    // time.
                    if (failure.Status == 429 && failure.Code == "LOGIN_DEVICE_LOCKED") AcceptLoginDeviceLock(failure.RetryAfterSeconds, failure.LockedUntilUnix);
                    if (failure.Status == 426 && failure.Code == "LOGIN_CLIENT_UPDATE_REQUIRED")
                    {
                        // The rejected revision and client version are saved with the update flag.
                        state.ServerUpdateRequired = true;
                        state.RejectedVersionRevision = state.VersionRevision;
                        state.RejectedClientVersion = CurrentVersion;
                        Save();
                    }
                    Status = failure.Code == "DEVICE_LIMIT" ? "账号已登录，但两台设备名额已满。请打开“管理登录设备”，解除不再使用的设备后启用当前电脑。" : failure.Code == "LOGIN_DEVICE_LOCKED" ? LoginDeviceStatusText : failure.Message;
                    if (failure.Status == 0) Phase = AccountPhase.ServiceUnavailable;
                    // DEVICE_LIMIT is rethrown as a new failure carrying the local guidance text
                    // and zero retry and lock values; other API failures are rethrown unchanged.
                    if (failure.Code == "DEVICE_LIMIT") throw new MembershipApiFailure(failure.Status, failure.Code, Status, 0, 0L);
                    throw;
                }
                catch (InvalidDataException)
                {
                    // InvalidDataException, such as the identity mismatch in ReadIdentityAsync,
                    // clears and saves the session and marks it expired.
                    ClearSession(); Save(); Phase = AccountPhase.SessionExpired;
                    Status = "账号或授权响应无法核对，请重新登录。";
                    throw;
                }
                catch
                {
                    // Any other exception forgets online permission and marks the service
                    // unavailable.
                    ForgetOnlinePermission(); Phase = AccountPhase.ServiceUnavailable;
                    Status = "在线使用权未能完成核对，请重试；不能开始新业务。";
                    throw;
                }
            });
        }
    }
}
