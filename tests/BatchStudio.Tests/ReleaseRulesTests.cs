using System;
using System.Collections.Generic;
using System.IO;
using StandIn;
using Xunit;

namespace CreatorDesktop {
    [Collection("stand-in")]
    public class ReleaseRulesTests {
        readonly StandInFixture standIn;
        public ReleaseRulesTests(StandInFixture standIn) { this.standIn = standIn; }
        /// <summary>
        /// Unix seconds, the unit of the issued_at and expires_at fields.
        /// </summary>
        static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        string Signed(Action<Dictionary<string, object>> change, Signer key = null) {
            var manifest = standIn.Service.ReleaseManifest();
            // The change is applied before signing, so the signature stays valid and only the
            // other rules can refuse the result.
            if (change != null) change(manifest);
            return (key ?? Signer.Release()).Sign(manifest);
        }
        MembershipTrust Pins(string minimumPolicy) {
            var pins = MembershipClient.ReadEmbeddedTrust();
            pins.MinimumArtifactPolicy = minimumPolicy;
            return pins;
        }

        [Fact]
        public void Manifest_signed_by_the_release_key_passes_and_others_are_refused() {
            // Running 4.8.6, the signed manifest offers 4.8.7 and needs only the optional security
            // policy.
            var release = ReleaseVerification.Verify(Signed(null), standIn.Trust, "4.8.6");
            Assert.Equal("4.8.7", release.version);
            Assert.Equal(ReleaseSecurityCore.OptionalPolicy, ReleaseVerification.VerifySecurity(release, standIn.Trust));

            Func<string, string> refusal = wire => Assert.Throws<InvalidDataException>(() => ReleaseVerification.Verify(wire, standIn.Trust, "4.8.6")).Message;
            // The root key signing under the release key's id fails the signature check.
            Assert.Contains("签名校验失败", refusal(Signed(null, Signer.Root().As(Signer.ReleaseKeyId))));
            // A window issued 900 seconds ago that ended 300 seconds ago is refused on its
            // validity period. A changed channel or a download URL on another host is refused as
            // well.
            Assert.Contains("期限", refusal(Signed(m => { m["issued_at"] = Now - 900; m["expires_at"] = Now - 300; })));
            Assert.Contains("频道", refusal(Signed(m => m["channel"] = "preview")));
            Assert.Contains("下载地址", refusal(Signed(m => m["url"] = "https://downloads.example.net/BatchStudio-Setup.exe")));
            // The same manifest is refused when the client already runs 4.8.7.
            Assert.Throws<InvalidDataException>(() => ReleaseVerification.Verify(Signed(null), standIn.Trust, "4.8.7"));
        }

        [Fact]
        public void Release_authorization_must_be_present_genuine_and_meet_the_minimum_policy() {
            var release = ReleaseVerification.Verify(Signed(null), standIn.Trust, "4.8.6");
            // Trust that demands the required policy refuses a release that meets only the
            // optional one.
            Assert.Throws<InvalidDataException>(() => ReleaseVerification.VerifySecurity(release, Pins(ReleaseSecurityCore.RequiredPolicy)));

            string genuine = release.release_authorization;
            release.release_authorization = null;
            Assert.Throws<InvalidDataException>(() => ReleaseVerification.VerifySecurity(release, standIn.Trust));
            // A missing authorization is refused, and so is one signed by the release key claiming
            // the root's id.
            release.release_authorization = Signer.Release().As(Signer.RootKeyId).Sign(new Dictionary<string, object> { { "purpose", "release-authorization-v1" } });
            Assert.Throws<InvalidDataException>(() => ReleaseVerification.VerifySecurity(release, standIn.Trust));
            release.release_authorization = genuine;
            // Raising size by one makes the release differ from what the root authorized; it is
            // set back before the next case.
            release.size += 1;
            Assert.Contains("审批根授权的发布不一致", Assert.Throws<InvalidDataException>(() => ReleaseVerification.VerifySecurity(release, standIn.Trust)).Message);
            release.size -= 1;
            // The root does sign this key authorization, but its public_key_sha256 is a run of
            // zeros, and the release key is refused as not authorized by the root.
            release.release_key_authorization = Signer.Root().Sign(new Dictionary<string, object> { { "purpose", "release-key-authorization-v1" }, { "product", "batchstudio" },
                { "channel", "stable" }, { "key_id", Signer.ReleaseKeyId }, { "public_key_sha256", new string('0', 64) }, { "expires_at", Now + 600 } });
            Assert.Contains("发布密钥未获审批根授权", Assert.Throws<InvalidDataException>(() => ReleaseVerification.VerifySecurity(release, standIn.Trust)).Message);
        }

        [Fact]
        public void Version_policy_must_be_signed_current_and_never_replayed() {
            var policy = standIn.Service.VersionPolicy("stable");
            // The revision of the service's current policy, passed as the highest revision already
            // seen.
            long revision = (long)policy["revision"];
            // Each call varies only the signed text, the highest revision already seen and the
            // stored rule hash.
            Func<string, long, string, ClientVersionPolicy> verify = (wire, highest, rules) => VersionPolicyVerification.Verify(wire, standIn.Trust, highest, rules, 0, "stable", Now, true);
            var accepted = verify(Signer.Release().Sign(policy), revision, null);
            Assert.Equal("4.8.7", accepted.latest_version);
            Assert.Throws<InvalidDataException>(() => verify(Signer.Root().As(Signer.ReleaseKeyId).Sign(policy), 0, null));
            // A highest-seen revision above this policy's own marks the policy as a replay.
            Assert.Contains("重放", Assert.Throws<InvalidDataException>(() => verify(Signer.Release().Sign(policy), revision + 1, null)).Message);
            policy["minimum_version"] = "4.8.7";
            // At the same revision, a changed minimum_version gives a rule hash that no longer
            // matches the accepted one, so the policy is refused for changing its rules.
            Assert.Contains("不能改变规则", Assert.Throws<InvalidDataException>(() => verify(Signer.Release().Sign(policy), revision, VersionPolicyVerification.RuleHash(accepted))).Message);
            policy["issued_at"] = Now - 400; policy["expires_at"] = Now - 100;
            // An expired window is refused even with no earlier revision seen.
            Assert.Throws<InvalidDataException>(() => verify(Signer.Release().Sign(policy), 0, null));
        }

        [Fact]
        public void Security_state_refuses_a_replayed_revision_and_a_policy_downgrade() {
            string workspace = StandInFixture.TempFolder();
            long revision = standIn.Service.PolicyRevision;
            // Accepting the same manifest twice into one workspace succeeds. A policy_revision one
            // lower than the service's is refused as a replay.
            ReleaseSecurityState.Accept(workspace, standIn.Trust, Signed(null), "4.8.6");
            ReleaseSecurityState.Accept(workspace, standIn.Trust, Signed(null), "4.8.6");
            var replay = Assert.Throws<InvalidDataException>(() => ReleaseSecurityState.Accept(workspace, standIn.Trust, Signed(m => m["policy_revision"] = revision - 1), "4.8.6"));
            Assert.Contains("重放", replay.Message);

            var release = ReleaseVerification.Verify(Signed(null), standIn.Trust, "4.8.6");
            // This record says the required policy was already accepted for this product and
            // channel, so checking a release under the optional policy counts as a downgrade.
            var required = new ReleaseSecurityRecord { product = "batchstudio", channel = "stable", policy = ReleaseSecurityCore.RequiredPolicy,
                revision = revision - 1, rule_hash = "earlier", last_utc = DateTime.UtcNow };
            Assert.Contains("不能降级", Assert.Throws<InvalidDataException>(() => ReleaseSecurityState.Check(required, release, ReleaseSecurityCore.OptionalPolicy, DateTime.UtcNow)).Message);
        }
    }
}
