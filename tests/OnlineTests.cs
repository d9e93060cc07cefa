/*
 * Drives the Game scene's Play Online flow against an account server started on fixed test ports.
 * The server keeps its files in a fresh temporary folder. The abstract base class creates that
 * folder and the shared ticket secret, starts the server and points the static
 * AccountClient.BaseUrl at it. Dispose undoes each of those steps. Tests act as the local player
 * through Hud clicks and text fields, and step the Harness until a label, a button or a log line
 * appears. The base class's Register, Post and Poll helpers play a second player by calling the
 * HTTP API directly, with that player's bearer token.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>Play Online against the account server stand-in and the dedicated directory (scene Game).</summary>
public class OnlineTests : AccountServerTests
{
    /// <summary>
    /// The account server is given DirectoryPort in its options, and StartDirectory listens on that
    /// same port, so the two sides meet only if both use this constant.
    /// </summary>
    const int AccountPort = 47200;
    const int DirectoryPort = 47180;

    public OnlineTests() : base(AccountPort, DirectoryPort)
    {
    }

    static void Type(string field, string text) => Hud.Root.Q<TextField>(field).value = text;

    static string LabelText(string name) => Hud.Root.Q<Label>(name).text;

    /// <summary>Opens Play Online from the main menu.</summary>
    static Harness PlayOnline()
    {
        var run = new Harness("Game");
        run.StepUntil(() => Hud.Button("Play Online") != null, 120);
        Hud.Click(Hud.Button("Play Online"));
        return run;
    }

    /// <summary>Logs in through the Play Online screen's login panel.</summary>
    static void LogIn(Harness run, string name, string password)
    {
        Hud.Click(Hud.Root.Q<Button>("AccountButton"));
        Type("LoginUserField", name);
        Type("LoginPasswordField", password);
        Hud.Click(Hud.Root.Q<Button>("LoginButton"));
    }

    [Fact]
    public void PlayOnlineRegistersRefusesAWrongPasswordAndShowsTheStats()
    {
        using var run = PlayOnline();
        Hud.Click(Hud.Root.Q<Button>("AccountButton"));
        Type("LoginUserField", "alice");
        Type("LoginPasswordField", "right-pass");
        Type("LoginEmailField", "alice@mail.test");
        Hud.Root.Q<Toggle>("LoginTermsToggle").value = true;
        Hud.Root.Q<Toggle>("LoginPrivacyToggle").value = true;
        Hud.Click(Hud.Root.Q<Button>("RegisterButton"));
        // Registration counts as done once the account label shows a zero record. On a timeout the
        // message carries both the account and login status labels, to show which one failed.
        Assert.True(run.StepUntil(() => LabelText("AccountLabel").Contains("0W 0L"), 600), LabelText("AccountLabel") + " / " + LabelText("LoginStatusLabel"));

        // A click on the account button while logged in leaves the guest label. So the
        // wrong-password login that follows starts from a logged-out state.
        Hud.Click(Hud.Root.Q<Button>("AccountButton"));
        Assert.Equal("Playing as guest (no stats are kept)", LabelText("AccountLabel"));
        LogIn(run, "alice", "wrong-pass");
        Assert.True(run.StepUntil(() => LabelText("LoginStatusLabel") == "Wrong username or password.", 600), LabelText("LoginStatusLabel"));
        // Only the password is retyped; the username typed by LogIn is still in its field.
        Type("LoginPasswordField", "right-pass");
        Hud.Click(Hud.Root.Q<Button>("LoginButton"));
        Assert.True(run.StepUntil(() => LabelText("AccountLabel").StartsWith("alice  --  0W 0L"), 600), LabelText("AccountLabel"));
    }

    [Fact]
    public void UpdatedTermsAreAcceptedFromThePlayOnlineScreenAndTheNextRunRestoresTheSession()
    {
        Register("bob");
        // Register sends legal_version 1, so raising the server's version to 2 makes the login
        // below ask for acceptance before it completes.
        Post("/admin/legal", "{\"version\":2}");
        using var run = PlayOnline();
        LogIn(run, "bob", "secret-pass");
        Assert.True(run.StepUntil(() => Hud.Button("I accept both") != null, 600), string.Join("\n", run.Log.TakeLast(10)));
        Hud.Click(Hud.Button("I accept both"));
        Assert.True(run.StepUntil(() => run.Logged("[AccountClient] Accepted terms version 2"), 600));

        // The next run reads the saved session and checks it with the server.
        UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("Game");
        Assert.True(run.StepUntil(() => run.Logged("[AccountClient] Session restored for bob"), 600));
        Assert.True(UnityEngine.Object.FindAnyObjectByType<AccountClient>().LoggedIn);
    }

    [Fact]
    public void ATicketFromTheAccountServerVerifiesWithTheDedicatedServersSecret()
    {
        Register("carol");
        using var run = new Harness("Game");
        var account = UnityEngine.Object.FindAnyObjectByType<AccountClient>();
        // The error starts non-null so the wait only ends when the login callback reports null,
        // which means success. A failure message becomes the assertion text.
        string error = "no answer";
        account.Login("carol", "secret-pass", e => error = e);
        Assert.True(run.StepUntil(() => error == null, 600), error);
        string ticket = null;
        // The callback stores the error text when no ticket comes back, so the wait also ends on
        // failure. TryVerify below then fails with that text shown.
        account.GetTicket("127.0.0.1", (t, e) => ticket = t ?? e);
        Assert.True(run.StepUntil(() => ticket != null, 600));

        // Loading the same secret file that the account server signs with lets this side check the
        // ticket offline.
        Assert.True(AccountTicket.LoadSecret(secretFile));
        Assert.True(AccountTicket.TryVerify(ticket, out TicketClaims claims), ticket);
        Assert.Equal("carol", claims.Username);
        // Changing the last character makes a tampered ticket that always differs. A ticket ending
        // in "0" gets "1"; any other ending gets "0". Verification must then fail.
        Assert.False(AccountTicket.TryVerify(ticket.Substring(0, ticket.Length - 1) + (ticket.EndsWith("0") ? "1" : "0"), out _));
    }

    /// <summary>The dedicated directory on this machine, as the Server scene starts it, with its files in the test folder.</summary>
    MatchDirectoryServer StartDirectory()
    {
        // The directory runs in-process as a new GameObject. Its drain, control and status files
        // all live inside the per-test folder, so Dispose removes them.
        var directory = new GameObject("DedicatedServer").AddComponent<MatchDirectoryServer>();
        directory.Configure(Path.Combine(folder, "drain"), Path.Combine(folder, "control"), Path.Combine(folder, "status.json"), "", 47181, 47183);
        directory.BeginListening(DirectoryPort, 0f);
        return directory;
    }

    [Fact]
    public void PlayOnlineCreatesAGameTheDirectoryRunsOnItsRangeAndTheDrainFileStopsNewOnes()
    {
        // The directory starts after the Play Online screen opens. The browser's Selected becoming
        // non-null is what shows the directory was found.
        using var run = PlayOnline();
        var directory = StartDirectory();
        var client = UnityEngine.Object.FindAnyObjectByType<LockstepClient>();
        Assert.True(run.StepUntil(() => UnityEngine.Object.FindAnyObjectByType<ServerBrowser>().Selected != null, 300));
        Hud.Click(Hud.Button("Create"));
        Assert.True(run.StepUntil(() => client.PlayerId != 255, 600), string.Join("\n", run.Log.TakeLast(15)));
        // The first game is expected on 47181, the first of the two ports given to Configure.
        Assert.True(run.Logged("port=47181"));
        // The status file is polled until it reports one game with one player, the creator.
        Assert.True(run.StepUntil(() => File.ReadAllText(Path.Combine(folder, "status.json")).Contains("\"games\":1,\"players\":1"), 600));

        // An empty drain file is enough to switch the directory to Draining. Only the file's
        // existence is tested here, not its contents.
        File.WriteAllText(Path.Combine(folder, "drain"), "");
        Assert.True(run.StepUntil(() => directory.Draining, 600));
        var directoryClient = UnityEngine.Object.FindAnyObjectByType<MatchDirectoryClient>();
        string refused = null;
        // Each step, if the directory client is idle, it requests another game. Whichever callback
        // fires first fills refused, with "created" plus the port on success or the server's
        // message on refusal. The assertion below checks the directory's log line, not this
        // string.
        Assert.True(run.StepUntil(() =>
        {
            if (!directoryClient.IsBusy)
            {
                directoryClient.CreateGame("127.0.0.1", "Second", 1, port => refused = "created " + port, message => refused = message);
            }
            return refused != null;
        }, 1200), string.Join("\n", run.Log.TakeLast(15)));
        Assert.True(run.Logged("Draining: refused CreateGame 'Second'"), refused);
    }

    [Fact]
    public void ALoginRequiredServerRefusesAGuest()
    {
        using var run = PlayOnline();
        // No login happens in this test, so the client joins as a guest against a directory that
        // needs a ticket signed with this secret.
        AccountTicket.LoadSecret(secretFile);
        AccountTicket.RequireLogin = true;
        StartDirectory();
        Assert.True(run.StepUntil(() => UnityEngine.Object.FindAnyObjectByType<ServerBrowser>().Selected != null, 300));
        Hud.Click(Hud.Button("Create"));
        Assert.True(run.StepUntil(() => run.Logged("[LockstepClient] The server refused this join: LoginRequired"), 600), string.Join("\n", run.Log.TakeLast(15)));
    }

    [Fact]
    public void AFriendRequestFromAnotherPlayerIsAcceptedInTheSidebar()
    {
        string bob = Register("bob");
        Register("alice");
        using var run = PlayOnline();
        LogIn(run, "alice", "secret-pass");
        Assert.True(run.StepUntil(() => run.Logged("Login ok"), 600));
        // This request uses the other player's token. The local, logged-in player should then
        // receive the request through its sidebar.
        Assert.Contains("\"ok\":true", Post("/api/friends/add", "{\"username\":\"alice\"}", bob));

        Assert.True(run.StepUntil(() => Hud.Button("Accept") != null, 1200), string.Join("\n", run.Log.TakeLast(15)));
        Hud.Click(Hud.Button("Accept"));
        // The other player's poll only lists the local player by name after the sidebar's Accept
        // has gone through the server.
        Assert.True(run.StepUntil(() => Poll(bob).Contains("\"name\":\"alice\""), 600), Poll(bob));
    }

    [Fact]
    public void TheLadderListsBothPlayersOfTheDirectorysMatchRecords()
    {
        Register("alice");
        Register("bob");
        // The spool directory is static, so it is redirected only while the records are written
        // and restored in finally. The target matches the MatchesDir given to the account server,
        // which is where it reads match records.
        string spool = MatchRecordSpool.Directory;
        MatchRecordSpool.Directory = Path.Combine(folder, "spool");
        try
        {
            for (int game = 0; game < 5; game++)
            {
                // WinnerTeam alternates by game % 2. Games 0, 2 and 4 go to team 0, so the player
                // on team 0 ends with 3W 2L, as asserted after login.
                var record = new MatchRecord { MatchId = "m" + game, Started = true, Finished = true, WinnerTeam = game % 2, PlayersPerTeam = 1, Protocol = GameVersion.Protocol };
                record.Players.Add(new PlayerRecord { Slot = 0, Team = 0, AccountId = 1, Username = "alice" });
                record.Players.Add(new PlayerRecord { Slot = 3, Team = 1, AccountId = 2, Username = "bob" });
                MatchRecordSpool.Write(record);
            }
        }
        finally
        {
            MatchRecordSpool.Directory = spool;
        }

        using var run = PlayOnline();
        LogIn(run, "alice", "secret-pass");
        Assert.True(run.StepUntil(() => LabelText("AccountLabel").Contains("3W 2L"), 600), LabelText("AccountLabel"));
        Hud.Click(Hud.Root.Q<Button>("LadderButton"));
        Hud.Click(Hud.Root.Q<Button>("LadderTab1"));
        var rows = Hud.Root.Q<ScrollView>("LadderScroll");
        // The ladder loads asynchronously, so the test waits until exactly two labels carry the
        // ladder-name class. Their order is then checked to match the wins.
        Assert.True(run.StepUntil(() => rows.Query<Label>().ToList().Count(l => l.ClassListContains("ladder-name")) == 2, 600), LabelText("LadderStatusLabel"));
        var names = rows.Query<Label>().ToList().Where(l => l.ClassListContains("ladder-name")).Select(l => l.text).ToArray();
        Assert.Equal(new[] { "alice", "bob" }, names);
    }
}

/// <summary>The account server stand-in on the test's ports with its files in a test folder, and another
/// player's game talking to it straight.</summary>
public abstract class AccountServerTests : IDisposable
{
    /// <summary>
    /// A GUID in the folder name gives each test instance its own directory. xUnit builds a new
    /// instance per test.
    /// </summary>
    protected readonly string folder = Path.Combine(Path.GetTempPath(), "online-tests-" + Guid.NewGuid().ToString("N"));
    protected readonly string secretFile;
    protected readonly AccountServer.Server accounts;

    protected AccountServerTests(int accountPort, int directoryPort)
    {
        Directory.CreateDirectory(folder);
        secretFile = Path.Combine(folder, "secret");
        // The secret file is written before the server starts, so the server and
        // AccountTicket.LoadSecret read the same 40-character key.
        File.WriteAllText(secretFile, new string('k', 40));
        accounts = AccountServer.Server.Start(new AccountServer.Options
        {
            Port = accountPort,
            TicketSecretFile = secretFile,
            DirectoryPort = directoryPort,
            MatchesDir = Path.Combine(folder, "spool"),
        });
        // The game's AccountClient talks to whatever BaseUrl is set statically. Dispose resets it
        // to null so later tests do not reach a stopped server.
        AccountClient.BaseUrl = accounts.BaseUrl;
    }

    public virtual void Dispose()
    {
        AccountClient.BaseUrl = null;
        // AccountTicket keeps its loaded secret in a private static field, so it is cleared by
        // reflection. Otherwise a secret loaded by one test would still be in place for the next.
        typeof(AccountTicket).GetField("secret", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        accounts.Stop();
        Directory.Delete(folder, true);
    }

    /// <summary>Another player, talking to the account server straight (as their own game would).</summary>
    protected string Post(string path, string json, string token = null)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, accounts.BaseUrl + path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        if (token != null)
        {
            request.Headers.Add("Authorization", "Bearer " + token);
        }
        // The request is sent synchronously and the body is returned whatever the status code.
        // Callers check the JSON, such as "ok":true, rather than the HTTP status.
        return http.Send(request).Content.ReadAsStringAsync().Result;
    }

    /// <summary>What the other player's poll returns.</summary>
    protected string Poll(string token)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
        return http.GetStringAsync(accounts.BaseUrl + "/api/poll").Result;
    }

    /// <summary>Registers an account as another player's game does; returns its session token.</summary>
    protected string Register(string name)
    {
        // Every account gets the same password, which the tests reuse to log in. It also gets
        // legal version 1, which the terms test raises past.
        string reply = Post("/api/register", "{\"username\":\"" + name + "\",\"password\":\"secret-pass\",\"email\":\"" + name + "@mail.test\",\"legal_version\":1}");
        // Reading the token property throws if the server replied without one, so a failed
        // registration stops the test here.
        return System.Text.Json.JsonDocument.Parse(reply).RootElement.GetProperty("token").GetString();
    }
}
