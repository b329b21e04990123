/*
 * Finds the monsters present in the level and kills them or moves them in front of the local
 * player. List builds Info records from the game's EnemyParent objects, reading private fields
 * through Harmony field references. Request either calls Do directly or, on a client, sends the
 * action, scope, view id and position to the host through a REPOLib networked event, and OnRequest
 * unpacks them in the same order. Init must run first, or clients send nothing.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace SpawnMenu;

// Act on the monsters that are actually in the level - kill or move. The host does this
// work on the spot, and a request from another player asks the host to do it; in a
// single-player run there is no host at all, so the request is done right here.
public static class Monsters
{
    public enum Action { Kill, TpHere }

    static NetworkedEvent _event;
    public static void Init()
    {
        _event = new NetworkedEvent("SpawnMenu Monster", OnRequest);
    }

    public sealed class Info        // one monster in the level right now
    {
        public string Name = "";
        public EnemyParent Parent;
        public Enemy Enemy;
        public int ViewId;          // 0: not something everyone can be asked to act on
        public float Distance;
    }

    /// <summary>
    /// Private game fields, read and written by name; each reference is built once, when the class
    /// is first used.
    /// </summary>
    static readonly AccessTools.FieldRef<EnemyParent, Enemy> ParentEnemy = AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");
    static readonly AccessTools.FieldRef<EnemyParent, bool> Spawned = AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");
    static readonly AccessTools.FieldRef<EnemyHealth, int> HpCurrent = AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");
    static readonly AccessTools.FieldRef<EnemyHealth, float> Resist = AccessTools.FieldRefAccess<EnemyHealth, float>("damageResistance");
    static readonly AccessTools.FieldRef<EnemyHealth, float> OverrideResistTimer = AccessTools.FieldRefAccess<EnemyHealth, float>("overrideDamageResistanceTimer");

    // what the game counts as this run's enemies. Not limited to the ones within sight:
    // a monster further away is still there, and still worth finding.
    public static List<Info> List()
    {
        var parents = EnemyDirector.instance != null && EnemyDirector.instance.enemiesSpawned != null
            ? EnemyDirector.instance.enemiesSpawned.Where(p => p != null).ToList()
            : new List<EnemyParent>();
        if (parents.Count == 0)
            // an empty list from the director is no proof that there are none,
            // so the level itself is searched instead.
            parents = Object.FindObjectsOfType<EnemyParent>().ToList();

        // Distances are measured from the main camera, or from the origin when there is none, and
        // the list is returned nearest first.
        var here = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
        var list = new List<Info>();
        // Distinct drops a parent that appears twice.
        foreach (var p in parents.Distinct())
        {
            var enemy = ParentEnemy(p);
            if (enemy == null || !Spawned(p) || !enemy.gameObject.activeInHierarchy) continue;
            // The view is looked for on the enemy, then among its parents, then anywhere under the
            // parent, inactive objects included.
            var view = enemy.GetComponent<PhotonView>() ?? enemy.GetComponentInParent<PhotonView>()
                       ?? p.GetComponentInChildren<PhotonView>(true);
            // Without an enemyName the object name is cleaned, so "Enemy - X(Clone)" becomes "X".
            list.Add(new Info
            {
                Parent = p,
                Enemy = enemy,
                Name = string.IsNullOrEmpty(p.enemyName) ? p.name.Replace("(Clone)", "").Replace("Enemy - ", "").Trim() : p.enemyName,
                ViewId = view != null ? view.ViewID : 0,
                Distance = Vector3.Distance(here, enemy.transform.position)
            });
        }
        return list.OrderBy(i => i.Distance).ToList();
    }

    // act on one monster chosen from the menu (when not all of them), or on all of
    // them; as a client it is asked of the host, otherwise it is done on the spot.
    public static void Request(Action action, Info target)
    {
        var pa = PlayerAvatar.instance;
        // a step in front of the player
        var here = pa != null ? pa.transform.position + pa.transform.forward * 2.5f : Vector3.zero;
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            Do(action, target == null, target, target?.ViewId ?? 0, here);
            return;
        }
        // A client can name one monster only by view id, so one without an id cannot be asked for.
        if (target != null && target.ViewId == 0) { Plugin.Log.LogWarning($"{target.Name} has no network id"); return; }
        // The array order must match the indices OnRequest reads: action, all, view id, then x, y,
        // z.
        _event?.RaiseEvent(
            new object[] { (int)action, target == null, target?.ViewId ?? 0, here.x, here.y, here.z },
            REPOLib.Modules.NetworkingEvents.RaiseMasterClient, SendOptions.SendReliable);
    }

    static void OnRequest(EventData e)
    {
        // The request is dropped silently unless this is the host and the AllowClients setting is
        // on.
        if (!SemiFunc.IsMasterClient() || !Plugin.AllowClients.Value) return;
        var d = (object[])e.CustomData;
        // one is null here, so unless all is set the monster is found again in the host's own List
        // by its view id.
        Do((Action)(int)d[0], (bool)d[1], null, (int)d[2], new Vector3((float)d[3], (float)d[4], (float)d[5]));
    }

    // (viewId 0 with all == false and no one: acts on nothing)
    static void Do(Action action, bool all, Info one, int viewId, Vector3 here)
    {
        var targets = all ? List()
                          : one != null ? new List<Info> { one } :
                            List().Where(i => viewId != 0 && i.ViewId == viewId).ToList();
        int done = 0;
        foreach (var t in targets)
        {
            try
            {
                // The random offset, up to 1.5 units per axis, is multiplied by zero for a single
                // target, so that one lands exactly on the point.
                if (action == Action.Kill) Kill(t);
                else
                {
                    // several monsters are spread out a little around the point
                    Teleport(t, here + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0f, UnityEngine.Random.Range(-1.5f, 1.5f)) * (targets.Count > 1 ? 1f : 0f));
                }
                done++;
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"Monster {action} failed on {t.Name}: {ex.Message}"); }
        }
        // A failure is logged for that monster and does not stop the rest; the summary shows
        // successes out of targets.
        Plugin.Log.LogInfo($"Monster {action}: {done}/{targets.Count}");
    }

    static void Kill(Info t)
    {
        var health = t.Enemy.GetComponent<EnemyHealth>();
        // Resistance is cleared, then the damage dealt is 100 times the current health, at least
        // 100. With no health component, or health already zero or below, the parent is despawned
        // instead.
        if (health != null && HpCurrent(health) > 0)
        {
            // one that would not die to an ordinary hit, or is immune for a moment
            // after taking the first one
            Resist(health) = 0f;
            OverrideResistTimer(health) = 0f;
            health.Hurt(Mathf.Max(HpCurrent(health), 1) * 100, Vector3.up);
        }
        else t.Parent.Despawn();
    }

    static void Teleport(Info t, Vector3 pos)
    {
        // settle onto the navmesh if we can; otherwise the game may drop the monster somewhere weird
        if (UnityEngine.AI.NavMesh.SamplePosition(pos, out var hit, 6f, UnityEngine.AI.NavMesh.AllAreas))
            pos = hit.position;
        t.Enemy.EnemyTeleported(pos);
    }
}
