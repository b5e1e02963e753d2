// Stand-in: a plain replacement for Batch Studio's sign-in, account, billing, licence and update
// service, which cannot be had here. It keeps its state in memory, answers what MembershipClient
// calls, never takes a payment and never issues a licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace StandIn {
    internal sealed class OutboxMail {
        public string To, Subject, Code;
    }

    internal sealed class Signer {
        public const string ReleaseKeyId = "standin-release-1";
        public const string RootKeyId = "standin-approval-root-1";
        readonly string keyId, privateXml;
        Signer(string keyId, string privateXml) { this.keyId = keyId; this.privateXml = privateXml; }
        static string KeyFile(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "keys", name + ".xml"); }
        // A key file is a comment line, then the key as RSA XML.
        static string Key(string name) { return File.ReadAllLines(KeyFile(name)).Last(line => line.StartsWith("<RSAKeyValue>", StringComparison.Ordinal)); }
        public static Signer Release() { return new Signer(ReleaseKeyId, Key("release")); }
        public static Signer Root() { return new Signer(RootKeyId, Key("approval-root")); }
        public Signer As(string otherKeyId) { return new Signer(otherKeyId, privateXml); }
        public string PublicXml() {
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(privateXml); return rsa.ToXmlString(false); }
        }
        // The envelope MembershipClient.VerifySigned reads: RS256 over the ASCII of the base64 payload.
        public string Sign(object payload) {
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload)));
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(privateXml);
                string signature = Convert.ToBase64String(rsa.SignData(Encoding.ASCII.GetBytes(encoded), CryptoConfig.MapNameToOID("SHA256")));
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "key_id", keyId }, { "algorithm", "RS256" }, { "payload", encoded }, { "signature", signature } });
            }
        }
    }

    internal sealed class PublishedRelease {
        public string Id, Version, MinVersion, Path, Sha256, Url, ReleaseAuthorization, KeyAuthorization;
        public long Size;
    }

    internal sealed class MembershipService : IDisposable {
        public const string Channel = "stable";
        public const string DownloadBase = "https://localhost/downloads/";
        const string ClosurePolicy = "test-account-closure-v1";
        const int PasswordMinLength = 8, LoginFailureLimit = 10, DeviceLimit = 2;
        const string BlankPng = "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAIAAAAlC+aJAAAAS0lEQVR42u3PMQ0AAAwDoPo33UrYvQQckD4XAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAYHLAMpT0sIcNbcEAAAAAElFTkSuQmCC";

        sealed class Account { public string Id, Email, Password, RegistrationToken, LastCode; public bool Verified, Subscribed; }
        sealed class Device { public string Id, Account, Name, Installation; public bool Active; public long Created; }
        sealed class Order { public string Id, Account, Plan, Status; public long Amount, Days, Expires; }
        sealed class Closure { public string Account, Receipt, Challenge, Code, Stage, Previous; }
        sealed class LoginFailures { public int Count; public long LockedUntil; }
        sealed class Reply {
            public int Status = 200; public object Body; public byte[] File;
            public static Reply Error(int status, string code, string message) { return new Reply { Status = status, Body = new Dictionary<string, object> { { "code", code }, { "message", message } } }; }
        }

        readonly object gate = new object();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        readonly Signer releaseKey = Signer.Release(), rootKey = Signer.Root();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> accessTokens = new Dictionary<string, string>(), refreshTokens = new Dictionary<string, string>();
        readonly Dictionary<string, LoginFailures> failures = new Dictionary<string, LoginFailures>();
        readonly List<Device> devices = new List<Device>();
        readonly Dictionary<string, Order> orders = new Dictionary<string, Order>();
        readonly Dictionary<string, string> idempotent = new Dictionary<string, string>();
        readonly Dictionary<string, Closure> closures = new Dictionary<string, Closure>();
        readonly long started = Now;
        int publishes;
        PublishedRelease release;
        HttpListener listener;
        Thread worker;

        public readonly List<OutboxMail> Outbox = new List<OutboxMail>();
        public string MinimumVersion = "4.8.0";
        public string LatestVersion = "4.8.6";
        public PublishedRelease Release { get { return release; } }
        // Whole seconds since the start, so a restarted service never replays an older revision.
        public long PolicyRevision { get { return started + publishes; } }
        static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }

        public void Start(int port) {
            listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            var running = listener;
            worker = new Thread(() => Serve(running)) { IsBackground = true };
            worker.Start();
        }
        public void Stop() {
            if (listener == null) return;
            listener.Close(); listener = null;
            worker.Join(5000);
        }
        public void Dispose() { Stop(); }

        // Only a test's own in-process call reaches this: billing here never takes a payment.
        internal void MarkSubscribed(string email) { lock (gate) accounts[email].Subscribed = true; }

        public PublishedRelease Publish(string package, string version) {
            byte[] bytes = File.ReadAllBytes(package);
            string sha;
            using (var hash = SHA256.Create()) sha = Hex(hash.ComputeHash(bytes));
            string id;
            using (var hash = SHA256.Create()) id = Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(version + "\n" + sha))).Substring(0, 32).ToLowerInvariant();
            var next = new PublishedRelease { Id = id, Version = version, MinVersion = MinimumVersion, Path = Path.GetFullPath(package), Sha256 = sha, Size = bytes.Length, Url = DownloadBase + id + "/BatchStudio-Setup.exe" };
            next.ReleaseAuthorization = rootKey.Sign(new Dictionary<string, object> {
                { "purpose", "release-authorization-v1" }, { "id", next.Id }, { "product", "batchstudio" }, { "version", next.Version }, { "channel", Channel },
                { "os", "windows" }, { "arch", "x64" }, { "url", next.Url }, { "size", next.Size }, { "sha256", next.Sha256 }, { "min_version", next.MinVersion },
                { "migration", "none" }, { "signature_policy", "authenticode-optional-v1" } });
            string releasePublic = releaseKey.PublicXml();
            string keyHash;
            using (var hash = SHA256.Create()) keyHash = Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(releasePublic)));
            next.KeyAuthorization = rootKey.Sign(new Dictionary<string, object> {
                { "purpose", "release-key-authorization-v1" }, { "product", "batchstudio" }, { "channel", Channel }, { "key_id", Signer.ReleaseKeyId },
                { "public_key_sha256", keyHash }, { "expires_at", Now + 365L * 86400 } });
            lock (gate) { release = next; LatestVersion = version; publishes++; }
            return next;
        }

        // The release manifest as the update service signs it at request time (valid 600 s).
        public Dictionary<string, object> ReleaseManifest() {
            long now = Now;
            return new Dictionary<string, object> {
                { "product", "batchstudio" }, { "id", release.Id }, { "version", release.Version }, { "channel", Channel }, { "os", "windows" }, { "arch", "x64" },
                { "url", release.Url }, { "size", release.Size }, { "sha256", release.Sha256 }, { "min_version", release.MinVersion }, { "notes", "" },
                { "migration", "none" }, { "status", "published" }, { "signature_policy", "authenticode-optional-v1" },
                { "release_authorization", release.ReleaseAuthorization }, { "release_key_authorization", release.KeyAuthorization },
                { "policy_revision", PolicyRevision }, { "issued_at", now }, { "expires_at", now + 600 } };
        }
        // The version policy as the update service signs it at request time (valid 300 s).
        public Dictionary<string, object> VersionPolicy(string channel) {
            long now = Now;
            return new Dictionary<string, object> {
                { "policy_id", "batchstudio-version-policy" }, { "product", "batchstudio" }, { "revision", PolicyRevision }, { "channel", channel },
                { "os", "windows" }, { "arch", "x64" }, { "minimum_version", MinimumVersion }, { "latest_version", LatestVersion },
                { "release_id", release != null && channel == Channel ? release.Id : null }, { "message", "" }, { "mandatory", false },
                { "issued_at", now }, { "expires_at", now + 300 } };
        }
        public string SignedReleaseManifest() { lock (gate) return releaseKey.Sign(ReleaseManifest()); }

        void Serve(HttpListener running) {
            while (running.IsListening) {
                HttpListenerContext context;
                try { context = running.GetContext(); } catch (Exception) { return; }
                try { Answer(context); } catch (Exception e) { Console.Error.WriteLine("stand-in: " + e.Message); }
            }
        }

        void Answer(HttpListenerContext context) {
            var request = context.Request;
            string path = request.Url.AbsolutePath, body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            Dictionary<string, object> input = null;
            try { input = string.IsNullOrWhiteSpace(body) ? null : json.Deserialize<Dictionary<string, object>>(body); } catch (ArgumentException) { }
            input = input ?? new Dictionary<string, object>();
            bool v1 = path.StartsWith("/api/v1/", StringComparison.Ordinal);
            string route = (v1 ? path.Substring(8) : path).TrimStart('/');
            string bearer = (request.Headers["Authorization"] ?? "").StartsWith("Bearer ") ? request.Headers["Authorization"].Substring(7) : null;
            Reply reply;
            lock (gate) {
                try {
                    reply = v1 ? Api(request.HttpMethod, route, request.QueryString, input, bearer, request.Headers["Idempotency-Key"])
                        : route.StartsWith("api/account/", StringComparison.Ordinal) ? AccountClosure(request.HttpMethod, route, request.QueryString, input, bearer)
                        : Download(route);
                } catch (KeyNotFoundException e) {
                    reply = Reply.Error(400, "BAD_REQUEST", e.Message);
                }
            }
            var response = context.Response;
            response.StatusCode = reply.Status;
            byte[] output;
            if (reply.File != null) { response.ContentType = "application/octet-stream"; output = reply.File; }
            else {
                response.ContentType = "application/json; charset=utf-8";
                object document = v1 && reply.Status < 400 ? new Dictionary<string, object> { { "ok", true }, { "data", reply.Body } } : reply.Body;
                output = Encoding.UTF8.GetBytes(json.Serialize(document));
            }
            response.ContentLength64 = output.Length;
            response.OutputStream.Write(output, 0, output.Length);
            response.Close();
        }

        Reply Download(string route) {
            if (release != null && route == "downloads/" + release.Id + "/BatchStudio-Setup.exe") return new Reply { File = File.ReadAllBytes(release.Path) };
            return Reply.Error(404, "NOT_FOUND", "没有这个下载");
        }

        static string Text(Dictionary<string, object> input, string key) {
            object value; return input.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : null;
        }
        static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }
        static string Token() { return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"); }
        static string Code(int bytes) { var raw = new byte[bytes]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(raw); return Hex(raw).ToLowerInvariant(); }

        Account Signed(string bearer) {
            string id; if (bearer == null || !accessTokens.TryGetValue(bearer, out id)) return null;
            return accounts.Values.FirstOrDefault(a => a.Id == id);
        }
        void Mail(string to, string subject, string code) {
            Outbox.Add(new OutboxMail { To = to, Subject = subject, Code = code });
            Console.WriteLine("[outbox] to " + to + ": " + subject + " " + code);
        }
        Dictionary<string, object> Session(Account account) {
            string access = Token(), refresh = Token();
            accessTokens[access] = account.Id; refreshTokens[refresh] = account.Id;
            return new Dictionary<string, object> { { "access_token", access }, { "refresh_token", refresh }, { "token_type", "Bearer" } };
        }
        void EndSessions(string accountId) {
            foreach (var token in accessTokens.Where(t => t.Value == accountId).Select(t => t.Key).ToList()) accessTokens.Remove(token);
            foreach (var token in refreshTokens.Where(t => t.Value == accountId).Select(t => t.Key).ToList()) refreshTokens.Remove(token);
        }
        Dictionary<string, object> OrderView(Order o) {
            return new Dictionary<string, object> { { "id", o.Id }, { "status", o.Status }, { "payment_state", "unpaid" }, { "currency", "CNY" }, { "plan_name", o.Plan },
                { "plan_code", o.Plan }, { "amount_minor", o.Amount }, { "days", o.Days }, { "payment_expires", o.Expires } };
        }
        Reply NewOrder(Account account, string plan, string key) {
            string existing;
            if (key != null && idempotent.TryGetValue(account.Id + "|order|" + key, out existing)) return new Reply { Body = OrderView(orders[existing]) };
            long days = plan == "yearly" ? 365 : plan == "monthly" ? 30 : 0;
            if (days == 0) return Reply.Error(400, "PLAN_UNKNOWN", "套餐不存在");
            var order = new Order { Id = Code(16), Account = account.Id, Plan = plan, Status = "pending", Days = days, Amount = days == 365 ? 29900 : 2900, Expires = Now + 900 };
            orders[order.Id] = order;
            if (key != null) idempotent[account.Id + "|order|" + key] = order.Id;
            return new Reply { Body = OrderView(order) };
        }

        Reply Api(string method, string route, System.Collections.Specialized.NameValueCollection query, Dictionary<string, object> input, string bearer, string key) {
            long now = Now;
            if (method == "GET" && route == "client/bootstrap")
                return new Reply { Body = new Dictionary<string, object> {
                    { "registration", new Dictionary<string, object> { { "mode", "email_verification" }, { "email_verification_required", true }, { "password_min_length", PasswordMinLength }, { "email_delivery_configured", true }, { "email_delivery_mode", "stand-in-outbox" } } },
                    { "online_lease_policy", new Dictionary<string, object> { { "lease_seconds", 30 }, { "legacy_until", 0 } } },
                    { "online_payment", false } } };
            if (method == "GET" && route == "client/version-policy") {
                string channel = query["channel"];
                if (channel != "stable" && channel != "preview") return Reply.Error(400, "CHANNEL_UNKNOWN", "更新频道无效");
                return new Reply { Body = json.Deserialize<object>(releaseKey.Sign(VersionPolicy(channel))) };
            }
            if (method == "GET" && route.StartsWith("client/releases/", StringComparison.Ordinal)) {
                if (release == null || route != "client/releases/" + release.Id) return Reply.Error(404, "RELEASE_NOT_FOUND", "没有这个发布");
                return new Reply { Body = json.Deserialize<object>(releaseKey.Sign(ReleaseManifest())) };
            }
            if (method == "POST" && route == "auth/register") {
                string email = (Text(input, "email") ?? "").Trim().ToLowerInvariant(), password = Text(input, "password") ?? "";
                if (!email.Contains("@")) return Reply.Error(400, "EMAIL_INVALID", "邮箱格式无效");
                if (password.Length < PasswordMinLength) return Reply.Error(400, "PASSWORD_TOO_SHORT", "密码至少" + PasswordMinLength + "个字符");
                Account known;
                if (accounts.TryGetValue(email, out known) && known.Verified) return Reply.Error(409, "EMAIL_EXISTS", "该邮箱已注册");
                var account = new Account { Id = Code(16), Email = email, Password = password, RegistrationToken = Token() };
                accounts[email] = account;
                return new Reply { Body = new Dictionary<string, object> { { "status", "verification_required" }, { "registration_request_token", account.RegistrationToken } } };
            }
            if (method == "POST" && route == "auth/email-verifications") {
                Account account; string token = Text(input, "registration_request_token");
                if (!accounts.TryGetValue(Text(input, "email") ?? "", out account)) return Reply.Error(404, "ACCOUNT_NOT_FOUND", "该邮箱尚未注册");
                if (token != null && token != account.RegistrationToken) return Reply.Error(400, "REGISTRATION_TOKEN_INVALID", "注册请求已失效，请重新注册");
                account.Verified = true; account.LastCode = new Random().Next(100000, 1000000).ToString();
                Mail(account.Email, "Batch Studio 邮箱验证码", account.LastCode);
                return new Reply { Body = new Dictionary<string, object> { { "sent", true } } };
            }
            if (method == "POST" && route == "auth/login") {
                string installation = Text(input, "device_id") ?? "";
                LoginFailures seen;
                if (!failures.TryGetValue(installation, out seen)) failures[installation] = seen = new LoginFailures();
                if (seen.LockedUntil > now) return Locked(seen, now);
                Account account;
                if (!accounts.TryGetValue(Text(input, "email") ?? "", out account) || account.Password != Text(input, "password")) {
                    if (++seen.Count >= LoginFailureLimit) { seen.LockedUntil = now + 86400; return Locked(seen, now); }
                    return Reply.Error(401, "INVALID_CREDENTIALS", "邮箱或密码不正确");
                }
                if (!account.Verified) return Reply.Error(403, "EMAIL_NOT_VERIFIED", "请先完成邮箱验证");
                seen.Count = 0;
                return new Reply { Body = Session(account) };
            }
            if (method == "POST" && route == "auth/refresh") {
                string refresh = Text(input, "refresh_token") ?? "", id;
                if (!refreshTokens.TryGetValue(refresh, out id)) return Reply.Error(401, "REFRESH_INVALID", "登录已失效，请重新登录");
                refreshTokens.Remove(refresh);
                return new Reply { Body = Session(accounts.Values.First(a => a.Id == id)) };
            }
            if (method == "POST" && route == "auth/password-resets") {
                Account account;
                if (!accounts.TryGetValue(Text(input, "email") ?? "", out account) || account.LastCode == null || Text(input, "code") != account.LastCode)
                    return Reply.Error(400, "RESET_CODE_INVALID", "验证码不正确");
                string password = Text(input, "new_password") ?? "";
                if (password.Length < PasswordMinLength) return Reply.Error(400, "PASSWORD_TOO_SHORT", "密码至少" + PasswordMinLength + "个字符");
                account.Password = password; account.LastCode = null; EndSessions(account.Id);
                return new Reply { Body = new Dictionary<string, object> { { "changed", true } } };
            }
            if (method == "POST" && route == "auth/account-closures/status") {
                Closure closure;
                if (!closures.TryGetValue(Text(input, "receipt") ?? "", out closure)) return Reply.Error(404, "CLOSURE_NOT_FOUND", "没有这条注销记录");
                if (closure.Stage == "challenge_ready") closure.Stage = "abandoned";
                return new Reply { Body = new Dictionary<string, object> { { "status", closure.Stage == "closed" ? "closed" : "not_completed" } } };
            }
            if (method == "GET" && route == "api/login/status") {
                LoginFailures seen;
                bool locked = failures.TryGetValue(query["installation_id"] ?? "", out seen) && seen.LockedUntil > now;
                return new Reply { Body = new Dictionary<string, object> { { "locked", locked }, { "retry_seconds", locked ? seen.LockedUntil - now : 0 }, { "unlock_at_unix", locked ? seen.LockedUntil : 0 } } };
            }
            if (method == "POST" && route == "api/logout") {
                string id;
                if (refreshTokens.TryGetValue(Text(input, "refresh_token") ?? "", out id)) EndSessions(id);
                return new Reply { Body = new Dictionary<string, object> { { "logged_out", true } } };
            }

            // No licence key exists: every licence and licence-signed answer is refused.
            if (route == "licenses/refresh" || route == "me/license/renew" || route == "api/devices" || route == "api/device/use-current")
                return Reply.Error(403, "LICENSE_UNAVAILABLE", "此服务不签发授权");
            var me = Signed(bearer);
            if (me == null) return Reply.Error(401, "AUTH_REQUIRED", "请登录软件账号");
            if (method == "GET" && route == "me")
                return new Reply { Body = new Dictionary<string, object> { { "id", me.Id }, { "email", me.Email } } };
            if (method == "GET" && route == "me/entitlements")
                return new Reply { Body = new Dictionary<string, object> { { "status", me.Subscribed ? "active" : "expired" },
                    { "expires_at", me.Subscribed ? DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ssZ") : "1970-01-01T00:00:00Z" } } };
            if (method == "POST" && route == "me/devices") {
                string existing, installation = Text(input, "installation_id") ?? "";
                if (key != null && idempotent.TryGetValue(me.Id + "|device|" + key, out existing)) return new Reply { Body = new Dictionary<string, object> { { "id", existing } } };
                var device = devices.FirstOrDefault(d => d.Account == me.Id && d.Active && d.Installation == installation);
                if (device == null) {
                    if (devices.Count(d => d.Account == me.Id && d.Active) >= DeviceLimit) return Reply.Error(409, "DEVICE_LIMIT", "两台设备名额已满");
                    device = new Device { Id = Code(16), Account = me.Id, Installation = installation, Name = Text(input, "name") ?? Text(input, "device_name") ?? "电脑", Active = true, Created = now };
                    devices.Add(device);
                }
                if (key != null) idempotent[me.Id + "|device|" + key] = device.Id;
                return new Reply { Body = new Dictionary<string, object> { { "id", device.Id } } };
            }
            if (method == "GET" && route == "me/devices") {
                int offset; int.TryParse(query["offset"], out offset);
                string installation = query["installation_id"];
                return new Reply { Body = devices.Where(d => d.Account == me.Id).Skip(offset).Take(100).Select(d => new Dictionary<string, object> {
                    { "id", d.Id }, { "name", d.Name }, { "active", d.Active ? 1 : 0 }, { "created", d.Created }, { "is_current", d.Installation == installation }, { "can_reactivate", false } }).ToArray() };
            }
            if (method == "POST" && route == "api/device/deactivate") {
                var device = devices.FirstOrDefault(d => d.Account == me.Id && d.Id == Text(input, "device"));
                if (device == null || Text(input, "account") != me.Id) return Reply.Error(404, "DEVICE_NOT_FOUND", "设备不在当前账号中");
                device.Active = false;
                return new Reply { Body = new Dictionary<string, object> { { "operation", "deactivated" } } };
            }
            if (method == "POST" && route == "orders") return NewOrder(me, Text(input, "plan_code"), key);
            if (method == "POST" && route == "alipay/orders") return NewOrder(me, Text(input, "plan"), key);
            string[] parts = route.Split('/');
            Order order;
            if ((parts[0] == "orders" || parts[0] == "alipay") && parts.Length >= (parts[0] == "orders" ? 2 : 3)) {
                string id = parts[0] == "orders" ? parts[1] : parts[2];
                if (!orders.TryGetValue(id, out order) || order.Account != me.Id) return Reply.Error(404, "ORDER_NOT_FOUND", "订单不存在");
                string action = parts.Length == (parts[0] == "orders" ? 2 : 3) ? "" : parts[parts.Length - 1];
                if (method == "GET" && action == "") return new Reply { Body = OrderView(order) };
                if (method == "POST" && action == "checkout") return new Reply { Body = OrderView(order) };
                if (method == "GET" && action == "qr") return new Reply { Body = new Dictionary<string, object> { { "image_base64", BlankPng }, { "format", "png" } } };
                if (method == "POST" && action == "cancel") { order.Status = "closed"; return new Reply { Body = OrderView(order) }; }
            }
            if (method == "POST" && route == "auth/account-closures/confirm") {
                Closure closure;
                if (!closures.TryGetValue(Text(input, "receipt") ?? "", out closure) || closure.Account != me.Id || closure.Challenge != Text(input, "challenge") || closure.Stage != "challenge_ready")
                    return Reply.Error(400, "CHALLENGE_INVALID", "注销验证已失效");
                if (me.Password != Text(input, "password")) return Reply.Error(403, "PASSWORD_INVALID", "密码不正确");
                if (!string.Equals(closure.Code, Text(input, "code"), StringComparison.OrdinalIgnoreCase)) return Reply.Error(400, "CHALLENGE_INVALID", "注销验证码不正确");
                CloseAccount(me, closure);
                return new Reply { Body = new Dictionary<string, object> { { "status", "closed" } } };
            }
            return Reply.Error(404, "NOT_FOUND", "没有这个接口：" + route);
        }

        static Reply Locked(LoginFailures seen, long now) {
            var reply = Reply.Error(429, "LOGIN_DEVICE_LOCKED", "本设备登录已锁定");
            var body = (Dictionary<string, object>)reply.Body;
            body["retry_after_seconds"] = seen.LockedUntil - now; body["locked_until"] = seen.LockedUntil;
            return reply;
        }

        void CloseAccount(Account account, Closure closure) {
            closure.Stage = "closed";
            accounts.Remove(account.Email);
            devices.RemoveAll(d => d.Account == account.Id);
            EndSessions(account.Id);
        }

        static Reply Raw(int status, object body) { return new Reply { Status = status, Body = body }; }
        static Reply Refused(int status, string error, string stage = null) {
            var body = new Dictionary<string, object> { { "error", error } };
            if (stage != null) body["receipt_stage"] = stage;
            return Raw(status, body);
        }
        static Dictionary<string, object> ReceiptView(Closure c) {
            return new Dictionary<string, object> { { "Account", c.Account }, { "Receipt", c.Receipt }, { "Challenge", c.Challenge }, { "Stage", c.Stage }, { "AccountDeleted", c.Stage == "closed" } };
        }

        Reply AccountClosure(string method, string route, System.Collections.Specialized.NameValueCollection query, Dictionary<string, object> input, string bearer) {
            if (method == "GET" && route == "api/account/deactivation") {
                Closure closure;
                if (!closures.TryGetValue(query["receipt"] ?? "", out closure) || closure.Account != query["account"] || closure.Challenge != query["challenge"])
                    return Refused(404, "注销记录不存在");
                if (closure.Stage == "closed") return Raw(200, new Dictionary<string, object> { { "receipt", ReceiptView(closure) } });
                closure.Stage = "abandoned";
                return Refused(409, "注销未完成", "abandoned");
            }
            var me = Signed(bearer);
            if (me == null) return Refused(401, "请先登录");
            if (method == "POST" && route == "api/account/deactivation-preview")
                return Raw(200, new Dictionary<string, object> { { "preview", new Dictionary<string, object> {
                    { "enabled", true }, { "eligible", true }, { "has_orders", orders.Values.Any(o => o.Account == me.Id) }, { "policy_version", ClosurePolicy },
                    { "blockers", new string[0] }, { "impacts", new[] { "账号、设备与订单记录将被删除" } }, { "expires_at", Now + 600 } } } });
            if (method == "POST" && route == "api/account/deactivation-challenge") {
                if (Text(input, "account") != me.Id) return Refused(403, "账号不一致");
                if (Text(input, "current_password") != me.Password) return Refused(403, "密码不正确");
                var previous = closures.Values.LastOrDefault(c => c.Account == me.Id && c.Stage == "challenge_ready");
                if (previous != null) previous.Stage = "abandoned";
                var closure = new Closure { Account = me.Id, Receipt = Code(16), Challenge = Code(16), Code = Code(32), Stage = "challenge_ready", Previous = previous == null ? "" : previous.Challenge };
                closures[closure.Receipt] = closure;
                Mail(me.Email, "Batch Studio 账号注销验证码", closure.Code);
                return Raw(200, new Dictionary<string, object> { { "challenge", new Dictionary<string, object> {
                    { "Receipt", closure.Receipt }, { "Challenge", closure.Challenge }, { "LedgerVersion", "1" }, { "PreviewBinding", ClosurePolicy }, { "PreviousChallenge", closure.Previous } } } });
            }
            if (method == "POST" && route == "api/account/deactivate") {
                Closure closure;
                if (!closures.TryGetValue(Text(input, "deactivation_receipt") ?? "", out closure) || closure.Account != me.Id ||
                    closure.Challenge != Text(input, "deactivation_challenge") || closure.Stage != "challenge_ready") return Refused(400, "注销验证已失效");
                if (Text(input, "current_password") != me.Password) return Refused(403, "密码不正确");
                if (!string.Equals(closure.Code, Text(input, "confirmation"), StringComparison.OrdinalIgnoreCase)) return Refused(400, "注销验证码不正确");
                CloseAccount(me, closure);
                return Raw(200, new Dictionary<string, object> { { "receipt", ReceiptView(closure) } });
            }
            return Refused(404, "没有这个接口");
        }
    }
}
