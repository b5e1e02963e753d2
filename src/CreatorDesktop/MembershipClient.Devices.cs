/*
 * Reads the account's device list from the membership service and checks it against local state.
 * Deactivates a chosen device with a change record saved before the request, binds the current
 * computer, and checks the login lockout for this installation. ReadDevicesCoreAsync runs first in
 * both deactivation and binding. It drops a local device license the server no longer shows as
 * active and settles a pending deactivation the list proves is finished. Each change to state is
 * persisted with Save before the caller is told the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CreatorDesktop
{
    internal sealed partial class MembershipClient : IDisposable
    {
        public async Task<MembershipDevice[]> ReadDevicesAsync()
        {
            MembershipDevice[] result = null;
            // The list is read only after DeviceIdentityAsync completes, so state.InstallationId
            // and state.DeviceId are set when rows are compared with them.
            await DeviceOperationAsync(async () => { await DeviceIdentityAsync(); result = await ReadDevicesCoreAsync(); });
            return result;
        }

        async Task<MembershipDevice[]> ReadDevicesCoreAsync()
        {
            var devices = new List<MembershipDevice>(); var seen = new HashSet<string>(StringComparer.Ordinal);
            bool complete = false;
            // Pages of 100 rows are read, at most 100 pages. A page shorter than 100 ends the
            // read. If the total is an exact multiple of 100, the next request returns an empty
            // page, which also ends it.
            for (int offset = 0; offset < 10000; offset += 100)
            {
                Dictionary<string, object>[] rows;
                try { rows = json.Deserialize<Dictionary<string, object>[]>(await CallAsync("me/devices?offset=" + offset + "&installation_id=" + Uri.EscapeDataString(state.InstallationId), "GET", null, true)); } catch (ArgumentException) { throw new InvalidDataException("设备列表格式无法核对，请刷新。"); }
                if (rows == null || rows.Length > 100) throw new InvalidDataException("设备列表分页无法核对，请刷新。");
                foreach (Dictionary<string, object> row in rows)
                {
                    if (row == null) throw new InvalidDataException("设备列表缺少记录。");
                    string id = ResponseString(row, "id"); string name = ResponseString(row, "name");
                    // Any bad row rejects the whole list: an invalid id, a name over 80
                    // characters, an id seen earlier, "active" other than 0 or 1, or "created"
                    // outside 0 to 253402300799.
                    if (!DeviceIdValid(id) || name.Length > 80 || !seen.Add(id) || !row.TryGetValue("active", out object a) || !long.TryParse(Convert.ToString(a), out long active) || active < 0 || active > 1 || !row.TryGetValue("created", out object c) || !long.TryParse(Convert.ToString(c), out long created) || created < 0 || created > 253402300799L) throw new InvalidDataException("设备列表内容或顺序已变化，请重新刷新。");
                    // The server's is_current flag wins when it is a bool. Otherwise the row is
                    // current only if its id equals the stored device id.
                    bool isCurrent = row.TryGetValue("is_current", out object current) && current is bool ? (bool)current : id == state.DeviceId;
                    bool? reactivate = row.TryGetValue("can_reactivate", out object r) && r is bool ? (bool?)r : null;
                    devices.Add(new MembershipDevice { Id = id, Name = name, Active = active == 1, IsCurrent = isCurrent, Created = created, CanReactivate = reactivate });
                }
                if (rows.Length < 100) { complete = true; break; }
            }
            // When all 100 pages come back full, the list may be incomplete. Nothing is changed,
            // because a missing row could look like a removed device.
            if (!complete) throw new InvalidDataException("设备历史较多，列表尚未完整取得，暂不执行变更。");
            if (devices.Count(x => x.IsCurrent) > 1) throw new InvalidDataException("当前电脑对应多条设备记录，请联系软件提供方核对。");
            MembershipDevice currentDevice = devices.FirstOrDefault(x => x.Id == state.DeviceId);
            // && binds tighter than ||. The license is dropped when the stored device is listed
            // but inactive, or when a device id is stored but not listed at all.
            if (currentDevice != null && !currentDevice.Active || !string.IsNullOrEmpty(state.DeviceId) && !devices.Any(x => x.Id == state.DeviceId)) { ForgetDeviceLicense(); Save(); Status = "当前电脑的设备授权已解除。请在管理设备中核对后，再选择使用当前电脑。"; }
            MembershipPendingDeviceChange pending = PendingDeviceChange;
            if (pending != null)
            {
                MembershipDevice matching = devices.FirstOrDefault(x => x.Id == pending.Device);
                // An inactive target proves an earlier deactivation took effect. The pending
                // record is cleared even though that request's reply was never confirmed.
                if (matching != null && !matching.Active)
                {
                    if (matching.IsCurrent || matching.Id == state.DeviceId) ForgetDeviceLicense();
                    ClearDevicePending(pending); Save(); Status = "设备解除结果已核对。可以选择使用当前电脑。";
                }
            }
            return devices.ToArray();
        }
        async Task DeactivateDeviceOperationAsync(string id)
        {
            if (!DeviceIdValid(id)) throw new InvalidOperationException("请先选择有效设备。");
            await DeviceIdentityAsync();
            MembershipDevice[] rows = await ReadDevicesCoreAsync(); MembershipDevice row = rows.FirstOrDefault(x => x.Id == id);
            if (row == null) throw new InvalidOperationException("所选设备不在当前账号的设备列表中，请刷新。");
            MembershipPendingDeviceChange same = PendingDeviceChange;
            // Only one device can have an unconfirmed deactivation. A retry for the same device
            // reuses its saved record and key.
            if (same != null && same.Device != id) throw new InvalidOperationException("上次解除结果尚未核对，请先刷新或重试同一台设备。");
            if (!row.Active) { Status = "该设备已解除，无需重复操作。"; return; }
            if (same == null)
            {
                MembershipPendingDeviceChange[] pending = state.PendingDeviceChanges ?? new MembershipPendingDeviceChange[0];
                // The saved queue is capped at 64 records.
                if (pending.Length >= 64) throw new InvalidOperationException("尚有未核对的设备变更，请先核对后继续。");
                same = new MembershipPendingDeviceChange { Account = state.AccountId, Device = id, Key = Guid.NewGuid().ToString("N") };
                state.PendingDeviceChanges = pending.Concat(new[] { same }).ToArray();
                // The record must be on disk before the POST. If Save fails, the in-memory queue
                // is rolled back so state matches what was persisted.
                try { Save(); } catch { state.PendingDeviceChanges = pending; throw; }
            }
            // When the current computer deactivates itself, its license is dropped before the
            // request, so a failed reply cannot leave a usable license behind.
            if (row.IsCurrent || id == state.DeviceId) { ForgetDeviceLicense(); Save(); }
            try
            {
                Dictionary<string, object> response = ResponseObject(await CallAsync("me/devices/" + id + "/deactivation-requests", "POST", new object(), true, same.Key));
                if (ResponseString(response, "status") != "deactivated") throw new InvalidDataException("设备解除结果无法核对。");
                ClearDevicePending(same); Save(); Status = "已解除所选设备。" + DeviceRevocationNotice;
            }
            catch (MembershipApiFailure ex)
            {
                // A 4xx answer means the request was refused, so the record is cleared. Other
                // failures keep it, and the next attempt sends the same same.Key.
                if (ex.Status >= 400 && ex.Status < 500) { ClearDevicePending(same); Save(); throw; }
                Status = "设备解除结果暂未确认，请刷新核对；不要改选其他设备。";
                throw new InvalidOperationException(Status, ex);
            }
            catch (InvalidDataException ex) { Status = "设备解除结果暂未确认，请刷新核对；不会自动重复解除。"; throw new InvalidOperationException(Status, ex); }
        }
        /// <summary>
        /// Refreshes the list first, so a finished deactivation is reconciled before the pending
        /// check blocks binding.
        /// </summary>
        public async Task LoginAndBindAsync()
        {
            await DeviceIdentityAsync(); MembershipDevice[] rows = await ReadDevicesCoreAsync();
            if (PendingDeviceChange != null) throw new InvalidOperationException("设备解除结果尚未核对，请先刷新核对后再使用当前电脑。");
            string text;
            try
            {
                // Each bind attempt sends a new key, so a retry is a separate request.
                text = await CallAsync("me/devices", "POST", new
                {
                    installation_id = state.InstallationId,
                    name = Environment.MachineName,
                    create_new = true
                }, true, Guid.NewGuid().ToString("N"));
            }
            catch (MembershipApiFailure ex) { if (ex.Code == "DEVICE_LIMIT") DeviceLimitReached = true; throw; }
            // The old license is dropped before the new device id is stored and saved. The
            // entitlement is then read for that id.
            var response = ResponseObject(text); string device = ResponseString(response, "id"); if (!DeviceIdValid(device)) throw new InvalidDataException("当前设备授权编号无效。"); ForgetDeviceLicense(); state.DeviceId = device; DeviceLimitReached = false; Save(); await ReadEntitlementAsync();
        }

        /// <summary>
        /// Skipped once authenticated. Otherwise it asks the server whether this installation is
        /// locked out of login.
        /// </summary>
        async Task CheckLoginDeviceStatusAsync()
        {
            if (Authenticated) return;
            try
            {
                Dictionary<string, object> response = ResponseObject(await CallAsync("auth/login-device-status", "POST", new { installation_id = state.InstallationId }, false));
                if (!response.TryGetValue("locked", out object value) || !(value is bool)) throw new InvalidDataException("登录限制响应缺少可信状态。");
                long retry = LoginInteger(response, "retry_after_seconds"); long until = LoginInteger(response, "locked_until"); long limit = LoginInteger(response, "failure_limit");
                bool locked = (bool)value;
                // The failure limit must be exactly 10. A lock needs a nonzero retry and end time,
                // and an unlock needs both to be zero. For example, locked=true with retry 0 fails
                // this check.
                bool valid = limit == 10 && retry >= 0 && retry <= 86400 && until >= 0 && until <= 253402300799L && (locked ? retry != 0 && until != 0 : retry == 0 && until == 0);
                if (!valid) throw new InvalidDataException("登录限制响应无法核对，未解除已有等待。");
                // The retry value is at most 86400 here, so the cast to int cannot overflow.
                if (locked) AcceptLoginDeviceLock((int)retry, until); else ClearLoginDeviceLock();
            }
            catch
            {
                // Any failure, network or validation, sets this message and rethrows. The lock
                // state stays as it was.
                loginStatusProblem = "未能核对本设备登录限制，请检查网络后重试。登录是否允许以服务器判定为准。";
                throw;
            }
        }
    }
}
