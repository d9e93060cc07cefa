using System;
using UnityEngine;
using UnityEngine.UIElements;

/// The legal screens: the Terms of Service and the Privacy Policy, shown over
/// the shell menus.
///
/// One full-screen overlay and one panel built from code, styled with the
/// existing menu classes.
///
/// Three entry points:
///   - `ShowDocs`: read-only, for when somebody wants to check what they agreed
///     to, or to read it first behind the updated-terms screen.
///   - `ShowAccept`: the gate. "I accept" records the version the texts came
///     with and lets everything through again.
///   - `ShowDelete`: delete the account. Asks once more, by typing your
///     username, so that a slip between the buttons is not permanent.
public static class LegalUi
{
    /// <summary>
    /// Border and title colour of the normal screens; Danger marks the deletion screens.
    /// </summary>
    private static readonly Color Accent = new Color(0.30f, 0.80f, 1f);
    private static readonly Color Danger = new Color(1f, 0.55f, 0.50f);

    /// One panel over the shell. Every screen is its own overlay, so going
    /// between them is remove one and add the next.
    private static VisualElement MakeOverlay(VisualElement hudRoot, float width, Color border,
        out VisualElement panel)
    {
        VisualElement overlay = new VisualElement();
        overlay.AddToClassList("game-menu-overlay");

        panel = new VisualElement();
        panel.AddToClassList("game-menu-panel");
        panel.style.width = width;
        // Caps the panel at 92% of the overlay's height so it always fits on screen.
        panel.style.maxHeight = new Length(92f, LengthUnit.Percent);
        panel.style.borderTopColor = panel.style.borderLeftColor =
            panel.style.borderRightColor = panel.style.borderBottomColor = border;

        hudRoot.Add(overlay);
        overlay.Add(panel);
        // Each overlay is placed on top, so a screen opened from another one, such as the Terms
        // opened from the updated-terms screen, covers it until it is closed.
        overlay.BringToFront();
        return overlay;
    }

    private static Label Title(string text, Color color)
    {
        Label label = new Label(text);
        label.AddToClassList("game-menu-title");
        label.style.color = color;
        return label;
    }

    private static Label Hint(string text)
    {
        Label label = new Label(text);
        label.AddToClassList("game-menu-hint");
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.fontSize = 13f;
        label.style.marginTop = 6f;
        label.style.marginBottom = 4f;
        return label;
    }

    private static Button MenuButton(string text, Action onClick)
    {
        Button button = new Button(onClick);
        button.text = text;
        button.AddToClassList("game-menu-item");
        return button;
    }

    /// A scrolling text box with a wrapping `Label` inside.
    private static ScrollView TextBox(float height, out Label body)
    {
        ScrollView scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.style.height = height;
        scroll.style.marginTop = 6f;
        scroll.style.marginBottom = 8f;
        scroll.style.backgroundColor = new Color(0.04f, 0.065f, 0.095f, 1f);
        scroll.style.borderTopWidth = scroll.style.borderLeftWidth =
            scroll.style.borderRightWidth = scroll.style.borderBottomWidth = 1f;
        scroll.style.borderTopColor = scroll.style.borderLeftColor =
            scroll.style.borderRightColor = scroll.style.borderBottomColor = new Color(0.12f, 0.19f, 0.26f);

        body = new Label("Loading...");
        // The terms are plain prose; with rich text off a stray '<' stays text.
        body.enableRichText = false;
        body.style.whiteSpace = WhiteSpace.Normal;
        body.style.fontSize = 12f;
        body.style.color = new Color(0.78f, 0.84f, 0.90f);
        body.style.paddingLeft = body.style.paddingRight = 10f;
        body.style.paddingTop = body.style.paddingBottom = 8f;
        scroll.Add(body);
        return scroll;
    }

    /// `privacyFirst` starts the box on the Privacy Policy. Without it the
    /// Terms open first.
    public static void ShowDocs(VisualElement hudRoot, AccountClient account, bool privacyFirst = false)
    {
        if (hudRoot == null || account == null) return;

        VisualElement panel;
        VisualElement overlay = MakeOverlay(hudRoot, 620f, Accent, out panel);

        Label title = Title("Terms of Service", Accent);
        Label body;
        ScrollView scroll = TextBox(380f, out body);

        VisualElement tabs = new VisualElement();
        tabs.style.flexDirection = FlexDirection.Row;
        AccountClient.Legal legal = null;
        Button termsTab = null, privacyTab = null;
        // Both tab buttons are assigned before the first call to pick; calling it any earlier
        // would dereference null.
        Action<bool> pick = privacy =>
        {
            title.text = privacy ? "Privacy Policy" : "Terms of Service";
            body.text = legal == null ? "Could not load the text. Check your connection and try again."
                        : privacy ? legal.Privacy : legal.Terms;
            // An empty text from a server that did answer is told apart from a failed load.
            if (legal != null && string.IsNullOrEmpty(body.text)) body.text = "This server has not published this text yet.";
            termsTab.style.backgroundColor = privacy ? new Color(0.12f, 0.16f, 0.22f, 1f) : new Color(0.15f, 0.45f, 0.65f, 1f);
            privacyTab.style.backgroundColor = privacy ? new Color(0.15f, 0.45f, 0.65f, 1f) : new Color(0.12f, 0.16f, 0.22f, 1f);
            // Switching tabs starts the new text at the top.
            scroll.scrollOffset = Vector2.zero;
        };
        termsTab = MenuButton("Terms of Service", () => pick(false));
        privacyTab = MenuButton("Privacy Policy", () => pick(true));
        termsTab.style.flexGrow = privacyTab.style.flexGrow = 1f;
        tabs.Add(termsTab);
        tabs.Add(privacyTab);

        panel.Add(title);
        panel.Add(tabs);
        panel.Add(scroll);
        panel.Add(MenuButton("Close", () => overlay.RemoveFromHierarchy()));

        // Drawn once straight away. While `legal` is still null this shows the load-failure
        // message until the reply arrives and redraws the panel.
        pick(privacyFirst);
        // If the overlay is closed before the reply, the callback only updates elements that are
        // no longer shown.
        account.GetLegal(l => { legal = l; pick(privacyFirst); });
    }

    /// The updated-terms screen. `accepted` runs once the server has the
    /// acceptance recorded. `leave` runs after logging out, for somebody who
    /// does not accept; `deleted` after the account was deleted.
    public static void ShowAccept(VisualElement hudRoot, AccountClient account, int version,
        Action accepted, Action leave, Action deleted)
    {
        if (hudRoot == null || account == null) return;

        VisualElement panel;
        VisualElement overlay = MakeOverlay(hudRoot, 460f, Accent, out panel);

        Label status = Hint("");

        panel.Add(Title("Updated terms", Accent));
        panel.Add(Hint("The Terms of Service and the Privacy Policy changed. Read them, then accept to keep " +
                       "playing online. If you don't want to accept, you can log out, or delete your account."));
        panel.Add(MenuButton("Read the Terms of Service", () => ShowDocs(hudRoot, account, false)));
        panel.Add(MenuButton("Read the Privacy Policy", () => ShowDocs(hudRoot, account, true)));

        Button accept = null;
        accept = MenuButton("I accept both", () =>
        {
            // Disabled while the request is pending so a double click can't send two acceptances;
            // an error turns it back on and shows the message.
            accept.SetEnabled(false);
            status.text = "Saving...";
            // `version` is the one the screen was opened with, not looked up again, so the
            // acceptance is recorded for the terms version this screen was opened for.
            account.AcceptTerms(version, error =>
            {
                if (error != null) { accept.SetEnabled(true); status.text = error; return; }
                overlay.RemoveFromHierarchy();
                accepted?.Invoke();
            });
        });
        panel.Add(accept);
        panel.Add(status);

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        Button logout = MenuButton("Log out", () =>
        {
            overlay.RemoveFromHierarchy();
            account.Logout();
            leave?.Invoke();
        });
        // The deletion screen sits over this one; only a successful deletion closes this screen as
        // well, and cancelling returns to it.
        Button delete = MenuButton("Delete my account...", () => ShowDelete(hudRoot, account, () =>
        {
            overlay.RemoveFromHierarchy();
            deleted?.Invoke();
        }));
        delete.style.color = Danger;
        logout.style.flexGrow = delete.style.flexGrow = 1f;
        row.Add(logout);
        row.Add(delete);
        panel.Add(row);
    }

    /// Account deletion, for a logged-in player. Typing the username confirms
    /// which account, the password confirms it is the account owner.
    public static void ShowDelete(VisualElement hudRoot, AccountClient account, Action deleted)
    {
        if (hudRoot == null || account == null || !account.LoggedIn) return;
        // A null username becomes empty so the comparison below never gets a null.
        string name = account.Username ?? string.Empty;

        VisualElement panel;
        VisualElement overlay = MakeOverlay(hudRoot, 440f, Danger, out panel);

        panel.Add(Title("Delete your account?", Danger));
        panel.Add(Hint("This removes your login, rating, friends and settings for good. Games you played " +
                       "stay in other players' history under the name \"Deleted player\". This can't be undone."));
        panel.Add(Hint("Type " + name + " to confirm, and enter your password."));

        TextField typed = new TextField { value = string.Empty };
        TextField password = new TextField { value = string.Empty };
        password.isPasswordField = true;
        password.maskChar = '*';
        typed.style.marginTop = 2f;
        password.style.marginTop = 4f;

        Label status = Hint("");
        status.style.color = Danger;

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.marginTop = 6f;
        Button go = null;
        go = MenuButton("Delete forever", () =>
        {
            // Trimmed and case-insensitive, so a stray space or different capitals still count as
            // the right name.
            if (!string.Equals(typed.value.Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                status.text = "Type your username exactly to confirm.";
                return;
            }
            if (password.value.Length == 0) { status.text = "Enter your password."; return; }
            go.SetEnabled(false);
            status.text = "Deleting...";
            // Sends the typed name, not the stored one, so the server sees what the player
            // confirmed.
            account.DeleteAccount(typed.value.Trim(), password.value, error =>
            {
                // The button comes back on only after a failure; after success the whole overlay
                // goes away.
                if (error != null) { go.SetEnabled(true); status.text = error; return; }
                overlay.RemoveFromHierarchy();
                deleted?.Invoke();
            });
        });
        go.style.color = Danger;
        Button cancel = MenuButton("Keep my account", () => overlay.RemoveFromHierarchy());
        cancel.style.flexGrow = go.style.flexGrow = 1f;
        row.Add(cancel);
        row.Add(go);

        panel.Add(typed);
        panel.Add(password);
        panel.Add(status);
        panel.Add(row);
        typed.Focus();
    }
}
