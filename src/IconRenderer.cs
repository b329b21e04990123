/*
 * Draws item and monster prefabs into 128-pixel textures and hands them to UI RawImages. Request
 * and Preload feed two queues that a single coroutine, Work, drains, and the _running flag stops a
 * second one from starting while it is alive. Render copies a prefab's qualifying mesh parts under
 * a temporary root at StagePos and frames them with a camera that is built on first use, stays
 * disabled and sees only layer 31. It renders them into a fresh texture, then destroys the copies
 * and any baked meshes. Every result, a null one included, is stored in Cache by entry id, so a
 * later request for the same id reuses it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace SpawnMenu;

// Renders small icons for the menu. The prefab's visible parts are copied onto a hidden
// layer far below the level and drawn by a camera of our own. If no part that is switched
// on in the prefab qualifies, every part is tried instead.
//
// This is done lazily: entries on screen come first, the rest are drawn in the background.
public static class IconRenderer
{
    const int Size = 128;
    /// <summary>
    /// Setup limits both the camera's and the light's culling masks to this layer, and Collect
    /// places every copied part on it.
    /// </summary>
    const int Layer = 31;
    // Can not be Y = 0: the game destroys anything that falls out of the map.
    static readonly Vector3 StagePos = new Vector3(0f, -5000f, 0f);

    static Camera _cam;
    /// <summary>
    /// Idle target the camera points at between renders; each icon is drawn into a separate texture
    /// made in Render.
    /// </summary>
    static RenderTexture _rt;
    // Each icon gets its own texture. Finished icons are kept and not rendered again.
    static readonly Dictionary<string, Texture> Cache = new();
    /// <summary>
    /// On-screen requests; the image travels with its entry so the finished texture can be applied
    /// to it.
    /// </summary>
    static readonly Queue<(Entry Entry, RawImage Target)> Pending = new();
    static readonly Queue<Entry> Background = new();
    /// <summary>
    /// Meshes baked from skinned renderers during a single Render, destroyed and cleared in its
    /// finally block.
    /// </summary>
    static readonly List<Mesh> Baked = new();
    static bool _running;

    // queue icons to be drawn in the background before they are shown.
    public static void Preload(IEnumerable<Entry> entries)
    {
        foreach (var e in entries)
        {
            // Duplicates can still reach the queue, which is harmless because Work checks the
            // cache again before rendering.
            if (!Cache.ContainsKey(e.Id)) Background.Enqueue(e);
        }
        if (!_running && Background.Count > 0) Plugin.Instance.StartCoroutine(Work());
    }

    public static void Request(Entry entry, RawImage target)
    {
        // A cached null from an earlier failure also returns here, and Apply then hides the image
        // instead of rendering again.
        if (Cache.TryGetValue(entry.Id, out var ready))
        {
            Apply(target, ready);
            return;
        }
        Pending.Enqueue((entry, target));
        if (!_running) Plugin.Instance.StartCoroutine(Work());
    }

    static IEnumerator Work()
    {
        _running = true;
        // Pending always wins: a background icon is taken only while Pending is empty, and the
        // check repeats after each pause, so a new on-screen request waits at most one 0.1 s
        // pause.
        while (Pending.Count > 0 || Background.Count > 0)
        {
            if (Pending.Count == 0)
            {
                // The queue is for what is on screen. Background icons are drawn one at
                // a time with a short pause, so the game stays smooth.
                var prefetch = Background.Dequeue();
                if (!Cache.ContainsKey(prefetch.Id))
                {
                    try { Cache[prefetch.Id] = Render(prefetch.Prefab()); }
                    catch (System.Exception e)
                    {
                        // The null entry marks the failure, so the id is not tried again and
                        // Request later shows a transparent image for it.
                        Cache[prefetch.Id] = null;
                        Plugin.Log.LogWarning($"Icon preload {prefetch.Id}: {e.Message}");
                    }
                }
                // Real-time wait, so a paused or slowed game clock does not stall preloading.
                yield return new WaitForSecondsRealtime(0.1f);
                continue;
            }

            // a few renders per frame, so the game never stutters while the menu is open
            for (int n = 0; n < 3 && Pending.Count > 0; n++)
            {
                var (entry, target) = Pending.Dequeue();
                // The same id can be queued for several images; only the first one dequeued is
                // rendered, the rest reuse it.
                if (!Cache.TryGetValue(entry.Id, out var tex))
                {
                    tex = Render(entry.Prefab());
                    Cache[entry.Id] = tex;
                }
                // The image may have been destroyed since it was queued; Unity's null comparison
                // catches that.
                if (target != null) Apply(target, tex);
            }
            yield return null;
        }
        _running = false;
    }

    static void Apply(RawImage target, Texture tex)
    {
        if (target == null) return;
        target.texture = tex;
        // With no texture the image turns fully transparent instead of showing a plain white
        // square.
        target.color = tex != null ? Color.white : new Color(1f, 1f, 1f, 0f);
    }

    static Texture Render(GameObject prefab)
    {
        if (prefab == null) return null;
        Setup();

        // Held far away on its own layer, so no other object can show up in the icon.
        var root = new GameObject("SpawnMenuIcon") { transform = { position = StagePos } };
        try
        {
            var renderers = Collect(prefab, root, true);
            if (renderers.Count == 0) renderers = Collect(prefab, root, false);
            if (renderers.Count == 0 || _cam == null || _rt == null) return null;

            // A prefab is not always made of its own parts alone: a helper can be drawn
            // far away from the thing itself, which would make the icon tiny. So keep
            // the parts that are next to the middle one, and only keep the rest if that
            // leaves us with nothing.
            var centres = renderers.Select(p => p.bounds.center).OrderBy(c => c.y).ToList();
            // Median of the centres sorted by height: with five parts this is centres[2].
            var mid = centres[centres.Count / 2];
            // Median half-diagonal of the parts' bounds. A part stays if its centre lies closer to
            // mid than six times this value, but never less than 3 units: a typical value of 0.4
            // gives max(3, 2.4) = 3.
            var typical = renderers.Select(p => p.bounds.extents.magnitude).OrderBy(x => x).ElementAt(renderers.Count / 2);
            var tight = renderers
                .Where(p => Vector3.Distance(p.bounds.center, mid) < Mathf.Max(3f, typical * 6f))
                .ToList();
            if (tight.Count == 0) tight = renderers;
            // A part that sits well away from the rest is hidden for the render.
            foreach (var p in renderers.Except(tight)) p.enabled = false;

            // Frame the tight parts, then look at the result from a fixed angle,
            // far enough away that all of it fits.
            bool has = false;
            // The first part's bounds replace this starting value, so StagePos and the zero size
            // never widen the frame.
            var box = new Bounds(StagePos, Vector3.zero);
            foreach (var r in tight)
            {
                if (!has) { box = r.bounds; has = true; }
                else box.Encapsulate(r.bounds);
            }

            var dir = Quaternion.Euler(25f, 145f, 0f) * Vector3.forward;
            // a tiny thing would otherwise put the camera right on top of it
            float radius = Mathf.Max(box.extents.magnitude, 0.05f);
            // Distance at which a sphere of this radius fills the field of view, plus 5 percent:
            // with the 30° field from Setup and radius 1, 1 / sin 15° × 1.05 ≈ 4.06.
            float dist = radius / Mathf.Sin(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f;
            _cam.transform.position = box.center - dir * dist;
            _cam.transform.rotation = Quaternion.LookRotation(dir);
            // The clip planes leave room on both sides of the sphere; for the numbers above, near
            // ≈ 2.06 and far ≈ 6.06.
            _cam.nearClipPlane = Mathf.Max(0.01f, dist - radius * 2f);
            _cam.farClipPlane = dist + radius * 2f;

            // A new texture for each icon, because Cache keeps each one; the shared _rt is put
            // back once the render is done.
            var tex = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32) { hideFlags = HideFlags.HideAndDontSave };
            tex.Create();
            _cam.targetTexture = tex;
            _cam.Render();
            _cam.targetTexture = _rt;
            return tex;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Icon render failed for {prefab.name}: {e.Message}");
            return null;
        }
        finally
        {
            // Runs on every path, early returns included, so no copies stay in the scene.
            Object.DestroyImmediate(root);
            foreach (var m in Baked) { if (m != null) Object.DestroyImmediate(m); }
            Baked.Clear();
        }
    }

    // Every real part of the prefab, drawn at its own place and rotation. Parts belonging to
    // a volume, and junk such as shadows or particles, are left out.
    static List<MeshRenderer> Collect(GameObject prefab, GameObject root, bool strict)
    {
        var result = new List<MeshRenderer>();
        // p2l * l2w below gives each part's placement relative to the prefab root, so the copies
        // rebuild the model around StagePos wherever the prefab itself sits.
        Matrix4x4 p2l = prefab.transform.worldToLocalMatrix;
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // The strict pass only takes parts that are switched on inside the prefab;
            // the loose pass takes them all, for a prefab where none of those qualifies.
            if (strict && (!r.enabled || !ActiveInPrefab(r.transform, prefab.transform))) continue;
            if (IsVolumeHelper(r.transform, prefab.transform) || IsJunk(r))
                continue;

            Mesh mesh = null;
            Matrix4x4 l2w;
            if (r is SkinnedMeshRenderer sk)
            {
                if (sk.sharedMesh == null) continue;
                try
                {
                    var baked = new Mesh { hideFlags = HideFlags.HideAndDontSave };
                    // The bake includes the renderer's scale, so the matrix below uses unit scale
                    // to avoid applying it twice; if baking throws, the unskinned shared mesh and
                    // the full transform are used.
                    sk.BakeMesh(baked, true);
                    Baked.Add(baked);
                    mesh = baked;
                    l2w = Matrix4x4.TRS(sk.transform.position, sk.transform.rotation, Vector3.one);
                }
                catch { mesh = sk.sharedMesh; l2w = sk.transform.localToWorldMatrix; }
            }
            else if (r is MeshRenderer)
            {
                mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                l2w = r.transform.localToWorldMatrix;
            }
            else continue;
            if (mesh == null) continue;

            Matrix4x4 m = p2l * l2w;
            var go = new GameObject("part") { layer = Layer };
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = m.GetColumn(3);
            go.transform.localRotation = m.rotation;
            go.transform.localScale = m.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = r.sharedMaterials;
            result.Add(mr);
        }
        return result;
    }

    // shadows, decals, flat quads and particle effects are not part of the model
    static bool IsJunk(Renderer r)
    {
        // Case-insensitive substring test, so any part name containing one of these words is
        // dropped.
        string n = r.name.ToLowerInvariant();
        if (n.Contains("shadow") || n.Contains("decal") || n.Contains("cookie") ||
            n.Contains("debug") || n.Contains("hurt")) return true;

        var mesh = r is SkinnedMeshRenderer sk ? sk.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
        string mn = mesh != null ? mesh.name : "";
        if (mn == "Quad" || mn == "Plane") return true; // a picture, not a model

        foreach (var m in r.sharedMaterials)
        {
            if (m != null && m.shader != null && m.shader.name.IndexOf("Particle", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    static bool IsVolumeHelper(Transform t, Transform root)
    {
        // Walks from the part up to the prefab root, not including it; any ancestor with a volume
        // component or with "volume" in its name excludes the part.
        for (var c = t; c != null && c != root; c = c.parent)
        {
            if (c.GetComponent<ItemVolume>() != null || c.GetComponent<ValuableVolume>() != null ||
                c.GetComponent<RoomVolume>() != null || c.name.IndexOf("volume", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    static bool ActiveInPrefab(Transform t, Transform root)
    {
        // Checks activeSelf on each object up to and including the root, so it reads the prefab's
        // own switches and not whether it sits in an active scene.
        for (var c = t; c != null; c = c.parent)
        {
            if (!c.gameObject.activeSelf) return false;
            if (c == root) break;
        }
        return true;
    }

    static void Setup()
    {
        // Built only once, on the first render; the camera and light survive scene loads, so later
        // renders reuse them.
        if (_cam != null) return;
        _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
        var go = new GameObject("SpawnMenuIconCamera");
        Object.DontDestroyOnLoad(go);
        _cam = go.AddComponent<Camera>();
        _cam.enabled = false;
        _cam.cullingMask = 1 << Layer;
        _cam.clearFlags = CameraClearFlags.SolidColor;
        // Transparent clear colour, so the icon's background is see-through.
        _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
        _cam.fieldOfView = 30f;
        _cam.targetTexture = _rt;

        var light = new GameObject("SpawnMenuIconLight").AddComponent<Light>();
        Object.DontDestroyOnLoad(light.gameObject);
        light.type = LightType.Directional;
        light.intensity = 1.3f;
        // Lights only the icon layer, so it leaves the level's own lighting unchanged.
        light.cullingMask = 1 << Layer;
        light.transform.rotation = Quaternion.Euler(40f, 120f, 0f);
    }
}
