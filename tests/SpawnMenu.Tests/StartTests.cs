/*
 * Job 1, the start: BepInEx loads the plugin, which reads its settings and sets the HUD going.
 */
using UnityEngine;
using Xunit;

namespace SpawnMenu.Tests;

public class StartTests
{
    [Fact]
    public void LoadingReadsTheSettingsAndAHurtOnTheHostShowsAsANumber()
    {
        Level.Load();
        Assert.Equal((false, true, true), Level.Read);

        var enemy = Level.Enemy("Enemy - Slow", new Vector3(0f, 0f, 10f), viewId: 7);
        Level.Second();
        enemy.Hurt(30, Vector3.up);
        Frame.Step();

        Assert.Contains("-30", Level.Texts());
        Assert.Contains("170/200", Level.Texts());
    }
}
