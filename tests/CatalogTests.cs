/*
 * Checks the unit catalog baked in the Game scene's default world. Catalog<T> reads a buffer of
 * type T from the single entity carrying UnitCatalogEntry. IndexOf maps a display name to its
 * position in that entry buffer. The tests use that position as the unit-type index into
 * UnitStatOverride and as the UnitType of UnitUpgradeDef rows.
 */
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
        // GetSingletonEntity throws unless exactly one entity matches the query.
        return em.GetBuffer<T>(em.CreateEntityQuery(typeof(UnitCatalogEntry)).GetSingletonEntity());
    }

    /// <summary>
    /// A linear scan that returns the first match. An unknown name throws ArgumentException
    /// carrying the name.
    /// </summary>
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
        // Counts the JSON files beside the test assembly. This count must match both the log line
        // and the length of each catalog buffer, so there is one entry per file.
        int files = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(typeof(UnitDefinition).Assembly.Location), "Resources", "Units"), "*.json").Length;

        Assert.True(run.Logged($"[UnitCatalog] scanning Resources/Units -- found {files} JSON file(s)"));
        Assert.DoesNotContain(run.Log, l => l.Contains("REJECTED") || l.Contains("missing") || l.Contains("not found"));
        Assert.Equal(files, Catalog<UnitCatalogEntry>().Length);
        Assert.Equal(files, Catalog<UnitStatOverride>().Length);
        var races = RaceCatalog.All;
        // Only races marked implemented are compared, and their order matters.
        Assert.Equal(new[] { "earthlings", "squishies" }, races.Where(r => r.implemented).Select(r => r.id));
        Assert.Equal(1, Catalog<UnitCatalogEntry>()[IndexOf("Biter")].Race);
        Assert.NotNull(RaceCatalog.Icon("squishies"));
    }

    [Fact]
    public void RiotTrooperRowsAddTheGeneratedTiersAndPutItsFlavorsInTheirSlots()
    {
        using var run = new Harness("Game");
        int index = IndexOf("Riot Trooper");
        Assert.NotEqual(Entity.Null, Catalog<UnitCatalogEntry>()[index].Prefab);

        // Copies the buffer into a managed array and keeps the Riot Trooper's rows in buffer
        // order.
        var rows = Catalog<UnitUpgradeDef>().ToNativeArray(Allocator.Temp).ToArray().Where(u => u.UnitType == index).ToArray();
        // Its plain upgrade, the generated Armor, Attack and Health tiers (no shield pool), then its two ability flavors in card slots 7 and 8.
        Assert.Equal(new[] { "Spiked Shield", "Armor I", "Armor II", "Armor III", "Attack I", "Attack II", "Attack III",
                "Health I", "Health II", "Health III", "Charge", "Shield Bash" },
            rows.Select(u => u.Name.ToString()));
        // Each row's Index equals its position, 0 through 11.
        Assert.Equal(Enumerable.Range(0, 12), rows.Select(u => (int)u.Index));
        Assert.Equal((false, true, 7, true, 8), (rows[0].IsFlavor, rows[10].IsFlavor, (int)rows[10].CardSlot, rows[11].IsFlavor, (int)rows[11].CardSlot));
        // ConeHalfCos stores the cosine of the half-angle: 45 degrees gives about 0.707.
        Assert.Equal(Mathf.Cos(45f * Mathf.Deg2Rad), rows[11].Ability.ConeHalfCos.ToFloat(), 3);
        // Row 2 is Armor II: cost 175, tier group 1, level 2.
        Assert.Equal((175f, 1, 2), (rows[2].Cost.ToFloat(), (int)rows[2].TierGroup, (int)rows[2].TierLevel));
        // Row 7 is Health I, which adds 0.2 to the health fraction.
        Assert.Equal(0.2f, rows[7].HealthFractionAdd.ToFloat(), 3);
    }

    [Fact]
    public void DebuffIdsAreTheValuesRecordedFromOneBake()
    {
        using var run = new Harness("Game");
        // The Spitter's base key Abs(hash % 100000) recorded from a bake; a per-process salted hash would change it every run.
        int debuffId = -(300000 + 98226 + 1);
        // -(300000 + 98226 + 1) is -398227.
        Assert.Equal(debuffId, Catalog<UnitStatOverride>()[IndexOf("Spitter")].InnateOnHit.DebuffId);
        // The lookup a hit's source goes through (unit type plus one).
        Assert.Equal(IndexOf("Spitter") + 1, DebuffSources.Find(Catalog<DebuffSource>(), Catalog<UnitUpgradeDef>(), debuffId));
    }
}
