// Stands in for the account service (sign-in and billing) that AccountClient calls: register,
// login, session, heartbeat, logout, task authorizations, refunds, usage, signed upload URLs
// with the files put to them, and the config call naming the models. Every user is a trial
// account with no balance until a test's own call says otherwise. Everything lives in memory.
// The wire names are the values of the program's Seg table.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace AIModelStudioWpf.StandIns
{
    public sealed class AccountService : StandInServer
    {
        private sealed class User
        {
            public string Password;
            public double Image, Video;
            public bool Full, GatewayDown;
            public readonly List<Dictionary<string, object>> Records = new List<Dictionary<string, object>>();
        }

        private sealed class Charge
        {
            public string Id, Username, Type, Feature, RequestId, ApiKey;
            public double Amount;
            public bool Refunded;
        }

        private readonly object _gate = new object();
        private readonly Dictionary<string, User> _users = new Dictionary<string, User>();
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();
        private readonly Dictionary<string, Charge> _charges = new Dictionary<string, Charge>();
        private readonly Dictionary<string, string> _keys = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _uploadSlots = new Dictionary<string, string>();
        private string _minimumVersion = "";

        /// <summary>Model names the config call gives; a blank forced model means none.</summary>
        public string VideoModel = "standin-video", ForcedBananaModel = "", ForcedPromptModel = "", ForcedGptImageModel = "";

        /// <summary>Adds to a user's image balance, or to the video one for balance type "VIDEO".</summary>
        public void GiveBalance(string username, string balanceType, double amount)
        {
            lock (_gate)
            {
                User user = _users[username];
                if (IsVideo(balanceType)) user.Video += amount; else user.Image += amount;
            }
        }

        /// <summary>Makes one user a full (non-trial) account.</summary>
        public void MakeFullAccount(string username)
        {
            lock (_gate) _users[username].Full = true;
        }

        /// <summary>Answers the signed-in calls of one user with a gateway's HTML error page (502).</summary>
        public void SetGatewayDown(string username)
        {
            lock (_gate) _users[username].GatewayDown = true;
        }

        /// <summary>Clients that send an older app version are refused; blank allows every version.</summary>
        public void SetMinimumVersion(string version)
        {
            lock (_gate) _minimumVersion = version ?? "";
        }

        /// <summary>True for an API key that an authorization gave out.</summary>
        public bool IsIssuedKey(string apiKey)
        {
            lock (_gate) return !string.IsNullOrEmpty(apiKey) && _keys.ContainsKey(apiKey);
        }

        /// <summary>True for the token of a signed-in session, which the AI proxy route takes as its key.</summary>
        public bool IsSession(string token)
        {
            lock (_gate) return !string.IsNullOrEmpty(token) && _sessions.ContainsKey(token);
        }

        protected override void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            lock (_gate)
            {
                if (context.Request.HttpMethod == "PUT" && _uploadSlots.ContainsKey(path))
                {
                    Serve(_uploadSlots[path], context.Request.ContentType ?? "application/octet-stream", ReadBody(context));
                    WriteJson(context, 200, new Dictionary<string, object>());
                    return;
                }
                Dictionary<string, object> body = ReadJson(context);
                if (path == "/SK") WriteJson(context, 200, new Dictionary<string, object> { { "SN", VideoModel }, { "SP", ForcedBananaModel }, { "Sq", ForcedPromptModel }, { "SS", ForcedGptImageModel } });
                else if (!path.StartsWith("/Cl/")) Fail(context, 404, "not_found", "no such route");
                else if (body.ContainsKey("Su") && IsOlder(Str(body, "Su"), _minimumVersion)) Fail(context, 426, "hz", "app version too old");
                else Act(context, path.Substring(4), body);
            }
        }

        private void Act(HttpListenerContext context, string action, Dictionary<string, object> body)
        {
            string username = Str(body, "Ij");
            if (action == "SV")
            {
                if (username.Trim().Length == 0 || Str(body, "ST").Length == 0) Fail(context, 400, "bad_request", "username and password are required");
                else if (_users.ContainsKey(username)) Fail(context, 409, "taken", "username already taken");
                else
                {
                    _users[username] = new User { Password = Str(body, "ST") };
                    WriteJson(context, 200, new Dictionary<string, object> { { "IJ", new Dictionary<string, object> { { "Ij", username } } } });
                }
                return;
            }
            if (action == "Ih")
            {
                User found;
                if (!_users.TryGetValue(username, out found) || found.Password != Str(body, "ST")) { Fail(context, 401, "bad_login", "wrong username or password"); return; }
                string newToken = Guid.NewGuid().ToString("N");
                _sessions[newToken] = username;
                WriteJson(context, 200, Session(newToken, username));
                return;
            }
            string token = AuthorizationKey(context.Request);
            if (!_sessions.TryGetValue(token, out username)) { Fail(context, 401, "no_session", "not signed in"); return; }
            User user = _users[username];
            if (user.GatewayDown) { Write(context, 502, "text/html", System.Text.Encoding.UTF8.GetBytes("<html><body><h1>502 Bad Gateway</h1></body></html>")); return; }
            switch (action)
            {
                case "II": WriteJson(context, 200, Session(token, username)); break;
                case "Sv": WriteJson(context, 200, new Dictionary<string, object>()); break;
                case "SW": _sessions.Remove(token); WriteJson(context, 200, new Dictionary<string, object>()); break;
                case "IE": ChargeAction(context, user, username, body); break;
                case "Ir": Refund(context, user, username, Str(body, "Im")); break;
                case "Sy": Usage(context, user, Str(body, "In")); break;
                case "sa": UploadUrls(context, body); break;
                default: Fail(context, 404, "not_found", "no such action"); break;
            }
        }

        private void ChargeAction(HttpListenerContext context, User user, string username, Dictionary<string, object> body)
        {
            string requestId = Str(body, "Sw");
            Charge charge = _charges.Values.FirstOrDefault(c => c.Username == username && requestId.Length > 0 && c.RequestId == requestId);
            bool repeated = charge != null;
            if (charge == null)
            {
                double amount = Convert.ToDouble(Field(body, "IN"));
                string refusal = TryCharge(user, username, Str(body, "In"), Str(body, "Iq"), amount, requestId, out charge);
                if (refusal != null) { Fail(context, amount < 0 ? 400 : 402, "unpaid", refusal); return; }
            }
            Dictionary<string, object> answer = ChargeAnswer(charge, user);
            answer["IO"] = repeated;
            answer["Io"] = "auth-" + charge.Id;
            answer["IP"] = charge.ApiKey;
            answer["IM"] = !user.Full;
            WriteJson(context, 200, answer);
        }

        /// <summary>Returns the refusal message, or null after the charge is taken and recorded.</summary>
        private string TryCharge(User user, string username, string type, string feature, double amount, string requestId, out Charge charge)
        {
            charge = null;
            if (amount < 0) return "amount must not be negative";
            if (amount > (IsVideo(type) ? user.Video : user.Image)) return "insufficient balance";
            if (IsVideo(type)) user.Video -= amount; else user.Image -= amount;
            charge = new Charge { Id = Guid.NewGuid().ToString("N"), Username = username, Type = type, Feature = feature, RequestId = requestId, Amount = amount, ApiKey = "sk-" + Guid.NewGuid().ToString("N") };
            _charges[charge.Id] = charge;
            _keys[charge.ApiKey] = username;
            Record(user, charge, "hV", amount);
            return null;
        }

        private void Refund(HttpListenerContext context, User user, string username, string chargeId)
        {
            Charge charge;
            if (!_charges.TryGetValue(chargeId, out charge) || charge.Username != username) { Fail(context, 404, "not_found", "charge not found"); return; }
            if (charge.Refunded) { Fail(context, 409, "refunded", "charge already refunded"); return; }
            charge.Refunded = true;
            if (IsVideo(charge.Type)) user.Video += charge.Amount; else user.Image += charge.Amount;
            Record(user, charge, "Ir", charge.Amount);
            WriteJson(context, 200, ChargeAnswer(charge, user));
        }

        private void Usage(HttpListenerContext context, User user, string type)
        {
            List<Dictionary<string, object>> rows = user.Records.Where(r => IsVideo((string)r["type"]) == IsVideo(type)).ToList();
            double used = rows.Sum(r => (string)r["IR"] == "Ir" ? -(double)r["IN"] : (double)r["IN"]);
            WriteJson(context, 200, new Dictionary<string, object>
            {
                { "In", IsVideo(type) ? "VIDEO" : "IMAGE" },
                { "Ip", used },
                { "IK", Balances(user) },
                { "IQ", rows.Select(r => r.Where(p => p.Key != "type").ToDictionary(p => p.Key, p => p.Value)).ToArray() }
            });
        }

        private void UploadUrls(HttpListenerContext context, Dictionary<string, object> body)
        {
            object[] extensions = Field(body, "sA") as object[];
            int count = Convert.ToInt32(Field(body, "Qf"));
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            for (int i = 0; i < count; i++)
            {
                string id = Guid.NewGuid().ToString("N");
                string ext = extensions != null && i < extensions.Length ? Convert.ToString(extensions[i]).Trim().TrimStart('.') : "";
                string publicPath = "/files/" + id + (ext.Length > 0 ? "." + ext : "");
                _uploadSlots["/upload/" + id] = publicPath;
                items.Add(new Dictionary<string, object> { { "IG", BaseUrl + "/upload/" + id }, { "Ig", BaseUrl + publicPath }, { "IH", new Dictionary<string, object>() } });
            }
            WriteJson(context, 200, new Dictionary<string, object> { { "If", items.ToArray() } });
        }

        private Dictionary<string, object> Session(string token, string username)
        {
            return new Dictionary<string, object>
            {
                { "Ii", token },
                { "IJ", new Dictionary<string, object> { { "Ij", username } } },
                { "IK", Balances(_users[username]) },
                { "Il", new Dictionary<string, object> { { "IMAGE", true }, { "VIDEO", true }, { "IM", !_users[username].Full } } }
            };
        }

        private static Dictionary<string, object> ChargeAnswer(Charge charge, User user)
        {
            return new Dictionary<string, object>
            {
                { "hV", new Dictionary<string, object> { { "Im", charge.Id }, { "IN", charge.Amount }, { "In", charge.Type }, { "IM", !user.Full } } },
                { "IK", Balances(user) }
            };
        }

        private static Dictionary<string, object> Balances(User user)
        {
            return new Dictionary<string, object> { { "Ik", user.Image }, { "IL", user.Video } };
        }

        private static void Record(User user, Charge charge, string action, double amount)
        {
            user.Records.Add(new Dictionary<string, object> { { "type", charge.Type }, { "IN", amount }, { "Iq", charge.Feature }, { "IR", action }, { "IT", DateTime.Now.ToString("s") } });
        }

        private static bool IsVideo(string balanceType)
        {
            return string.Equals(balanceType, "VIDEO", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Compares as UpdateClient does: as versions when both parse, else as text.</summary>
        private static bool IsOlder(string version, string minimum)
        {
            if (string.IsNullOrWhiteSpace(minimum)) return false;
            Version v, m;
            if (Version.TryParse(version.Trim().TrimStart('v', 'V'), out v) && Version.TryParse(minimum.Trim().TrimStart('v', 'V'), out m)) return v < m;
            return string.Compare(version, minimum, StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static void Fail(HttpListenerContext context, int status, string code, string message)
        {
            WriteJson(context, status, new Dictionary<string, object> { { "sn", code }, { "pl", message } });
        }
    }
}
