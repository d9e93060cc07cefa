using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// Verifies account tickets sent by joining players: a base64url JSON payload and its
/// HMAC-SHA256 signature (lowercase hex), signed with a shared secret read from a file at
/// server boot. Without a secret, logins stay disabled and everyone plays as a guest.
/// </summary>
public static class AccountTicket
{
    static byte[] secret;

    /// <summary>Whether a match requires signed-in players.</summary>
    public static bool RequireLogin;

    /// <summary>
    /// True only after LoadSecret succeeds.
    /// </summary>
    public static bool Enabled => secret != null;

    // A missing or too-short secret file is not fatal: logins are simply disabled.
    public static bool LoadSecret(string path)
    {
        try
        {
            string text = System.IO.File.ReadAllText(path).Trim();
            // The length is checked after Trim, so surrounding whitespace does not count toward
            // the 32.
            if (text.Length < 32)
            {
                Debug.LogError($"[AccountTicket] Secret in {path} is too short (need 32+ characters) -- logins disabled.");
                return false;
            }

            // The trimmed text's UTF-8 bytes are the HMAC key, and the ticket issuer must use the
            // same bytes.
            secret = Encoding.UTF8.GetBytes(text);
            return true;
        }
        catch (Exception e)
        {
            // Only a warning: logins are optional, so without the file everyone plays as a guest.
            Debug.LogWarning($"[AccountTicket] No secret loaded from {path} ({e.Message}) -- logins disabled, everyone plays as a guest.");
            return false;
        }
    }

    /// <summary>Verifies a ticket of the form "payload.signature" and reads its claims.</summary>
    public static bool TryVerify(string ticket, out TicketClaims claims)
    {
        claims = default;
        if (secret == null || string.IsNullOrEmpty(ticket)) return false;

        int dot = ticket.IndexOf('.');
        // Needs a non-empty payload and a non-empty signature; only the first dot splits them.
        if (dot <= 0 || dot == ticket.Length - 1) return false;
        var b64 = ticket.Substring(0, dot);
        var sig = ticket.Substring(dot + 1);

        byte[] expected;
        using (var hmac = new HMACSHA256(secret))
            expected = hmac.ComputeHash(Encoding.ASCII.GetBytes(b64));
        var expectedHex = BitConverter.ToString(expected).Replace("-", "").ToLowerInvariant();
        // Hex with uppercase letters fails here, because only lowercase is produced.
        if (!ConstantTimeEquals(expectedHex, sig)) return false;

        try
        {
            /* base64url -> standard base64 with padding, as Convert.FromBase64String expects. */
            var std = b64.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of 4. Example: length 10 gets (4 - 2) % 4 = 2 '=' characters, and
            // length 12 gets none.
            std = std.PadRight(std.Length + (4 - std.Length % 4) % 4, '=');
            var payload = JsonUtility.FromJson<Payload>(Encoding.UTF8.GetString(Convert.FromBase64String(std)));
            if (payload == null || payload.a <= 0 || string.IsNullOrEmpty(payload.u)) return false;
            // e is Unix seconds, and a ticket stays valid through its expiry second.
            if (payload.e < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return false; // expired

            claims = new TicketClaims
            {
                AccountId = payload.a,
                Username = payload.u,
                Display = string.IsNullOrEmpty(payload.d) ? payload.u : payload.d,
                PartyCode = payload.p ?? string.Empty,
                PartySize = payload.n,
                QueueMatch = payload.q ?? string.Empty,
                QueueTeam = Mathf.Clamp(payload.t, 0, 1),
                QueueSize = Mathf.Clamp(payload.s, 0, 3),
                Badge = BadgeWire.Pack(
                    payload.km, payload.kt, payload.ks, payload.kp),
                MutedUntil = payload.mu,
            };
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Compares every character of equal-length strings so the time taken does not reveal where
    // a forged signature first differs.
    static bool ConstantTimeEquals(string a, string b)
    {
        // The length may leak through timing, but both lengths are fixed by the hex format.
        if (a.Length != b.Length) return false;
        int diff = 0;
        for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    [Serializable]
    class Payload
    {
        /// <summary>
        /// Field names must match the JSON keys exactly, since JsonUtility maps by name; missing
        /// keys stay 0 or null.
        /// </summary>
        public int a;
        public string u;
        public string d;
        public string p;
        public int n;
        public string q;
        public int t;
        public int s;
        public int km, kt, ks, kp;
        public long mu;
        public long e;
    }
}
