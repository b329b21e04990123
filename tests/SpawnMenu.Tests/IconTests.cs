/*
 * The icons, on the plugin's coroutine: a row's prefab drawn into its own texture, what is
 * left out or hidden, and the background preload behind on-screen requests.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SpawnMenu.Tests;

public class IconTests
{
    public IconTests() => World.Load();

    int _looks; // how often a row's prefab was looked up, that is, drawn

    Entry Row(string id, GameObject prefab) => new Entry { Id = id, Prefab = () => { _looks++; return prefab; } };

    static RawImage Image() => new GameObject("Image").AddComponent<RawImage>();

    /// <summary>A part whose mesh has the part's name, unless another is given.</summary>
    static GameObject Part(string name, GameObject parent, Vector3 at = default, string mesh = null)
    {
        var go = World.Body(name, at, parent?.transform);
        go.GetComponent<MeshFilter>().sharedMesh.name = mesh ?? name;
        return go;
    }

    /// <summary>A request, and the frame in which the plugin's coroutine serves it if it was busy.</summary>
    static void Draw(Entry row, RawImage image)
    {
        IconRenderer.Request(row, image);
        Frame.Step();
    }

    static string[] Seen(RawImage image) => ((RenderTexture)image.texture).Drawn.ToArray();

    [Fact]
    public void RequestDrawsTheCopiedPartsIntoA128TextureCachedById()
    {
        var prefab = new GameObject("Gun");
        Part("Barrel", prefab);
        var cape = new GameObject("Cape").AddComponent<SkinnedMeshRenderer>();
        cape.transform.SetParent(prefab.transform, false);
        cape.sharedMesh = new Mesh { name = "Cape", bounds = new Bounds(Vector3.zero, Vector3.one) };
        var row = Row("icon gun", prefab);
        var image = Image();

        Draw(row, image);
        var tex = Assert.IsType<RenderTexture>(image.texture);
        Assert.Equal((128, 128), (tex.width, tex.height));
        Assert.Equal(new[] { "Barrel", "Cape" }, Seen(image).OrderBy(n => n));
        Assert.Equal(1f, image.color.a);
        Assert.DoesNotContain(Object.FindObjectsOfType<MeshRenderer>(), r => r.gameObject.layer == 31); // the copies are gone

        var again = Image();
        IconRenderer.Request(row, again);
        Assert.Same(tex, again.texture);
        Assert.Equal(1, _looks);
    }

    [Fact]
    public void APrefabOfJunkOrNoPrefabGivesATransparentImageAndIsNotTriedAgain()
    {
        var junk = new GameObject("Junk");
        Part("Blob Shadow", junk);
        Part("Sign", junk, mesh: "Quad");
        Part("Sparks", junk).GetComponent<MeshRenderer>().sharedMaterials = new[] { new Material { shader = new Shader { name = "Legacy/Particles Additive" } } };
        Part("Body", Part("Room Volume", junk));
        Part("Crate", junk).AddComponent<ItemVolume>();

        foreach (var row in new[] { Row("icon junk", junk), Row("icon none", null) })
        {
            var image = Image();
            Draw(row, image);
            IconRenderer.Request(row, image);
            Assert.Null(image.texture);
            Assert.Equal(0f, image.color.a);
        }
        Assert.Equal(2, _looks);
    }

    [Fact]
    public void SwitchedOffPartsCountOnlyWhenNothingElseQualifiesAndAFarPartIsHidden()
    {
        var hat = new GameObject("Hat Man");
        Part("Body", hat);
        Part("Hat", hat).SetActive(false);
        Part("Head", hat, new Vector3(0f, 1f, 0f));
        Part("Lamp", hat, new Vector3(50f, -1f, 0f)); // lowest, so the middle part by height is the body
        var ghost = new GameObject("Ghost");
        Part("Sheet", ghost).GetComponent<MeshRenderer>().enabled = false;

        var image = Image();
        Draw(Row("icon hat man", hat), image);
        Assert.Equal(new[] { "Body", "Head" }, Seen(image).OrderBy(n => n));
        var ghostImage = Image();
        Draw(Row("icon ghost", ghost), ghostImage);
        Assert.Equal(new[] { "Sheet" }, Seen(ghostImage));
    }

    [Fact]
    public void PreloadDrawsOneRowEachTenthOfASecondWhileRequestsGoFirstThreeAFrame()
    {
        var rows = Enumerable.Range(0, 6).Select(i => Row($"icon preload {i}", Part($"Thing {i}", null))).ToArray();
        IconRenderer.Preload(rows.Take(2));
        Assert.Equal(1, _looks); // the first one at once

        var images = Enumerable.Range(0, 4).Select(_ => Image()).ToArray();
        for (int i = 0; i < 4; i++) IconRenderer.Request(rows[2 + i], images[i]);
        Assert.All(images, i => Assert.Null(i.texture)); // queued behind the pause
        Frame.Step(0.1f);
        Assert.Equal(3, images.Count(i => i.texture != null));
        Frame.Step(0.01f);
        Assert.All(images, i => Assert.NotNull(i.texture));
        Assert.Equal(5, _looks);

        Frame.Step(0.01f);
        Assert.Equal(6, _looks); // then the second background row
        Frame.Step(0.1f);
        Frame.Step(0.1f);
    }
}
