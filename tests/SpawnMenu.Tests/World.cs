/*
 * The game's and BepInEx's part for the tests: the plugin is loaded once per run, as BepInEx loads it,
 * with a settings file that turns the HUD on; each test then starts from a fresh level with the
 * game's managers, a main camera at the origin looking ahead, the local player and the cursor hidden,
 * in single player.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpawnMenu.Tests;

static class World
{
    static bool _loaded;
    /// <summary>The settings as the plugin read them, put back before each test.</summary>
    public static (bool AllowClients, bool HealthBars, bool DamageNumbers) Read;
    public static GameObject Player;
    public static readonly Player Host = new Player(1), Client = new Player(2);

    public static void Load()
    {
        if (!_loaded)
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory("spawnmenu").FullName;
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "SpawnMenu.cfg"), "[Hud]\nHealthBars = true\nDamageNumbers = true\n");
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent<Plugin>();
            Read = (Plugin.AllowClients.Value, Hud.HealthBars, Hud.DamageNumbers);
            _loaded = true;
        }
        (Plugin.AllowClients.Value, Hud.HealthBars, Hud.DamageNumbers) = Read;
        Frame.Reset();
        NetworkedEvent.Deliver(); // nothing left over from the last test reaches this one
        PhotonNetwork.InRoom = false;
        PhotonNetwork.LocalPlayer = Host;
        PhotonNetwork.MasterClient = null;
        Items.AllItems.Clear();
        Valuables.AllValuables.Clear();
        Enemies.AllEnemies.Clear();
        Catalog.ClearCache();
        Frame.Step(2f); // a frame without a player: the HUD forgets the last level and its numbers run out
        Cursor.visible = false;

        var game = new GameObject("Game");
        game.AddComponent<GameDirector>();
        game.AddComponent<EnemyDirector>();
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        Player = new GameObject("Player");
        Player.AddComponent<PlayerController>();
        Player.AddComponent<PlayerHealth>();
        Player.AddComponent<PlayerAvatar>();
    }

    /// <summary>This process joins a room whose master client is Host (actor 1), as the given player.</summary>
    public static void JoinAs(Player me) => (PhotonNetwork.InRoom, PhotonNetwork.MasterClient, PhotonNetwork.LocalPlayer) = (true, Host, me);

    /// <summary>A spawned enemy as the game makes one: a parent, and below it the enemy with its health, view and body.</summary>
    public static EnemyHealth Enemy(string name, Vector3 at, int viewId = 0, int health = 200)
    {
        var parent = new GameObject(name + "(Clone)");
        var enemy = Body("Enemy", at, parent.transform);
        if (viewId != 0) enemy.AddComponent<PhotonView>().ViewID = viewId;
        enemy.AddComponent<Enemy>();
        var eh = enemy.AddComponent<EnemyHealth>();
        eh.health = health;
        var p = parent.AddComponent<EnemyParent>();
        p.Spawn();
        EnemyDirector.instance.enemiesSpawned.Add(p);
        return eh;
    }

    /// <summary>A part with a mesh one unit across, centred at its transform.</summary>
    public static GameObject Body(string name, Vector3 at, Transform parent = null)
    {
        var go = new GameObject(name) { transform = { position = at } };
        if (parent != null) go.transform.SetParent(parent, true);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one) };
        go.AddComponent<MeshRenderer>();
        return go;
    }

    /// <summary>A frame a second long, so the HUD's once-a-second scan always runs in it.</summary>
    public static void Second() => Frame.Step(1f);

    /// <summary>The texts the HUD drew on the last frame, shadows left out.</summary>
    public static string[] Texts() =>
        GUI.Drawn.Where(d => d.Text != null && d.Color.r + d.Color.g + d.Color.b > 0f).Select(d => d.Text).ToArray();
}
