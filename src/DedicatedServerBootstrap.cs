/*
 * Reads command-line switches once on Awake to override the default listen port, file paths, match
 * slot, match port range, bind-retry time, ticket secret file, record spool directory and login
 * requirement. It then loads the ticket secret and passes the collected settings to the match
 * directory server. Configure is called before BeginListening, so the server has its files and
 * port range before it starts listening.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Boots the program when it runs as a <b>dedicated</b> (headless) server: reads the file
/// locations, the match port range and the login settings from the command line, loads the
/// account-ticket secret and starts the match directory listening.
/// </summary>
public class DedicatedServerBootstrap : MonoBehaviour
{
    /// <summary>
    /// Assigned in the Unity inspector; Awake uses it unconditionally, so it must be set.
    /// </summary>
    [SerializeField] MatchDirectoryServer matchDirectoryServer;

    void Awake()
    {
        // Default listen port, replaced only by a -port= value that parses as a ushort.
        ushort port = NetworkConstants.Port;

        // Sign-in tickets. Without the file the server still runs, it just does not know the
        // players.
        string ticketFile = "/etc/cyberstrike/secret";
        // Uses the second secret path only when the first is absent and the second exists; a
        // -ticketSecretFile= switch replaces either.
        if (!File.Exists(ticketFile) && File.Exists("/etc/desertstrike/secret"))
            ticketFile = "/etc/desertstrike/secret";
        string drainFile = "/var/lib/cyberstrike/drain";
        string statusFile = "/var/lib/cyberstrike/server_status.json";
        // Control file and slot stay empty unless a switch sets them, and are passed on as they
        // are.
        string controlFile = "";
        string matchSlot = "";
        ushort firstMatchPort = NetworkConstants.MatchPortRangeStart;
        ushort lastMatchPort = NetworkConstants.MatchPortRangeEnd;
        // Stays zero unless -bindretry= parses as a float in invariant culture, so "2.5" reads the
        // same in any locale.
        float bindRetrySeconds = 0f;
        var arguments = Environment.GetCommandLineArgs();
        for (int i = 0; i < arguments.Length; i++)
        {
            // Each argument is matched by prefix, and the value is everything after the "=". Later
            // arguments override earlier ones. Unknown or unparsable ones are skipped without a
            // message, except -matchports.
            if (arguments[i].StartsWith("-drainfile="))
                drainFile = arguments[i].Substring("-drainfile=".Length);
            else if (arguments[i].StartsWith("-statusfile="))
                statusFile = arguments[i].Substring("-statusfile=".Length);
            else if (arguments[i].StartsWith("-controlfile="))
                controlFile = arguments[i].Substring("-controlfile=".Length);
            else if (arguments[i].StartsWith("-slot="))
                matchSlot = arguments[i].Substring("-slot=".Length);
            else if (arguments[i].StartsWith("-bindretry=")
                && float.TryParse(arguments[i].Substring("-bindretry=".Length),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float retrySeconds))
                bindRetrySeconds = retrySeconds;
            else if (arguments[i].StartsWith("-matchports="))
            {
                // For example, "8000-8050" gives the range 8000 to 8050, while "8050-8000" or
                // "8000" keeps the defaults and logs a warning.
                var ports = arguments[i].Substring("-matchports=".Length).Split('-');
                if (ports.Length == 2 && ushort.TryParse(ports[0], out ushort first)
                    && ushort.TryParse(ports[1], out ushort last) && first <= last)
                {
                    firstMatchPort = first;
                    lastMatchPort = last;
                }
                else
                    UnityEngine.Debug.LogWarning(
                        $"[DedicatedServerBootstrap] Ignoring {arguments[i]}: expected "
                        + "-matchports=FIRST-LAST, for example -matchports=8000-8050.");
            }
            else if (arguments[i].StartsWith("-port=")
                && ushort.TryParse(arguments[i].Substring("-port=".Length), out ushort argument))
                port = argument;
            else if (arguments[i].StartsWith("-ticketSecretFile="))
                ticketFile = arguments[i].Substring("-ticketSecretFile=".Length);
            else if (arguments[i].StartsWith("-spooldir="))
                MatchRecordSpool.Directory = arguments[i].Substring("-spooldir=".Length);
            else if (arguments[i] == "-requireLogin")
                AccountTicket.RequireLogin = true;
        }

        // The result only decides whether the enabled message is logged, and startup continues
        // either way; the message reads RequireLogin and the spool directory the loop has just
        // set.
        bool signedIn = AccountTicket.LoadSecret(ticketFile);
        if (signedIn)
            UnityEngine.Debug.Log($"[DedicatedServerBootstrap] Account tickets "
                + $"enabled (login {(AccountTicket.RequireLogin ? "REQUIRED" : "optional")}), "
                + $"match records go to {MatchRecordSpool.Directory}.");

        matchDirectoryServer.Configure(drainFile, controlFile, statusFile, matchSlot,
            firstMatchPort, lastMatchPort);
        matchDirectoryServer.BeginListening(port, bindRetrySeconds);
    }
}
