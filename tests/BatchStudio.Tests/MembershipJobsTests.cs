using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CreatorDesktop {
    [Collection("stand-in")]
    public class MembershipJobsTests {
        readonly StandInFixture standIn;
        public MembershipJobsTests(StandInFixture standIn) { this.standIn = standIn; }
        /// <summary>
        /// Fragment of the status text the client reports for an account without membership.
        /// </summary>
        const string NoMembership = "尚未开通会员";

        [Fact]
        public async Task Start_up_reads_the_service_and_restores_a_saved_session() {
            string email = await standIn.RegisterAsync(), stateFile = Path.Combine(StandInFixture.TempFolder(), "membership.dat");
            using (var client = standIn.NewClient(stateFile)) {
                // On the first run, start-up reads the capabilities and the version policy, and
                // login then writes the session into stateFile.
                await client.RefreshOnStartupAsync();
                Assert.True(client.Capabilities.Known);
                Assert.True(client.VersionPolicyValid);
                await client.LoginAsync(email, "secret123");
            }
            using (var client = standIn.NewClient(stateFile)) {
                // The saved session is seen from the file alone: InitializeAsync does not sign in,
                // and RestoreAsync does.
                Assert.True(client.HasSavedSession);
                await client.InitializeAsync();
                Assert.False(client.Authenticated);
                await client.RestoreAsync();
                Assert.True(client.Authenticated);
                Assert.Equal(email, client.Email);
                Assert.Equal(AccountPhase.NoMembership, client.Phase);
                // Signed in, start-up renews the online licence, which the service refuses.
                Assert.Equal(403, (await Assert.ThrowsAsync<MembershipApiFailure>(() => client.InitializeAsync())).Status);
                // The refused renewal moves the phase from NoMembership to ServiceUnavailable.
                Assert.Equal(AccountPhase.ServiceUnavailable, client.Phase);
            }
        }

        [Fact]
        public async Task Version_policy_allows_the_current_version_and_requires_an_update_for_an_outdated_one() {
            using (var current = standIn.NewClient()) {
                await current.RefreshPolicyAsync();
                Assert.True(current.VersionReady);
                Assert.False(current.UpdateRequired);
                Assert.Equal("当前版本 4.8.6 可用，有新版本 4.8.7", current.VersionStatus);
                Assert.Equal(standIn.Service.Release.Id, current.RequiredReleaseId);
            }
            using (var outdated = standIn.NewClient(version: "4.7.9")) {
                await outdated.RefreshPolicyAsync();
                Assert.True(outdated.UpdateRequired);
                Assert.False(outdated.VersionReady);
                Assert.StartsWith("当前版本 4.7.9 必须更新", outdated.VersionStatus);
                Assert.Contains("必须更新", Assert.Throws<InvalidOperationException>(() => outdated.Demand()).Message);
            }
        }

        [Fact]
        public async Task Registration_needs_a_long_enough_password_and_a_verified_address() {
            // A fresh address each run means the long-lived service never sees it as already
            // registered.
            string email = "new-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.com";
            using (var client = standIn.NewClient()) {
                await client.ReadCapabilitiesAsync();
                // The minimum length comes from the service capabilities. "short" has 5 characters
                // and is refused by the client with InvalidOperationException, unlike the service
                // failures that follow.
                Assert.Equal(8, client.Capabilities.PasswordMinLength);
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.RegisterWithEmailCodeAsync(email, "short"));
                await client.RegisterWithEmailCodeAsync(email, "secret123");
                // Registration alone leaves the address unverified, so login fails with
                // EMAIL_NOT_VERIFIED.
                Assert.Equal("EMAIL_NOT_VERIFIED", (await Assert.ThrowsAsync<MembershipApiFailure>(() => client.LoginAsync(email, "secret123"))).Code);
                await client.SendEmailVerificationAsync(email);
                Assert.Equal(email, standIn.Service.Outbox.Last().To);
                await client.LoginAsync(email, "secret123");
                Assert.True(client.Authenticated);
            }
        }

        [Fact]
        public async Task Login_refuses_a_wrong_password_and_ten_failures_lock_the_installation() {
            string email = await standIn.RegisterAsync(), stateFile = Path.Combine(StandInFixture.TempFolder(), "membership.dat");
            using (var client = standIn.NewClient(stateFile)) {
                // Nine wrong passwords (i from 1 to 9) each give 401 and do not lock yet. The
                // tenth is answered with LOGIN_DEVICE_LOCKED, and after that even the right
                // password is refused.
                for (int i = 1; i < 10; i++)
                    Assert.Equal(401, (await Assert.ThrowsAsync<MembershipApiFailure>(() => client.LoginAsync(email, "wrong-password"))).Status);
                Assert.False(client.LoginDeviceLocked);
                Assert.Equal("LOGIN_DEVICE_LOCKED", (await Assert.ThrowsAsync<MembershipApiFailure>(() => client.LoginAsync(email, "wrong-password"))).Code);
                Assert.True(client.LoginDeviceLocked);
                Assert.StartsWith("账号或密码连续输错超过10次，本设备登录已锁定24小时", client.LoginDeviceStatusText);
                await Assert.ThrowsAsync<MembershipApiFailure>(() => client.LoginAsync(email, "secret123"));
            }
            using (var sameInstallation = standIn.NewClient(stateFile)) {
                // A new client on the same state file does not know of the lock until it asks the
                // service. The retry wait is close to 24 hours (86400 seconds), less the seconds
                // already elapsed.
                Assert.False(sameInstallation.LoginDeviceLocked);
                await sameInstallation.RefreshLoginDeviceStatusAsync();
                Assert.True(sameInstallation.LoginDeviceLocked);
                Assert.InRange(sameInstallation.LoginRetryAfterSeconds, 86000, 86400);
            }
            // A separately signed-in client for the same account still works, so the lock holds
            // this installation, not the account.
            using (var other = await standIn.SignedInAsync(email)) Assert.True(other.Authenticated);
        }

        [Fact]
        public async Task Membership_ends_in_no_membership_and_every_licence_is_refused() {
            string email = await standIn.RegisterAsync();
            using (var client = await standIn.SignedInAsync(email)) {
                // A new account has no membership, and every licence path fails: renewal with 403,
                // heartbeat with a service failure, and DemandFreshAsync and Demand with
                // InvalidOperationException. Ready stays false.
                await client.RefreshAsync();
                Assert.Equal(AccountPhase.NoMembership, client.Phase);
                await client.RefreshLicenseAsync();
                Assert.Contains(NoMembership, client.Status);
                Assert.Equal(403, (await Assert.ThrowsAsync<MembershipApiFailure>(() => client.RenewOnlineAsync())).Status);
                await Assert.ThrowsAsync<MembershipApiFailure>(() => client.HeartbeatAsync());
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.DemandFreshAsync());
                Assert.Throws<InvalidOperationException>(() => client.Demand());
                Assert.False(client.Ready);

                // Even a subscribed account gets no licence: no licence key exists.
                standIn.Service.MarkSubscribed(email);
                // After MarkSubscribed the refresh itself fails with 403, and LicenseReady stays
                // false.
                Assert.Equal(403, (await Assert.ThrowsAsync<MembershipApiFailure>(() => client.RefreshAsync())).Status);
                Assert.False(client.LicenseReady);
                Assert.Throws<InvalidOperationException>(() => client.Demand());
            }
        }

        [Fact]
        public async Task Devices_bind_up_to_two_and_one_can_release_another() {
            string email = await standIn.RegisterAsync();
            using (var first = await standIn.SignedInAsync(email))
            using (var second = await standIn.SignedInAsync(email))
            using (var third = await standIn.SignedInAsync(email)) {
                // Two bindings fill the account's device slots; the third is refused with
                // DEVICE_LIMIT, and that client flags the limit.
                await first.LoginAndBindAsync();
                await second.LoginAndBindAsync();
                Assert.Equal("DEVICE_LIMIT", (await Assert.ThrowsAsync<MembershipApiFailure>(() => third.LoginAndBindAsync())).Code);
                Assert.True(third.DeviceLimitReached);

                var devices = await first.ReadDevicesAsync();
                Assert.Equal(2, devices.Count(d => d.Active));
                // Only first and second are bound, so the single device that is not first's own is
                // second.
                var other = devices.Single(d => !d.IsCurrent);
                await first.DeactivateDeviceAsync(other.Id);
                // A confirmed deactivation leaves no pending change behind to block new work.
                Assert.Null(first.PendingDeviceDeactivationId);
                // Second learns of its release only when it next reads the devices, and its status
                // says so; the freed slot then lets third bind.
                await second.ReadDevicesAsync();
                Assert.StartsWith("当前电脑的设备授权已解除", second.Status);
                await third.LoginAndBindAsync();

                await Assert.ThrowsAsync<MembershipApiFailure>(() => first.ListDevicesAsync());
                await Assert.ThrowsAsync<MembershipApiFailure>(() => first.UseCurrentDeviceAsync());
            }
        }

        [Fact]
        public async Task Orders_are_created_once_per_key_and_stay_unpaid() {
            string email = await standIn.RegisterAsync();
            using (var client = await standIn.SignedInAsync(email)) {
                // CreateOrderAsync returns the raw order JSON. Asking again for the same plan
                // returns the identical text rather than a second order.
                string order = await client.CreateOrderAsync("monthly");
                Assert.Contains("\"status\":\"pending\"", order);
                Assert.Equal(order, await client.CreateOrderAsync("monthly"));

                // EnsureOrderAsync returns the typed order and reuses the pending one for that
                // plan.
                var alipay = await client.EnsureOrderAsync("yearly");
                Assert.Equal("pending", alipay.status);
                Assert.Equal(alipay.id, (await client.EnsureOrderAsync("yearly")).id);
                // An unknown id is refused with InvalidOperationException rather than a service
                // failure.
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.ReadAlipayOrderAsync("not-an-order"));
                var image = await client.FetchPaymentImageAsync(alipay.id);
                Assert.Equal("png", image.format);
                // 0x89 is the first byte of the PNG file signature, so the decoded image starts as
                // PNG data.
                Assert.Equal(0x89, Convert.FromBase64String(image.image_base64)[0]);
                // Once the order is closed, EnsureOrderAsync no longer reuses it and creates an
                // order with a new id.
                await client.CloseExpiredAlipayOrderAsync(alipay.id);
                Assert.Equal("closed", (await client.ReadAlipayOrderAsync(alipay.id)).status);
                Assert.NotEqual(alipay.id, (await client.EnsureOrderAsync("yearly")).id);
            }
        }

        [Fact]
        public async Task Password_reset_with_the_mailed_code_changes_the_password() {
            string email = await standIn.RegisterAsync();
            using (var client = standIn.NewClient()) {
                // A wrong code gives 400. The right code comes from the fixture, which reads what
                // the service mailed.
                Assert.Equal(400, (await Assert.ThrowsAsync<MembershipApiFailure>(() => client.ResetPasswordAsync(email, new { email, code = "000000", new_password = "changed-secret" }))).Status);
                await client.ResetPasswordAsync(email, new { email, code = standIn.LastCode(email), new_password = "changed-secret" });
                // After the reset the old password is refused and the new one signs in.
                await Assert.ThrowsAsync<MembershipApiFailure>(() => client.LoginAsync(email, "secret123"));
                await client.LoginAsync(email, "changed-secret");
                Assert.True(client.Authenticated);
            }
        }

        [Fact]
        public void Remembered_password_is_kept_for_this_service_only() {
            string stateFile = Path.Combine(StandInFixture.TempFolder(), "membership.dat");
            using (var client = standIn.NewClient(stateFile)) {
                // The remembered email and password go into the state file.
                client.SaveRememberedPassword("ann@example.com", "secret123");
                var remembered = client.LoadRememberedPassword();
                Assert.Equal("ann@example.com", remembered.Email);
                Assert.Equal("secret123", remembered.Password);
                // Another client uses the same state file but another BaseUrl (port 8788) and
                // finds nothing, so remembered credentials stay with the service they were saved
                // for.
                var elsewhere = MembershipClient.ReadEmbeddedTrust();
                elsewhere.BaseUrl = "http://localhost:8788/";
                using (var other = new MembershipClient(elsewhere, stateFile, "4.8.6")) Assert.Null(other.LoadRememberedPassword());
                client.ForgetRememberedPassword();
                Assert.Null(client.LoadRememberedPassword());
            }
        }

        [Fact]
        public async Task Closure_keeps_its_challenge_on_a_wrong_code_blocks_work_while_unknown_and_closes_the_account() {
            string email = await standIn.RegisterAsync();
            using (var client = await standIn.SignedInAsync(email)) {
                var preview = await client.PreviewClosureAsync();
                Assert.True(preview.eligible);
                // Requesting closure takes the password, and the service mails a challenge code.
                await client.RequestClosureAsync("secret123");
                Assert.True(client.ClosureChallengeReady);
                // A wrong code of 64 zeros throws InvalidOperationException, but the challenge is
                // kept and no closure becomes pending.
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConfirmClosureAsync("secret123", new string('0', 64)));
                Assert.True(client.ClosureChallengeReady);
                Assert.False(client.ClosurePending);

                // With the service stopped, the confirm gets no answer, so its outcome is unknown
                // and marked pending. The restart sits in finally so that a failed assertion
                // cannot leave the service down for later tests in the collection.
                standIn.Service.Stop();
                try { await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConfirmClosureAsync("secret123", standIn.LastCode(email))); }
                finally { standIn.Service.Start(8787); }
                Assert.True(client.ClosurePending);
                // While the closure outcome is unchecked, Demand refuses work. Reconciling asks
                // the service, which reports that the attempt was voided, and this clears the
                // pending state.
                Assert.StartsWith("账号注销结果尚未核对", Assert.Throws<InvalidOperationException>(() => client.Demand()).Message);
                Assert.StartsWith("服务器已核实该注销尝试已废止", await client.ReconcileClosureAsync());
                Assert.False(client.ClosurePending);

                // A fresh request with the right code closes the account and signs the client out;
                // a later login to it gets 401.
                await client.RequestClosureAsync("secret123");
                await client.ConfirmClosureAsync("secret123", standIn.LastCode(email));
                Assert.False(client.Authenticated);
                Assert.Equal(AccountPhase.SignedOut, client.Phase);
            }
            using (var client = standIn.NewClient())
                Assert.Equal(401, (await Assert.ThrowsAsync<MembershipApiFailure>(() => client.LoginAsync(email, "secret123"))).Status);
        }

        [Fact]
        public async Task Closure_confirmed_with_the_mailed_code_and_its_status_queried() {
            string email = await standIn.RegisterAsync();
            using (var client = await standIn.SignedInAsync(email)) {
                await client.RequestClosureAsync("secret123");
                // While closure has only been requested, the status reads not_completed and no
                // closure receipt is held.
                Assert.Equal("not_completed", await client.QueryClosureStatusAsync());
                Assert.False(client.HasClosureReceipt);

                await client.RequestClosureAsync("secret123");
                // ConfirmAccountClosureAsync takes the code first and reports a wrong one as the
                // service's CHALLENGE_INVALID. This differs from the InvalidOperationException of
                // ConfirmClosureAsync, and the challenge still survives.
                Assert.Equal("CHALLENGE_INVALID", (await Assert.ThrowsAsync<MembershipApiFailure>(() => client.ConfirmAccountClosureAsync(new string('0', 64), "secret123"))).Code);
                Assert.True(client.ClosureChallengeReady);
                await client.ConfirmAccountClosureAsync(standIn.LastCode(email), "secret123");
                Assert.False(client.Authenticated);
                // Once the account is closed, the status query answers none.
                Assert.Equal("none", await client.QueryClosureStatusAsync());
            }
        }

        [Fact]
        public async Task Logout_clears_the_session_and_the_old_refresh_token_is_refused() {
            string email = await standIn.RegisterAsync(), folder = StandInFixture.TempFolder(), stateFile = Path.Combine(folder, "membership.dat");
            using (var client = await standIn.SignedInAsync(email, stateFile)) {
                // A copy of the state file taken before logout keeps the old refresh token.
                File.Copy(stateFile, Path.Combine(folder, "before-logout.dat"));
                await client.LogoutAsync();
                Assert.False(client.HasSavedSession);
                Assert.False(client.Authenticated);
                Assert.Equal(AccountPhase.SignedOut, client.Phase);
            }
            using (var old = standIn.NewClient(Path.Combine(folder, "before-logout.dat"))) {
                // Restoring from that copy is refused by the service with 401, and the phase
                // becomes SessionExpired.
                Assert.Equal(401, (await Assert.ThrowsAsync<MembershipApiFailure>(() => old.RestoreAsync())).Status);
                Assert.Equal(AccountPhase.SessionExpired, old.Phase);
            }
        }
    }
}
