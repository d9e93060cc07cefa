// Stands in for the account web server (the sign-in service): match results, ratings and ranks,
// the ladder, the server list, replay downloads and problem reports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AccountServer
{
    /// <summary>How a rating shows: tier, step within it, MCP position.</summary>
    public sealed class RankView
    {
        public int PerTeam;
        public bool Placed;
        public int TierIndex;
        public int Step;
        public int McpPos;
        public string Label;
    }

    public sealed partial class Hub
    {
        /// <summary>Games a match length needs before its rank shows.</summary>
        const int PlacementGames = 5;
        const double McpRating = 1400;
        const int McpSeats = 10;
        static readonly string[] TierNames = { "TXT", "DLL", "ROM", "BAT", "EXE", "SYS", "MCP" };
        static readonly string[] StepBinary = { "01", "10", "11" };

        readonly HashSet<string> seenRecords = new HashSet<string>();
        readonly List<JsonObject> reports = new List<JsonObject>();

        // ---- Match records (written by the dedicated server into its matches folder) ----

        /// <summary>Reads the match records not seen yet from --matches and counts them.</summary>
        void IngestMatches()
        {
            if (options.MatchesDir.Length == 0 || !Directory.Exists(options.MatchesDir)) return;
            foreach (string path in Directory.GetFiles(options.MatchesDir, "*.json").OrderBy(p => p, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(path);
                if (!seenRecords.Add(name)) continue;
                try
                {
                    if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject record) Count(record);
                }
                catch (Exception e) when (e is IOException || e is JsonException)
                {
                    Console.Error.WriteLine("[AccountServer] Skipping match record " + name + ": " + e.Message);
                }
            }
        }

        static int IntOf(JsonNode node) => node is JsonValue v && v.TryGetValue(out int i) ? i : 0;

        static bool BoolOf(JsonNode node) => node is JsonValue v && v.TryGetValue(out bool b) && b;

        /// <summary>Wins, losses and early leaves for every signed-in player; ratings move (Elo, K 32) for games against people.</summary>
        void Count(JsonObject record)
        {
            if (!BoolOf(record["Started"])) return;
            int winner = record.ContainsKey("WinnerTeam") ? IntOf(record["WinnerTeam"]) : -1;
            int perTeam = Math.Clamp(IntOf(record["PlayersPerTeam"]), 1, 3);
            var seats = new List<(Account account, int team, bool left)>();
            foreach (JsonNode player in record["Players"] as JsonArray ?? new JsonArray())
            {
                if (accounts.TryGetValue(IntOf(player?["AccountId"]), out Account account))
                    seats.Add((account, IntOf(player["Team"]), BoolOf(player["LeftEarly"])));
            }
            foreach (var seat in seats)
            {
                if (seat.left) seat.account.LeftEarly++;
                if (winner < 0) continue;
                if (seat.team == winner) seat.account.Won++;
                else seat.account.Lost++;
            }
            bool rated = winner >= 0 && !BoolOf(record["VsAi"]) && seats.Any(s => s.team == 0) && seats.Any(s => s.team == 1);
            if (!rated) return;
            double Average(int team) => seats.Where(s => s.team == team).Average(s => RatingOf(s.account, perTeam).Value);
            double a = Average(0), b = Average(1);
            foreach (var seat in seats)
            {
                Rating rating = RatingOf(seat.account, perTeam);
                double mine = seat.team == 0 ? a : b, theirs = seat.team == 0 ? b : a;
                double expected = 1.0 / (1.0 + Math.Pow(10, (theirs - mine) / 400.0));
                bool won = seat.team == winner;
                rating.Value += 32 * ((won ? 1 : 0) - expected);
                rating.Games++;
                if (won) rating.Wins++; else rating.Losses++;
            }
        }

        static Rating RatingOf(Account account, int perTeam)
        {
            if (!account.Ratings.TryGetValue(perTeam, out Rating rating)) account.Ratings[perTeam] = rating = new Rating();
            return rating;
        }

        /// <summary>The rank of an account in one match length, or null when it never played it.</summary>
        RankView RankOf(Account account, int perTeam)
        {
            if (!account.Ratings.TryGetValue(perTeam, out Rating rating) || rating.Games == 0) return null;
            if (rating.Games < PlacementGames)
            {
                int left = PlacementGames - rating.Games;
                return new RankView { PerTeam = perTeam, Label = left + " placement game" + (left == 1 ? "" : "s") + " left" };
            }
            int mcp = 0;
            if (rating.Value >= McpRating)
            {
                int above = accounts.Values.Count(o => o.Ratings.TryGetValue(perTeam, out Rating r) && r.Games >= PlacementGames && r.Value > rating.Value);
                if (above < McpSeats) mcp = above + 1;
            }
            double over = Math.Max(0, rating.Value - 700);
            int tier = Math.Min(5, (int)(over / 100));
            int step = Math.Min(2, (int)((over - tier * 100) / 34));
            if (mcp > 0) return new RankView { PerTeam = perTeam, Placed = true, TierIndex = 6, McpPos = mcp, Label = "MCP #" + mcp };
            return new RankView { PerTeam = perTeam, Placed = true, TierIndex = tier, Step = step, Label = TierNames[tier] + " " + StepBinary[step] };
        }

        /// <summary>The badge the account shows (its showcase mode's rank), or null.</summary>
        RankView ShowcaseBadge(Account account)
        {
            if (account.ShowcaseMode < 1) return null;
            RankView rank = RankOf(account, account.ShowcaseMode);
            return rank != null && rank.Placed ? rank : null;
        }

        /// <summary>A RankInfo as AccountClient reads it.</summary>
        object RankJson(Account account, RankView rank, int pos)
        {
            if (rank == null) return null;
            Rating rating = RatingOf(account, rank.PerTeam);
            return new
            {
                name = account.Name, pos, wins = rating.Wins, losses = rating.Losses, per_team = rank.PerTeam,
                placed = rank.Placed, tier = rank.Placed ? TierNames[rank.TierIndex] : string.Empty, tier_index = rank.TierIndex,
                binary = rank.Placed && rank.TierIndex < 6 ? StepBinary[rank.Step] : string.Empty,
                label = rank.Label, mcp_pos = rank.McpPos,
            };
        }

        Reply StatsOf(Account me)
        {
            IngestMatches();
            var ranks = new List<object>();
            for (int per = 1; per <= 3; per++)
            {
                RankView rank = RankOf(me, per);
                if (rank != null) ranks.Add(RankJson(me, rank, 0));
            }
            return Reply.Json(new { ok = true, won = me.Won, lost = me.Lost, left_early = me.LeftEarly, ranks });
        }

        Reply Ladder(Request r)
        {
            IngestMatches();
            if (!int.TryParse(r.Q("mode"), out int mode) || mode < 1 || mode > 3) return Reply.Error(400, "mode is 1, 2 or 3.");
            var placed = accounts.Values
                .Where(a => a.Ratings.TryGetValue(mode, out Rating rating) && rating.Games >= PlacementGames)
                .OrderByDescending(a => a.Ratings[mode].Value).ThenBy(a => a.Id).Take(100).ToList();
            var players = placed.Select((a, i) => RankJson(a, RankOf(a, mode), i + 1)).ToList();
            return Reply.Json(new { ok = true, players });
        }

        // ---- Server list ----

        /// <summary>The one directory this server points at, with its load from --statusfile when given.</summary>
        Reply Servers()
        {
            int games = 0, players = 0, protocol = options.Protocol;
            bool accepting = true;
            if (options.StatusFile.Length > 0)
            {
                try
                {
                    if (JsonNode.Parse(File.ReadAllText(options.StatusFile)) is JsonObject status)
                    {
                        games = IntOf(status["games"]);
                        players = IntOf(status["players"]);
                        if (IntOf(status["protocol"]) > 0) protocol = IntOf(status["protocol"]);
                        accepting = BoolOf(status["listening"]) && !BoolOf(status["draining"]) && !BoolOf(status["retired"]);
                    }
                }
                catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException)
                {
                    accepting = false;
                }
            }
            var entry = new
            {
                id = 1, name = "Local server", region = string.Empty, host = options.DirectoryHost, port = options.DirectoryPort,
                official = true, accepting, capacity = 0, games, players, protocol, client = string.Empty,
            };
            return Reply.Json(new { ok = true, servers = new[] { entry } });
        }

        // ---- Replays ----

        static bool SafeId(string id) => id.Length > 0 && id.Length <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

        string FindReplayFile(string id, string extension)
        {
            if (!SafeId(id) || options.ReplaysDir.Length == 0 || !Directory.Exists(options.ReplaysDir)) return null;
            string wanted = id + extension;
            return Directory.EnumerateFiles(options.ReplaysDir, "*" + extension, SearchOption.AllDirectories)
                .FirstOrDefault(p => string.Equals(Path.GetFileName(p), wanted, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The bytes of ID.csreplay found under --replays (any subfolder), or 404.</summary>
        Reply GetReplay(string id)
        {
            string path = FindReplayFile(id, ".csreplay");
            if (path == null) return Reply.Error(404, "No replay for " + id + ".");
            return new Reply { Body = File.ReadAllBytes(path), ContentType = "application/octet-stream" };
        }

        /// <summary>ID.zip under --replays (a game build with the replay in it), named in Content-Disposition; else 404.</summary>
        Reply GetReplayPack(string id)
        {
            string path = FindReplayFile(id, ".zip");
            if (path == null) return Reply.Error(404, "this server has no game build packed with that replay");
            var reply = new Reply { Body = File.ReadAllBytes(path), ContentType = "application/zip" };
            reply.Headers["Content-Disposition"] = "attachment; filename=\"Replay-" + id + ".zip\"";
            return reply;
        }

        // ---- Problem reports ----

        const int MaxReplayBytes = 1500 * 1024;

        /// <summary>Stores a report (and its attached replay) in memory and, with --reports, as files.</summary>
        Reply Report(Request r)
        {
            string text = r.Str("text") ?? string.Empty;
            if (text.Trim().Length == 0) return Reply.Error(400, "The report has no text.");
            Account from = Authenticate(r.Token);
            int number = reports.Count + 1;
            var stored = (JsonObject)r.Body.DeepClone();
            stored.Remove("replay_b64");
            stored["number"] = number;
            stored["received"] = Now;
            stored["account_id"] = from?.Id ?? 0;
            stored["account"] = from?.Name ?? string.Empty;
            bool replay = false;
            string replayError = null;
            byte[] replayBytes = null;
            string b64 = r.Str("replay_b64");
            if (!string.IsNullOrEmpty(b64))
            {
                try
                {
                    replayBytes = Convert.FromBase64String(b64);
                    if (replayBytes.Length == 0) replayError = "the replay was empty";
                    else if (replayBytes.Length > MaxReplayBytes) replayError = "the replay is over 1.5 MB";
                    else replay = true;
                }
                catch (FormatException)
                {
                    replayError = "the replay was not valid base64";
                }
            }
            stored["replay_bytes"] = replay ? replayBytes.Length : 0;
            reports.Add(stored);
            if (options.ReportsDir.Length > 0)
            {
                Directory.CreateDirectory(options.ReportsDir);
                string stem = Path.Combine(options.ReportsDir, "report-" + number.ToString("D5"));
                File.WriteAllText(stem + ".json", stored.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                if (replay) File.WriteAllBytes(stem + ".csreplay", replayBytes);
            }
            Console.WriteLine("[AccountServer] Report #" + number + " (" + (r.Str("category") ?? "?") + ") from " + (from?.Name ?? "a guest") + (replay ? " with a replay" : ""));
            return Reply.Json(new { ok = true, error = string.Empty, replay, replay_error = replayError ?? string.Empty, number });
        }

        Reply AdminReports() => Reply.Json(new { ok = true, reports });
    }
}
