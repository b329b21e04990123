/*
 * The monsters: listed nearest first, killed or moved on the host, and asked of the
 * host by a client through the plugin's network event; then the branches those rest on.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace SpawnMenu.Tests;

/// <summary>
/// Checks how Monsters lists enemies and kills or moves them through Monsters.Request, in single
/// player and as a Photon client. Each test builds enemies with World.Enemy, picks targets from
/// Monsters.List, then reads the private health field and the captured console log. A null target
/// means every listed monster. A client's request only takes effect once the test makes this
/// process the host and delivers the queued NetworkedEvent.
/// </summary>
public class MonstersTests
{
    /// <summary>
    /// Holds everything written to the console, so tests can match log lines such as "Monster Kill:
    /// 2/2".
    /// </summary>
    readonly StringWriter _log = new StringWriter();
    /// <summary>
    /// xUnit runs the constructor before each test, so every test gets World.Load's fresh level and
    /// its own log.
    /// </summary>
    public MonstersTests() { World.Load(); Console.SetOut(_log); }

    /// <summary>
    /// Reads the private healthCurrent field of EnemyHealth through a Harmony field reference.
    /// </summary>
    static int Hp(EnemyHealth eh) => AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent")(eh);

    [Fact]
    public void ListHasEachSpawnedActiveMonsterOnceNamedWithItsViewIdNearestFirst()
    {
        var slow = World.Enemy("Enemy - Slow", new Vector3(0f, 0f, 10f), viewId: 11);
        var quick = World.Enemy("Enemy - Quick", new Vector3(0f, 0f, 5f), viewId: 12);
        quick.GetComponentInParent<EnemyParent>().enemyName = "Quickling";
        // This puts Slow in the director's list a second time, so the list must drop duplicates.
        EnemyDirector.instance.enemiesSpawned.Add(slow.GetComponentInParent<EnemyParent>());
        // Despawned at distance 1, so the list must skip it even though it would come first.
        World.Enemy("Enemy - Gone", new Vector3(0f, 0f, 1f)).GetComponentInParent<EnemyParent>().Despawn();

        var list = Monsters.List();
        // The player is at the origin, so Quick at z 5 comes before Slow at z 10; Quick shows its
        // enemyName and Slow its name without the prefix.
        Assert.Equal(new[] { ("Quickling", 12, 5f), ("Slow", 11, 10f) }, list.Select(i => (i.Name, i.ViewId, i.Distance)));
    }

    [Fact]
    public void KillClearsResistanceAndKillsOneOrAllAndDespawnsOneAlreadyAtZero()
    {
        var slow = World.Enemy("Enemy - Slow", new Vector3(0f, 0f, 10f));
        var quick = World.Enemy("Enemy - Quick", new Vector3(0f, 0f, 5f));
        // The high resistance and its override timer must not stop the kill from taking health to
        // 0.
        AccessTools.FieldRefAccess<EnemyHealth, float>("damageResistance")(quick) = 0.9f;
        AccessTools.FieldRefAccess<EnemyHealth, float>("overrideDamageResistanceTimer")(quick) = 5f;

        Monsters.Request(Monsters.Action.Kill, Monsters.List()[0]);
        Assert.Equal((0, 200), (Hp(quick), Hp(slow)));

        // Quick is already at 0, so this kill despawns it, and both count toward 2/2.
        Monsters.Request(Monsters.Action.Kill, null);
        Assert.Equal(0, Hp(slow));
        Assert.False(quick.gameObject.activeSelf); // it was at zero already, so it was despawned
        Assert.Contains("Monster Kill: 2/2", _log.ToString());
    }

    [Fact]
    public void MoveBringsOneToAStepInFrontOfThePlayerAndSpreadsAllAroundIt()
    {
        World.Player.transform.rotation = Quaternion.Euler(0f, 90f, 0f); // facing +x
        var slow = World.Enemy("Enemy - Slow", new Vector3(0f, 0f, 10f));
        var quick = World.Enemy("Enemy - Quick", new Vector3(0f, 0f, 20f));

        // Slow is nearest, and facing +x it lands 2.5 units ahead at (2.5, 0, 0).
        Monsters.Request(Monsters.Action.TpHere, Monsters.List()[0]);
        Assert.Equal(0f, Vector3.Distance(slow.transform.position, new Vector3(2.5f, 0f, 0f)), 4);

        Monsters.Request(Monsters.Action.TpHere, null);
        foreach (var eh in new[] { slow, quick })
        {
            var p = eh.transform.position;
            Assert.InRange(p.x, 1f, 4f);
            Assert.InRange(p.z, -1.5f, 1.5f);
        }
        Assert.Contains("Monster TpHere: 2/2", _log.ToString());
    }

    [Fact]
    public void AClientsRequestIsDoneByTheHostOnlyWhenItAllowsClients()
    {
        var slow = World.Enemy("Enemy - Slow", new Vector3(0f, 0f, 10f), viewId: 11);
        World.JoinAs(World.Client);
        var target = Monsters.List()[0];

        Monsters.Request(Monsters.Action.Kill, target);
        Assert.Equal(200, Hp(slow)); // a client does nothing itself
        PhotonNetwork.LocalPlayer = World.Host;
        NetworkedEvent.Deliver();
        // AllowClients was read as false, so the delivered request is ignored.
        Assert.Equal(200, Hp(slow)); // the host does not allow clients

        Plugin.AllowClients.Value = true;
        PhotonNetwork.LocalPlayer = World.Client;
        Monsters.Request(Monsters.Action.Kill, target);
        PhotonNetwork.LocalPlayer = World.Host;
        NetworkedEvent.Deliver();
        Assert.Equal(0, Hp(slow));
        Assert.Contains("Monster Kill: 1/1", _log.ToString());
    }

    [Fact]
    public void AClientDoesNotSendATargetWithoutViewIdAndTheHostMatchesNothingForAnUnknownId()
    {
        var slow = World.Enemy("Enemy - Slow", new Vector3(0f, 0f, 10f));
        Plugin.AllowClients.Value = true;
        World.JoinAs(World.Client);

        // Slow has no PhotonView, so nothing is sent; the host later reports 0/0 for the unknown
        // id 99.
        Monsters.Request(Monsters.Action.Kill, Monsters.List()[0]);
        Assert.Contains("Slow has no network id", _log.ToString());
        Monsters.Request(Monsters.Action.Kill, new Monsters.Info { Name = "Elsewhere", ViewId = 99 });
        PhotonNetwork.LocalPlayer = World.Host;
        NetworkedEvent.Deliver();

        Assert.Equal(200, Hp(slow));
        Assert.Contains("Monster Kill: 0/0", _log.ToString());
    }

    [Fact]
    public void WithTheDirectorsListEmptyTheMonstersAreFoundInTheLevel()
    {
        World.Enemy("Enemy - Slow", new Vector3(0f, 0f, 10f));
        // An empty director list makes List fall back to the enemies found in the level.
        EnemyDirector.instance.enemiesSpawned.Clear();

        Assert.Equal("Slow", Assert.Single(Monsters.List()).Name);
    }
}
