/*
 * The start: BepInEx loads this plugin, whose Awake reads the three settings, patches the game for
 * the HUD and registers the HUD's and the monsters' network events. Every frame it lets the HUD age
 * and rescan (Update) and draw (OnGUI).
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SpawnMenu;

[BepInPlugin("SpawnMenu", "SpawnMenu", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>The loaded plugin; IconRenderer runs its coroutine on it.</summary>
    public static Plugin Instance;
    public static ManualLogSource Log;
    /// <summary>Whether the host does what other players ask of the monsters; off unless set.</summary>
    public static ConfigEntry<bool> AllowClients;

    void Awake()
    {
        Instance = this;
        Log = Logger;
        AllowClients = Config.Bind("General", "AllowClients", false, "Let other players kill or move monsters through the host");
        // Both start off, as Hud's own defaults do.
        Hud.HealthBars = Config.Bind("Hud", "HealthBars", false, "Health bars over enemies").Value;
        Hud.DamageNumbers = Config.Bind("Hud", "DamageNumbers", false, "Damage and heal numbers").Value;
        Hud.Init(new Harmony("SpawnMenu"));
        Monsters.Init();
    }

    void Update() => Hud.Tick();

    void OnGUI() => Hud.Draw();
}
