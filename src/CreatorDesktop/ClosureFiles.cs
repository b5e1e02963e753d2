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
    internal sealed class AccountClosureReceipt {
        public string Account;
        public string Challenge;
        public string Receipt;
        public string Policy;
        public string Key;
        public string Stage;
        public DateTime CreatedUtc;
    }
}
