/*
 * Stand-in for the game's own classes (global namespace, as in the game): the fields and methods the
 * mod reads, under their exact names, types and parameter names, since Harmony and AccessTools find
 * them by name. Methods the mod patches are never inlined. Each manager's instance is set in Awake.
 * The host lays out a level with these and changes HP and value through the few methods marked as
 * the stand-in's own.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

// Private fields that only the mod reads, by name, through reflection.
#pragma warning disable CS0414, CS0649

public static class SemiFunc
{
    public enum itemType
    {
        item_upgrade, item_upgrade_plus, gun_pistol, gun_shotgun, item_melee, item_health, item_crystal, tracker,
    }

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool IsMasterClient() => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
}

/// <summary>A prefab known by its name; valid while the prefab exists.</summary>
public sealed class PrefabRef
{
    readonly GameObject _prefab;
    public PrefabRef(GameObject prefab) { _prefab = prefab; PrefabName = prefab != null ? prefab.name : ""; }
    public string PrefabName { get; }
    public GameObject Prefab => _prefab != null ? _prefab : null;
    public bool IsValid() => !string.IsNullOrEmpty(PrefabName) && _prefab != null;
}

public sealed class Value : ScriptableObject
{
    public float valueMin, valueMax;
}

public sealed class Item : ScriptableObject
{
    public string itemName = "";
    public SemiFunc.itemType itemType;
    public PrefabRef prefab;
    public Value value;
}

public sealed class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public sealed class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny, small, medium, big, wide, tall, veryTall;
}

public sealed class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public enum Rarity { Common, Uncommon, Rare, UltraRare }

public sealed class CosmeticWorldObjectSetup
{
    public PrefabRef prefab;
    public Rarity rarity;
}

public sealed class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    void Awake() => instance = this;
}

public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    void Awake() => instance = this;
}

public sealed class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();
    void Awake() => instance = this;
}

/// <summary>The shop: prices scale by its multiplier, and each kind adds the markup the host sets.</summary>
public sealed class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    float itemValueMultiplier = 4f;
    public float upgradeValueIncrease, healthPackValueIncrease, crystalValueIncrease;
    void Awake() => instance = this;

    public float UpgradeValueGet(float _value, Item _item) => Mathf.Ceil(_value + _value * upgradeValueIncrease);
    public float HealthPackValueGet(float _value) => Mathf.Ceil(_value + _value * healthPackValueIncrease);
    public float CrystalValueGet(float _value) => Mathf.Ceil(_value + _value * crystalValueIncrease);
}

public sealed class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    void Awake() => instance = this;
}

public sealed class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    void Awake() => instance = this;
}

public sealed class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    void Awake() => instance = this;
}

/// <summary>A player; the first one in the level is the local one. It joins GameDirector's list.</summary>
public sealed class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    bool isLocal;
    public PlayerHealth playerHealth;

    void Awake()
    {
        if (instance == null) { instance = this; isLocal = true; }
        playerHealth = GetComponent<PlayerHealth>();
        GameDirector.instance?.PlayerList.Add(this);
    }
}

public sealed class PlayerHealth : MonoBehaviour
{
    int health = 100;
    /// <summary>The stand-in's own: the host sets the player's HP.</summary>
    public void SetHealth(int hp) => health = hp;
}

public sealed class ValuableObject : MonoBehaviour
{
    public Value valuePreset;
    float dollarValueCurrent;
    bool dollarValueSet;
    /// <summary>The stand-in's own: the host sets the valuable's current worth.</summary>
    public void SetValue(float dollars) { dollarValueCurrent = dollars; dollarValueSet = true; }
}

public sealed class ItemVolume : MonoBehaviour { }
public sealed class ValuableVolume : MonoBehaviour { }
public sealed class RoomVolume : MonoBehaviour { }

public sealed class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public void EnemyTeleported(Vector3 _teleportPosition) => transform.position = _teleportPosition;
}

/// <summary>The root of one enemy: its Enemy sits on a child, found when it spawns.</summary>
public sealed class EnemyParent : MonoBehaviour
{
    public string enemyName = "";
    Enemy Enemy;
    bool Spawned;

    /// <summary>The stand-in's own: the enemy enters the level at full health.</summary>
    public void Spawn()
    {
        Enemy = GetComponentInChildren<Enemy>(true);
        Enemy.gameObject.SetActive(true);
        Spawned = true;
        Enemy.GetComponent<EnemyHealth>()?.OnSpawn();
    }

    public void Despawn()
    {
        Enemy.gameObject.SetActive(false);
        Spawned = false;
    }
}

/// <summary>An enemy's health: health is the maximum, healthCurrent what is left.</summary>
public sealed class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    int healthCurrent;
    bool dead, deadImpulse;
    PhotonView photonView;
    float damageResistance, overrideDamageResistanceTimer;

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        healthCurrent = health;
    }

    /// <summary>Immune while the override timer runs; otherwise the damage less its resistance share.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || overrideDamageResistanceTimer > 0f) return;
        healthCurrent = Mathf.Max(0, healthCurrent - Mathf.RoundToInt(_damage * (1f - damageResistance)));
        if (healthCurrent == 0) dead = deadImpulse = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(int _healAmount)
    {
        if (!dead) healthCurrent = Mathf.Clamp(healthCurrent + _healAmount, 0, health);
    }

    /// <summary>A client's copy of a hit, for its effects; the HP itself is the host's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtRPC(int _damage, Vector3 _hurtDirection) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeathRPC() => dead = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn()
    {
        healthCurrent = health;
        dead = deadImpulse = false;
    }
}
