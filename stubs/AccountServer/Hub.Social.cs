// Stands in for the account web server (the sign-in service): the social side SocialClient polls --
// presence, friends, mutes, chat, parties and the ranked match queue, all in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace AccountServer
{
    /// <summary>A party of up to three players; its leader can announce a game for all to follow.</summary>
    public sealed class Party
    {
        public int Id;
        public string Code;
        public int LeaderId;
        public readonly List<int> Members = new List<int>();
        public readonly HashSet<int> Invited = new HashSet<int>();
        public string GameAddress = string.Empty;
        public int GamePort;
        public string GameName = string.Empty;
        public long GameStamp;
    }

    /// <summary>One chat line; ToId is set for a whisper.</summary>
    public sealed class ChatLine
    {
        public int Id;
        public long Ts;
        public string Channel;
        public int FromId;
        public string From;
        public int ToId;
        public string To = string.Empty;
        public string Text;
        public int ServerId;
        public int PartyId;
    }

    /// <summary>A player searching for a ranked match.</summary>
    public sealed class QueueEntry
    {
        public int AccountId;
        public int PerTeam;
        public long Joined;
    }

    /// <summary>
    /// Players the queue put together: "found" (each must accept before Deadline), then
    /// "starting" (the creator opens a game), then "joining" (everyone joins Address:Port).
    /// </summary>
    public sealed class QueueMatch
    {
        public string Id;
        public int PerTeam;
        public string State = "found";
        public long Deadline;
        public long StateSince;
        public int CreatorId;
        public string Address = string.Empty;
        public int Port;
        public readonly List<int> Players = new List<int>();
        public readonly Dictionary<int, int> TeamOf = new Dictionary<int, int>();
        public readonly Dictionary<int, long> JoinedAt = new Dictionary<int, long>();
        public readonly HashSet<int> Accepted = new HashSet<int>();
    }

    public sealed partial class Hub
    {
        const long OnlineSeconds = 15;
        const int MaxPartySize = 3;
        const int AcceptSeconds = 20;
        const int MatchKeepSeconds = 180;
        const int ChatKeep = 500;
        const int ChatFirstPoll = 50;

        readonly Dictionary<int, Party> parties = new Dictionary<int, Party>();
        readonly Dictionary<int, QueueEntry> searching = new Dictionary<int, QueueEntry>();
        readonly Dictionary<int, QueueMatch> matchOf = new Dictionary<int, QueueMatch>();
        readonly List<ChatLine> chat = new List<ChatLine>();
        int nextPartyId = 1;
        int nextChatId = 1;
        int nextMatchId = 1;

        static bool Online(Account a) => Now - a.LastPoll < OnlineSeconds;

        Party PartyOf(Account a) => parties.Values.FirstOrDefault(p => p.Members.Contains(a.Id));

        QueueMatch MatchOf(Account a) => matchOf.TryGetValue(a.Id, out QueueMatch m) ? m : null;

        object FriendJson(Account a) => new
        {
            id = a.Id, name = a.Name, online = Online(a), status = Online(a) ? a.Status : "offline",
            badge = RankJson(a, ShowcaseBadge(a), 0),
        };

        // ---- The poll ----

        Reply Poll(Account me, Request r)
        {
            IngestMatches();
            me.LastPoll = Now;
            me.Status = r.Q("status").Length <= 32 ? r.Q("status") : r.Q("status").Substring(0, 32);
            me.ServerId = int.TryParse(r.Q("server"), out int server) ? server : 0;
            me.Chans = r.Q("chans").Split(',', StringSplitOptions.RemoveEmptyEntries);
            TickQueue();
            long.TryParse(r.Q("since"), out long since);

            Party party = PartyOf(me);
            List<ChatLine> lines = chat.Where(l => l.Id > since && Visible(l, me, party)).ToList();
            if (since == 0 && lines.Count > ChatFirstPoll) lines = lines.Skip(lines.Count - ChatFirstPoll).ToList();
            var requests = me.RequestsIn.Where(accounts.ContainsKey).Select(id => accounts[id]).OrderBy(a => a.Name).ToList();
            Warning warning = me.Warnings.FirstOrDefault(w => !w.Acknowledged);
            string notice = me.Notices.Count > 0 ? string.Join(" ", me.Notices) : string.Empty;
            me.Notices.Clear();
            return Reply.Json(new
            {
                ok = true,
                now = Now,
                me = me.Name,
                me_id = me.Id,
                hide_name = false,
                showcase_mode = me.ShowcaseMode,
                friends = me.Friends.Where(accounts.ContainsKey).Select(id => accounts[id]).OrderBy(a => a.Name).Select(FriendJson).ToList(),
                friend_requests = requests.Select(a => a.Name).ToList(),
                friend_request_list = requests.Select(a => new { id = a.Id, name = a.Name }).ToList(),
                friend_requests_sent = accounts.Values.Where(a => a.RequestsIn.Contains(me.Id)).Select(a => a.Name).ToList(),
                party = party != null ? PartyJson(party) : null,
                party_invites = parties.Values.Where(p => p.Invited.Contains(me.Id))
                    .Select(p => new { party_id = p.Id, code = p.Code, from = accounts[p.LeaderId].Name }).ToList(),
                chat = lines.Select(l => new
                {
                    id = l.Id, ts = l.Ts, channel = l.Channel, from = l.From, from_id = l.FromId, to = l.To, text = l.Text,
                    from_badge = accounts.TryGetValue(l.FromId, out Account sender) ? RankJson(sender, ShowcaseBadge(sender), 0) : null,
                }).ToList(),
                last_chat_id = chat.Count > 0 ? chat[chat.Count - 1].Id : 0,
                muted = me.Muted.Where(accounts.ContainsKey).Select(id => new { id, name = accounts[id].Name }).ToList(),
                queue = QueueJson(me),
                server_here = me.ServerId,
                notice,
                terms_needed = TermsNeeded(me),
                warning = warning?.Text ?? string.Empty,
                warning_id = warning?.Id ?? 0,
            });
        }

        static bool Visible(ChatLine line, Account me, Party party)
        {
            if (line.FromId != me.Id && me.Muted.Contains(line.FromId)) return false;
            if (line.ToId != 0) return line.ToId == me.Id || line.FromId == me.Id;
            switch (line.Channel)
            {
                case "lobby": return me.Chans.Contains("lobby");
                case "server": return me.Chans.Contains("server") && line.ServerId != 0 && line.ServerId == me.ServerId;
                case "party": return party != null && line.PartyId == party.Id;
            }
            return false;
        }

        // ---- Friends and mutes ----

        Reply FriendAdd(Account me, Request r)
        {
            Account other = Target(r);
            if (other == null) return Reply.Error(404, "No player by that name.");
            if (other.Id == me.Id) return Reply.Error(400, "That's you.");
            if (me.Friends.Contains(other.Id)) return Reply.Error(409, other.Name + " is already your friend.");
            if (me.RequestsIn.Remove(other.Id))
            {
                MakeFriends(me, other);
                return Reply.Ok();
            }
            other.RequestsIn.Add(me.Id);
            return Reply.Ok();
        }

        void MakeFriends(Account me, Account other)
        {
            me.Friends.Add(other.Id);
            other.Friends.Add(me.Id);
            other.RequestsIn.Remove(me.Id);
            other.Notices.Enqueue(me.Name + " is now your friend.");
        }

        Reply FriendRespond(Account me, Request r)
        {
            Account other = Target(r);
            if (other == null || !me.RequestsIn.Remove(other.Id)) return Reply.Error(404, "There is no such friend request.");
            if (r.Bool("accept")) MakeFriends(me, other);
            return Reply.Ok();
        }

        Reply FriendRemove(Account me, Request r)
        {
            Account other = Target(r);
            if (other == null) return Reply.Error(404, "No player by that name.");
            bool was = me.Friends.Remove(other.Id) | other.Friends.Remove(me.Id) | other.RequestsIn.Remove(me.Id);
            return was ? Reply.Ok() : Reply.Error(404, other.Name + " is not on your friends list.");
        }

        Reply Mute(Account me, Request r, bool mute)
        {
            Account other = Target(r);
            if (other == null) return Reply.Error(404, "No player by that name.");
            if (other.Id == me.Id) return Reply.Error(400, "That's you.");
            if (mute) me.Muted.Add(other.Id);
            else me.Muted.Remove(other.Id);
            return Reply.Ok();
        }

        // ---- Chat ----

        Reply ChatSend(Account me, Request r)
        {
            string text = (r.Str("text") ?? string.Empty).Trim();
            string channel = r.Str("channel") ?? string.Empty;
            string to = r.Str("to");
            if (text.Length == 0) return Reply.Error(400, "Nothing to send.");
            if (text.Length > 300) return Reply.Error(400, "That message is too long (300 characters at most).");
            if (me.MutedUntil > Now)
                return Reply.Error(403, "You are muted until " + DateTimeOffset.FromUnixTimeSeconds(me.MutedUntil).UtcDateTime.ToString("yyyy-MM-dd HH:mm") + " UTC.");
            var line = new ChatLine { Id = nextChatId, Ts = Now, Channel = channel, FromId = me.Id, From = me.Name, Text = text };
            if (!string.IsNullOrEmpty(to))
            {
                Account other = FindByName(to);
                if (other == null) return Reply.Error(404, "No player named " + to + ".");
                line.ToId = other.Id;
                line.To = other.Name;
            }
            else if (channel == "server")
            {
                if (me.ServerId == 0) return Reply.Error(400, "You're not on a server.");
                line.ServerId = me.ServerId;
            }
            else if (channel == "party")
            {
                Party party = PartyOf(me);
                if (party == null) return Reply.Error(400, "You're not in a party.");
                line.PartyId = party.Id;
            }
            else if (channel != "lobby")
            {
                return Reply.Error(400, "Unknown chat channel.");
            }
            nextChatId++;
            chat.Add(line);
            if (chat.Count > ChatKeep) chat.RemoveRange(0, chat.Count - ChatKeep);
            return Reply.Ok();
        }

        // ---- Parties ----

        object PartyJson(Party p) => new
        {
            code = p.Code,
            leader = accounts[p.LeaderId].Name,
            leader_id = p.LeaderId,
            members = p.Members.Select(id => FriendJson(accounts[id])).ToList(),
            game = p.GamePort > 0 ? new { address = p.GameAddress, port = p.GamePort, name = p.GameName, stamp = p.GameStamp } : null,
        };

        Party NewParty(Account leader)
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            string code;
            do
            {
                code = new string(Enumerable.Range(0, 6).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]).ToArray());
            }
            while (parties.Values.Any(p => p.Code == code));
            var party = new Party { Id = nextPartyId++, Code = code, LeaderId = leader.Id };
            party.Members.Add(leader.Id);
            parties[party.Id] = party;
            return party;
        }

        Reply PartyCreate(Account me)
        {
            if (PartyOf(me) != null) return Reply.Error(409, "You're already in a party.");
            NewParty(me);
            return Reply.Ok();
        }

        Reply PartyInvite(Account me, Request r)
        {
            Account other = Target(r);
            if (other == null) return Reply.Error(404, "No player by that name.");
            if (other.Id == me.Id) return Reply.Error(400, "That's you.");
            Party party = PartyOf(me) ?? NewParty(me);
            if (party.Members.Contains(other.Id)) return Reply.Error(409, other.Name + " is already in your party.");
            if (party.Members.Count >= MaxPartySize) return Reply.Error(409, "The party is full.");
            party.Invited.Add(other.Id);
            return Reply.Ok();
        }

        Reply PartyRespond(Account me, Request r)
        {
            if (!parties.TryGetValue(r.Int("party_id"), out Party party) || !party.Invited.Remove(me.Id))
                return Reply.Error(404, "That invite is gone.");
            return r.Bool("accept") ? Join(me, party) : Reply.Ok();
        }

        Reply PartyJoin(Account me, Request r)
        {
            string code = (r.Str("code") ?? string.Empty).Trim();
            Party party = parties.Values.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
            if (party == null) return Reply.Error(404, "No party has that code.");
            return Join(me, party);
        }

        Reply Join(Account me, Party party)
        {
            if (party.Members.Contains(me.Id)) return Reply.Ok();
            if (party.Members.Count >= MaxPartySize) return Reply.Error(409, "The party is full.");
            LeaveParty(me);
            party.Invited.Remove(me.Id);
            party.Members.Add(me.Id);
            return Reply.Ok();
        }

        Reply PartyLeave(Account me)
        {
            if (PartyOf(me) == null) return Reply.Error(400, "You're not in a party.");
            LeaveParty(me);
            return Reply.Ok();
        }

        /// <summary>Takes the account out of its party; the next member leads, an empty party ends.</summary>
        void LeaveParty(Account me)
        {
            Party party = PartyOf(me);
            if (party == null) return;
            party.Members.Remove(me.Id);
            if (party.Members.Count == 0)
            {
                parties.Remove(party.Id);
                return;
            }
            if (party.LeaderId == me.Id) party.LeaderId = party.Members[0];
        }

        Reply PartyKick(Account me, Request r)
        {
            Party party = PartyOf(me);
            if (party == null || party.LeaderId != me.Id) return Reply.Error(403, "Only the party leader can do that.");
            int id = r.Int("id");
            if (id == me.Id || !party.Members.Remove(id)) return Reply.Error(404, "That player is not in your party.");
            if (accounts.TryGetValue(id, out Account kicked)) kicked.Notices.Enqueue("You were removed from the party.");
            return Reply.Ok();
        }

        Reply PartyGame(Account me, Request r)
        {
            Party party = PartyOf(me);
            if (party == null || party.LeaderId != me.Id) return Reply.Error(403, "Only the party leader can do that.");
            if (r.Body["game"] is System.Text.Json.Nodes.JsonObject game)
            {
                var inner = new Request { Body = game };
                int port = inner.Int("port");
                if (port <= 0 || port > 65535) return Reply.Error(400, "That game has no port.");
                party.GameAddress = inner.Str("address") ?? string.Empty;
                party.GamePort = port;
                party.GameName = inner.Str("name") ?? string.Empty;
            }
            else
            {
                party.GameAddress = string.Empty;
                party.GamePort = 0;
                party.GameName = string.Empty;
            }
            // The announcement's server time (followers skip ones over two minutes old), still a
            // new value on a second announcement within the same second.
            party.GameStamp = Math.Max(Now, party.GameStamp + 1);
            return Reply.Ok();
        }

        // ---- The ranked queue ----

        Reply QueueJoin(Account me, Request r)
        {
            int perTeam = r.Int("per_team");
            if (perTeam < 1 || perTeam > 3) return Reply.Error(400, "Pick 1v1, 2v2 or 3v3.");
            if (MatchOf(me) != null) return Reply.Error(409, "You're already in a match.");
            if (me.Warnings.Any(w => !w.Acknowledged)) return Reply.Error(403, "Acknowledge the warning from staff first.");
            searching[me.Id] = new QueueEntry { AccountId = me.Id, PerTeam = perTeam, Joined = Now };
            TickQueue();
            return Reply.Ok();
        }

        Reply QueueLeave(Account me)
        {
            LeaveQueue(me);
            return Reply.Ok();
        }

        /// <summary>Stops searching; leaving a match that still waits for acceptance calls it off for everyone.</summary>
        void LeaveQueue(Account me)
        {
            searching.Remove(me.Id);
            QueueMatch match = MatchOf(me);
            if (match == null) return;
            if (match.State == "found")
            {
                match.Accepted.Remove(me.Id);
                Dissolve(match, "A player declined the match.");
            }
            else
            {
                matchOf.Remove(me.Id);
            }
        }

        Reply QueueAccept(Account me)
        {
            QueueMatch match = MatchOf(me);
            if (match == null || match.State != "found") return Reply.Error(400, "There is no match to accept.");
            match.Accepted.Add(me.Id);
            if (match.Accepted.Count == match.Players.Count)
            {
                match.State = "starting";
                match.StateSince = Now;
                match.CreatorId = match.Players[0];
            }
            return Reply.Ok();
        }

        Reply QueueGame(Account me, Request r)
        {
            QueueMatch match = MatchOf(me);
            if (match == null || match.State != "starting" || match.CreatorId != me.Id) return Reply.Error(400, "You are not opening a match.");
            int port = r.Int("port");
            if (port <= 0 || port > 65535) return Reply.Error(400, "That game has no port.");
            match.Address = r.Str("address") ?? string.Empty;
            match.Port = port;
            match.State = "joining";
            match.StateSince = Now;
            return Reply.Ok();
        }

        /// <summary>Ends a match still waiting for acceptance: those who accepted search again, the rest leave the queue.</summary>
        void Dissolve(QueueMatch match, string why)
        {
            foreach (int id in match.Players)
            {
                matchOf.Remove(id);
                if (!accounts.TryGetValue(id, out Account a)) continue;
                if (match.Accepted.Contains(id)) searching[id] = new QueueEntry { AccountId = id, PerTeam = match.PerTeam, Joined = match.JoinedAt[id] };
                a.Notices.Enqueue(why);
            }
        }

        /// <summary>Times out old matches and makes new ones from the longest-waiting players.</summary>
        void TickQueue()
        {
            foreach (QueueMatch match in matchOf.Values.Distinct().ToList())
            {
                if (match.State == "found" && Now > match.Deadline) Dissolve(match, "The match was not accepted in time.");
                else if (match.State != "found" && Now - match.StateSince > MatchKeepSeconds) foreach (int id in match.Players) matchOf.Remove(id);
            }
            for (int per = 1; per <= 3; per++)
            {
                List<QueueEntry> waiting = searching.Values.Where(e => e.PerTeam == per && accounts.ContainsKey(e.AccountId))
                    .OrderBy(e => e.Joined).ThenBy(e => e.AccountId).ToList();
                while (waiting.Count >= 2 * per)
                {
                    var match = new QueueMatch { Id = "Q" + (nextMatchId++) + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(3)), PerTeam = per, Deadline = Now + AcceptSeconds, StateSince = Now };
                    for (int i = 0; i < 2 * per; i++)
                    {
                        QueueEntry entry = waiting[i];
                        match.Players.Add(entry.AccountId);
                        match.TeamOf[entry.AccountId] = i % 2;
                        match.JoinedAt[entry.AccountId] = entry.Joined;
                        searching.Remove(entry.AccountId);
                        matchOf[entry.AccountId] = match;
                    }
                    waiting.RemoveRange(0, 2 * per);
                    Console.WriteLine("[AccountServer] Queue match " + match.Id + " (" + per + "v" + per + ") found.");
                }
            }
        }

        object QueueJson(Account me)
        {
            QueueMatch match = MatchOf(me);
            if (match != null)
            {
                return new
                {
                    state = match.State, per_team = match.PerTeam, party_size = 1, leader = true, match_id = match.Id,
                    team = match.TeamOf[me.Id], seconds_left = match.State == "found" ? (int)Math.Max(0, match.Deadline - Now) : 0,
                    accepted = match.Accepted.Count, total = match.Players.Count, you_accepted = match.Accepted.Contains(me.Id),
                    create = match.State == "starting" && match.CreatorId == me.Id,
                    game = match.Port > 0 ? new { address = match.Address, port = match.Port } : null,
                };
            }
            if (searching.TryGetValue(me.Id, out QueueEntry entry))
            {
                return new
                {
                    state = "searching", per_team = entry.PerTeam, waited = (int)(Now - entry.Joined),
                    searching = searching.Values.Count(e => e.PerTeam == entry.PerTeam), party_size = 1, leader = true,
                };
            }
            return new { state = "none" };
        }
    }
}
