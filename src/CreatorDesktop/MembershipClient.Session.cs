/*
 * Manages the client side of a membership session: restoring a saved login, refreshing entitlement
 * and the device-bound signed license, creating payment orders, and checking identity before
 * account actions. The methods share the persisted state object, the in-memory license, and the
 * Phase and Status values, and call Save after changing them so the state on disk matches. Service
 * errors arrive as MembershipApiFailure. Its Status and Code decide whether the whole session,
 * only the license, or only online permission is discarded before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;

namespace CreatorDesktop
{
    internal sealed partial class MembershipClient : IDisposable
    {
        /// <summary>
        /// Works in a fixed order: check entitlement, enroll the device if none is stored, then
        /// request a signed license for that device.
        /// </summary>
        public async Task RefreshAsync()
        {
            string text = await CallAsync("me/entitlements", "GET", null, true);
            var r = ResponseObject(text);
            MembershipExpiry = ResponseString(r, "expires_at");
            string status = ResponseString(r, "status");
            // An unknown status throws before the license or Phase is touched, although
            // MembershipExpiry has already been overwritten.
            if (status != "active" && status != "expired") throw new InvalidDataException("会员状态无法识别，未继续使用旧授权");
            if (status != "active")
            {
                license = null; state.SignedLicense = null;
                DateTimeOffset expiry;
                // An expiry in year 1970 or earlier means the account never subscribed and gives
                // IdentityReady. A later year, or text that fails to parse, gives
                // RegisteredUnsubscribed.
                bool neverSubscribed = DateTimeOffset.TryParse(MembershipExpiry, out expiry) && !(expiry.Year > 1970);
                Phase = neverSubscribed ? AccountPhase.IdentityReady : AccountPhase.RegisteredUnsubscribed;
                Status = neverSubscribed ? "账号已登录，尚未开通会员。业务功能暂不可用，请查看套餐或刷新会员状态。" : "账号已登录，会员已到期。可续费并刷新授权。";
                Save();
                return;
            }
            // When an update is required, the license request is skipped. The account shows as
            // Active without a new license.
            if (UpdateRequired)
            {
                Phase = AccountPhase.Active;
                Status = "账号已登录，会员有效。";
                Save();
                return;
            }
            // Enrollment runs only while no DeviceId is stored, and each attempt sends a newly
            // generated value as the last argument.
            if (string.IsNullOrEmpty(state.DeviceId))
            {
                string enrolled;
                try
                {
                    enrolled = await CallAsync("me/devices", "POST", new { installation_id = state.InstallationId, device_name = Environment.MachineName }, true, Guid.NewGuid().ToString("N"));
                }
                catch (MembershipApiFailure f)
                {
                    // The flag set here is cleared only after an enrollment succeeds.
                    if (f.Code == "DEVICE_LIMIT") DeviceLimitReached = true;
                    throw;
                }
                var device = ResponseObject(enrolled); state.DeviceId = ResponseString(device, "id"); DeviceLimitReached = false;
                Save();
            }
            // The timestamp is taken before the request and passed to AcceptOnlineLicense together
            // with the response.
            long refreshStarted = Stopwatch.GetTimestamp();
            string online = null;
            bool rejected = false;
            try { online = await CallAsync("licenses/refresh", "POST", new { device_id = state.DeviceId, client_version = CurrentVersion, version_channel = VersionChannel }); }
            catch (MembershipApiFailure f)
            {
                // Only HTTP 426 counts as a version rejection. Any other failure propagates with
                // the current license kept.
                if (f.Status != 426) throw;
                state.ServerUpdateRequired = true; state.RejectedVersionRevision = state.VersionRevision; state.RejectedClientVersion = CurrentVersion; license = null; state.SignedLicense = null; Save(); rejected = true;
            }
            // After a rejection, policy is reloaded and the phase set to Active, but no license is
            // held.
            if (rejected) { await TryRefreshPolicyCoreAsync(); Phase = AccountPhase.Active; Status = "账号已登录，会员有效。"; }
            else AcceptOnlineLicense(online, refreshStarted);
        }

        /// <summary>
        /// Policy is refreshed first, so it also runs when there is no saved session.
        /// </summary>
        public async Task RestoreAsync()
        {
            await TryRefreshPolicyCoreAsync();
            if (!HasSavedSession) { Status = "请登录软件账号"; Phase = AccountPhase.SignedOut; return; }
            try
            {
                // The server returns a new refresh token. Both tokens are saved before identity is
                // read, so the new pair survives a later failure in this block.
                string refreshText = await CallAsync("auth/refresh", "POST", new { refresh_token = state.RefreshToken }, false, null);
                var refreshed = ResponseObject(refreshText);
                string access = ResponseString(refreshed, "access_token"), newRefresh = ResponseString(refreshed, "refresh_token");
                state.AccessToken = access; state.RefreshToken = newRefresh; Save();
                await ReadIdentityAsync(); await ReadEntitlementAsync();
            }
            catch (MembershipApiFailure f)
            {
                ForgetOnlinePermission();
                // 401 or an invalid response clears the session. 403 keeps the login but drops the
                // license. Any other code keeps the session and marks the service unavailable.
                if (f.Status == 401 || f.Code == "RESPONSE_INVALID") { ClearSession(); Save(); Phase = AccountPhase.SessionExpired; }
                else if (f.Status == 403) { license = null; state.SignedLicense = null; Save(); Phase = AccountPhase.SignedIn; }
                else Phase = AccountPhase.ServiceUnavailable;
                Status = f.Message + (Ready ? "；已有签名授权尚有效" : ""); throw;
            }
            catch (InvalidDataException) { ClearSession(); Phase = AccountPhase.SessionExpired; Status = "账号身份或授权签名核对失败，请重新登录；未继续使用旧授权。"; Save(); throw; }
            catch { ForgetOnlinePermission(); Phase = AccountPhase.ServiceUnavailable; Status = "在线使用权未能完成核对，请重试；不能开始新业务。"; throw; }
        }

        /// <summary>
        /// Returns the raw JSON of either the still-pending earlier order or a newly created one.
        /// </summary>
        public async Task<string> CreateOrderAsync(string plan)
        {
            if (string.IsNullOrWhiteSpace(state.AccountId) || string.IsNullOrWhiteSpace(plan)) throw new InvalidOperationException("请先登录并选择套餐");
            // An order key without a saved order id means an earlier POST has no known result.
            // Switching plans then is refused.
            if (!string.IsNullOrEmpty(state.OrderKey) && state.OrderAccount == state.AccountId && state.OrderPlan != plan && string.IsNullOrEmpty(state.OrderId))
                throw new InvalidOperationException("上一订单结果未核实，请先使用原套餐查询或重试，不能另建订单");
            // The key is reused for the same account and plan. Example: plan A gets key K, the
            // POST fails before an id is stored, and a second call for plan A sends K again, while
            // a call for plan B stops above.
            if (state.OrderAccount != state.AccountId || state.OrderPlan != plan || string.IsNullOrEmpty(state.OrderKey))
            { state.OrderAccount = state.AccountId; state.OrderPlan = plan; state.OrderKey = Guid.NewGuid().ToString("N"); state.OrderId = null; Save(); }
            if (!string.IsNullOrEmpty(state.OrderId))
            {
                string old = await CallAsync("orders/" + state.OrderId, "GET", null, true);
                var dict = json.Deserialize<Dictionary<string, object>>(old);
                // Any status other than pending starts over with a fresh key and a new order.
                if (Convert.ToString(dict["status"]) == "pending") return old;
                state.OrderKey = Guid.NewGuid().ToString("N"); state.OrderId = null; Save();
            }
            string text = await CallAsync("orders", "POST", new { plan_code = plan }, true, state.OrderKey);
            var created = json.Deserialize<Dictionary<string, object>>(text); state.OrderId = Convert.ToString(created["id"]); Save(); return text;
        }

        /// <summary>
        /// Only MembershipApiFailure is handled. Other exceptions pass through without clearing
        /// anything, and handled failures are always rethrown.
        /// </summary>
        private Task GuardIdentityAsync(Func<Task> action)
        {
            Func<Task> guarded = async delegate ()
            {
                try { await action(); }
                catch (MembershipApiFailure f)
                {
                    ForgetOnlinePermission();
                    if (f.Status == 401 || f.Code == "ACCOUNT_DISABLED" || f.Code == "ACCOUNT_CLOSED" || f.Code == "RESPONSE_INVALID") { ClearSession(); Phase = AccountPhase.SessionExpired; Status = "软件账号身份已失效或无法核对，请重新登录；未继续使用旧授权。"; Save(); }
                    else if (f.Code == "DEVICE_REVOKED") { ForgetDeviceLicense(); Status = f.Message; Save(); }
                    throw;
                }
            };
            return guarded();
        }

        /// <summary>
        /// A 401 on the first identity read triggers one token refresh and one retry, and only when
        /// a saved session exists. A 401 or 403 from the refresh or the retry reaches the outer
        /// handler and clears the session.
        /// </summary>
        private async Task AccountSessionAsync()
        {
            if (!Authenticated || string.IsNullOrEmpty(state.AccountId)) throw new InvalidOperationException("请先登录软件账号，再管理设备；无需先激活当前电脑。");
            try
            {
                bool retry = false;
                try { await ReadIdentityAsync(); }
                catch (MembershipApiFailure local) when (local.Status == 401 && HasSavedSession) { retry = true; }
                if (retry)
                {
                    string refreshed = await CallAsync("auth/refresh", "POST", new { refresh_token = state.RefreshToken }, false, null);
                    var refreshedValues = ResponseObject(refreshed);
                    state.AccessToken = ResponseString(refreshedValues, "access_token"); state.RefreshToken = ResponseString(refreshedValues, "refresh_token"); Save();
                    await ReadIdentityAsync();
                }
            }
            catch (MembershipApiFailure f)
            {
                if (f.Status == 401 || f.Status == 403 || f.Code == "RESPONSE_INVALID")
                {
                    ClearSession(); Phase = AccountPhase.SessionExpired; Status = "软件账号身份已失效，请重新登录后管理设备。"; Save();
                }
                throw;
            }
            catch (InvalidDataException) { ClearSession(); Phase = AccountPhase.SessionExpired; Status = "软件账号身份无法核对，请重新登录；未继续使用旧授权。"; Save(); throw; }
        }
    }
}
