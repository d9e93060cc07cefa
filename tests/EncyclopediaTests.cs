/*
 * Drives the Encyclopedia overlay the way a player would. Each test boots a Harness on the Game
 * scene and opens the book from a menu. It then clicks buttons by their visible text and reads
 * labels found by USS class. The damage-calculator test sets the calculator's sliders from unit
 * definitions. It then checks the result line against CombatDamage.Apply run directly on a
 * UnitHealth built from the same definitions.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The Encyclopedia: unit cards, search and the damage calculator (issue 23).</summary>
public class EncyclopediaTests
{
    /// <summary>Opens the book from the main menu and returns its overlay.</summary>
    private static VisualElement OpenFromMenu(Harness run)
    {
        // Waits up to 120 frames for the main menu to offer the button. Hud.Button only finds
        // buttons whose element and every parent are displayed.
        run.StepUntil(() => Hud.Button("Encyclopedia") != null, 120);
        Hud.Click(Hud.Button("Encyclopedia"));
        var book = Hud.Root.Q("EncyclopediaOverlay");
        Assert.True(Hud.Shown(book));
        return book;
    }

    /// <summary>The texts of the labels with the class under the element, in order.</summary>
    private static List<string> Cells(VisualElement under, string className)
        => under.Query<Label>(className: className).ToList().Select(l => l.text).ToList();

    /// <summary>
    /// First throws when no definition has the id, so a renamed unit fails here rather than deeper
    /// in a test.
    /// </summary>
    private static UnitDefinition Unit(string id) => UnitCardLibrary.All().First(d => d.id == id);

    [Fact]
    public void AUnitPageBuildsItsCard()
    {
        using var run = new Harness("Game");
        var book = OpenFromMenu(run);
        // The last ScrollView in the overlay is taken as the card column. The card query below is
        // scoped to it, so a card elsewhere in the overlay cannot match.
        var cardColumn = book.Query<ScrollView>().ToList().Last();

        // The numbers are the unit file's: a Biter bites for 5 every 0.8 s at 1.5.
        Hud.Click(Hud.Button("Squishies", book));
        Hud.Click(Hud.Button("Biter", book));
        var biter = cardColumn.Q(className: "hover-card");
        Assert.Equal("Biter", biter.Q<Label>(className: "hover-card-title").text);
        Assert.False(run.Logged("[Encyclopedia] card for"));
        // Cells returns texts in tree order, and index 1 is read from each row, so each row holds
        // a caption before its value. The damage per second is 5 / 0.8 = 6.25.
        Assert.Equal(new[] { "5", "1.5", "6.25/s" }, new[] { Cells(biter, "hc-a-dmg")[1], Cells(biter, "hc-a-range")[1], Cells(biter, "hc-a-dps")[1] });
    }

    [Fact]
    public void SearchFindsAUnitByNameAndOpensItsCard()
    {
        using var run = new Harness("Game");
        var book = OpenFromMenu(run);
        // Setting the field's value filters the list by a partial name, so only matching entries
        // stay visible.
        book.Q<TextField>().value = "snip";
        Assert.Null(Hud.Button("Biter", book));
        // Search results read the name, two spaces, then faction and tier in parentheses; the
        // match must be exact.
        Hud.Click(Hud.Button("Sniper  (Earthlings, tier 1)", book));
        Assert.Equal("Sniper", book.Q<Label>(className: "hover-card-title").text);
    }

    [Fact]
    public void DamageCalculatorDealsWhatTheCombatCodeDeals()
    {
        using var run = new Harness("Game");
        var book = OpenFromMenu(run);
        Hud.Click(Hud.Button("Damage and armor", book));
        // The sliders are read by position: damage, armor, shields, then total hits.
        var sliders = book.Query<SliderInt>().ToList();
        // Kept as a reference and re-read after each slider change, since the label's text is
        // updated in place.
        Label result = book.Query<Label>().ToList().Last(l => l.text.StartsWith("Each hit does"));

        // A Riot Trooper hitting an M.C.L.A.V. five times (through its shields), and a Medic
        // hitting a Behemoth three times (armor above the quarter-damage floor).
        foreach (var (attacker, target, count) in new[] { ("riot_trooper", "mclav", 5), ("medic", "behemoth", 3) })
        {
            AttackProfileDef weapon = Unit(attacker).attack.ground;
            UnitDefinition victim = Unit(target);
            // Slider values are ints, while the expected figures below use the unconverted floats,
            // so the two agree only while these stats are whole numbers.
            sliders[0].value = (int)weapon.damage.amount;
            sliders[1].value = (int)victim.defense.armor;
            sliders[2].value = (int)victim.health.maxShields;
            // Total hits across all attacks: 5 attacks with a hitCount of 2 would set 10.
            sliders[3].value = count * weapon.damage.hitCount;

            var health = new UnitHealth
            {
                Max = fp.FromFloat(victim.health.max), Current = fp.FromFloat(victim.health.max),
                ShieldMax = fp.FromFloat(victim.health.maxShields), ShieldCurrent = fp.FromFloat(victim.health.maxShields),
            };
            for (int i = 0; i < count; i++)
            {
                // Each call is one attack of hitCount hits, so count calls cover the same hits as
                // the slider above.
                CombatDamage.Apply(ref health, fp.FromFloat(weapon.damage.amount), weapon.damage.hitCount, fp.FromFloat(victim.defense.armor));
            }
            // Damage absorbed is the maximum minus what remains. "0.##" with the invariant culture
            // prints 40 or 12.5, matching the label's format.
            string intoShields = (victim.health.maxShields - health.ShieldCurrent.ToFloat()).ToString("0.##", CultureInfo.InvariantCulture);
            string intoHealth = (victim.health.max - health.Current.ToFloat()).ToString("0.##", CultureInfo.InvariantCulture);
            Assert.EndsWith(": " + intoShields + " into shields and " + intoHealth + " into health.", result.text);
        }
        // After the loop the label shows the medic-versus-behemoth case, so the floor note must
        // come from that one.
        Assert.Contains("quarter-damage floor", result.text);
    }

    [Fact]
    public void OpensFromTheInMatchMenu()
    {
        using var run = new Harness("Game");
        MatchEndTests.StartVersusAi(run);
        Assert.True(run.StepUntil(() => Hud.Button("Menu") != null, 600));
        // The main menu being hidden confirms the Encyclopedia button clicked next belongs to the
        // in-match menu.
        Assert.False(Hud.Shown(Hud.Root.Q("MainMenuRoot")));

        Hud.Click(Hud.Button("Menu"));
        Hud.Click(Hud.Button("Encyclopedia"));
        Assert.True(Encyclopedia.IsOpen);
        Assert.True(Hud.Shown(Hud.Root.Q("EncyclopediaOverlay")));
        Hud.Click(Hud.Button("Close", Hud.Root.Q("EncyclopediaOverlay")));

        // Reopening the menu after closing the book checks that the menu still opens other panels.
        Hud.Click(Hud.Button("Menu"));
        Hud.Click(Hud.Button("Settings"));
        Assert.True(SettingsPanel.IsOpen);
    }
}
