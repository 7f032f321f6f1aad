using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BetterHud;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// The stand-in engine, the patch and the events are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts the game as the host does, on a cleared engine, and clears it after.</summary>
public abstract class World : IDisposable
{
    protected static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "Config", "StarterPanel.json");

    /// <summary>The focal length in pixels of the host's camera: 1080 / 2 / tan(30°).</summary>
    protected static readonly float Focal = 540f / (float)Math.Tan(Math.PI / 6);

    protected readonly GameObject Loader;

    protected World()
    {
        EngineLoop.Reset();
        ULTRAKILL.Cheats.Invincibility.Enabled = false;
        Loader = Host.Start();
    }

    public void Dispose() => EngineLoop.Reset();

    protected static NewMovement Player => MonoSingleton<NewMovement>.Instance;

    protected static Transform Hud => Player.transform.Find("GunCanvas/MyHUD(Clone)");

    protected static float HudAlpha => Hud.Find("Filler").GetComponent<Image>().color.a;

    protected static string HudText => Hud.Find("Filler/Viewport/Content/Text").GetComponent<TMP_Text>().text;

    protected static RectTransform[] Frames =>
        SceneManager.GetActiveScene().GetRootGameObjects().Single(g => g.name == "Canvas")
            .GetComponent<Canvas>().GetComponentsInChildren<EnemyTrackerUI>()
            .Select(t => (RectTransform)t.transform).ToArray();

    protected static Vector3 OnScreen(float x, float y, float z) =>
        new Vector3(960f + x * Focal / z, 540f + y * Focal / z, z);

    protected static float Bar(RectTransform frame, string path) => ((RectTransform)frame.Find(path)).anchorMax.y;

    protected static Color BarColour(RectTransform frame) => frame.Find("LeftBorder/LeftFiller").GetComponent<Image>().color;

    /// <summary>The damages that PlayerDamageEvents raises while the hit runs.</summary>
    protected static List<int> HeavyHitsDuring(Action hit)
    {
        List<int> raised = new List<int>();
        Action<int> listener = raised.Add;
        PlayerDamageEvents.OnHeavyDamageTaken += listener;
        try
        {
            hit();
        }
        finally
        {
            PlayerDamageEvents.OnHeavyDamageTaken -= listener;
        }
        return raised;
    }

    protected static float Sharpness => Shader.GetGlobalFloat("_Sharpness");

    protected static float Deathness => Shader.GetGlobalFloat("_Deathness");

    protected static bool DeathEffect => MonoSingleton<PostProcessV2_Handler>.Instance.DeathEffectEnabled;
}
