/*
 * Checks when each job does nothing, falls back or resets: hits that raise no heavy-hit event,
 * ignored settings, menu scenes, broken configs, and a restarted or cut-short fade. It also covers
 * how enemy frames are removed, parked, capped and placed from colliders. Theory cases choose one
 * branch by a string the test switches on.
 */
using System;
using System.IO;
using System.Linq;
using BetterHud;
using UnityEngine;
using Xunit;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests : World
{
    [Theory]
    [InlineData("below 50")]
    [InlineData("not survived")]
    [InlineData("lowered by Major Assist")]
    [InlineData("Invincibility cheat")]
    [InlineData("player dead")]
    [InlineData("invincible on layer 15")]
    public void HitsThatRaiseNothing(string hit)
    {
        Host.LoadLevel("Level 1-1");
        // 60 is over the 50 that raises the event, so each case must be stopped by its own
        // condition rather than by the damage.
        int damage = 60;
        bool invincible = false;
        switch (hit)
        {
            case "below 50": damage = 49; break;
            // At hp 60 a hit of 60 kills, so the player does not survive it.
            case "not survived": Player.hp = 60; break;
            case "lowered by Major Assist":
                MonoSingleton<AssistController>.Instance.majorEnabled = true;
                // The case relies on damageTaken 0.5 with Major Assist on bringing the hit of 60
                // under 50.
                MonoSingleton<AssistController>.Instance.damageTaken = 0.5f;
                break;
            case "Invincibility cheat": ULTRAKILL.Cheats.Invincibility.Enabled = true; break;
            case "player dead": Player.dead = true; break;
            case "invincible on layer 15": Player.gameObject.layer = 15; invincible = true; break;
        }
        Assert.Empty(HeavyHitsDuring(() => Player.GetHurt(damage, invincible, false)));
        Assert.False(DeathEffect);
    }

    [Theory]
    [InlineData("hudBackgroundOpacity", true)]
    [InlineData("otherSetting", false)]
    public void OpacitySettingsOfAnotherTypeOrKeyAreIgnored(string key, bool asInt)
    {
        Host.LoadLevel("Level 1-1");
        Host.Wait(1.1f);

        // SetInt on the opacity key and SetFloat on another key must both leave the default 0.4,
        // so only a float under hudBackgroundOpacity counts.
        if (asInt)
            MonoSingleton<PrefsManager>.Instance.SetInt(key, 80);
        else
            MonoSingleton<PrefsManager>.Instance.SetFloat(key, 80f);

        Assert.Equal(0.4f, HudAlpha, 5);
    }

    [Theory]
    [InlineData("Main Menu")]
    [InlineData("Intro")]
    [InlineData("Bootstrap")]
    public void MenuScenesGetNoHudAndNoFrames(string scene)
    {
        Host.LoadLevel(scene);
        Host.SpawnEnemy("Grunt", 100f, new Vector3(0f, 0f, 10f));
        Host.Wait(1.5f);

        Assert.Null(Hud);
        Assert.Empty(Frames);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("{\"texts\": []}")]
    [InlineData("{\"texts\": ")]
    public void MissingOrEmptyConfigLeavesThePrefabsText(string config)
    {
        // The shipped config is saved and written back in finally, so later tests get it intact
        // even after a failed assertion or a deleted file.
        string shipped = File.ReadAllText(ConfigPath);
        try
        {
            // The cases are no file, an empty file, an empty texts array and truncated JSON; each
            // must still give a HUD but leave HudText null.
            if (config == null)
                File.Delete(ConfigPath);
            else
                File.WriteAllText(ConfigPath, config);

            Host.LoadLevel("Level 1-1");
            Host.Wait(1.1f);

            Assert.NotNull(Hud);
            Assert.Null(HudText);
        }
        finally
        {
            File.WriteAllText(ConfigPath, shipped);
        }
    }

    [Fact]
    public void HudIsBuiltAgainInALaterSceneOnceTheOldOneIsGone()
    {
        Host.LoadLevel("Level 1-1");
        Host.Wait(1.1f);
        Transform first = Hud;

        Host.LoadLevel("Level 1-2");
        Host.Wait(1.1f);

        Assert.True(first == null);
        Assert.NotNull(Hud);
        Assert.Equal(0.4f, HudAlpha, 5);
    }

    [Fact]
    public void ANewHeavyHitRestartsTheFade()
    {
        Host.LoadLevel("Level 1-1");
        // hp 200 keeps the player alive through both hits; 1.3 seconds after the first hit its
        // fade would be over, so a value near 0.5 comes from the second hit.
        Player.hp = 200;
        Player.GetHurt(50, false, false);
        Host.Wait(0.8f);

        Player.GetHurt(50, false, false);
        Host.Wait(0.5f);

        Assert.InRange(Sharpness, 0.4f, 0.6f);
        Assert.True(DeathEffect);
    }

    [Fact]
    public void DeathDuringTheFadeResetsTheGlobalsAndLeavesTheDeathEffectOn()
    {
        Host.LoadLevel("Level 1-1");
        // From 100, hits of 60 and then 40 kill the player 0.2 seconds into the fade.
        Player.GetHurt(60, false, false);
        Host.Wait(0.2f);

        Player.GetHurt(40, false, false);
        Host.Wait(1f / 60f);

        Assert.True(Player.dead);
        Assert.Equal(0f, Sharpness);
        Assert.Equal(0f, Deathness);
        Assert.True(DeathEffect);
    }

    [Fact]
    public void DisablingTheEffectResetsIt()
    {
        Host.LoadLevel("Level 1-1");
        Player.GetHurt(60, false, false);
        Host.Wait(0.2f);

        // No Host.Wait follows, so disabling must reset the values at once.
        Loader.GetComponent<HeavyDamageVisualEffect>().enabled = false;

        Assert.Equal(0f, Sharpness);
        Assert.False(DeathEffect);
    }

    [Fact]
    public void AnEnemyWithoutAnEnemyComponentGetsNoFrame()
    {
        Host.LoadLevel("Level 1-1");
        GameObject husk = new GameObject("Husk");
        // The husk has health and a collider but no Enemy component, so it must get no frame.
        husk.AddComponent<EnemyIdentifier>().health = 100f;
        husk.AddComponent<Collider>().size = new Vector3(1f, 2f, 1f);
        husk.transform.position = new Vector3(0f, 0f, 10f);
        Host.Wait(1f / 60f);

        Assert.Empty(Frames);
    }

    [Theory]
    [InlineData("dies")]
    [InlineData("goes inactive")]
    [InlineData("scene change")]
    public void TheFrameGoesWithItsEnemy(string change)
    {
        Host.LoadLevel("Level 1-1");
        EnemyIdentifier grunt = Host.SpawnEnemy("Grunt", 100f, new Vector3(0f, 0f, 10f));
        Host.Wait(1f / 60f);
        RectTransform frame = Frames.Single();

        // Death by a hit of 100 on 100 health, deactivation and a scene load must each remove the
        // frame within one frame.
        if (change == "dies")
            Host.Hit(grunt, 100f);
        else if (change == "goes inactive")
            grunt.gameObject.SetActive(false);
        else
            Host.LoadLevel("Level 1-2");
        Host.Wait(1f / 60f);

        Assert.True(frame == null);
        Assert.Empty(Frames);
    }

    [Fact]
    public void AnEnemyBehindTheCameraIsParkedOffScreen()
    {
        Host.LoadLevel("Level 1-1");
        Host.SpawnEnemy("Grunt", 100f, new Vector3(0f, 0f, -10f));
        Host.Wait(1f / 60f);

        RectTransform frame = Frames.Single();
        // With the grunt at z -10, behind the camera, the frame is parked at -9999, -9999 with
        // zero height rather than drawn from the projection.
        Assert.Equal(new Vector3(-9999f, -9999f, 0f), frame.position);
        Assert.Equal(0f, frame.sizeDelta.y);
    }

    [Fact]
    public void ANearEnemysFrameIsAtMost700High()
    {
        Host.LoadLevel("Level 1-1");
        Host.SpawnEnemy("Grunt", 100f, new Vector3(0f, 0f, 2f));
        Host.Wait(1f / 60f);

        // Projected 2 * Focal / 1.5 high and Focal / 1.5 wide: the height is capped at 700 and the
        // width at 700 times the first projection's aspect ratio of 0.5.
        RectTransform frame = Frames.Single();
        Assert.Equal(700f, frame.sizeDelta.y, 2);
        Assert.Equal(350f, frame.sizeDelta.x, 2);
    }

    /// <summary>
    /// The collider each case should pick is 4 high from the enemy's feet, so the frame sits 2 up;
    /// the enemy's own body, 2 high, would put it 1 up.
    /// </summary>
    [Theory]
    [InlineData("Mass", "scorpionboss3 (1)/Armature/spine2")]
    [InlineData("Mass", "Body/Core")]
    [InlineData("Grunt", "Body")]
    public void ColliderFallBacks(string name, string childPath)
    {
        Host.LoadLevel("Level 1-1");
        EnemyIdentifier enemy = Host.SpawnEnemy(name, 100f, new Vector3(0f, 0f, 10f));
        // The grunt's own collider is shrunk to zero so that its Body child must be picked; the
        // Mass keeps its own and must prefer the named children.
        if (name != "Mass")
            enemy.GetComponent<Collider>().size = Vector3.zero;
        Transform parent = enemy.transform;
        foreach (string part in childPath.Split('/'))
        {
            GameObject child = new GameObject(part);
            child.transform.SetParent(parent, false);
            parent = child.transform;
        }
        if (name == "Mass")
        {
            parent.gameObject.AddComponent<SphereCollider>().radius = 1f;
            // A sphere of radius 1 at y 3 spans y 2 to 4, topping out 4 above the feet.
            parent.position = new Vector3(0f, 3f, 10f);
        }
        else
        {
            Collider body = parent.gameObject.AddComponent<Collider>();
            // A box centred 2 up and 4 high spans y 0 to 4.
            body.center = new Vector3(0f, 2f, 0f);
            body.size = new Vector3(1f, 4f, 1f);
        }
        Host.Wait(1f / 60f);

        Assert.Equal(OnScreen(0f, 2f, 10f).y, Frames.Single().position.y, 2);
    }
}
