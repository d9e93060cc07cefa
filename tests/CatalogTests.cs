using System;
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Xunit;

/// <summary>The unit catalog the Game scene bakes from Resources/Units and races.json.</summary>
public class CatalogTests
{
    private static DynamicBuffer<T> Catalog<T>() where T : unmanaged, IBufferElementData
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        return em.GetBuffer<T>(em.CreateEntityQuery(typeof(UnitCatalogEntry)).GetSingletonEntity());
    }

    internal static int IndexOf(string displayName)
    {
        var entries = Catalog<UnitCatalogEntry>();
        for (int i = 0; i < entries.Length; i++)
        {
            if (entries[i].DisplayName.ToString() == displayName) return i;
        }
        throw new ArgumentException(displayName);
    }

    [Fact]
    public void GameSceneBakesEveryUnitFileAndReadsTheRaces()
    {
        using var run = new Harness("Game");
        int files = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(typeof(UnitDefinition).Assembly.Location), "Resources", "Units"), "*.json").Length;

        Assert.True(run.Logged($"[UnitCatalog] scanning Resources/Units -- found {files} JSON file(s)"));
        Assert.DoesNotContain(run.Log, l => l.Contains("REJECTED") || l.Contains("missing") || l.Contains("not found"));
        Assert.Equal(files, Catalog<UnitCatalogEntry>().Length);
        Assert.Equal(files, Catalog<UnitStatOverride>().Length);
        var races = RaceCatalog.All;
        Assert.Equal(new[] { "earthlings", "squishies" }, races.Where(r => r.implemented).Select(r => r.id));
        Assert.Equal(1, Catalog<UnitCatalogEntry>()[IndexOf("Biter")].Race);
        Assert.NotNull(RaceCatalog.Icon("squishies"));
    }

    [Fact]
    public void RiotTrooperRowsReadAsItsUnitFileGivesThem()
    {
        using var run = new Harness("Game");
        int index = IndexOf("Riot Trooper");

        UnitCatalogEntry entry = Catalog<UnitCatalogEntry>()[index];
        Assert.Equal(("RiotTrooper", 0, 1, 0, 40f, false),
            (entry.IconKey.ToString(), (int)entry.Race, (int)entry.Tier, (int)entry.SlotInTier, entry.Cost.ToFloat(), entry.SpawnOnly));
        Assert.NotEqual(Entity.Null, entry.Prefab);

        UnitStatOverride stats = Catalog<UnitStatOverride>()[index];
        Assert.True(stats.HasOverride);
        Assert.Equal((60f, 60f, 2f, 2.2f), (stats.Health.Max.ToFloat(), stats.Health.Current.ToFloat(), stats.Defense.Armor.ToFloat(), stats.Movement.Value));
        AttackProfile baton = stats.Attack.Ground;
        Assert.Equal((true, "Baton", 6f, 1.5f, 1f), (baton.CanAttack, baton.Name.ToString(), baton.Damage.ToFloat(), baton.Range.ToFloat(), baton.Cooldown.ToFloat()));
        Assert.False(stats.Attack.Air.CanAttack);
        Assert.Equal(8f, stats.Attack.AggroRange.ToFloat());
        Assert.Equal(UnitTag.Heavy | UnitTag.Melee | UnitTag.Biological, stats.Tags.Value);

        var rows = Catalog<UnitUpgradeDef>().ToNativeArray(Allocator.Temp).ToArray().Where(u => u.UnitType == index).ToArray();
        // Its plain upgrade, the generated Armor, Attack and Health tiers (no shield pool), then its two ability flavors in card slots 7 and 8.
        Assert.Equal(new[] { "Spiked Shield", "Armor I", "Armor II", "Armor III", "Attack I", "Attack II", "Attack III",
                "Health I", "Health II", "Health III", "Charge", "Shield Bash" },
            rows.Select(u => u.Name.ToString()));
        Assert.Equal(Enumerable.Range(0, 12), rows.Select(u => (int)u.Index));
        Assert.Equal((80f, true, 2f, false), (rows[0].Cost.ToFloat(), rows[0].ThornsMelee, rows[0].ThornsDamageAdd.ToFloat(), rows[0].IsFlavor));
        Assert.Equal((AbilityType.EngageSprint, 120f, fp.FromFloat(1.8f).Raw, 2f, 12f), (rows[10].Ability.Type, rows[10].Cost.ToFloat(),
            rows[10].Ability.Magnitude.Raw, rows[10].Ability.Duration.ToFloat(), rows[10].Ability.Cooldown.ToFloat()));
        Assert.Equal((true, 7, 0xFFB347), (rows[10].IsFlavor, (int)rows[10].CardSlot, rows[10].AbilityColorRgb));
        UnitAbility bash = rows[11].Ability;
        Assert.Equal((AbilityType.PushCone, 3f, StatusEffectType.MoveSpeedPct, 2f, 8), (bash.Type, bash.Radius.ToFloat(), bash.Effect.Type1, bash.Effect.Duration.ToFloat(), (int)rows[11].CardSlot));
        Assert.Equal(Mathf.Cos(45f * Mathf.Deg2Rad), bash.ConeHalfCos.ToFloat(), 3);
        Assert.Equal((175f, 1, 2), (rows[2].Cost.ToFloat(), (int)rows[2].TierGroup, (int)rows[2].TierLevel));
        Assert.Equal(0.2f, rows[7].HealthFractionAdd.ToFloat(), 3);
    }

    [Fact]
    public void DebuffIdsAreTheValuesRecordedFromOneBake()
    {
        using var run = new Harness("Game");
        // Base keys Abs(hash % 100000) recorded from a bake; a per-process salted hash would change them every run.
        var recorded = new (string Unit, int Key)[]
        {
            ("Riot Trooper", 21817), ("Sniper", 16758), ("M.C.L.A.V.", 9764),
            ("Field Commander", 15450), ("Spitter", 98226), ("Medic", 3991),
        };
        foreach (var (unit, key) in recorded)
        {
            foreach (int offset in new[] { 0, 200000, 300000, 400000 })
            {
                // The lookup a hit's source goes through (unit type plus one).
                Assert.Equal(IndexOf(unit) + 1, DebuffSources.Find(Catalog<DebuffSource>(), Catalog<UnitUpgradeDef>(), -(offset + key + 1)));
            }
        }
        Assert.Equal(-(15450 + 1), Catalog<UnitStatOverride>()[IndexOf("Field Commander")].Aura.Effect.DebuffId);
        Assert.Equal(-(300000 + 98226 + 1), Catalog<UnitStatOverride>()[IndexOf("Spitter")].InnateOnHit.DebuffId);
        Assert.Equal(-(400000 + 3991 + 1), Catalog<UnitStatOverride>()[IndexOf("Medic")].Heal.TargetEffect.DebuffId);
    }
}
