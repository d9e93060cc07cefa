using Unity.Entities;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// What a player sees when their online match loses its host: the host closed the game, or the
/// connection dropped partway through.
///
/// The player is told plainly why the match stopped, so a closed connection is not mistaken for
/// losing the match, and is offered the usual ways of dealing with it: back to the lobby, or just
/// carry on watching from here.
/// </summary>
public class ConnectionLostScreen {
    private static readonly Color Accent = new Color(1f, 0.6f, 0.54f);

    private readonly VisualElement overlay;
    private readonly Label message;
    private readonly Label banner;
    private bool shown;
    private EntityQuery matchQuery;
    private World queryWorld;

    public ConnectionLostScreen(VisualElement hudRoot) {
        overlay = new VisualElement();
        overlay.AddToClassList("game-menu-overlay");
        var panel = new VisualElement();
        panel.AddToClassList("game-menu-panel");
        panel.style.width = 400;
        panel.style.borderBottomColor = panel.style.borderLeftColor = panel.style.borderTopColor = panel.style.borderRightColor = Accent;

        var title = new Label("CONNECTION LOST");
        title.AddToClassList("game-menu-title");
        title.style.color = Accent;

        message = new Label("");
        message.AddToClassList("game-menu-hint");
        message.style.whiteSpace = WhiteSpace.Normal;
        message.style.unityTextAlign = TextAnchor.MiddleCenter;
        message.style.fontSize = 14;
        message.style.marginTop = 6;
        message.style.marginBottom = 10;

        var toLobby = new Button(() => MatchSession.ReturnToMenu()) { text = "Return to Lobby" };
        toLobby.AddToClassList("game-menu-item");
        var stay = new Button(Hide) { text = "Look around" };
        stay.AddToClassList("game-menu-item");

        panel.Add(title);
        panel.Add(message);
        panel.Add(toLobby);
        panel.Add(stay);
        overlay.Add(panel);
        overlay.style.display = DisplayStyle.None;

        // Once you choose to stay, the title settles to a quiet banner so play can be watched.
        // A root-level bar that doesn't eat clicks.
        banner = new Label("CONNECTION LOST  -  the match has ended");
        // Ignoring picking lets clicks pass through the banner to whatever is beneath it while
        // play is watched.
        banner.pickingMode = PickingMode.Ignore;
        banner.style.position = Position.Absolute;
        banner.style.top = 10; banner.style.left = new Length(50, LengthUnit.Percent);
        // Left at 50% plus a -50% translate centres the banner on its own width, which depends on
        // the text.
        banner.style.translate = new Translate(new Length(-50, LengthUnit.Percent), 0);
        banner.style.paddingLeft = banner.style.paddingRight = 12;
        banner.style.paddingTop = banner.style.paddingBottom = 4;
        banner.style.color = new Color(1f, 0.7f, 0.66f);
        banner.style.backgroundColor = new Color(0.16f, 0.05f, 0.04f, 0.94f);
        banner.style.borderBottomWidth = banner.style.borderLeftWidth = banner.style.borderRightWidth = banner.style.borderTopWidth = 1;
        banner.style.borderBottomColor = banner.style.borderLeftColor = banner.style.borderRightColor = banner.style.borderTopColor = new Color(0.69f, 0.28f, 0.25f);
        banner.style.borderBottomLeftRadius = banner.style.borderBottomRightRadius = banner.style.borderTopLeftRadius = banner.style.borderTopRightRadius = 4;
        banner.style.display = DisplayStyle.None;

        hudRoot.Add(overlay);
        hudRoot.Add(banner);
    }

    public void Update(LockstepClient client) {
        // The shown flag makes this a one-time reaction: after the first loss it never reappears,
        // even after Look around.
        if (client == null || !client.ConnectionLost || shown) return;
        // When the match has already reached its own ending, what follows is simply leaving the
        // room, so no warning about a lost connection is shown.
        if (MatchIsOver()) return;
        shown = true;
        Sfx.Play(SoundId.ConnectionLost);
        // An empty or missing server name falls back to a generic wording.
        var host = string.IsNullOrEmpty(MatchSession.OnlineServerName) ? "The server" : MatchSession.OnlineServerName;
        message.text = client.ViaServer
            ? host + " closed this match (everyone else left, or it ran too long)."
            : "The host left, so this match has ended.";
        overlay.style.display = DisplayStyle.Flex;
        overlay.BringToFront();
    }

    // True once the match state reports the match as over, which means what follows is simply
    // leaving the finished room.
    private bool MatchIsOver() {
        var w = World.DefaultGameObjectInjectionWorld;
        if (w == null || !w.IsCreated) return false;
        // The query belongs to one world; it is rebuilt whenever the default world is replaced,
        // since a query from an earlier world cannot be used.
        if (queryWorld != w) { matchQuery = w.EntityManager.CreateEntityQuery(typeof(MatchState)); queryWorld = w; }
        // With no MatchState entity the match counts as not over, so GetSingleton is only reached
        // when at least one exists.
        return !matchQuery.IsEmptyIgnoreFilter && matchQuery.GetSingleton<MatchState>().MatchOver;
    }

    private void Hide() {
        // "Stay" means watch on from here: the overlay comes down and the top of the screen keeps an
        // unmistakable reminder that the match is over.
        overlay.style.display = DisplayStyle.None;
        banner.style.display = DisplayStyle.Flex;
    }
}
