using UnityEngine;
using UnityEngine.UIElements;

// Names the player who comes off the deck next, floating just above that coin so whoever is
// about to play can see whose turn it is. One label per team, coloured by team.
public class CoinNameTags
{
    /// <summary>
    /// Kept apart from CommsPanel's team colours on purpose, so changing one palette leaves the
    /// other as it is.
    /// </summary>
    private static readonly Color TeamAColor = new Color(1f, 0.42f, 0.38f);
    private static readonly Color TeamBColor = new Color(0.45f, 0.74f, 1f);

    private readonly UnityEngine.UIElements.VisualElement layer;
    // One per team - a team has a single player on deck at a time, so two labels are all
    // the state there is to track.
    private readonly Label[] tags = new Label[2];

    public CoinNameTags(UnityEngine.UIElements.VisualElement hudRoot)
    {
        layer = new UnityEngine.UIElements.VisualElement { pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0;
        // Behind the rest of the HUD, but stretched over the whole screen area.
        hudRoot.Insert(0, layer);

        // Team 0 gets the first colour and team 1 the second, matching the team index passed to
        // TryGetOnDeck in Update.
        for (int team = 0; team < 2; team++)
            tags[team] = MakeTag(team == 0 ? TeamAColor : TeamBColor);
    }

    private Label MakeTag(Color color)
    {
        // Rich text off so a player name cannot inject markup tags into the label.
        var tag = new Label { pickingMode = PickingMode.Ignore, enableRichText = false };
        tag.style.position = Position.Absolute;
        // maxWidth, not width: a long name clips at the cap instead of stretching a pill across
        // the screen, and a short one takes only the room it needs.
        tag.style.maxWidth = 170;
        // NoWrap, Hidden and Ellipsis only work together: without all three a long name wraps or
        // spills past maxWidth instead of ending in "...".
        tag.style.whiteSpace = UnityEngine.UIElements.WhiteSpace.NoWrap;
        tag.style.overflow = Overflow.Hidden;
        tag.style.textOverflow = TextOverflow.Ellipsis;
        tag.style.unityTextAlign = TextAnchor.MiddleCenter;
        tag.style.unityFontStyleAndWeight = FontStyle.Bold;
        tag.style.fontSize = 11;
        tag.style.letterSpacing = 1.2f;
        tag.style.color = color;
        tag.style.backgroundColor = new Color(0.04f, 0.07f, 0.11f, 0.82f);
        tag.style.borderTopWidth = tag.style.borderBottomWidth =
            tag.style.borderLeftWidth = tag.style.borderRightWidth = 1;
        tag.style.borderTopColor = tag.style.borderBottomColor =
            tag.style.borderLeftColor = tag.style.borderRightColor = new Color(color.r, color.g, color.b, 0.7f);
        tag.style.borderTopLeftRadius = tag.style.borderTopRightRadius = tag.style.borderBottomLeftRadius =
            tag.style.borderBottomRightRadius = 3;
        tag.style.marginTop = tag.style.marginBottom = tag.style.marginLeft = tag.style.marginRight = 0;
        tag.style.paddingTop = tag.style.paddingBottom = 1;
        tag.style.paddingLeft = tag.style.paddingRight = 8;
        // Centred horizontally on the projected point, with its bottom edge resting on it.
        tag.style.translate = new Translate(new Length(-50, LengthUnit.Percent), new Length(-100, LengthUnit.Percent));
        // Hidden until the first Update finds a coin on deck, so no empty pill shows at the
        // layer's origin.
        tag.style.display = DisplayStyle.None;
        layer.Add(tag);
        return tag;
    }

    // Runs every frame the playfield is up. Hidden while a team has no coin on deck or that
    // coin has all but faded out.
    public void Update(UnityEngine.Camera camera, BaseCoins coins, LockstepClient client)
    {
        for (int team = 0; team < 2; team++)
        {
            Label tag = tags[team];
            // A layer with no panel cannot map screen points, so the tag stays hidden until the
            // HUD is attached. Below 0.02 the coin is nearly invisible, and a label there would
            // float over nothing.
            if (camera == null || coins == null || client == null || layer.panel == null
                || !coins.TryGetOnDeck(team, out int player, out Vector3 deckWorld, out float deckAmount)
                || deckAmount <= 0.02f)
            {
                tag.style.display = DisplayStyle.None;
                continue;
            }

            Vector3 screen = camera.WorldToScreenPoint(deckWorld);
            // Behind the camera a screen point has no meaningful place in this layer's space.
            if (screen.z <= 0f)
            {
                tag.style.display = DisplayStyle.None;
                continue;
            }

            // ScreenToPanel takes a top-left origin - WorldToScreenPoint's is bottom-left, so
            // the vertical coordinate flips against the screen's height.
            Vector2 onLayer = RuntimePanelUtils.ScreenToPanel(layer.panel,
                new Vector2(screen.x, Screen.height - screen.y));

            // Text is set every frame because the player on deck changes between turns.
            tag.text = client.NameOfPlayer(player);
            tag.style.display = DisplayStyle.Flex;
            tag.style.left = onLayer.x;
            tag.style.top = onLayer.y;
            // Fades with the coin rather than switching on and off with it.
            tag.style.opacity = deckAmount;
        }
    }
}
