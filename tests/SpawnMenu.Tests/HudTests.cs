/*
 * The HUD as the plugin runs it: health bars, enemy numbers on the host and on
 * clients, player and valuable numbers, and when nothing is drawn; then the rules those rest on.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace SpawnMenu.Tests;

/// <summary>
/// Each fact places enemies, valuables or the player, advances frames, and checks the draw calls
/// recorded in GUI.Drawn, mostly through World.Texts().
/// </summary>
public class HudTests
{
    /// <summary>
    /// A fresh instance per fact, so each test starts from World.Load and the HUD toggles set here
    /// don't leak.
    /// </summary>
    public HudTests() => World.Load();

    /// <summary>Another player raises the HUD's message; it then arrives at this client.</summary>
    static void Receive(int fromActor, object payload)
    {
        // The event is stamped with whoever is the local player when raised, so the sender is
        // swapped in. Actor 1 acts as master in these tests and actor 3 does not.
        PhotonNetwork.LocalPlayer = new Player(fromActor);
        // The callback given here is empty; only the event name ties it to the HUD's own listener.
        // The payload reads view id, amount, current HP, max HP.
        new NetworkedEvent("SpawnMenu Hp", _ => { }).RaiseEvent(payload, NetworkingEvents.RaiseOthers, default);
        // Restoring the client before Deliver makes this client the receiver of a RaiseOthers
        // event.
        PhotonNetwork.LocalPlayer = World.Client;
        NetworkedEvent.Deliver();
    }

    /// <summary>The width of the dark frame drawn behind the bar labelled with this text.</summary>
    static float BarWidth(string text)
    {
        var drawn = GUI.Drawn.ToList();
        // If the text was never drawn, FindIndex gives -1 and the index below is out of range,
        // failing the test.
        int shadow = drawn.FindIndex(d => d.Text == text);
        return drawn[shadow - 2].Rect.width; // frame, fill, then the label's shadow
    }

    [Fact]
    public void BarsShowCurOverMaxOverEnemiesInViewNarrowerFartherAndEstimatedOnAClient()
    {
        // The enemy at 10 units draws a wider bar than the one at 30.
        World.Enemy("Enemy - Near", new Vector3(0f, 0f, 10f), viewId: 5, health: 200);
        World.Enemy("Enemy - Far", new Vector3(0f, 0f, 30f), viewId: 6, health: 300);
        World.Second();
        Assert.Equal(new[] { "200/200", "300/300" }, World.Texts());
        Assert.True(BarWidth("200/200") > BarWidth("300/300"));

        // With no message from the master yet, a client prefixes both values with "~" as
        // estimates.
        World.JoinAs(World.Client);
        Frame.Step();
        Assert.Equal(new[] { "~200/200", "~300/300" }, World.Texts());
    }

    [Fact]
    public void TheHostShowsHurtAndHealAndSendsTheResultToTheOthers()
    {
        var enemy = World.Enemy("Enemy - Slow", new Vector3(0f, 0f, 10f), viewId: 5);
        World.JoinAs(World.Host);
        World.Second();
        // On the host, the hit shows -30 and the heal +10; the HP becomes 200 - 30 + 10 = 180.
        enemy.Hurt(30, Vector3.up);
        Frame.Step();
        Assert.Contains("-30", World.Texts());
        enemy.Heal(10);
        Frame.Step();
        Assert.Contains("+10", World.Texts());

        // Delivering as the client hands over the events the host raised meanwhile.
        PhotonNetwork.LocalPlayer = World.Client;
        NetworkedEvent.Deliver();
        Frame.Step();
        Assert.Contains("180/200", World.Texts()); // the host's HP, not an estimate
    }

    [Fact]
    public void AClientEstimatesFromSeenHitsUntilTheMasterSpeaksAndForgetsOnSpawn()
    {
        var enemy = World.Enemy("Enemy - Slow", new Vector3(0f, 0f, 10f), viewId: 5);
        World.JoinAs(World.Client);
        World.Second();
        // The client sees only the RPC, so it estimates 200 - 40 = 160.
        enemy.HurtRPC(40, Vector3.up);
        Frame.Step();
        Assert.Equal(new[] { "~160/200", "-40" }, World.Texts());

        Receive(1, new[] { 5, 40, 160, 200 }); // the host's message for that same hit
        Frame.Step();
        Assert.Equal(new[] { "160/200", "-40" }, World.Texts()); // shown once
        enemy.HurtRPC(40, Vector3.up); // no longer counted now that the host sends
        Receive(1, new[] { 5, 40, 120, 200 });
        Frame.Step();
        // The second hit yields one more "-40", not two; the RPC is ignored now that the master
        // sends.
        Assert.Equal(new[] { "120/200", "-40", "-40" }, World.Texts());

        enemy.DeathRPC();
        Frame.Step();
        Assert.DoesNotContain("120/200", World.Texts());
        // A respawn clears the remembered HP, so the bar reads full again.
        enemy.OnSpawn();
        Frame.Step();
        Assert.Contains("200/200", World.Texts());
    }

    [Fact]
    public void PlayerHpChangesAndAValuablesLostValueShowAsNumbers()
    {
        var vase = new GameObject("Vase") { transform = { position = new Vector3(0f, 0f, 5f) } }.AddComponent<ValuableObject>();
        vase.SetValue(1500f);
        World.Second();
        // A drop to 75 shows "-25", so the player had 100 before.
        World.Player.GetComponent<PlayerHealth>().SetHealth(75);
        // The loss of 265.4 is rounded to "-$265".
        vase.SetValue(1234.6f);
        Frame.Step();

        // Draws in pure black are filtered out, leaving the coloured numbers.
        var texts = GUI.Drawn.Where(d => d.Color.r + d.Color.g + d.Color.b > 0f).ToList();
        Assert.Equal(new[] { "-25", "-$265" }, texts.Select(d => d.Text));
        Assert.Equal(Screen.width / 2f, texts[0].Rect.x + texts[0].Rect.width / 2f); // the local player's, centred

        vase.SetValue(2000f); // a gain is silent
        // The two-second step also outlives the earlier numbers, so nothing is left.
        Frame.Step(2f);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void NumbersRiseFadeAndGoAfterTheirTimeAndNothingIsDrawnOverAMenuOffOrWithoutAPlayer()
    {
        var enemy = World.Enemy("Enemy - Slow", new Vector3(0f, 0f, 10f));
        World.Second();
        enemy.Hurt(30, Vector3.up);
        // At 0.9 s a number is still drawn, higher and fainter than at 0.3 s; by 1.4 s it is gone.
        Frame.Step(0.3f);
        var young = GUI.Drawn.Last();
        Frame.Step(0.6f);
        var old = GUI.Drawn.Last();
        Assert.Equal(("-30", "-30"), (young.Text, old.Text));
        Assert.True(old.Rect.y < young.Rect.y && old.Color.a < young.Color.a);
        Frame.Step(0.5f);
        Assert.DoesNotContain("-30", World.Texts());

        // A visible cursor counts as a menu being open.
        Cursor.visible = true;
        Frame.Step();
        Assert.Empty(GUI.Drawn);
        Cursor.visible = false;
        (Hud.HealthBars, Hud.DamageNumbers) = (false, false);
        enemy.Hurt(30, Vector3.up);
        Frame.Step();
        Assert.Empty(GUI.Drawn);
        (Hud.HealthBars, Hud.DamageNumbers) = (true, true);
        // Even with both toggles back on, no player means no draws.
        Object.DestroyImmediate(World.Player);
        Frame.Step();
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void AClientDropsAMessageFromANonMasterOrTooShort()
    {
        World.Enemy("Enemy - Slow", new Vector3(0f, 0f, 10f), viewId: 5);
        World.JoinAs(World.Client);
        World.Second();
        // One message comes from a non-master and one has only three values; both are dropped, and
        // the bar stays an estimate.
        Receive(3, new[] { 5, 10, 120, 200 });
        Receive(1, new[] { 5, 10, 120 });
        Frame.Step();
        Assert.Equal(new[] { "~200/200" }, World.Texts());
    }

    [Fact]
    public void BarsAreSkippedPastFortyUnitsAndBehindTheCamera()
    {
        // 39 units is drawn and 41 is not; the enemy at -5 is behind the camera.
        World.Enemy("Enemy - Near", new Vector3(0f, 0f, 39f), health: 100);
        World.Enemy("Enemy - Far", new Vector3(0f, 0f, 41f), health: 200);
        World.Enemy("Enemy - Behind", new Vector3(0f, 0f, -5f), health: 300);
        World.Second();
        Assert.Equal(new[] { "100/100" }, World.Texts());
    }

    [Fact]
    public void PastSixtyNumbersTheOldestIsDropped()
    {
        // 5000 HP outlasts the 61 hits, which total 1891; with bars off only the numbers are
        // drawn, and -1 is the one dropped.
        var enemy = World.Enemy("Enemy - Slow", new Vector3(0f, 0f, 10f), health: 5000);
        Hud.HealthBars = false;
        World.Second();
        for (int i = 1; i <= 61; i++) enemy.Hurt(i, Vector3.up);
        Frame.Step();
        Assert.Equal(Enumerable.Range(2, 60).Select(i => $"-{i}"), World.Texts());
    }
}
