/*
 * Does the game's and BepInEx's part, no more: lays out a small level (a main camera, the local
 * player, two enemies, a valuable), loads the plugin the way BepInEx does with the SpawnMenu.cfg
 * beside it, then runs frames, hurting and healing an enemy and hurting the player between them,
 * and prints what the HUD drew on each frame.
 */
using System;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace SpawnMenu.Example;

static class Program
{
    static void Main()
    {
        // The game: its managers, a camera at the origin looking ahead, and the player with the cursor hidden.
        new GameObject("Game Director").AddComponent<GameDirector>();
        new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        var player = new GameObject("Player");
        player.AddComponent<PlayerController>();
        player.AddComponent<PlayerHealth>();
        player.AddComponent<PlayerAvatar>();
        Cursor.visible = false;
        var slow = SpawnEnemy("Enemy - Slow", 201, new Vector3(-2f, 0f, 10f));
        SpawnEnemy("Enemy - Quick", 202, new Vector3(3f, 0f, 15f));
        var vase = new GameObject("Valuable Vase") { transform = { position = new Vector3(0f, 0f, 5f) } };
        vase.AddComponent<ValuableObject>().SetValue(1500f);

        // BepInEx: the plugin on a manager object that outlives scenes, its settings beside this program.
        Paths.ConfigPath = AppContext.BaseDirectory;
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();

        var health = slow.GetComponentInChildren<EnemyHealth>();
        Run(1, "level loaded");
        health.Hurt(30, Vector3.up);
        Run(2, "enemy Slow hurt by 30");
        health.Heal(10);
        Run(3, "enemy Slow healed by 10");
        player.GetComponent<PlayerHealth>().SetHealth(75);
        Run(4, "player hurt from 100 to 75");
        Run(5, "a second later");
        Cursor.visible = true;
        Run(6, "a menu has the cursor");
    }

    // An enemy as the game spawns one: a parent with the enemy, its health, view and body below it.
    static GameObject SpawnEnemy(string name, int viewId, Vector3 at)
    {
        var parent = new GameObject(name + "(Clone)");
        var enemy = new GameObject("Enemy") { transform = { position = at } };
        enemy.transform.SetParent(parent.transform, true);
        enemy.AddComponent<PhotonView>().ViewID = viewId;
        enemy.AddComponent<Enemy>();
        enemy.AddComponent<EnemyHealth>().health = 200;
        enemy.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Body", bounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f)) };
        enemy.AddComponent<MeshRenderer>();
        var p = parent.AddComponent<EnemyParent>();
        p.Spawn();
        EnemyDirector.instance.enemiesSpawned.Add(p);
        return parent;
    }

    static void Run(int frame, string what)
    {
        Frame.Step(1f);
        var texts = GUI.Drawn.Where(d => d.Text != null && d.Color.r + d.Color.g + d.Color.b > 0f).Select(d => d.Text).ToList();
        Console.WriteLine($"frame {frame} ({what}): {(texts.Count > 0 ? string.Join("  ", texts) : "nothing drawn")}");
    }
}
