/*
 * Builds per-category lists of spawnable entries by merging REPOLib registries with the game's own
 * managers: StatsManager items, valuable presets on RunManager levels, EnemyDirector difficulty
 * lists and ValuableDirector cosmetic setups. Build checks a session cache; on a miss, BuildNow
 * dispatches by category to a builder that filters, deduplicates by id, turns each source object
 * into an Entry with a formatted price and a deferred prefab lookup, and sorts. ItemPrice and
 * ValuablePrice compute price bands and Money formats them. The Find methods walk the same merged
 * sources again to turn an id back into its source object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SpawnMenu;

/// <summary>
/// One menu row. Id is the key the Find methods match on. Prefab is a delegate, so the GameObject
/// is looked up each time it is invoked rather than when the entry is built, and by default it
/// yields null.
/// </summary>
public sealed class Entry
{
    public SpawnKind Kind;
    public string    Id = "";
    public string    Label = "";
    public string    Price = ""; // e.g. "$100-300" or "$3K" ("" when unknown)
    /// <summary>
    /// Stays -1 for enemies and for items whose price cannot be computed. For items and valuables
    /// it holds the low end of the band, and for cosmetic boxes it holds the rarity's integer
    /// value.
    /// </summary>
    public float     SortPrice = -1f; // numeric ordering
    public System.Func<UnityEngine.GameObject?> Prefab = () => null;
}

/// <summary>A tab of the menu: five kinds of shop item, then valuables, cosmetic boxes and enemies.</summary>
public enum Category { Upgrades, Guns, Melee, Medical, Utilities, Valuables, CosmeticBoxes, Enemies }

/// <summary>What an Entry spawns, and so which Find method turns its Id back into a source object.</summary>
public enum SpawnKind { Item, Valuable, Enemy, CosmeticBox }

/// <summary>Enumerates spawnable prefabs from REPOLib and the game's own registries.</summary>
public static class Catalog
{
    // Build() runs per keystroke-pass and these lists can be several thousand entries —
    // computing item prices and merging the REPOLib + game collections is a measurable
    // per-frame cost, so it's memoised per category. The cache lives for the whole session:
    // content is resolved from bundles at load time and never changes afterwards.
    private static readonly Dictionary<Category, List<Entry>> Cache = new();

    // Private field; reflection so a future game rename falls back to multiplier 4.
    private static readonly FieldInfo? MultField =
        typeof(ShopManager).GetField("itemValueMultiplier", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    /// <summary>
    /// Drops every memoised category, so the next Build of each one recomputes from the registries
    /// as they are then.
    /// </summary>
    public static void ClearCache() => Cache.Clear();

    /// <summary>
    /// A cache hit returns the same list instance each time, so every caller shares one list per
    /// category.
    /// </summary>
    public static List<Entry> Build(Category category)
    {
        if (Cache.TryGetValue(category, out var cached)) return cached;
        var list = BuildNow(category);
        // NEVER cache an empty list: content is registered asynchronously, and an early menu
        // open would otherwise memoise "no enemies" for the whole session.
        // Rebuild next time until it's actually non-empty.
        if (list.Count > 0) Cache[category] = list;
        return list;
    }

    /// <summary>
    /// The default arm serves Enemies and any category not listed. Utilities is the remainder: any
    /// item that is not an upgrade, gun, medical or melee item lands there, crystal items included.
    /// </summary>
    static List<Entry> BuildNow(Category category) => category switch
    {
        Category.Upgrades  => ItemEntries(IsUpgrade),
        Category.Guns      => ItemEntries(IsGun),
        Category.Melee     => ItemEntries(i => i.itemType == SemiFunc.itemType.item_melee),
        Category.Medical   => ItemEntries(i => i.itemType == SemiFunc.itemType.item_health),
        Category.Utilities => ItemEntries(i => !IsUpgrade(i) && !IsGun(i) && i.itemType != SemiFunc.itemType.item_health
                                            && i.itemType != SemiFunc.itemType.item_melee),
        Category.Valuables => ValuableEntries(),
        Category.CosmeticBoxes => CosmeticBoxEntries(),
        _                  => EnemyEntries(),
    };

    /// <summary>
    /// The rarity name is shown as the price text. These entries are never sorted by label, so
    /// after dedup they keep the order of the setups list, and the first setup for each prefab name
    /// wins.
    /// </summary>
    static List<Entry> CosmeticBoxEntries()
    {
        var setups = ValuableDirector.instance?.cosmeticWorldObjectSetups;
        if (setups is null) return new List<Entry>();
        return setups.Where(s => s is not null && s.prefab is not null && s.prefab.IsValid())
            .Select(s => new Entry
            {
                Kind = SpawnKind.CosmeticBox,
                Id = s.prefab.PrefabName,
                Label = Pretty(s.prefab.PrefabName, "Cosmetic World Object "),
                Price = s.rarity.ToString(),
                SortPrice = (int)s.rarity,
                Prefab = () => s.prefab.Prefab,
            })
            .GroupBy(e => e.Id).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Returns null when the director or its setups are absent, or when no setup carries that
    /// prefab name.
    /// </summary>
    public static PrefabRef? FindCosmeticBox(string id)
    {
        var setups = ValuableDirector.instance?.cosmeticWorldObjectSetups;
        if (setups is null) return null;
        return setups.FirstOrDefault(s => s is not null && s.prefab is not null && s.prefab.PrefabName == id)?.prefab;
    }

    static bool IsUpgrade(Item i) => i.itemType is SemiFunc.itemType.item_upgrade or SemiFunc.itemType.item_upgrade_plus;
    static bool IsGun(Item i) => i.itemType is SemiFunc.itemType.gun_pistol or SemiFunc.itemType.gun_shotgun;

    /// <summary>
    /// Items with no computable price still appear, with an empty price and SortPrice -1. Rows sort
    /// alphabetically by label, which falls back to the asset name when itemName is empty.
    /// </summary>
    static List<Entry> ItemEntries(System.Func<Item, bool> keep) =>
        AllItems().Where(i => i != null && i.prefab != null && i.prefab.IsValid() && keep(i))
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
                    Prefab = () => i.prefab!.Prefab,
                };
            })
            .OrderBy(e => e.Label)
            .ToList();

    static List<Entry> ValuableEntries() =>
        AllValuables().Where(v => v != null && v.IsValid())
            .Select(v =>
            {
                var (min, max) = ValuablePrice(v!);
                return new Entry
                {
                    Kind = SpawnKind.Valuable,
                    Id = v!.PrefabName,
                    Label = Pretty(v.PrefabName, "Valuable "),
                    Price = Money(min, max),
                    SortPrice = min,
                    Prefab = () => v.Prefab,
                };
            })
            .GroupBy(e => e.Id).Select(g => g.First())  // same valuable across many levels → one entry
            .OrderBy(e => e.Label)
            .ToList();

    /// <summary>
    /// Enemies are given no price, so Price stays empty. Labels lose their prefix: "Enemy Group -
    /// X" becomes "X (group)" and "Enemy - X" becomes "X".
    /// </summary>
    static List<Entry> EnemyEntries() =>
        AllEnemies().Where(e => e != null)
            .Select(e => new Entry
            {
                Kind = SpawnKind.Enemy,
                Id = e.name,
                Label = e.name.StartsWith("Enemy Group - ")
                    ? Pretty(e.name, "Enemy Group - ") + " (group)"
                    : Pretty(e.name, "Enemy - "),
                Prefab = () => FirstEnemyPrefab(e),
            })
            .GroupBy(e => e.Id).Select(g => g.First())  // same enemy in D1/D2/D3 lists → one entry
            .OrderBy(e => e.Label)
            .ToList();

    static IEnumerable<Item> AllItems()
    {
        // REPOLib items come first in the concatenation, so when a name appears in both sources,
        // GroupBy's First keeps the REPOLib instance.
        IEnumerable<Item> src = REPOLib.Modules.Items.AllItems;
        // REPOLib only holds its own registry; the vanilla lineup and any mod that adds
        // items without REPOLib live in StatsManager.itemDictionary. Merge the union before dedup.
        var dict = StatsManager.instance != null ? StatsManager.instance.itemDictionary : null;
        if (dict != null) src = src.Concat(dict.Values);
        return src.Where(i => i != null).GroupBy(i => i.name).Select(g => g.First());
    }

    static IEnumerable<PrefabRef> AllValuables()
    {
        // Nothing is deduplicated here. ValuableEntries dedups by PrefabName, and FindValuable
        // takes the first match, which is the REPOLib one if present.
        IEnumerable<PrefabRef> src = REPOLib.Modules.Valuables.AllValuables;
        var levels = RunManager.instance != null ? RunManager.instance.levels : null;
        if (levels != null)
        {
            foreach (var l in levels.Where(l => l != null && l.ValuablePresets != null))
            {
                foreach (var p in l.ValuablePresets.Where(p => p != null))
                {
                    // Each preset contributes its seven size lists, and null lists are skipped.
                    src = src.Concat(new[] { p.tiny, p.small, p.medium, p.big, p.wide, p.tall, p.veryTall }
                        .Where(l => l != null)
                        .SelectMany(l => l!));
                }
            }
        }
        return src.Where(v => v != null);
    }

    static IEnumerable<EnemySetup> AllEnemies()
    {
        // As with items, REPOLib enemies are enumerated first, so they win on a duplicate name.
        IEnumerable<EnemySetup> src = REPOLib.Modules.Enemies.AllEnemies;
        // REPOLib wraps enemies in groups; vanilla enemies and some modded ones also live in
        // EnemyDirector's three difficulty lists. Concat them in and dedup.
        var director = EnemyDirector.instance;
        if (director != null)
        {
            foreach (var list in new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 })
            {
                if (list != null) src = src.Concat(list);
            }
        }
        return src.Where(e => e != null).GroupBy(e => e.name).Select(g => g.First());
    }

    /// <summary>
    /// Each lookup enumerates the merged sources again instead of using the cache, and returns null
    /// when nothing matches.
    /// </summary>
    public static Item? FindItem(string id) => AllItems().FirstOrDefault(i => i != null && i.name == id);
    public static PrefabRef? FindValuable(string id) => AllValuables().FirstOrDefault(v => v != null && v.PrefabName == id);
    public static EnemySetup? FindEnemy(string id) => AllEnemies().FirstOrDefault(e => e != null && e.name == id);

    /// <summary>Shop/valuable price range. $ amounts; >= 1000 shown as $NK.
    /// Item: prefab value scaled the way ShopManager does (prices are multiples of 1000).
    /// Valuable: the valueMin..valueMax spawn band.</summary>
    static string Money(float min, float max)
    {
        // A negative min is the -1 "unknown" result of the price helpers.
        if (min < 0f) return "";
        // The unit is chosen from max, so both ends share it: 500..1500 gives "$0.5-1.5K",
        // 100..300 gives "$100-300", and 2000..2000 gives "$2K".
        bool k = max >= 1000f;
        string Fmt(float v) => k ? (v / 1000f).ToString("0.#") : v.ToString("0");
        string suf = k ? "K" : "";
        // Band valuables (valueMin..Max) read as a range; the fixed-value rest as one number.
        return Mathf.Approximately(min, max) ? "$" + Fmt(max) + suf : "$" + Fmt(min) + "-" + Fmt(max) + suf;
    }

    /// <summary>Matches ShopManager: the item's value band scaled by the item-value
    /// multiplier, ceil + category markup per end.</summary>
    static (float, float) ItemPrice(Item item)
    {
        // Any exception, from the reflected field read or the shop markup calls alike, gives (-1,
        // -1), so the entry shows no price instead of breaking the list.
        try
        {
            if (item.value == null) return (-1f, -1f);
            var shop = ShopManager.instance;
            float v = 4f;
            if (shop != null) { var m = MultField?.GetValue(shop); if (m is float f) v = f; }
            // Work happens in thousands. With valueMin 1100 and multiplier 4, the value is 4.4,
            // ceiled to 5, marked up, then returned as 5000, which shows as "$5K".
            var min = Mathf.Ceil(item.value.valueMin * v / 1000f);
            var max = Mathf.Ceil(item.value.valueMax * v / 1000f);
            // With no ShopManager, the result is only the scaled band with no category markup.
            // Items of other types get no markup at all.
            if (shop != null)
            {
                if (IsUpgrade(item)) { min = shop.UpgradeValueGet(min, item); max = shop.UpgradeValueGet(max, item); }
                else if (item.itemType == SemiFunc.itemType.item_health) { min = shop.HealthPackValueGet(min); max = shop.HealthPackValueGet(max); }
                else if (item.itemType == SemiFunc.itemType.item_crystal) { min = shop.CrystalValueGet(min); max = shop.CrystalValueGet(max); }
            }
            return (min * 1000f, max * 1000f);
        }
        catch { return (-1f, -1f); }
    }

    /// <summary>Valuable's spawn value band straight off the prefab's Value preset.</summary>
    static (float, float) ValuablePrice(PrefabRef valuable)
    {
        try
        {
            // A missing prefab, ValuableObject component or value preset returns the unknown
            // sentinel.
            var v = valuable.Prefab?.GetComponent<ValuableObject>()?.valuePreset;
            if (v == null) return (-1f, -1f);
            return (v.valueMin, v.valueMax);
        }
        catch { return (-1f, -1f); }
    }

    /// <summary>REPOLib enemy bundles' spawnObjects don't always include the headless server
    /// prefab. Pick the valid prefab with the most renderers in the bundle.</summary>
    static GameObject? FirstEnemyPrefab(EnemySetup setup)
    {
        try
        {
            // The renderer count includes inactive children. OrderByDescending is stable, so ties
            // keep spawnObjects order. Missing or empty spawnObjects, or any exception, give null.
            return setup.spawnObjects?
                .Where(p => p != null && p.IsValid())
                .Select(p => p.Prefab)
                .Where(g => g != null)
                // Server-only prefabs are Headless — rank them last but keep them
                // (enemies whose visuals live on children still need a prefab to spawn).
                .OrderByDescending(g => g!.GetComponentsInChildren<Renderer>(true).Length)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// Strips the prefix only when the name starts with it exactly. Other names pass through
    /// unchanged.
    /// </summary>
    static string Pretty(string name, string prefix) =>
        name.StartsWith(prefix) ? name.Substring(prefix.Length) : name;
}
