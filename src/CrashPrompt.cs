using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The reaction to the game closing unexpectedly: the report left behind by the crash is shown to the
/// player, who can read it and send it, or choose to have such reports always sent from then on.
/// </summary>
public static class CrashPrompt {
    private static bool handled;

    public static void Show(VisualElement hudRoot) {
        // Runs at most once per session, and only when there is a non-empty report and somewhere
        // to show it.
        if (handled || hudRoot == null || string.IsNullOrEmpty(CrashReporter.PendingReport)) return;
        handled = true;
        var report = CrashReporter.PendingReport;
        // Taken up front: whatever happens next, it is not to be offered again.
        CrashReporter.Clear();

        // With always-send on, the report goes out with no prompt and no feedback on whether it
        // arrived.
        if (CrashReporter.AlwaysSend) { Send(report); return; }

        var overlay = new VisualElement();
        overlay.AddToClassList("game-menu-overlay");
        var panel = new VisualElement();
        panel.AddToClassList("game-menu-panel");
        panel.style.width = 460;

        var title = new Label("CyberStrike closed unexpectedly");
        title.AddToClassList("game-menu-title");
        title.style.fontSize = 18;

        var explain = new Label("Send the details below so the problem can be fixed. They hold your "
            + "game version, your computer's basic specs and the last few error lines. They never "
            + "hold your password, your account name or chat. Read them first if you like.");
        explain.AddToClassList("game-menu-hint");
        explain.style.whiteSpace = WhiteSpace.Normal;
        explain.style.marginTop = 6;

        var details = new ScrollView(ScrollViewMode.Vertical);
        details.style.height = 150;
        details.style.marginTop = 8; details.style.marginBottom = 8;
        details.style.backgroundColor = new Color(0.04f, 0.065f, 0.095f, 1f);
        details.style.borderTopWidth = details.style.borderBottomWidth = details.style.borderLeftWidth = details.style.borderRightWidth = 1;
        details.style.borderTopColor = details.style.borderBottomColor = details.style.borderLeftColor = details.style.borderRightColor = new Color(0.12f, 0.19f, 0.26f);
        var text = new Label(report);
        text.style.whiteSpace = WhiteSpace.Normal;
        text.style.fontSize = 11;
        text.style.color = new Color(0.62f, 0.69f, 0.76f);
        text.style.paddingLeft = text.style.paddingRight = 6;
        text.style.paddingTop = text.style.paddingBottom = 4;
        details.Add(text);

        var always = new Toggle("Always send crash reports") { value = false };
        always.style.marginBottom = 6;

        var status = new Label("");
        status.AddToClassList("game-menu-hint");
        status.style.whiteSpace = WhiteSpace.Normal;

        var buttons = new VisualElement();
        buttons.style.flexDirection = FlexDirection.Row;
        var declineButton = new Button(() => Finish(overlay, always.value, false)) { text = "Don't send" };
        declineButton.AddToClassList("game-menu-item"); declineButton.style.flexGrow = 1;
        // Declared before the lambda so the click handler can disable its own button; it is set
        // just after construction.
        Button sendButton = null;
        var go = new Button(() => {
            // Disabled so repeated clicks cannot send the same report twice while a request is in
            // flight.
            sendButton.SetEnabled(false);
            status.text = "Sending...";
            Send(report, (ok) => {
                status.text = ok ? "Thank you -- the report was sent." : "The report could not be sent. It will not be offered again.";
                // A failed send leaves the always-send setting unchanged, so the next crash is
                // still offered.
                if (ok) CrashReporter.AlwaysSend = always.value;   // remembered once a send has really gone through
                // After a moment so it can be read before the prompt goes.
                overlay.schedule.Execute(() => { overlay.style.display = DisplayStyle.None; }).StartingIn(ok ? 1200 : 2500);
            });
        }) { text = "Send report" };
        sendButton = go; go.AddToClassList("game-menu-item"); go.style.flexGrow = 1;
        buttons.Add(declineButton); buttons.Add(sendButton);

        panel.Add(title); panel.Add(explain); panel.Add(details); panel.Add(always); panel.Add(status); panel.Add(buttons);
        overlay.Add(panel);
        hudRoot.Add(overlay);
        overlay.BringToFront();
    }

    // "Always send" only takes effect once a send has really gone through, so a failed attempt still
    // results in the next crash being offered again rather than silently lost.
    private static void Finish(VisualElement overlay, bool alwaysSend, bool sent) {
        // The decline button always passes sent as false, so declining never turns always-send on.
        if (alwaysSend && sent) CrashReporter.AlwaysSend = true;
        overlay.style.display = DisplayStyle.None;
    }

    private static void Send(string report, Action<bool> done = null) {
        var acct = UnityEngine.Object.FindAnyObjectByType<AccountClient>();
        // With no account client in the scene the send counts as failed straight away.
        if (acct == null) { done?.Invoke(false); return; }
        // The JSON is built by hand, so the report text must go through ReportForm.Esc; the other
        // fields are fixed, with this build's protocol given as the protocol number.
        var body = "{" + string.Format("\"category\":\"crash\",\"text\":\"{0}\",\"game_id\":\"\",\"protocol\":{1},\"race\":\"\",\"team\":\"\",\"seconds\":0,\"result\":\"crash\",\"name\":\"\"",
            ReportForm.Esc(report), GameVersion.Protocol) + "}";
        // Only status 200 counts as success; any other code is reported as a failure.
        acct.Call("POST", "/api/report", body, (code, _) => done?.Invoke(code == 200));
    }
}
