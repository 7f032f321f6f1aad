/*
 * Runs each job of the plug-in as the host would: Host, from the World base, loads levels,
 * advances time and spawns or hits enemies. The assertions read back Harmony's GetHurt patches,
 * the HUD's alpha and text, the heavy-hit values and the enemy frames. Wait times land just before
 * or just after the plug-in's one-second timings.
 */
using System;
using System.IO;
using System.Linq;
using BetterHud;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>One test for each job of the plug-in, as the host starts it.</summary>
public class JobTests : World
{
    [Fact]
    public void LoadingPatchesGetHurtLoadsTheUiDllAndListens()
    {
        // Prefixes are matched by their Harmony owner id.
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(NewMovement), "GetHurt"));
        Assert.Contains(patches.Prefixes, p => p.owner == "betterhudmod");
        Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "UltrakillUnityPrefab");
        Assert.NotNull(PrefsManager.onPrefChanged);
        Assert.NotNull(Loader.GetComponent<HeavyDamageVisualEffect>());

        Host.LoadLevel("Level 1-1");
        Assert.Contains(SceneManager.GetActiveScene().GetRootGameObjects(), g => g.name == "TrackerPanelScript");
    }

    [Fact]
    public void HudAppearsUnderGunCanvasOneSecondAfterTheSceneLoads()
    {
        Host.LoadLevel("Level 1-1");
        // Waits of 0.9 and then 0.2 seconds straddle the one-second delay: there is no HUD at 0.9
        // seconds and there is one at 1.1.
        Host.Wait(0.9f);
        Assert.Null(Hud);

        Host.Wait(0.2f);
        Assert.NotNull(Hud);
        Assert.Equal(0.4f, HudAlpha, 5);
        string[] texts = JObject.Parse(File.ReadAllText(ConfigPath))["texts"].Select(t => (string)t).ToArray();
        Assert.Contains(HudText, texts);
    }

    [Fact]
    public void OpacitySettingSetsTheFillerAlphaAtOnce()
    {
        Host.LoadLevel("Level 1-1");
        Host.Wait(1.1f);

        MonoSingleton<PrefsManager>.Instance.SetFloat("hudBackgroundOpacity", 80f);
        // 80 gives 0.7, not 0.8, while 5 gives 5 / 100 = 0.05, so the alpha is not simply the
        // percentage at the top of the range.
        Assert.Equal(0.7f, HudAlpha, 5);
        MonoSingleton<PrefsManager>.Instance.SetFloat("hudBackgroundOpacity", 5f);
        Assert.Equal(0.05f, HudAlpha, 5);
    }

    [Fact]
    public void HeavyHitRaisesTheEventWithItsDamage()
    {
        Host.LoadLevel("Level 1-1");
        // A hit of 50 raises the event once with 50 and still lands on the player, leaving hp at
        // 50.
        Assert.Equal(new[] { 50 }, HeavyHitsDuring(() => Player.GetHurt(50, false, false)));
        Assert.Equal(50, Player.hp);
    }

    [Fact]
    public void HeavyHitFadesTheScreenEffectOverOneSecond()
    {
        Host.LoadLevel("Level 1-1");
        Player.GetHurt(60, false, false);
        // The value starts near 1 and is near 0.5 halfway, where it equals Deathness; after 1.1
        // seconds both are 0 and the effect is off.
        Assert.True(DeathEffect);
        Assert.InRange(Sharpness, 0.9f, 1f);

        Host.Wait(0.5f);
        Assert.InRange(Sharpness, 0.4f, 0.6f);
        Assert.Equal(Sharpness, Deathness);
        Assert.True(DeathEffect);

        Host.Wait(0.6f);
        Assert.Equal(0f, Sharpness);
        Assert.Equal(0f, Deathness);
        Assert.False(DeathEffect);
    }

    [Fact]
    public void EachEnemyGetsAFrameOverItWithItsHealth()
    {
        Host.LoadLevel("Level 1-1");
        EnemyIdentifier grunt = Host.SpawnEnemy("Grunt", 120f, new Vector3(0f, 0f, 10f));
        Host.SpawnEnemy("Drone", 80f, new Vector3(3f, 1f, 15f));
        Host.Wait(1f / 60f);

        RectTransform[] frames = Frames;
        Assert.Equal(2, frames.Length);
        // Each frame sits on its body's centre: the grunt at y 0 projects at y 1, and the drone at
        // y 1 projects at y 2.
        RectTransform frame = frames.Single(f => f.position == OnScreen(0f, 1f, 10f));
        Assert.Contains(frames, f => f.position == OnScreen(3f, 2f, 15f));
        // The nearest face of the 1 x 2 x 1 body is at depth 9.5.
        Assert.Equal(Focal / 9.5f, frame.sizeDelta.x, 2);
        Assert.Equal(2f * Focal / 9.5f, frame.sizeDelta.y, 2);
        Assert.Equal(new Color(0f, 1f, 0f, 1f), BarColour(frame));

        // Taking 30 of 120 leaves 90 / 120 = 0.75 on both side bars, and blessed turns the bar
        // from green to cyan.
        Host.Hit(grunt, 30f);
        grunt.blessed = true;
        Host.Wait(1f / 60f);
        Assert.Equal(0.75f, Bar(frame, "LeftBorder/LeftFiller"), 5);
        Assert.Equal(0.75f, Bar(frame, "RightBorder/RightFiller"), 5);
        Assert.Equal(new Color(0f, 1f, 1f, 1f), BarColour(frame));
    }

    [Fact]
    public void UnloadingRemovesThePatchListenersAndHud()
    {
        Host.LoadLevel("Level 1-1");
        Host.Wait(1.1f);
        Transform hud = Hud;

        UnityEngine.Object.Destroy(Loader);
        Host.Wait(1f / 60f);

        // GetPatchInfo can return null once nothing is patched, hence the empty fallback.
        Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(NewMovement), "GetHurt"))?.Prefixes ?? Enumerable.Empty<Patch>());
        Assert.Null(PrefsManager.onPrefChanged);
        // The check uses == because a destroyed Unity object equals null through the overloaded
        // operator.
        Assert.True(hud == null);
        Host.LoadLevel("Level 1-2");
        Assert.DoesNotContain(SceneManager.GetActiveScene().GetRootGameObjects(), g => g.name == "TrackerPanelScript");
    }
}
