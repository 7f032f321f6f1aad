// Stand-in for the game's own classes that the plug-in calls: the singletons, the player, the
// assists and cheats, the settings, the post-processing handler, the enemies and the camera.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    private static T instance;

    /// <summary>The live instance of T, else null.</summary>
    public static T Instance => instance == null ? null : instance;

    protected virtual void Awake()
    {
        instance = (T)this;
    }
}

public class NewMovement : MonoSingleton<NewMovement>
{
    public int hp = 100;
    public bool dead;
    public bool levelOver;

    /// <summary>
    /// Kept out of line so that a Harmony patch on it is never skipped by an inlined call. The
    /// parameter names are the ones a prefix binds to.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHurt(int damage, bool invincible, bool ignoreInvincibility)
    {
        if (dead || levelOver || (invincible && gameObject.layer == 15 && !ignoreInvincibility))
            return;

        AssistController assist = MonoSingleton<AssistController>.Instance;
        if (assist != null && assist.majorEnabled)
            damage = Mathf.RoundToInt(damage * assist.damageTaken);
        if (ULTRAKILL.Cheats.Invincibility.Enabled || damage <= 0)
            return;

        hp = Math.Max(hp - damage, 0);
        dead = hp == 0;
    }
}

public class AssistController : MonoSingleton<AssistController>
{
    public bool majorEnabled;
    public float damageTaken = 1f;
}

public class PrefsManager : MonoSingleton<PrefsManager>
{
    public static Action<string, object> onPrefChanged;

    private readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public float GetFloat(string key, float fallback = 0f) =>
        values.TryGetValue(key, out object value) && value is float f ? f : fallback;

    /// <summary>Stores the value and raises onPrefChanged with it, as the options menu does.</summary>
    public void SetFloat(string key, float value) => Set(key, value);

    public void SetInt(string key, int value) => Set(key, value);

    private void Set(string key, object value)
    {
        values[key] = value;
        onPrefChanged?.Invoke(key, value);
    }
}

public static class SceneHelper
{
    public static string CurrentScene => SceneManager.GetActiveScene().name;
}

public class PostProcessV2_Handler : MonoSingleton<PostProcessV2_Handler>
{
#pragma warning disable CS0414 // read by EnemyTrackerUI through reflection
    private int width;
    private int height;
#pragma warning restore CS0414

    public bool DeathEffectEnabled { get; private set; }

    protected override void Awake()
    {
        base.Awake();
        width = Screen.width;
        height = Screen.height;
    }

    public void DeathEffect(bool enabled)
    {
        DeathEffectEnabled = enabled;
    }
}

public class EnemyIdentifier : MonoBehaviour
{
    public float health;
    public bool dead;
    public bool blessed;
}

public class Enemy : MonoBehaviour
{
    public float health;
    public float originalHealth;
}

public class EnemyTracker : MonoSingleton<EnemyTracker>
{
    /// <summary>The scene's enemies, dead and inactive ones included.</summary>
    public List<EnemyIdentifier> GetCurrentEnemies() => Resources.FindObjectsOfTypeAll<EnemyIdentifier>().ToList();
}

public class CameraController : MonoSingleton<CameraController>
{
    public Camera cam;
}

namespace ULTRAKILL.Cheats
{
    public static class Invincibility
    {
        public static bool Enabled;
    }
}
