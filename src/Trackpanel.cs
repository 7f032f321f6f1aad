/*
 * Manages one EnemyTrackerUI panel per living enemy in the current scene. Awake loads the panel
 * prefab from an asset bundle in the mod DLL's folder, hooks scene loads and finds the root
 * "Canvas". Each Update reads EnemyTracker's current enemies and creates panels for valid enemies
 * that lack one. It then destroys and forgets panels whose enemy became invalid, and forgets
 * entries whose panel was already destroyed. Loading a scene or destroying this component destroys
 * every panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BetterHud
{
    public class Trackpanel : MonoBehaviour
    {
        private const string BUNDLE_NAME = "trackertabel";
        private const string PREFAB_NAME = "MainTrackerPanel";
        private const string TARGET_CANVAS_NAME = "Canvas";

        /// <summary>
        /// Static, so the bundle and prefab are shared by every instance. LoadAssetBundle returns
        /// early once the prefab is set.
        /// </summary>
        private static AssetBundle loadedBundle;
        private static GameObject trackerPrefab;

        private Canvas targetCanvas;

        /// <summary>
        /// Instance IDs already dumped by DebugEnemy, so each enemy object is logged once. The set
        /// is never cleared.
        /// </summary>
        private readonly HashSet<int> debuggedEnemies = new HashSet<int>();

        /// <summary>
        /// Walks up the parents to build a slash-joined path such as "Root/Child/Leaf".
        /// </summary>
        private string GetHierarchyPath(Transform target)
        {
            if (target == null)
                return "<null>";

            string path = target.name;

            while (target.parent != null)
            {
                target = target.parent;
                path = target.name + "/" + path;
            }

            return path;
        }

        private void DebugEnemy(EnemyIdentifier enemy)
        {
            if (enemy == null)
                return;

            int id = enemy.gameObject.GetInstanceID();

            if (debuggedEnemies.Contains(id))
                return;

            debuggedEnemies.Add(id);

            Debug.Log("[TrackerPanel] ===============================");
            Debug.Log("[TrackerPanel] EnemyIdentifier: " + enemy.name);
            Debug.Log("[TrackerPanel] GameObject: " + enemy.gameObject.name);
            Debug.Log($"[TrackerPanel] InstanceID: {id}");
            Debug.Log($"[TrackerPanel] Health: {enemy.health}");
            Debug.Log($"[TrackerPanel] Dead: {enemy.dead}");
            Debug.Log($"[TrackerPanel] Active: {enemy.gameObject.activeInHierarchy}");
            Debug.Log("[TrackerPanel] Hierarchy: " + GetHierarchyPath(enemy.transform));

            foreach (Component c in enemy.gameObject.GetComponents<Component>())
            {
                if (c != null)
                {
                    Debug.Log(
                        "[TrackerPanel] Component: " +
                        c.GetType().Name
                    );
                }
            }

            // Passing true includes inactive children. The enemy's own components are skipped
            // because they were listed above.
            foreach (Component c in enemy.GetComponentsInChildren<Component>(true))
            {
                if (c != null && c.gameObject != enemy.gameObject)
                {
                    Debug.Log(
                        "[TrackerPanel] CHILD: " +
                        GetHierarchyPath(c.transform) +
                        " -> " +
                        c.GetType().Name
                    );
                }
            }

            Debug.Log("[TrackerPanel] ===============================");
        }

        /// <summary>
        /// Maps each enemy to its panel. Update and CreateTracker keep at most one entry per enemy.
        /// </summary>
        private readonly Dictionary<EnemyIdentifier, GameObject>
            activeTrackers = new Dictionary<EnemyIdentifier, GameObject>();

        /// <summary>
        /// Entries to remove are collected first, because removing from the dictionary during its
        /// foreach would throw. The list is reused every frame.
        /// </summary>
        private readonly List<EnemyIdentifier> cleanupBuffer =
            new List<EnemyIdentifier>();
        private readonly HashSet<string> lastEnemyNames = new HashSet<string>();

        private void Awake()
        {
            Debug.Log("[TrackerPanel] Awake");

            LoadAssetBundle();

            SceneManager.sceneLoaded += OnSceneLoaded;

            FindAndSetupCanvas();
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;

            ClearAllTrackers();
        }

        private void Update()
        {
            // Retries the canvas lookup every frame until one is found. Menu scenes keep it null,
            // so no panels are made there.
            if (targetCanvas == null)
            {
                FindAndSetupCanvas();

                if (targetCanvas == null)
                    return;
            }

            EnemyTracker enemyTracker = MonoSingleton<EnemyTracker>.Instance;

            if (enemyTracker == null)
                return;

            List<EnemyIdentifier> enemies = enemyTracker.GetCurrentEnemies();

            if (enemies != null)
            {
                int count = enemies.Count;

                for (int i = 0; i < count; i++)
                {
                    EnemyIdentifier enemy = enemies[i];

                    // Runs for every listed enemy, valid or not, before the validity check.
                    DebugEnemy(enemy);

                    if (IsValidEnemy(enemy) &&
                        !activeTrackers.ContainsKey(enemy))
                    {
                        CreateTracker(enemy);
                    }
                }
            }

            cleanupBuffer.Clear();

            foreach (KeyValuePair<
                EnemyIdentifier,
                GameObject> pair in activeTrackers)
            {
                EnemyIdentifier enemy = pair.Key;
                GameObject tracker = pair.Value;

                // A destroyed Unity object compares equal to null, which catches panels that
                // destroyed themselves. A still-valid enemy in that state gets a fresh panel on
                // the next frame.
                if (!IsValidEnemy(enemy) ||
                    tracker == null)
                {
                    cleanupBuffer.Add(enemy);
                }
            }

            int cleanupCount = cleanupBuffer.Count;

            for (int i = 0; i < cleanupCount; i++)
            {
                EnemyIdentifier enemy = cleanupBuffer[i];

                if (activeTrackers.TryGetValue(
                    enemy,
                    out GameObject tracker))
                {
                    if (tracker != null)
                    {
                        Destroy(tracker);
                    }

                    activeTrackers.Remove(enemy);
                }
            }
        }

        private void LoadAssetBundle()
        {
            if (trackerPrefab != null)
                return;

            Assembly assembly = Assembly.GetExecutingAssembly();

            // The bundle file is expected beside the executing assembly, under the name in
            // BUNDLE_NAME.
            string dllFolder = Path.GetDirectoryName(assembly.Location);

            string assetbundlePath =
                Path.Combine(dllFolder, BUNDLE_NAME);

            if (File.Exists(assetbundlePath))
            {
                loadedBundle = AssetBundle.LoadFromFile(assetbundlePath);

                if (loadedBundle != null)
                {
                    Debug.Log(
                        "[TrackerPanel] Bundle loaded: " +
                        BUNDLE_NAME
                    );
                }
            }

            // This also covers a missing file, because loadedBundle is then never assigned here.
            if (loadedBundle == null)
            {
                Debug.LogError(
                    "[TrackerPanel] Failed to load AssetBundle: " +
                    BUNDLE_NAME
                );

                return;
            }

            trackerPrefab = loadedBundle.LoadAsset<GameObject>(
                PREFAB_NAME
            );

            if (trackerPrefab == null)
            {
                Debug.LogError(
                    "[TrackerPanel] Prefab not found: " +
                    PREFAB_NAME
                );

                return;
            }

            Debug.Log(
                "[TrackerPanel] Prefab loaded: " +
                trackerPrefab.name
            );
        }

        private void OnSceneLoaded(
            Scene scene,
            LoadSceneMode mode
        )
        {
            // Panels of the previous scene are destroyed before the canvas is looked up again.
            ClearAllTrackers();

            FindAndSetupCanvas();
        }

        private void FindAndSetupCanvas()
        {
            string sceneName = SceneHelper.CurrentScene;

            // These scenes get no canvas and therefore no panels.
            if (
                sceneName == "Main Menu" ||
                sceneName == "Bootstrap"
            )
            {
                targetCanvas = null;
                return;
            }

            Scene activeScene = SceneManager.GetActiveScene();

            GameObject[] roots =
                activeScene.GetRootGameObjects();

            // Only root objects of the active scene named exactly "Canvas" with a Canvas component
            // qualify, and the first match wins. If none is found, targetCanvas keeps its previous
            // value.
            for (int i = 0; i < roots.Length; i++)
            {
                GameObject obj = roots[i];

                if (obj.name != TARGET_CANVAS_NAME)
                    continue;

                Canvas canvas =
                    obj.GetComponent<Canvas>();

                if (canvas == null)
                    continue;

                targetCanvas = canvas;

                Debug.Log(
                    "[TrackerPanel] Target Canvas found in active scene: " +
                    activeScene.name
                );

                return;
            }
        }

        private void CreateTracker(
            EnemyIdentifier enemy
        )
        {
            if (enemy == null)
                return;

            if (trackerPrefab == null)
            {
                Debug.LogError(
                    "[TrackerPanel] trackerPrefab is null"
                );

                return;
            }

            if (targetCanvas == null)
                return;

            Enemy enemyComponent =
                enemy.GetComponent<Enemy>();

            // Enemies without an Enemy component get no panel, because the health bars read that
            // component.
            if (enemyComponent == null)
            {
                Debug.LogWarning(
                    "[TrackerPanel] SKIPPING '" +
                    enemy.name +
                    "' - Enemy component not found. Hierarchy: " +
                    GetHierarchyPath(enemy.transform)
                );

                return;
            }

            GameObject trackerObject =
                Instantiate(
                    trackerPrefab,
                    targetCanvas.transform
                );

            // Canvas children draw in sibling order, so the panel goes first and is drawn behind
            // the canvas's other elements.
            trackerObject.transform.SetAsFirstSibling();

            EnemyTrackerUI tracker =
                trackerObject.GetComponent<EnemyTrackerUI>();

            // Adds the tracker component when the prefab does not already carry one.
            if (tracker == null)
            {
                tracker =
                    trackerObject.AddComponent<EnemyTrackerUI>();
            }

            tracker.Initialize(enemy);

            // Dictionary.Add throws on a duplicate key. Update calls this only after checking
            // ContainsKey.
            activeTrackers.Add(
                enemy,
                trackerObject
            );
        }

        private bool IsValidEnemy(
            EnemyIdentifier enemy
        )
        {
            // An enemy counts as trackable only if it exists, is not flagged dead, has positive
            // health and is active in the hierarchy.
            return
                enemy != null &&
                !enemy.dead &&
                enemy.health > 0f &&
                enemy.gameObject.activeInHierarchy;
        }

        private void ClearAllTrackers()
        {
            foreach (KeyValuePair<
                EnemyIdentifier,
                GameObject> pair in activeTrackers)
            {
                if (pair.Value != null)
                {
                    Destroy(pair.Value);
                }
            }

            activeTrackers.Clear();
        }
    }
}
