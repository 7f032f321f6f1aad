// The example host: plays the part of the mod loader and the game around the plug-in, on the
// stand-ins in stubs/. It reads one command a line from standard input; see the README.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Host
{
    /// <summary>
    /// One sixtieth of a second per frame, so wait 1 runs 60 frames.
    /// </summary>
    private const float FrameTime = 1f / 60f;

    /// <summary>
    /// Set only by LoadLevel, so all four stay null until the first load command: hurt is refused
    /// before then, and show prints no HUD, no frames and an empty hp.
    /// </summary>
    private static Camera camera;
    private static NewMovement player;
    private static GameObject gunCanvas;
    private static GameObject canvas;

    public static void Main()
    {
        // The plug-ins are added, and so get Awake and OnEnable, before any command is read and
        // before any level exists.
        GameObject loader = Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Blank lines are skipped, and RemoveEmptyEntries drops the empty words that repeated
            // spaces would make. A line Run refuses is echoed untrimmed.
            if (line.Trim().Length > 0 && !Run(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                Console.WriteLine($"[Host] Can't read: {line}");
        }
        // Destroy only queues the loader. The extra frame carries the destroy out, so the plug-ins
        // get OnDisable and OnDestroy before the host exits.
        Object.Destroy(loader);
        EngineLoop.RunFrame(FrameTime);
    }

    /// <summary>
    /// What the game and the loader do before the first level: the managers that live across
    /// scenes, then an object kept across scenes with each plug-in of BetterHud.dll added to it.
    /// </summary>
    public static GameObject Start()
    {
        // Made before the loader and kept across scenes, so the managers already exist when the
        // plug-ins wake, and every load command leaves them in place.
        GameObject managers = new GameObject("GameManagers");
        Object.DontDestroyOnLoad(managers);
        managers.AddComponent<PrefsManager>();
        managers.AddComponent<AssistController>();

        GameObject loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        // Read from the host's own folder. If the file is missing, Assembly.LoadFrom throws and
        // the host stops before reading any command.
        Assembly plugins = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BetterHud.dll"));
        foreach (Type type in plugins.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
            loader.AddComponent(type);
        return loader;
    }

    /// <summary>Loads a scene filled as a level is: camera, player with GunCanvas, Canvas, EnemyTracker.</summary>
    public static void LoadLevel(string name)
    {
        // LoadScene destroys the previous level's roots (not GameManagers or the loader), then
        // runs this fill, then raises sceneLoaded, so listeners already find the camera, player
        // and canvases.
        EngineLoop.LoadScene(name, () =>
        {
            GameObject cameraObject = new GameObject("Main Camera");
            camera = cameraObject.AddComponent<Camera>();
            // cam is set only after AddComponent has run the controller's Awake and OnEnable, so
            // those see it unset.
            cameraObject.AddComponent<CameraController>().cam = camera;
            cameraObject.AddComponent<PostProcessV2_Handler>();

            player = new GameObject("Player").AddComponent<NewMovement>();
            gunCanvas = new GameObject("GunCanvas");
            gunCanvas.AddComponent<Canvas>();
            // As a child of Player, GunCanvas shares the player's scene and is destroyed with it.
            // Show looks for the HUD under it.
            gunCanvas.transform.SetParent(player.transform, false);

            canvas = new GameObject("Canvas");
            canvas.AddComponent<Canvas>();
            new GameObject("EnemyTracker").AddComponent<EnemyTracker>();
        });
    }

    /// <summary>An enemy with a body two units high and one wide, standing at the position.</summary>
    public static EnemyIdentifier SpawnEnemy(string name, float health, Vector3 position)
    {
        GameObject body = new GameObject(name);
        body.transform.position = position;
        EnemyIdentifier enemy = body.AddComponent<EnemyIdentifier>();
        enemy.health = health;
        Enemy stats = body.AddComponent<Enemy>();
        stats.health = stats.originalHealth = health;
        Collider collider = body.AddComponent<Collider>();
        collider.center = new Vector3(0f, 1f, 0f);
        collider.size = new Vector3(1f, 2f, 1f);
        return enemy;
    }

    /// <summary>Lowers the enemy's health; at 0 it is dead.</summary>
    public static void Hit(EnemyIdentifier enemy, float damage)
    {
        Enemy stats = enemy.GetComponent<Enemy>();
        // Health is clamped at 0 and dead is derived from it on every hit: 10 health hit for 25
        // gives 0 and dead, while a hit of 0 on a living enemy leaves dead false.
        enemy.health = Math.Max(enemy.health - damage, 0f);
        if (stats != null)
            stats.health = enemy.health;
        enemy.dead = enemy.health <= 0f;
    }

    public static void Wait(float seconds)
    {
        // The frame count is the seconds divided by FrameTime, rounded: 0.5 s gives 30 frames, and
        // 0.008 s gives 0.48, which rounds to none.
        for (int i = 0; i < Math.Round(seconds / FrameTime); i++)
            EngineLoop.RunFrame(FrameTime);
    }

    private static bool Run(string[] words)
    {
        // numbers[i] is the number in words[i + 1], or NaN where that word isn't one, so "enemy
        // Grunt 100 0 0 5" gives NaN, 100, 0, 0, 5.
        float[] numbers = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : float.NaN).ToArray();
        // Also demands exactly from + count numbers, so a command with an extra word is refused.
        bool Numbers(int from, int count) => numbers.Length == from + count && numbers.Skip(from).All(n => !float.IsNaN(n));
        EnemyIdentifier enemy = words.Length > 1 ? FindEnemy(words[1]) : null;

        switch (words[0])
        {
            case "load" when words.Length >= 2:
                // The rest is rejoined with single spaces, so "load  Level   1" loads "Level 1".
                LoadLevel(string.Join(" ", words.Skip(1)));
                return true;
            case "enemy" when Numbers(1, 4):
                SpawnEnemy(words[1], numbers[1], new Vector3(numbers[2], numbers[3], numbers[4]));
                return true;
            case "hit" when enemy != null && Numbers(1, 1):
                Hit(enemy, numbers[1]);
                return true;
            case "bless" when enemy != null && words.Length == 2:
                enemy.blessed = !enemy.blessed;
                return true;
            case "hurt" when player != null && Numbers(0, 1):
                // The cast truncates toward zero, so "hurt 12.9" deals 12.
                player.GetHurt((int)numbers[0], false, false);
                return true;
            case "opacity" when Numbers(0, 1):
                MonoSingleton<PrefsManager>.Instance.SetFloat("hudBackgroundOpacity", numbers[0]);
                return true;
            case "wait" when Numbers(0, 1):
                Wait(numbers[0]);
                return true;
            case "show" when words.Length == 1:
                Show();
                return true;
            default:
                return false;
        }
    }

    private static EnemyIdentifier FindEnemy(string name) =>
        Resources.FindObjectsOfTypeAll<EnemyIdentifier>().FirstOrDefault(e => e.name == name);

    /// <summary>Prints what a player would see.</summary>
    private static void Show()
    {
        // Instantiate names a copy after its original plus (Clone). Only a direct child of
        // GunCanvas is found, and its Filler and Text children must exist or the lines below
        // throw.
        Transform hud = gunCanvas == null ? null : gunCanvas.transform.Find("MyHUD(Clone)");
        if (hud == null)
            Console.WriteLine("[Show] HUD: none");
        else
            Console.WriteLine($"[Show] HUD under GunCanvas: filler alpha {hud.Find("Filler").GetComponent<Image>().color.a:F2}, " +
                $"text \"{hud.Find("Filler/Viewport/Content/Text").GetComponent<TMP_Text>().text}\"");

        foreach (RectTransform frame in canvas == null ? new RectTransform[0] : canvas.transform.GetComponentsInChildren<RectTransform>(true).Where(r => r.name == "MainTrackerPanel(Clone)").ToArray())
        {
            // Picks the enemy whose collider centre, on screen, is nearest the frame by Distance.
            // This needs a camera and a Collider on every enemy, and it gives null, printed as an
            // empty name, when there is no enemy.
            EnemyIdentifier over = Resources.FindObjectsOfTypeAll<EnemyIdentifier>()
                .OrderBy(e => Distance(camera.WorldToScreenPoint(e.GetComponent<Collider>().bounds.center), frame.position))
                .FirstOrDefault();
            RectTransform bar = (RectTransform)frame.Find("LeftBorder/LeftFiller");
            Color colour = bar.GetComponent<Image>().color;
            Console.WriteLine($"[Show] Frame over {over?.name}: position {frame.position}, size {frame.sizeDelta}, " +
                $"bar fill {bar.anchorMax.y:F2}, colour {(colour.b > 0f ? "cyan" : "green")}");
        }

        PostProcessV2_Handler handler = MonoSingleton<PostProcessV2_Handler>.Instance;
        Console.WriteLine($"[Show] Player hp {player?.hp}, _Sharpness {Shader.GetGlobalFloat("_Sharpness"):F2}, " +
            $"_Deathness {Shader.GetGlobalFloat("_Deathness"):F2}, death effect {(handler != null && handler.DeathEffectEnabled ? "on" : "off")}");
    }

    /// <summary>
    /// Screen distance over x and y only, with depth ignored: (100, 50, 7) to (90, 80, 0) is 10 +
    /// 30 = 40.
    /// </summary>
    private static float Distance(Vector3 a, Vector3 b) => Math.Abs(a.x - b.x) + Math.Abs(a.y - b.y);
}
