/*
 * Builds the list of spawnable things for each menu category from the item, valuable, enemy and
 * cosmetic registries, turning each into an Entry with a display label, a price string, a sort key
 * and a deferred prefab getter. Build picks the source by category. Items are filtered by type,
 * and valuables, enemies and cosmetic boxes are deduplicated by Id. The Find methods look things
 * up again in the same registries by the Id an Entry carries. Prices use -1 to mean unknown, which
 * Money turns into an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;

namespace SpawnMenu;

public sealed class Entry
{
    public SpawnKind Kind;
    public string Id = "";
    public string Label = "";
    public string Price = "";
    /// <summary>
    /// -1 means no known price: enemy entries never set it, and items or valuables get -1 when
    /// their price lookup fails.
    /// </summary>
    public float SortPrice = -1f;
    /// <summary>
    /// A function rather than a GameObject, so the prefab is only resolved when it is called; the
    /// default yields null.
    /// </summary>
    public System.Func<GameObject> Prefab = () => null;
}

public static class Catalog
{
    public static List<Entry> Build(Category category)
    {
        switch (category)
        {
            case Category.Upgrades:
                return ItemEntries(i => IsUpgrade(i));
            case Category.Guns:
                return ItemEntries(i => IsGun(i));
            case Category.Medical:
                return ItemEntries(i => i.itemType == SemiFunc.itemType.healthPack);
            case Category.Utilities:
                // Utilities takes every item the three cases above reject, so each valid item
                // falls into exactly one of these four categories.
                return ItemEntries(i => !IsUpgrade(i) && !IsGun(i)
                    && i.itemType != SemiFunc.itemType.healthPack);
            case Category.Valuables:
                return ValuableEntries();
            case Category.CosmeticBoxes:
                return CosmeticBoxEntries();
            // Any category value not matched above gets the enemy list.
            default:
                return EnemyEntries();
        }
    }

    static List<Entry> CosmeticBoxEntries()
    {
        // With no ValuableDirector instance or no setups, the menu gets an empty list.
        var setups = ValuableDirector.instance?.cosmeticWorldObjectSetups;
        if (setups == null) return new List<Entry>();

        var list = new List<Entry>();
        foreach (var s in setups.Where(s => s != null && s.prefab != null && s.prefab.IsValid()))
        {
            var p = s.prefab;
            // Price shows the rarity name and SortPrice its enum number, so cosmetic boxes order
            // by rarity rank instead of by money.
            list.Add(new Entry
            {
                Kind = SpawnKind.CosmeticBox,
                Id = p.PrefabName,
                Label = Pretty(p.PrefabName, "Cosmetic World Object "),
                Price = s.rarity.ToString(),
                SortPrice = (int)s.rarity,
                Prefab = () => p.Prefab,
            });
        }
        // Keeps the first setup for each prefab name in setup order; unlike the other lists, this
        // one is not sorted by label.
        return list.GroupBy(e => e.Id).Select(g => g.First()).ToList();
    }

    /// Returns the PrefabRef for a cosmetic box by id (for spawning)
    public static PrefabRef FindCosmeticBox(string id) =>
        ValuableDirector.instance?.cosmeticWorldObjectSetups
            ?.FirstOrDefault(s => s != null && s.prefab != null && s.prefab.PrefabName == id)?.prefab;

    static bool IsUpgrade(Item item) => item.itemType == SemiFunc.itemType.item_upgrade
        || item.itemType == SemiFunc.itemType.player_upgrade;

    static bool IsGun(Item item) => item.itemType == SemiFunc.itemType.gun
        || item.itemType == SemiFunc.itemType.cart_cannon;

    static List<Entry> ItemEntries(System.Func<Item, bool> keep)
    {
        var items = Items.AllItems
            .Where(i => i != null && i.prefab != null && i.prefab.IsValid() && keep(i));
        return items
            .Select(i =>
            {
                var (min, max) = ItemPrice(i);
                return new Entry
                {
                    Kind = SpawnKind.Item,
                    Id = i.name,
                    Label = string.IsNullOrEmpty(i.itemName) ? i.name : i.itemName,
                    Price = Money(min, max),
                    SortPrice = min,
                    Prefab = () => i.prefab.Prefab,
                };
            })
            .OrderBy(e => e.Label)
            .ToList();
    }

    // dedupe prefabs so each item shows once
    static List<Entry> ValuableEntries()
    {
        var references = Valuables.AllValuables
            .Where(v => v != null && v.IsValid());
        return references
            .Select(v =>
            {
                var (min, max) = ValuablePrice(v);
                return new Entry
                {
                    Kind = SpawnKind.Valuable,
                    Id = v.PrefabName,
                    Label = Pretty(v.PrefabName, "Valuable "),
                    Price = Money(min, max),
                    SortPrice = min,
                    Prefab = () => v.Prefab,
                };
            })
            .GroupBy(e => e.Id).Select(g => g.First())
            .OrderBy(e => e.Label)
            .ToList();
    }

    static List<Entry> EnemyEntries()
    {
        // Enemy entries get no Price, so their SortPrice stays -1.
        var setups = Enemies.AllEnemies.Where(e => e != null);
        return setups
            .Select(e => new Entry
            {
                Kind = SpawnKind.Enemy,
                Id = e.name,
                Label = e.name.StartsWith("Enemy Group - ")
                    ? Pretty(e.name, "Enemy Group - ") + " (group)"
                    : Pretty(e.name, "Enemy - "),
                Prefab = () => FirstEnemyPrefab(e),
            })
            .GroupBy(e => e.Id).Select(g => g.First())
            .OrderBy(e => e.Label)
            .ToList();
    }

    /// <summary>
    /// Matches the Id stored by ItemEntries, returning the first match or null.
    /// </summary>
    public static Item FindItem(string id) =>
        Items.AllItems.FirstOrDefault(i => i != null && i.name == id);

    public static PrefabRef FindValuable(string id) =>
        Valuables.AllValuables.FirstOrDefault(v => v != null && v.PrefabName == id);

    public static EnemySetup FindEnemy(string id) =>
        Enemies.AllEnemies.FirstOrDefault(e => e != null && e.name == id);

    static string Money(float min, float max)
    {
        // An unknown price (-1) shows as blank.
        if (min < 0) return "";
        // show prices from 1000 upwards in $1000s (e.g. $2.5K / $1-2.5K)
        bool k = max >= 1000f;
        string s = k ? "K" : "";
        string Fmt(float v) => k ? (v / 1000f).ToString("0.#") : v.ToString("0");
        return Mathf.Approximately(min, max) ? "$" + Fmt(max) + s : "$" + Fmt(min) + "-" + Fmt(max) + s;
    }

    /// <summary>
    /// Looked up once through reflection, whether public or not; if the field is missing this is
    /// null and ItemPrice falls back to a multiplier of 4.
    /// </summary>
    static readonly System.Reflection.FieldInfo MultField =
        typeof(ShopManager).GetField("itemValueMultiplier",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Public);

    static (float, float) ItemPrice(Item item)
    {
        // Any exception while pricing yields (-1, -1), so the entry shows a blank price.
        try
        {
            if (item.value == null) return (-1f, -1f);
            var shop = ShopManager.instance;

            float mult = 4f, min, max;
            if (shop != null && MultField?.GetValue(shop) is float m) mult = m;
            // Prices are worked in thousands and rounded up: valueMin 1250 × 4 = 5000 → 5, which
            // is 5000 once multiplied back by 1000 at the end.
            min = Mathf.Ceil(item.value.valueMin * mult / 1000f);
            max = Mathf.Ceil(item.value.valueMax * mult / 1000f);

            // The shop's upgrade, health pack and crystal adjustments take values in these
            // thousand units and apply only when a shop exists.
            if (shop != null)
            {
                if (IsUpgrade(item))
                {
                    min = shop.UpgradeValueGet(min, item);
                    max = shop.UpgradeValueGet(max, item);
                }
                else if (item.itemType == SemiFunc.itemType.healthPack)
                {
                    min = shop.HealthPackValueGet(min);
                    max = shop.HealthPackValueGet(max);
                }
                else if (item.itemType == SemiFunc.itemType.power_crystal)
                {
                    min = shop.CrystalValueGet(min);
                    max = shop.CrystalValueGet(max);
                }
            }
            return (min * 1000f, max * 1000f);
        }
        catch { return (-1f, -1f); }
    }

    static (float, float) ValuablePrice(PrefabRef valuable)
    {
        try
        {
            var go = valuable.Prefab;
            // The range comes from the ValuableObject's value preset on the prefab; a missing
            // prefab, component or preset gives an unknown price.
            var preset = go?.GetComponent<ValuableObject>()?.valuePreset;
            if (preset == null) return (-1f, -1f);
            return (preset.valueMin, preset.valueMax);
        }
        catch { return (-1f, -1f); }
    }

    static GameObject FirstEnemyPrefab(EnemySetup setup)
    {
        try
        {
            // Only the first valid spawn object is used, so a group setup resolves to a single
            // prefab; null spawnObjects or an exception give null.
            return setup.spawnObjects?.FirstOrDefault(p => p != null && p.IsValid())?.Prefab;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Strips the prefix only when the name starts with it, e.g. "Valuable Vase" becomes "Vase".
    /// </summary>
    static string Pretty(string name, string prefix) =>
        name.StartsWith(prefix) ? name.Substring(prefix.Length) : name;
}
