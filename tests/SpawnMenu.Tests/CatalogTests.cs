/*
 * The catalog: each category built from REPOLib's registries and the game's managers as
 * the game fills them, the cache, and the Find methods; then the shop's pricing rules.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace SpawnMenu.Tests;

/// <summary>
/// Every fact here builds its own sources: items in REPOLib's registry or the StatsManager
/// dictionary, valuables, enemies or cosmetic boxes. It then reads them back through Catalog.Build,
/// which returns rows with Label, Price and SortPrice and a Prefab() getter, or through the Find
/// methods.
/// </summary>
public class CatalogTests
{
    /// <summary>
    /// xUnit makes a new instance for each fact, so World.Load runs before every test; the empty
    /// Melee list asserted at the start of the cache test relies on it leaving no items and no
    /// cached list behind.
    /// </summary>
    public CatalogTests() => World.Load();

    /// <summary>
    /// A negative min leaves value null, which the catalog shows as an empty price and a SortPrice
    /// of -1, as the Tracker row does; an empty label leaves itemName empty, and the row then falls
    /// back to the item's name.
    /// </summary>
    static Item Item(string name, SemiFunc.itemType type, float min, float max, string label = "") => new Item
    {
        name = name, itemName = label, itemType = type, prefab = new PrefabRef(new GameObject(name)),
        value = min < 0f ? null : new Value { valueMin = min, valueMax = max },
    };

    /// <summary>
    /// The band sits on a ValuableObject component; a PrefabRef whose object lacks one, like the
    /// Rock below, gets an empty price.
    /// </summary>
    static PrefabRef Valuable(string name, float min, float max)
    {
        var go = new GameObject(name);
        go.AddComponent<ValuableObject>().valuePreset = new Value { valueMin = min, valueMax = max };
        return new PrefabRef(go);
    }

    /// <summary>
    /// The pairs keep Build's order, so each assert also checks the sort.
    /// </summary>
    static (string, string)[] Rows(Category c) => Catalog.Build(c).Select(e => (e.Label, e.Price)).ToArray();

    [Fact]
    public void ItemsFromBothSourcesByCategoryOneRowANameSortedAndPriced()
    {
        // The registry and the StatsManager both hold "Item Upgrade Strength", at 1100 and 9000;
        // the single "$5K" row labelled "Strength Upgrade" shows the registry copy wins and a name
        // gives one row. With no shop, 1100 × 4 = 4400 rounds up to $5K.
        var strength = Item("Item Upgrade Strength", SemiFunc.itemType.item_upgrade, 1100f, 1100f, "Strength Upgrade");
        Items.AllItems.Add(strength);
        // item_upgrade_plus also lands in Upgrades; 500-1000 × 4 gives 2000-4000, shown "$2-4K".
        Items.AllItems.Add(Item("Item Upgrade Health", SemiFunc.itemType.item_upgrade_plus, 500f, 1000f, "Health Upgrade"));
        var stats = new GameObject("Stats").AddComponent<StatsManager>();
        foreach (var i in new[]
        {
            Item("Item Upgrade Strength", SemiFunc.itemType.item_upgrade, 9000f, 9000f, "Old Strength"),
            Item("Item Gun Pistol", SemiFunc.itemType.gun_pistol, 2000f, 3000f, "Pistol"),
            Item("Item Melee Bat", SemiFunc.itemType.item_melee, 100f, 200f, "Bat"),
            Item("Item Health Pack", SemiFunc.itemType.item_health, 200f, 200f, "Health Pack"),
            Item("Item Crystal", SemiFunc.itemType.item_crystal, 100f, 100f),
            Item("Item Tracker", SemiFunc.itemType.tracker, -1f, -1f, "Tracker"),
        })
            stats.itemDictionary[i.name] = i;

        // The rows come out in label order; the valuables and utilities asserts confirm this,
        // because their prices are not ascending.
        Assert.Equal(new[] { ("Health Upgrade", "$2-4K"), ("Strength Upgrade", "$5K") }, Rows(Category.Upgrades));
        Assert.Equal(new[] { ("Pistol", "$8-12K") }, Rows(Category.Guns));
        Assert.Equal(new[] { ("Bat", "$1K") }, Rows(Category.Melee));
        // Bat: 100-200 × 4 = 400-800, and both ends round up to 1K, so the range collapses to
        // "$1K". The health pack's 200 × 4 = 800 also becomes "$1K".
        Assert.Equal(new[] { ("Health Pack", "$1K") }, Rows(Category.Medical));
        // The rest, crystals included; the crystal has no itemName, the tracker no value.
        Assert.Equal(new[] { ("Item Crystal", "$1K"), ("Tracker", "") }, Rows(Category.Utilities));
        // Index 1 is the Tracker, since "Item Crystal" sorts before it by label.
        Assert.Equal(-1f, Catalog.Build(Category.Utilities)[1].SortPrice);
        // Index 1 is "Strength Upgrade"; its prefab is the registry item's, not the dictionary's.
        Assert.Same(strength.prefab.Prefab, Catalog.Build(Category.Upgrades)[1].Prefab());
    }

    [Fact]
    public void ValuablesFromTheRegistryAndEveryPresetListOnceEachWithValueBands()
    {
        // The Vase is also in a preset at 1-1, yet its row reads "$100-300": the registry copy
        // wins. These prices carry no ×4.
        Valuables.AllValuables.Add(Valuable("Valuable Vase", 100f, 300f));
        var run = new GameObject("Run").AddComponent<RunManager>();
        var clock = Valuable("Valuable Clock", 500f, 1500f);
        // Every size list counts: tiny, big, veryTall and wide all feed rows.
        run.levels.Add(new Level { ValuablePresets = { new LevelValuables { tiny = new List<PrefabRef> { Valuable("Valuable Vase", 1f, 1f) }, big = new List<PrefabRef> { Valuable("Valuable Piano", 2000f, 2000f) } } } });
        // The clock appears in two presets of the second level, so it tests the one-row-per-name
        // rule; Rock has no ValuableObject.
        run.levels.Add(new Level { ValuablePresets = { new LevelValuables { veryTall = new List<PrefabRef> { clock } }, new LevelValuables { wide = new List<PrefabRef> { clock, new PrefabRef(new GameObject("Valuable Rock")) } } } });

        // The "Valuable " prefix is dropped from labels, and 500-1500 prints as "$0.5-1.5K".
        Assert.Equal(new[] { ("Clock", "$0.5-1.5K"), ("Piano", "$2K"), ("Rock", ""), ("Vase", "$100-300") }, Rows(Category.Valuables));
        // Row 0 is the Clock, and its getter returns that prefab.
        Assert.Same(clock.Prefab, Catalog.Build(Category.Valuables)[0].Prefab());
    }

    [Fact]
    public void EnemiesFromTheRegistryAndTheThreeListsLabelledWithTheMostRenderedPrefab()
    {
        // The setup below has two spawn objects. "Slow" has child parts and "Slow Headless" has
        // none, and the row's prefab must be "Slow".
        var one = World.Body("Slow Headless", Vector3.zero);
        var three = World.Body("Slow", Vector3.zero);
        World.Body("Arm", Vector3.zero, three.transform);
        World.Body("Leg", Vector3.zero, three.transform).SetActive(false);
        var slow = new EnemySetup { name = "Enemy - Slow", spawnObjects = { new PrefabRef(one), new PrefabRef(three) } };
        Enemies.AllEnemies.Add(slow);
        var director = EnemyDirector.instance;
        // This setup has the same name and no spawn objects; it adds no row, and FindEnemy still
        // returns the registry setup.
        director.enemiesDifficulty1.Add(new EnemySetup { name = "Enemy - Slow" });
        // The "Enemy Group - " prefix yields the "(group)" suffix; "Enemy - " is simply stripped.
        // Enemy rows have no price.
        director.enemiesDifficulty3.Add(new EnemySetup { name = "Enemy Group - Gnome", spawnObjects = { new PrefabRef(World.Body("Gnome", Vector3.zero)) } });

        var rows = Catalog.Build(Category.Enemies);
        Assert.Equal(new[] { ("Gnome (group)", ""), ("Slow", "") }, rows.Select(e => (e.Label, e.Price)));
        Assert.Same(three, rows[1].Prefab());
        Assert.Same(slow, Catalog.FindEnemy("Enemy - Slow"));
    }

    [Fact]
    public void CosmeticBoxesKeepSetupOrderWithTheRarityAsPrice()
    {
        // The third setup repeats Box B's name; only the first, Rare, is kept.
        var director = new GameObject("Valuables").AddComponent<ValuableDirector>();
        var rare = new PrefabRef(new GameObject("Cosmetic World Object Box B"));
        director.cosmeticWorldObjectSetups.Add(new CosmeticWorldObjectSetup { prefab = rare, rarity = Rarity.Rare });
        director.cosmeticWorldObjectSetups.Add(new CosmeticWorldObjectSetup { prefab = new PrefabRef(new GameObject("Cosmetic World Object Box A")), rarity = Rarity.Common });
        director.cosmeticWorldObjectSetups.Add(new CosmeticWorldObjectSetup { prefab = new PrefabRef(new GameObject("Cosmetic World Object Box B")), rarity = Rarity.Uncommon });

        var rows = Catalog.Build(Category.CosmeticBoxes);
        // Boxes are not sorted: Box B, added first, stays ahead of Box A. Price is the rarity's
        // name, and SortPrice is its numeric value: Rare 2, Common 0.
        Assert.Equal(new[] { ("Box B", "Rare", 2f), ("Box A", "Common", 0f) }, rows.Select(e => (e.Label, e.Price, e.SortPrice)));
        Assert.Same(rare, Catalog.FindCosmeticBox("Cosmetic World Object Box B"));
    }

    [Fact]
    public void ANonEmptyListIsKeptUntilClearCacheAndAnEmptyOneIsBuiltAgain()
    {
        // An empty result is not cached, so the Bat added next shows up without a ClearCache.
        Assert.Empty(Catalog.Build(Category.Melee));
        Items.AllItems.Add(Item("Item Melee Bat", SemiFunc.itemType.item_melee, 100f, 200f, "Bat"));
        var first = Catalog.Build(Category.Melee);
        Assert.Single(first);

        Items.AllItems.Add(Item("Item Melee Sword", SemiFunc.itemType.item_melee, 100f, 200f, "Sword"));
        // A non-empty list is cached: the Sword stays hidden until ClearCache.
        Assert.Same(first, Catalog.Build(Category.Melee));
        Catalog.ClearCache();
        Assert.Equal(2, Catalog.Build(Category.Melee).Count);
    }

    [Fact]
    public void FindTurnsAnIdBackIntoItsSourceAndAnUnknownIdIntoNull()
    {
        // Find returns the very source object by its name, not a row.
        var bat = Item("Item Melee Bat", SemiFunc.itemType.item_melee, 100f, 200f);
        Items.AllItems.Add(bat);
        var vase = Valuable("Valuable Vase", 100f, 300f);
        Valuables.AllValuables.Add(vase);
        // A director with no setups, so the cosmetic lookup misses too.
        new GameObject("Valuables").AddComponent<ValuableDirector>();

        Assert.Same(bat, Catalog.FindItem("Item Melee Bat"));
        Assert.Same(vase, Catalog.FindValuable("Valuable Vase"));
        Assert.Null(Catalog.FindItem("Item Melee Sword"));
        Assert.Null(Catalog.FindValuable("Valuable Piano"));
        Assert.Null(Catalog.FindEnemy("Enemy - Slow"));
        Assert.Null(Catalog.FindCosmeticBox("Box"));
    }

    [Fact]
    public void ItemPricesScaleByTheShopMultiplierFallingBackTo4AndMarkUpPerKind()
    {
        Items.AllItems.Add(Item("Item Gun Pistol", SemiFunc.itemType.gun_pistol, 1100f, 1100f));
        // The Guns list is cached from here, so each multiplier change below needs a ClearCache.
        Assert.Equal("$5K", Catalog.Build(Category.Guns)[0].Price); // no shop: 1100 × 4 = 4.4K, rounded up

        var shop = new GameObject("Shop").AddComponent<ShopManager>();
        // Harmony's FieldRefAccess gives a ref to the non-public field, so the assignment writes
        // straight into the shop.
        AccessTools.FieldRefAccess<ShopManager, float>("itemValueMultiplier")(shop) = 5f;
        Catalog.ClearCache();
        Assert.Equal("$6K", Catalog.Build(Category.Guns)[0].Price);

        AccessTools.FieldRefAccess<ShopManager, float>("itemValueMultiplier")(shop) = 4f;
        (shop.upgradeValueIncrease, shop.healthPackValueIncrease, shop.crystalValueIncrease) = (0.5f, 1f, 2f);
        Items.AllItems.Add(Item("Item Upgrade", SemiFunc.itemType.item_upgrade, 1100f, 1100f));
        Items.AllItems.Add(Item("Item Health Pack", SemiFunc.itemType.item_health, 1100f, 1100f));
        // Crystals count as Utilities, as in the first test.
        Items.AllItems.Add(Item("Item Crystal", SemiFunc.itemType.item_crystal, 1100f, 1100f));
        Catalog.ClearCache();
        Assert.Equal("$8K", Catalog.Build(Category.Upgrades)[0].Price);
        Assert.Equal("$10K", Catalog.Build(Category.Medical)[0].Price);
        Assert.Equal("$15K", Catalog.Build(Category.Utilities)[0].Price);
        // Guns have no increase of their own, so they stay at 1100 × 4 rounded up.
        Assert.Equal("$5K", Catalog.Build(Category.Guns)[0].Price);
    }
}
