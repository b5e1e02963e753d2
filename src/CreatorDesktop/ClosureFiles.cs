/*
 * Data shapes for an account-closure flow with no behavior of their own: a server preview of
 * eligibility, blockers and impacts, a receipt that records a closure's progress, and a challenge.
 */
using System;
using System.Web.Script.Serialization;
using System.Net.Http;
using System.Security.Cryptography;
namespace CreatorDesktop {
    internal sealed class AccountClosurePreview {
        public bool enabled;
        public bool eligible;
        public bool has_orders;
        public string policy_version;
        public string[] blockers;
        public string[] impacts;
        public long expires_at;
    }
    /// <summary>
    /// Receipt, Challenge, LedgerVersion, PreviewBinding and PreviousChallenge also appear on
    /// AccountClosureChallenge, so values can pass between the two by name.
    /// </summary>
    internal sealed class AccountClosureReceipt {
        public string Account;
        public string Challenge;
        public string Receipt;
        public string Policy;
        public string Key;
        public string Stage;
        public DateTime CreatedUtc;
        public string Confirmation;
        public string LedgerVersion;
        public string LoginEpochCode;
        public string PreviewBinding;
        public string PreviousChallenge;
        public DateTime CheckedUtc;
        public bool AccountDeleted;
    }
    internal sealed class AccountClosureChallenge {
        public string Receipt;
        public string Challenge;
        public string LedgerVersion;
        public string PreviewBinding;
        public string PreviousChallenge;
    }
}
