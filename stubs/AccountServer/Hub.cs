// Stands in for the account web server (the sign-in service): routing, accounts, sessions, terms,
// warnings and signed tickets, all kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AccountServer
{
    /// <summary>A staff warning sent to an account.</summary>
    public sealed class Warning
    {
        public int Id;
        public string Text;
        public bool Acknowledged;
    }

    /// <summary>One account and everything the server remembers about it.</summary>
    public sealed class Account
    {
        public int Id;
        public string Name;
        public string Email;
        public byte[] Salt;
        public byte[] PasswordHash;
        public int LegalVersion;
        public int ShowcaseMode;
        public long MutedUntil;
        public int Won, Lost, LeftEarly;
        /// <summary>Ratings by match length (1, 2, 3).</summary>
        public readonly Dictionary<int, Rating> Ratings = new Dictionary<int, Rating>();
        public readonly HashSet<int> Friends = new HashSet<int>();
        /// <summary>Accounts that asked to be friends with this one.</summary>
        public readonly HashSet<int> RequestsIn = new HashSet<int>();
        public readonly HashSet<int> Muted = new HashSet<int>();
        public readonly List<Warning> Warnings = new List<Warning>();
        public readonly Queue<string> Notices = new Queue<string>();
        // Presence, from the social poll.
        public long LastPoll;
        public string Status = string.Empty;
        public int ServerId;
        public string[] Chans = Array.Empty<string>();
    }

    /// <summary>A player's rating in one match length.</summary>
    public sealed class Rating
    {
        public double Value = Hub.StartRating;
        public int Games, Wins, Losses;
    }

    /// <summary>A signed-in session.</summary>
    public sealed class Session
    {
        public int AccountId;
        public long LastUsed;
    }

    /// <summary>
    /// All the server's state and its request handlers. Handle runs under one lock, so the
    /// handlers never race each other.
    /// </summary>
    public sealed partial class Hub
    {
        public const double StartRating = 1000;
        const long SessionIdleSeconds = 30L * 24 * 3600;
        const long TicketSeconds = 600;

        readonly Options options;
        readonly object gate = new object();
        readonly Dictionary<int, Account> accounts = new Dictionary<int, Account>();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly byte[] ticketSecret;
        int nextAccountId = 1;
        int nextWarningId = 1;
        int legalVersion;
        string termsText;
        string privacyText;

        public Hub(Options options)
        {
            this.options = options;
            legalVersion = Math.Max(1, options.LegalVersion);
            termsText = DefaultTerms(legalVersion);
            privacyText = DefaultPrivacy(legalVersion);
            ticketSecret = LoadSecret(options.TicketSecretFile);
        }

        /// <summary>True when a ticket secret was loaded, so /api/ticket signs tickets.</summary>
        public bool TicketsEnabled => ticketSecret != null;

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>Answers one request.</summary>
        public Reply Handle(Request r)
        {
            lock (gate)
            {
                string path = r.Path.TrimEnd('/');
                if (r.Method == "GET" && path.StartsWith("/replay/")) return GetReplay(path.Substring(8));
                if (r.Method == "GET" && path.StartsWith("/replay-pack/")) return GetReplayPack(path.Substring(13));
                switch (r.Method + " " + path)
                {
                    case "GET /forgot": return Reply.Text("Password reset is not offered by this account server. Ask its operator to set a new password.");
                    case "POST /api/register": return Register(r);
                    case "POST /api/login": return Login(r);
                    case "GET /api/legal": return Reply.Json(new { ok = true, version = legalVersion, terms = termsText, privacy = privacyText });
                    case "GET /api/ladder": return Ladder(r);
                    case "GET /api/servers": return Servers();
                    case "POST /api/report": return Report(r);
                    case "POST /admin/warn": return AdminWarn(r);
                    case "POST /admin/legal": return AdminLegal(r);
                    case "POST /admin/mute": return AdminMute(r);
                    case "GET /admin/reports": return AdminReports();
                }
                Account me = Authenticate(r.Token);
                if (me == null)
                {
                    return path.StartsWith("/api/") ? Reply.Error(401, "Your session has ended. Log in again.") : Reply.Error(404, "Nothing here.");
                }
                switch (r.Method + " " + path)
                {
                    case "GET /api/session": return SessionReply(me, r.Token);
                    case "POST /api/logout": sessions.Remove(r.Token); return Reply.Ok();
                    case "GET /api/stats": return StatsOf(me);
                    case "POST /api/terms/accept": return AcceptTerms(me, r);
                    case "POST /api/account/delete": return DeleteAccount(me, r);
                    case "POST /api/account/settings": return Settings(me, r);
                    case "POST /api/warnings/ack": return AckWarning(me, r);
                    case "POST /api/ticket": return Ticket(me, r);
                    case "GET /api/poll": return Poll(me, r);
                    case "POST /api/friends/add": return FriendAdd(me, r);
                    case "POST /api/friends/respond": return FriendRespond(me, r);
                    case "POST /api/friends/remove": return FriendRemove(me, r);
                    case "POST /api/mute": return Mute(me, r, true);
                    case "POST /api/unmute": return Mute(me, r, false);
                    case "POST /api/chat/send": return ChatSend(me, r);
                    case "POST /api/party/create": return PartyCreate(me);
                    case "POST /api/party/invite": return PartyInvite(me, r);
                    case "POST /api/party/respond": return PartyRespond(me, r);
                    case "POST /api/party/join": return PartyJoin(me, r);
                    case "POST /api/party/leave": return PartyLeave(me);
                    case "POST /api/party/kick": return PartyKick(me, r);
                    case "POST /api/party/game": return PartyGame(me, r);
                    case "POST /api/queue/join": return QueueJoin(me, r);
                    case "POST /api/queue/leave": return QueueLeave(me);
                    case "POST /api/queue/accept": return QueueAccept(me);
                    case "POST /api/queue/game": return QueueGame(me, r);
                }
                return Reply.Error(404, "Nothing here.");
            }
        }

        // ---- Accounts and sessions ----

        Account FindByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            name = name.Trim();
            return accounts.Values.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The account named by "id" or, failing that, by "username" in the body.</summary>
        Account Target(Request r)
        {
            int id = r.Int("id");
            if (id > 0) return accounts.TryGetValue(id, out Account a) ? a : null;
            return FindByName(r.Str("username"));
        }

        Account Authenticate(string token)
        {
            if (string.IsNullOrEmpty(token) || !sessions.TryGetValue(token, out Session session)) return null;
            if (Now - session.LastUsed > SessionIdleSeconds || !accounts.TryGetValue(session.AccountId, out Account account))
            {
                sessions.Remove(token);
                return null;
            }
            session.LastUsed = Now;
            return account;
        }

        static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);

        Reply Register(Request r)
        {
            string name = (r.Str("username") ?? string.Empty).Trim();
            string password = r.Str("password") ?? string.Empty;
            string email = (r.Str("email") ?? string.Empty).Trim();
            if (name.Length < 3 || name.Length > 16 || !name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-'))
                return Reply.Error(400, "A username has 3 to 16 letters, digits, '_' or '-'.");
            if (password.Length < 6) return Reply.Error(400, "The password needs at least 6 characters.");
            if (email.IndexOf('@') < 1) return Reply.Error(400, "Enter an email address.");
            if (options.Invite.Length > 0 && (r.Str("invite") ?? string.Empty).Trim() != options.Invite)
                return Reply.Error(403, "That invite code is not valid.");
            if (FindByName(name) != null) return Reply.Error(409, "That username is taken.");
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            var account = new Account
            {
                Id = nextAccountId++, Name = name, Email = email, Salt = salt,
                PasswordHash = Hash(password, salt), LegalVersion = r.Int("legal_version") == legalVersion ? legalVersion : 0,
            };
            accounts[account.Id] = account;
            Console.WriteLine("[AccountServer] Registered " + name + " (#" + account.Id + ")");
            return NewSession(account);
        }

        Reply Login(Request r)
        {
            Account account = FindByName(r.Str("username"));
            string password = r.Str("password") ?? string.Empty;
            if (account == null || !CryptographicOperations.FixedTimeEquals(Hash(password, account.Salt), account.PasswordHash))
                return Reply.Error(401, "Wrong username or password.");
            return NewSession(account);
        }

        Reply NewSession(Account account)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            sessions[token] = new Session { AccountId = account.Id, LastUsed = Now };
            return SessionReply(account, token);
        }

        Reply SessionReply(Account me, string token)
        {
            Warning warning = me.Warnings.FirstOrDefault(w => !w.Acknowledged);
            return Reply.Json(new
            {
                ok = true, token, username = me.Name, id = me.Id, terms_needed = TermsNeeded(me),
                warning = warning?.Text ?? string.Empty, warning_id = warning?.Id ?? 0,
            });
        }

        int TermsNeeded(Account me) => me.LegalVersion < legalVersion ? legalVersion : 0;

        Reply AcceptTerms(Account me, Request r)
        {
            int version = r.Int("version");
            if (version != legalVersion) return Reply.Error(400, "Those are not the current terms; read the new version first.");
            me.LegalVersion = version;
            return Reply.Ok();
        }

        Reply DeleteAccount(Account me, Request r)
        {
            if (!string.Equals((r.Str("username") ?? string.Empty).Trim(), me.Name, StringComparison.OrdinalIgnoreCase))
                return Reply.Error(400, "That is not your username.");
            if (!CryptographicOperations.FixedTimeEquals(Hash(r.Str("password") ?? string.Empty, me.Salt), me.PasswordHash))
                return Reply.Error(401, "Wrong password.");
            LeaveParty(me);
            LeaveQueue(me);
            foreach (Account other in accounts.Values)
            {
                other.Friends.Remove(me.Id);
                other.RequestsIn.Remove(me.Id);
                other.Muted.Remove(me.Id);
            }
            accounts.Remove(me.Id);
            foreach (string token in sessions.Where(s => s.Value.AccountId == me.Id).Select(s => s.Key).ToList()) sessions.Remove(token);
            Console.WriteLine("[AccountServer] Deleted " + me.Name + " (#" + me.Id + ")");
            return Reply.Ok();
        }

        Reply Settings(Account me, Request r)
        {
            if (r.Body.ContainsKey("showcase_mode"))
            {
                int mode = r.Int("showcase_mode");
                if (mode < 0 || mode > 3) return Reply.Error(400, "Pick 1v1, 2v2, 3v3 or none.");
                me.ShowcaseMode = mode;
            }
            return Reply.Ok();
        }

        Reply AckWarning(Account me, Request r)
        {
            Warning warning = me.Warnings.FirstOrDefault(w => w.Id == r.Int("id"));
            if (warning == null) return Reply.Error(404, "There is no such warning on your account.");
            warning.Acknowledged = true;
            return Reply.Ok();
        }

        // ---- Staff side (loopback only, like the whole server) ----

        Reply AdminWarn(Request r)
        {
            Account target = Target(r);
            string text = r.Str("text") ?? string.Empty;
            if (target == null || text.Trim().Length == 0) return Reply.Error(400, "Give an account (id or username) and a text.");
            var warning = new Warning { Id = nextWarningId++, Text = text };
            target.Warnings.Add(warning);
            return Reply.Json(new { ok = true, id = warning.Id });
        }

        Reply AdminLegal(Request r)
        {
            int version = r.Int("version");
            if (version <= legalVersion) return Reply.Error(400, "The new version must be above " + legalVersion + ".");
            legalVersion = version;
            termsText = r.Str("terms") ?? DefaultTerms(version);
            privacyText = r.Str("privacy") ?? DefaultPrivacy(version);
            return Reply.Json(new { ok = true, version });
        }

        Reply AdminMute(Request r)
        {
            Account target = Target(r);
            if (target == null) return Reply.Error(404, "No such account.");
            target.MutedUntil = r.Long("until");
            return Reply.Ok();
        }

        static string DefaultTerms(int version) =>
            "Terms of Service, version " + version + ".\n\nPlay fairly, be civil in chat, and do not cheat or exploit bugs. "
            + "Accounts that break these rules can be warned, muted or closed.";

        static string DefaultPrivacy(int version) =>
            "Privacy Policy, version " + version + ".\n\nThis server keeps your username, email address, match results and "
            + "chat in memory only, to run the game. Nothing is shared, and everything is gone when the server stops.";

        // ---- Tickets ----

        static byte[] LoadSecret(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Console.WriteLine("[AccountServer] No --ticketSecretFile: tickets are off, players join game servers as guests.");
                return null;
            }
            try
            {
                string text = File.ReadAllText(path).Trim();
                if (text.Length < 32)
                {
                    Console.Error.WriteLine("[AccountServer] The secret in " + path + " is too short (need 32+ characters): tickets are off.");
                    return null;
                }
                return Encoding.UTF8.GetBytes(text);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[AccountServer] Cannot read the secret " + path + ": " + e.Message + " -- tickets are off.");
                return null;
            }
        }

        /// <summary>b64url(JSON) + "." + lowercase hex HMAC-SHA256 of the b64 text, as AccountTicket verifies.</summary>
        Reply Ticket(Account me, Request r)
        {
            if (ticketSecret == null) return Reply.Error(503, "This account server has no ticket secret, so it cannot sign you in to game servers.");
            Party party = PartyOf(me);
            QueueMatch match = MatchOf(me);
            RankView badge = ShowcaseBadge(me);
            var payload = new JsonObject
            {
                ["a"] = me.Id,
                ["u"] = me.Name,
                ["d"] = me.Name,
                ["p"] = party?.Code ?? string.Empty,
                ["n"] = party?.Members.Count ?? 0,
                ["q"] = match != null && match.State != "found" ? match.Id : string.Empty,
                ["t"] = match != null ? match.TeamOf[me.Id] : 0,
                ["s"] = match != null ? match.PerTeam : 0,
                ["km"] = badge != null ? badge.PerTeam : 0,
                ["kt"] = badge != null ? badge.TierIndex : 0,
                ["ks"] = badge != null ? badge.Step : 0,
                ["kp"] = badge != null ? badge.McpPos : 0,
                ["mu"] = me.MutedUntil,
                ["e"] = Now + TicketSeconds,
            };
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            byte[] mac;
            using (var hmac = new HMACSHA256(ticketSecret)) mac = hmac.ComputeHash(Encoding.ASCII.GetBytes(b64));
            string ticket = b64 + "." + Convert.ToHexString(mac).ToLowerInvariant();
            Console.WriteLine("[AccountServer] Ticket for " + me.Name + " to " + (r.Str("host") ?? "?"));
            return Reply.Json(new { ok = true, ticket, expires = Now + TicketSeconds });
        }
    }
}
