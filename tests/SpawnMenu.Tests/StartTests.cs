/*
 * The start: BepInEx loads the plugin, which reads its settings and sets the HUD going.
 */
using UnityEngine;
using Xunit;

namespace SpawnMenu.Tests;

public class StartTests
{
    [Fact]
    public void LoadingReadsTheSettingsAndAHurtOnTheHostShowsAsANumber()
    {
        World.Load();
        Assert.Equal((false, true, true), World.Read);

        var enemy = World.Enemy("Enemy - Slow", new Vector3(0f, 0f, 10f), viewId: 7);
        World.Second();
        enemy.Hurt(30, Vector3.up);
        Frame.Step();

        Assert.Contains("-30", World.Texts());
        Assert.Contains("170/200", World.Texts());
    }
}
