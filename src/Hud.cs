/*
 * Draws enemy health bars and floating numbers with Unity's immediate-mode GUI, fed by per-frame
 * polling and by Harmony patches on EnemyHealth. On the host or in single player, prefix/postfix
 * pairs read HP before and after Hurt and Heal, queue a popup from the difference and, in a room,
 * send the result to the other players. Clients accept that message only from the master client's
 * actor number; until one arrives they estimate HP from observed HurtRPC calls. Init must run once
 * first, Tick every frame to age popups, rescan every second and diff player HP and loot value,
 * and Draw from OnGUI, reading the lists Tick fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using ExitGames.Client.Photon;

namespace SpawnMenu
{
    public static class Hud
    {
        /// <summary>
        /// Both toggles start off: HealthBars gates the bar loop in Draw, and DamageNumbers gates
        /// AddPopup, so with it off no popup is ever queued.
        /// </summary>
        public static bool HealthBars = false;
        public static bool DamageNumbers = false;
        /// <summary>
        /// Bars farther than this from the camera are skipped, and bar width shrinks from 110 to 60
        /// as distance reaches it.
        /// </summary>
        const float MaxBarDistance = 40f;
        /// <summary>
        /// Seconds a popup lives: Tick removes it after this, and Draw uses Age / PopupTime for its
        /// rise and fade.
        /// </summary>
        const float PopupTime = 1.3f;

        // Host sends its real HP as one array ({viewId, damage, hpNow, maxHp}),
        // which every client validates by sender id.
        static NetworkedEvent _event;
        /// <summary>
        /// Tick clears this whenever not in a room, so every new session estimates again until the
        /// host speaks.
        /// </summary>
        static bool _hostSends; // latched once an authenticated host message is seen

        /// <summary>
        /// Created lazily inside Draw, because GUI.skin is only usable during OnGUI.
        /// </summary>
        static GUIStyle _style;
        static GUIStyle _small;

        /// <summary>
        /// Registers the handler for the host message and patches only the nested EnemyPatches
        /// class.
        /// </summary>
        public static void Init(Harmony harmony)
        {
            _event = new NetworkedEvent("SpawnMenu Hp", OnHostHp);
            harmony.PatchAll(typeof(EnemyPatches));
        }

        /// <summary>
        /// Typed accessors to the game's non-public fields, built once when Hud is first used, so
        /// reads need no per-call reflection.
        /// </summary>
        static readonly AccessTools.FieldRef<EnemyHealth, int> HpCurrent = AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");
        static readonly AccessTools.FieldRef<EnemyHealth, bool> Dead = AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
        static readonly AccessTools.FieldRef<EnemyHealth, bool> DeadImpulse = AccessTools.FieldRefAccess<EnemyHealth, bool>("deadImpulse");
        static readonly AccessTools.FieldRef<EnemyHealth, PhotonView> EnemyView = AccessTools.FieldRefAccess<EnemyHealth, PhotonView>("photonView");
        static readonly AccessTools.FieldRef<PlayerHealth, int> PlayerHp = AccessTools.FieldRefAccess<PlayerHealth, int>("health");
        static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsLocal = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isLocal");
        static readonly AccessTools.FieldRef<ValuableObject, float> Dollars = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
        static readonly AccessTools.FieldRef<ValuableObject, bool> DollarsSet = AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");

        // Last HP seen per enemy on clients, from the host's message or from observed hits.
        static readonly Dictionary<int, int> ClientHp = new Dictionary<int, int>();

        /// <summary>
        /// Caches an enemy's mesh renderers once, so HeadOf does not search children every frame.
        /// </summary>
        sealed class Tracked
        {
            public EnemyHealth Health;
            public Renderer[] Renderers;
        }

        static readonly List<Tracked> Enemies = new List<Tracked>();
        /// <summary>
        /// Previous HP per player and previous value per item; Tick pops the difference, then
        /// overwrites it.
        /// </summary>
        static readonly Dictionary<PlayerHealth, int> LastPlayerHp = new Dictionary<PlayerHealth, int>();
        static readonly Dictionary<ValuableObject, float> LastDollars = new Dictionary<ValuableObject, float>();

        /// <summary>
        /// Age grows in Tick; OnScreenCenter makes Draw ignore Pos.
        /// </summary>
        struct Popup { public Vector3 Pos; public string Text; public Color Color; public float Age; public bool OnScreenCenter; }
        static readonly List<Popup> Popups = new List<Popup>();
        /// <summary>
        /// Starts at zero, so the first Tick with a player controller scans at once.
        /// </summary>
        static float _scanTimer = 0f;

        /// <summary>
        /// Enemies without a PhotonView all map to id 0 and share one ClientHp entry.
        /// </summary>
        static int ViewId(EnemyHealth eh)
        {
            PhotonView pv = EnemyView(eh);
            return pv != null ? pv.ViewID : 0;
        }

        /// <summary>
        /// The host reads the real field; a client uses its last known value, else eh.health, which
        /// Draw also uses as the maximum, so an unseen enemy shows a full bar.
        /// </summary>
        static int Current(EnemyHealth eh)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer()) return HpCurrent(eh);
            return ClientHp.TryGetValue(ViewId(eh), out int hp) ? hp : eh.health;
        }

        // Host: measure the change around the game's own code.
        static void HostChanged(EnemyHealth eh, int before)
        {
            int after = HpCurrent(eh);
            // Positive means damage, negative healing: before 100, after 70 gives 30, a "-30"
            // popup and {id, 30, 70, max}.
            int change = before - after;
            if (change == 0) return;
            AddEnemyPopup(eh, change);
            // Single player never sends, and RaiseOthers keeps the host from receiving its own
            // message.
            if (_event != null && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                _event.RaiseEvent(new[] { ViewId(eh), change, after, eh.health },
                    NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
        }

        static void OnHostHp(EventData e)
        {
            if (PhotonNetwork.IsMasterClient) return; // we are the host; nobody else speaks for us
            // Payloads that are not an int array of at least four entries are dropped.
            if (e.CustomData is not int[] a || a.Length < 4) return;
            if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            bool first = !_hostSends;
            _hostSends = true;
            // a[2] is the host's HP after the change; a[3], the maximum, is not read here.
            ClientHp[a[0]] = a[2];
            PhotonView pv = PhotonView.Find(a[0]);
            // The EnemyHealth may sit on the view's object or on a child.
            EnemyHealth eh = pv != null
                ? pv.GetComponent<EnemyHealth>() ?? pv.GetComponentInChildren<EnemyHealth>()
                : null;
            // a[1] is the host's change, so healing arrives negative and shows as "+". The first
            // hit's HurtRPC arrives before this message and already showed it.
            if (eh != null && !(first && a[1] > 0)) AddEnemyPopup(eh, a[1]);
        }

        /// <summary>
        /// Unites the bounds of visible renderers and returns a point 0.35 above their top; with
        /// none visible, or bounds 12 units or taller, it uses the Enemy's CenterTransform, else
        /// the transform, raised 1.2.
        /// </summary>
        static Vector3 HeadOf(Tracked t)
        {
            bool any = false; Bounds b = default;
            foreach (Renderer r in t.Renderers)
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            if (any && b.size.y < 12f) return new Vector3(b.center.x, b.max.y + 0.35f, b.center.z);
            Enemy enemy = t.Health.GetComponent<Enemy>();
            Vector3 c = enemy != null && enemy.CenterTransform != null
                ? enemy.CenterTransform.position : t.Health.transform.position;
            return c + Vector3.up * 1.2f;
        }

        /// <summary>
        /// An enemy not yet picked up by the scan gets a point 1.5 above its transform.
        /// </summary>
        static void AddEnemyPopup(EnemyHealth eh, int change)
        {
            Tracked t = Enemies.Find(x => x.Health == eh);
            Vector3 at = t != null ? HeadOf(t) : eh.transform.position + Vector3.up * 1.5f;
            if (change > 0)
                AddPopup(at, $"-{change}", new Color(1f, 0.35f, 0.25f));
            else
                AddPopup(at, $"+{-change}", new Color(0.4f, 1f, 0.45f));
        }

        static void AddPopup(Vector3 pos, string text, Color color, bool center = false)
        {
            if (!DamageNumbers) return;
            // Random horizontal jitter of up to 0.25 keeps numbers from the same spot from
            // stacking exactly.
            pos += new Vector3(UnityEngine.Random.Range(-0.25f, 0.25f), 0f, UnityEngine.Random.Range(-0.25f, 0.25f));
            Popups.Add(new Popup { Pos = pos, Text = text, Color = color, OnScreenCenter = center });
            // At most 60 popups; the oldest is dropped first.
            if (Popups.Count > 60) Popups.RemoveAt(0);
        }

        public static void Tick()
        {
            if (!PhotonNetwork.InRoom) _hostSends = false;
            // Walks backwards so RemoveAt does not skip entries; Popup is a struct, so the aged
            // copy is written back.
            for (int i = Popups.Count - 1; i >= 0; i--)
            {
                var p = Popups[i];
                p.Age += Time.deltaTime;
                if (p.Age > PopupTime) Popups.RemoveAt(i); else Popups[i] = p;
            }

            // With no local player controller, every cache is cleared and nothing is tracked.
            if (PlayerController.instance == null) { Enemies.Clear(); LastPlayerHp.Clear(); LastDollars.Clear(); ClientHp.Clear(); return; }

            _scanTimer -= Time.deltaTime;
            if (_scanTimer <= 0f)
            {
                _scanTimer = 1.0f;
                // Unity's null check also catches destroyed enemies.
                Enemies.RemoveAll(t => t.Health == null);
                foreach (EnemyHealth eh in UnityEngine.Object.FindObjectsOfType<EnemyHealth>())
                {
                    if (Enemies.Any(t => t.Health == eh)) continue;
                    // Once per enemy, never per frame.
                    Enemies.Add(new Tracked
                    {
                        Health = eh,
                        Renderers = eh.GetComponentsInChildren<Renderer>(true)
                            .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray(),
                    });
                }
                // Items are recorded only after their value is set, so the first assignment never
                // counts as a loss.
                foreach (ValuableObject v in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
                    if (!LastDollars.ContainsKey(v) && DollarsSet(v))
                        LastDollars[v] = Dollars(v);
                // Copied with ToList so the dictionary is not changed while enumerated.
                foreach (ValuableObject v in LastDollars.Keys.Where(v => v == null).ToList()) LastDollars.Remove(v);
                foreach (PlayerHealth h in LastPlayerHp.Keys.Where(h => h == null).ToList()) LastPlayerHp.Remove(h);
            }

            if (GameDirector.instance != null)
                foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
                {
                    if (avatar == null || avatar.playerHealth == null) continue;
                    PlayerHealth ph = avatar.playerHealth;
                    int hp = PlayerHp(ph);
                    // The first sighting only records HP, and a player at 0 makes no popup on
                    // change; 100 to 75 gives "-25".
                    if (LastPlayerHp.TryGetValue(ph, out int before) && before > 0 && hp != before)
                    {
                        // Local pops are drawn centered on screen.
                        bool local = IsLocal(avatar);
                        Vector3 over = avatar.transform.position + Vector3.up * 2.1f;
                        if (hp < before)
                            AddPopup(over, $"-{before - hp}", new Color(1f, 0.25f, 0.25f), local);
                        else
                            AddPopup(over, $"+{hp - before}", new Color(0.4f, 1f, 0.45f), local);
                    }
                    LastPlayerHp[ph] = hp;
                }

            // Copied with ToList because the loop writes LastDollars.
            foreach (ValuableObject v in LastDollars.Keys.ToList())
            {
                if (v == null) continue;
                float now = Dollars(v), before = LastDollars[v];
                // Gains are silent, and a drop under 1 is not summed, since the stored value is
                // overwritten anyway; 1500 to 1234.6 shows "-$265".
                if (before - now >= 1f)
                    AddPopup(v.transform.position + Vector3.up * 0.5f, $"-${Mathf.RoundToInt(before - now):N0}", new Color(1f, 0.65f, 0.15f));
                LastDollars[v] = now;
            }
        }

        /// <summary>
        /// Flips y because GUI space starts top-left; gui is set even when false is returned for
        /// points behind the camera or more than 10% outside the view.
        /// </summary>
        internal static bool ToScreen(Camera cam, Vector3 world, out Vector2 gui)
        {
            Vector3 v = cam.WorldToViewportPoint(world);
            gui = new Vector2(v.x * Screen.width, (1f - v.y) * Screen.height);
            return v.z > 0.1f && v.x > -0.1f && v.x < 1.1f && v.y > -0.1f && v.y < 1.1f;
        }

        public static void Draw()
        {
            // OnGUI runs several times per frame; drawing only on Repaint draws once.
            if (Event.current.type != EventType.Repaint) return;
            if (PlayerController.instance == null) return;
            if (!HealthBars && Popups.Count == 0) return;
            if (Esp.MenuOpen()) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // Scale never below 1: 1080 rows give 1, 2160 give 2.
            float s = Mathf.Max(1f, Screen.height / 1080f);

            if (_style == null)
                _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            if (_small == null)
                _small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _style.fontSize = Mathf.RoundToInt(26 * s);
            _small.fontSize = Mathf.RoundToInt(13 * s);

            // Restored at the end so other GUI code keeps its tint.
            Color keep = GUI.color;

            if (HealthBars)
                foreach (Tracked t in Enemies)
                {
                    EnemyHealth eh = t.Health;
                    // eh.health is the maximum; skipping zero also keeps the division below from
                    // failing.
                    if (eh == null || !eh.isActiveAndEnabled || Dead(eh) || DeadImpulse(eh) || eh.health <= 0) continue;
                    Vector3 head = HeadOf(t);
                    float dist = Vector3.Distance(cam.transform.position, head);
                    if (dist > MaxBarDistance || !ToScreen(cam, head, out Vector2 gui)) continue;

                    int cur = Mathf.Clamp(Current(eh), 0, eh.health);
                    float frac = (float)cur / eh.health;
                    // At 20 units width is Lerp(110, 60, 0.5) = 85, times s.
                    float w = Mathf.Lerp(110f, 60f, dist / MaxBarDistance) * s, h = 9f * s;
                    Rect r = new Rect(gui.x - w / 2f, gui.y - h / 2f, w, h);
                    GUI.color = new Color(0f, 0f, 0f, 0.75f);
                    GUI.DrawTexture(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), Texture2D.whiteTexture);
                    // Fades from red at empty to green at full.
                    GUI.color = Color.Lerp(new Color(1f, 0.2f, 0.15f), new Color(0.3f, 1f, 0.3f), frac);
                    GUI.DrawTexture(new Rect(r.x, r.y, r.width * frac, r.height), Texture2D.whiteTexture);
                    // A client without host data only estimates the health, marked with "~".
                    string hpText = (SemiFunc.IsMasterClientOrSingleplayer() || _hostSends ? "" : "~")
                        + $"{cur}/{eh.health}";
                    Shadowed(new Rect(gui.x - 60f * s, r.y - 17f * s, 120f * s, 16f * s), hpText, Color.white, _small);
                }

            foreach (Popup p in Popups)
            {
                // Popups rise up to 60 * s pixels, and alpha falls as 1 - t², so at half life it
                // is 0.75.
                float t = p.Age / PopupTime;
                Vector2 gui;
                // The local player's numbers sit at 62% of screen height, not in the world.
                if (p.OnScreenCenter) { gui = new Vector2(Screen.width / 2f, Screen.height * 0.62f); }
                else if (!ToScreen(cam, p.Pos, out gui)) continue;
                gui.y -= t * 60f * s;
                Color c = p.Color;
                c.a = 1f - t * t;
                Shadowed(new Rect(gui.x - 100f * s, gui.y - 20f * s, 200f * s, 40f * s), p.Text, c, _style);
            }

            GUI.color = keep;
        }

        /// <summary>
        /// A black copy offset 2 pixels at 80% of the text's alpha is drawn first, then the text
        /// over it.
        /// </summary>
        static void Shadowed(Rect r, string text, Color c, GUIStyle style)
        {
            GUI.color = new Color(0f, 0f, 0f, c.a * 0.8f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, style);
            GUI.color = c;
            GUI.Label(r, text, style);
        }

        [HarmonyPatch]
        static class EnemyPatches
        {
            [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
            [HarmonyPrefix]
            static void HurtBefore(EnemyHealth __instance, out int __state)
            {
                // Harmony passes __state from this prefix to the postfix of the same call.
                __state = HpCurrent(__instance);
            }

            [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
            [HarmonyPostfix]
            static void HurtAfter(EnemyHealth __instance, int __state)
            {
                if (SemiFunc.IsMasterClientOrSingleplayer()) HostChanged(__instance, __state);
            }

            [HarmonyPatch(typeof(EnemyHealth), "Heal")]
            [HarmonyPrefix]
            static void HealBefore(EnemyHealth __instance, out int __state)
            {
                __state = HpCurrent(__instance);
            }

            [HarmonyPatch(typeof(EnemyHealth), "Heal")]
            [HarmonyPostfix]
            static void HealAfter(EnemyHealth __instance, int __state)
            {
                if (SemiFunc.IsMasterClientOrSingleplayer()) HostChanged(__instance, __state);
            }

            // Client fallback while no host messages arrive.
            [HarmonyPatch(typeof(EnemyHealth), "HurtRPC")]
            [HarmonyPostfix]
            static void HurtSeen(EnemyHealth __instance, int _damage)
            {
                // Stops once the host's messages arrive, so hits are not counted twice.
                if (SemiFunc.IsMasterClientOrSingleplayer() || _hostSends) return;
                int id = ViewId(__instance);
                // Subtracts from the last known value, floored at 0.
                ClientHp[id] = Mathf.Max(0, Current(__instance) - _damage);
                AddEnemyPopup(__instance, _damage);
            }

            [HarmonyPatch(typeof(EnemyHealth), "DeathRPC")]
            [HarmonyPostfix]
            static void DeathSeen(EnemyHealth __instance)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) ClientHp[ViewId(__instance)] = 0;
            }

            [HarmonyPatch(typeof(EnemyHealth), "OnSpawn")]
            [HarmonyPostfix]
            static void Spawned(EnemyHealth __instance)
            {
                // Dropping the entry makes a spawned enemy read as full again.
                ClientHp.Remove(ViewId(__instance));
            }
        }
    }
}
