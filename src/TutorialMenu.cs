using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The tutorial's entry point: a Tutorial button in the menu stack under Play
/// that opens the scripted walkthrough (<see cref="TutorialPlan"/>). Built from
/// code into the title-menu stack, like Browse Games. The scene
/// document's MainMenuRoot/MainMenuPanel are the hook.
///
/// Starting a lesson hides the whole title menu via <see cref="HideMenu"/>.
/// </summary>
public class TutorialMenu
{
    /// <summary>False when the document had no menu hook: nothing is built
    /// and the tutorial stays unreachable.</summary>
    public bool Built { get; }

    public Button MenuButton { get; private set; }

    private readonly VisualElement menuRoot;
    private readonly VisualElement mainPanel;
    private readonly VisualElement panel;
    private readonly Action<int> onStart;

    /// <summary>
    /// Both MainMenuRoot and MainMenuPanel must exist, or this returns early and leaves Built
    /// false, MenuButton null and the panel unbuilt.
    /// </summary>
    public TutorialMenu(VisualElement hudRoot, Action<int> onStart)
    {
        this.onStart = onStart;
        menuRoot = hudRoot.Q<VisualElement>("MainMenuRoot");
        mainPanel = hudRoot.Q<VisualElement>("MainMenuPanel");
        if (menuRoot == null || mainPanel == null)
            return;

        var button = new Button(Open) { text = "Tutorial" };
        button.AddToClassList("main-menu-button");
        button.AddToClassList("menu-stack-button");
        MenuButton = button;

        // Goes into the Play column when there is one, or at the end of the main panel if not.
        var column = hudRoot.Q<VisualElement>("MenuColPlay");
        (column ?? mainPanel).Add(button);

        panel = new VisualElement();
        panel.AddToClassList("browse-games-panel");
        panel.style.display = DisplayStyle.None;

        var title = new Label("Tutorial");
        title.AddToClassList("main-menu-title");

        var blurb = new Label(
            "A real match against a recorded opponent. The match stops at each step " +
            "and tells you what to do next. The walkthrough has " + TutorialPlan.StepCount +
            " steps: start at the beginning, or jump to the part you want.");
        blurb.style.whiteSpace = WhiteSpace.Normal;
        blurb.style.marginBottom = 10;
        blurb.style.color = new Color(0.8f, 0.88f, 0.95f);

        panel.Add(title);
        panel.Add(blurb);

        var list = new ScrollView(ScrollViewMode.Vertical);
        list.style.maxHeight = 430;
        list.style.marginBottom = 8;

        // Rows follow TutorialPlan.Options order, and that index is what onStart receives.
        for (int i = 0; i < TutorialPlan.Options.Length; i++)
        {
            // Copies the loop variable so each row's handler keeps its own index and not the value
            // left after the loop.
            int index = i;
            TutorialPlan.Option option = TutorialPlan.Options[i];
            var row = new Button(() =>
            {
                // Hides only this panel and leaves the main panel hidden; closing the rest of the
                // menu is left to onStart, for example through HideMenu.
                panel.style.display = DisplayStyle.None;
                this.onStart(index);
            });
            row.AddToClassList("main-menu-button");
            row.style.height = StyleKeyword.Auto;
            row.style.minHeight = 40;
            row.style.paddingTop = row.style.paddingBottom = 8;
            row.style.paddingLeft = row.style.paddingRight = 12;
            row.style.marginBottom = 6;
            row.style.alignItems = Align.FlexStart;

            var name = new Label((i + 1) + ".  " + option.Title);
            name.style.fontSize = 16;
            name.style.color = new Color(0.86f, 0.92f, 0.98f);
            // The labels skip picking so a press anywhere on the row goes to the row button.
            name.pickingMode = PickingMode.Ignore;
            var hint = new Label(option.Text);
            hint.style.fontSize = 12;
            hint.style.color = new Color(0.62f, 0.72f, 0.82f);
            hint.style.whiteSpace = WhiteSpace.Normal;
            hint.style.unityTextAlign = TextAnchor.UpperLeft;
            hint.pickingMode = PickingMode.Ignore;

            row.Add(name);
            row.Add(hint);
            list.Add(row);
        }

        panel.Add(list);

        var back = new Button(Close) { text = "Back" };
        back.AddToClassList("main-menu-button");
        panel.Add(back);

        menuRoot.Add(panel);
        Built = true;
    }

    /// <summary>
    /// Public entry for code outside the button. It assumes Built, because mainPanel and panel are
    /// null when the hook was missing.
    /// </summary>
    public void OpenPanel()
    {
        Open();
    }

    private void Open()
    {
        mainPanel.style.display = DisplayStyle.None;   // main menu buttons hide
        panel.style.display = DisplayStyle.Flex;       // tutorial menu appears
    }

    private void Close()
    {
        panel.style.display = DisplayStyle.None;
        mainPanel.style.display = DisplayStyle.Flex;
    }

    /// <summary>Hide the whole title menu (used when a lesson starts).</summary>
    public void HideMenu()
    {
        // Checked because HideMenu may be called even when the hook was missing.
        if (menuRoot != null)
            menuRoot.style.display = DisplayStyle.None;
    }
}
