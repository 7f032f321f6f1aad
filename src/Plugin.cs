/*
 * Startup applies this assembly's Harmony patches, loads a companion UI DLL, attaches a
 * HeavyDamageVisualEffect to the plugin object, and hooks scene loads and preference changes. On
 * each scene load outside the menu scenes, it spawns a tracker object. If no HUD is alive, it
 * finds a GameObject named "GunCanvas" and starts a coroutine. After one second, that coroutine
 * loads the HUD prefab from an asset bundle, parents it to the canvas, binds its Filler image and
 * text, applies the stored opacity and shows a random line from a JSON file. The preference
 * callback reuses the bound image, so it only has an effect once the coroutine has bound it.
 * OnDestroy undoes the subscriptions and patches, destroys the HUD and unloads the bundle.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

namespace BetterHud
{
    [BepInPlugin("betterhud", "BetterHud", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private const string BundleName = "myui2";
        private const string PrefabName = "MyHUD";
        private const string UIDllName = "UltrakillUnityPrefab.dll";
        private Harmony _harmony;

        private const bool StarterPanelRandom = true;
        private const int StarterPanelTextIndex = 0;

        private AssetBundle _bundle;
        private GameObject _hudInstance;
        private Image _fillerImage;
        private TMP_Text _starterPanelText;

        /// <summary>
        /// Folder of the plugin's own DLL; the UI DLL, the asset bundle and the Config folder are
        /// all resolved relative to it, and it is recomputed on each access.
        /// </summary>
        private static string ModFolder => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        private void Awake()
        {
            Logger.LogInfo("[StartPanel] StartePanel is awake!");

            try
            {
                // Patching failures are caught and logged so the rest of Awake still runs and the
                // HUD can load without patches.
                _harmony = new Harmony("betterhudmod");
                _harmony.PatchAll(Assembly.GetExecutingAssembly());
                Logger.LogInfo("[BetterHud][Harmony] PatchAll SUCCESS!");
            }
            catch (Exception ex)
            {
                Logger.LogError($"[BetterHud][Harmony] PatchAll FAILED:\n{ex}");
            }
            
            // A missing or unloadable DLL is only logged; startup continues either way.
            LoadUIDll();

            // PrefsManager.onPrefChanged is a static event, so it keeps a reference to this
            // instance until OnDestroy removes it.
            PrefsManager.onPrefChanged += OnPreferenceChanged;
            Logger.LogInfo("[StartPanel] Subscribed to PrefsManager.onPrefChanged");

            // The effect lives on the plugin's own GameObject, so it shares the plugin's lifetime
            // rather than any scene's.
            gameObject.AddComponent<HeavyDamageVisualEffect>();
            Logger.LogInfo("[BetterHud][HeavyEffect] HeavyDamageVisualEffect component added!");

            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            // Teardown mirrors Awake: events first, so no callback runs against the HUD fields
            // while they are being cleared.
            SceneManager.sceneLoaded -= OnSceneLoaded;

            PrefsManager.onPrefChanged -= OnPreferenceChanged;
            Logger.LogInfo("[StartPanel] Unsubscribed from PrefsManager.onPrefChanged");

            try
            {
                _harmony?.UnpatchSelf();
                Logger.LogInfo("[BetterHud][Harmony] Harmony patches removed.");
            }
            catch (Exception ex)
            {
                Logger.LogError($"[BetterHud][Harmony] Failed to unpatch:\n{ex}");
            }

            CleanupHUDReferences();
            UnloadAssetBundle();
        }

        private void LoadUIDll()
        {
            string uiDllPath = Path.Combine(ModFolder, UIDllName);
            Logger.LogInfo("[StartPanel] Looking for UI DLL: " + uiDllPath);

            if (!File.Exists(uiDllPath))
            {
                Logger.LogError("[StartPanel] UI DLL not found: " + uiDllPath);
                return;
            }

            try
            {
                Assembly.LoadFrom(uiDllPath);
                Logger.LogInfo("[StartPanel] UltrakillUnityPrefab.dll successfully loaded!");
            }
            catch (Exception ex)
            {
                Logger.LogError($"[StartPanel] Failed to load UI DLL: {ex}");
            }
        }

        private void CleanupHUDReferences()
        {
            // Destroy is deferred to the end of the frame, but the field is cleared at once so
            // later code treats the HUD as gone.
            if (_hudInstance != null)
            {
                UnityEngine.Object.Destroy(_hudInstance);
                _hudInstance = null;
            }

            _fillerImage = null;
            _starterPanelText = null;
        }

        private void UnloadAssetBundle()
        {
            if (_bundle != null)
            {
                // Passing false frees only the bundle itself; assets already loaded from it stay
                // usable by existing objects.
                _bundle.Unload(false);
                _bundle = null;
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The name comes from SceneHelper.CurrentScene, not from the scene argument.
            string sceneName = SceneHelper.CurrentScene;

            Logger.LogInfo(sceneName);

            // Ignored scenes get neither a tracker nor a HUD.
            if (IsIgnoredScene(sceneName)) return;

            // This runs before the HUD check, so a new TrackerPanelScript object is created on
            // every qualifying scene load, even when the HUD already exists.
            SpawnTrackerPanel();

            // Unity's overloaded null check also treats a destroyed HUD as null, so a HUD torn
            // down with its scene is rebuilt on the next load.
            if (_hudInstance != null) return;

            if (TryFindGunCanvas(out GameObject gunCanvas))
            {
                Logger.LogInfo("[StartPanel] GunCanvas found!");
                StartCoroutine(LoadHUDCoroutine(gunCanvas));
            }
        }

        private bool IsIgnoredScene(string sceneName)
        {
            // Exact, case-sensitive name comparison.
            return sceneName == "Main Menu" ||
                   sceneName == "Intro" ||
                   sceneName == "Bootstrap";
        }

        private void SpawnTrackerPanel()
        {
            GameObject trackerScript = new GameObject("TrackerPanelScript");
            trackerScript.AddComponent<Trackpanel>();
            Logger.LogInfo("[TrackerPanel] Tracker Panel script loaded!");
        }

        private bool TryFindGunCanvas(out GameObject gunCanvas)
        {
            gunCanvas = null;

            // FindObjectsOfTypeAll also returns inactive objects and non-scene assets, so the
            // first object named "GunCanvas" may be inactive; which one is first is not defined.
            GameObject[] allObjects = Resources.FindObjectsOfTypeAll<GameObject>();

            foreach (var go in allObjects)
            {
                if (go != null && go.name == "GunCanvas")
                {
                    gunCanvas = go;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every preference change arrives here; only hudBackgroundOpacity is handled.
        /// </summary>
        private void OnPreferenceChanged(string key, object value)
        {
            if (key != "hudBackgroundOpacity") return;

            Logger.LogInfo($"[StartPanel] hudBackgroundOpacity changed: {value}");

            // Only a boxed float matches; a boxed int such as 50 fails the pattern and only logs a
            // warning.
            if (value is float opacity)
            {
                UpdateFillerOpacity(opacity);
            }
            else
            {
                Logger.LogWarning($"[StartPanel] hudBackgroundOpacity has unexpected type: {value?.GetType()}");
            }
        }

        private IEnumerator LoadHUDCoroutine(GameObject gunCanvas)
        {
            Logger.LogInfo("[StartPanel] Waiting 1 second before loading MyHUD...");
            // The canvas may be destroyed during this wait, which the following null check
            // detects.
            yield return new WaitForSeconds(1f);

            if (gunCanvas == null)
            {
                Logger.LogError("[StartPanel] GunCanvas became null during the delay!");
                yield break;
            }

            // The bundle is loaded on first use and kept for later scenes, because a bundle cannot
            // be loaded twice while it is still open.
            if (!TryEnsureBundleLoaded()) yield break;

            GameObject prefab = _bundle.LoadAsset<GameObject>(PrefabName);
            if (prefab == null)
            {
                Logger.LogError("[StartPanel] Prefab 'MyHUD' not found in AssetBundle!");
                yield break;
            }

            Logger.LogInfo("[StartPanel] MyHUD prefab found!");

            if (!TryInstantiateHUD(prefab, gunCanvas)) yield break;

            // Binding may leave either field null; the opacity and text steps each check their own
            // field and skip themselves.
            BindUIComponents();
            // Activation comes after binding so the HUD is shown with its components already
            // looked up.
            _hudInstance.SetActive(true);

            UpdateFillerOpacityFromPrefs();
            LoadStarterPanelText();

            Logger.LogInfo("[StartPanel] MyHUD successfully added to GunCanvas!");
        }

        private bool TryEnsureBundleLoaded()
        {
            if (_bundle != null) return true;

            string bundlePath = Path.Combine(ModFolder, BundleName);
            Logger.LogInfo("[StartPanel] Looking for AssetBundle: " + bundlePath);

            if (!File.Exists(bundlePath))
            {
                Logger.LogError("[StartPanel] AssetBundle not found: " + bundlePath);
                return false;
            }

            _bundle = AssetBundle.LoadFromFile(bundlePath);
            if (_bundle == null)
            {
                Logger.LogError("[StartPanel] Failed to load AssetBundle!");
                return false;
            }

            Logger.LogInfo("[StartPanel] AssetBundle successfully loaded!");
            return true;
        }

        private bool TryInstantiateHUD(GameObject prefab, GameObject parentCanvas)
        {
            try
            {
                // Instantiated without a parent and attached below; on an exception, the field
                // keeps its earlier value.
                _hudInstance = Instantiate(prefab);
            }
            catch (Exception ex)
            {
                Logger.LogError($"[StartPanel] Failed to instantiate MyHUD: {ex}");
                return false;
            }

            if (_hudInstance == null)
            {
                Logger.LogError("[StartPanel] MyHUD instance is null!");
                return false;
            }

            // A RectTransform is required because the HUD is placed as UI under the canvas;
            // without one, the new instance is destroyed and the field reset.
            RectTransform hudRect = _hudInstance.GetComponent<RectTransform>();
            if (hudRect == null)
            {
                Logger.LogError("[StartPanel] MyHUD does not have a RectTransform!");
                Destroy(_hudInstance);
                _hudInstance = null;
                return false;
            }

            // worldPositionStays false keeps the prefab's anchors and offsets relative to the
            // canvas instead of preserving world coordinates.
            hudRect.SetParent(parentCanvas.transform, false);
            return true;
        }

        private void BindUIComponents()
        {
            // Filler must be a direct child of the HUD root; the text is then looked up by a path
            // relative to Filler.
            Transform fillerTransform = _hudInstance.transform.Find("Filler");
            if (fillerTransform == null)
            {
                Logger.LogError("[StartPanel] Filler not found inside MyHUD!");
                return;
            }

            // A missing Image is only logged, and the text lookup still proceeds.
            _fillerImage = fillerTransform.GetComponent<Image>();
            if (_fillerImage == null)
                Logger.LogError("[StartPanel] Filler does not have an Image component!");
            else
                Logger.LogInfo("[StartPanel] Filler Image found!");

            Transform textTransform = fillerTransform.Find("Viewport/Content/Text");
            if (textTransform == null)
            {
                Logger.LogError("[StartPanel] Text not found at Filler/Viewport/Content/Text!");
                return;
            }

            _starterPanelText = textTransform.GetComponent<TMP_Text>();
            if (_starterPanelText == null)
                Logger.LogError("[StartPanel] Text does not have a TMP_Text component!");
            else
                Logger.LogInfo("[StartPanel] TextMeshPro component found!");
        }

        private void UpdateFillerOpacity(float opacity)
        {
            if (_fillerImage == null)
            {
                Logger.LogWarning("[StartPanel] FillerImage is null, cannot update opacity!");
                return;
            }

            // Values above 10 lose 10 before the percent conversion. For example, 50 becomes 40
            // and gives alpha 0.4, 10 stays 10 and gives 0.1, and 15 becomes 5 and gives 0.05.
            if (opacity > 10f)
            {
                opacity -= 10f;
            }

            float alpha = opacity / 100f;

            // Color is a struct, so the copy is edited and written back; setting color.a directly
            // would not compile.
            Color c = _fillerImage.color;
            c.a = alpha;
            _fillerImage.color = c;

            Logger.LogInfo($"[StartPanel] FillerImage alpha updated: {alpha}");
        }

        private void UpdateFillerOpacityFromPrefs()
        {
            if (_fillerImage == null) return;

            PrefsManager prefs = MonoSingleton<PrefsManager>.Instance;
            // If the key is missing, 50 is used, which the adjustment above turns into alpha 0.4.
            float opacity = prefs.GetFloat("hudBackgroundOpacity", 50f);
            UpdateFillerOpacity(opacity);
        }

        private void LoadStarterPanelText()
        {
            if (_starterPanelText == null)
            {
                Logger.LogError("[StartPanel] StarterPanel TMP_Text is null!");
                return;
            }

            // A missing, unreadable or empty config leaves the prefab's own text in place.
            if (!TryLoadStarterConfig(out StarterPanelConfig config)) return;

            if (TrySelectText(config, out string selectedText))
            {
                _starterPanelText.text = selectedText;

                Logger.LogInfo($"[StartPanel] StarterPanel text set: \"{selectedText}\"");
            }
        }

        private bool TryLoadStarterConfig(out StarterPanelConfig config)
        {
            config = null;

            string jsonPath = Path.Combine(ModFolder, "Config", "StarterPanel.json");
            Logger.LogInfo("[StartPanel] Looking for StarterPanel.json: " + jsonPath);

            if (!File.Exists(jsonPath))
            {
                Logger.LogError($"[StartPanel] StarterPanel.json not found: {jsonPath}");
                return false;
            }

            try
            {
                string json = File.ReadAllText(jsonPath);
                // JsonUtility needs an object root whose field names match the class, for example
                // {"texts":["a","b"]}; a bare top-level array does not populate it.
                config = JsonUtility.FromJson<StarterPanelConfig>(json);
            }
            catch (Exception ex)
            {
                Logger.LogError($"[StartPanel] Failed to read/parse StarterPanel.json: {ex}");
                return false;
            }

            // Rejecting an empty array guarantees TrySelectText has at least one entry to pick
            // from.
            if (config == null || config.texts == null || config.texts.Length == 0)
            {
                Logger.LogError("[StartPanel] StarterPanel.json is invalid or contains no texts!");
                return false;
            }

            return true;
        }

        private bool TrySelectText(StarterPanelConfig config, out string text)
        {
            // The integer Range overload excludes its upper bound, so with three texts the index
            // is 0, 1 or 2.
            int index = UnityEngine.Random.Range(0, config.texts.Length);
            Logger.LogInfo($"[StartPanel] StarterPanelRandom = true, selected index: {index}");

            text = config.texts[index];
            return true;
        }

        /// <summary>
        /// Serializable with a public field, so JsonUtility can fill it.
        /// </summary>
        [Serializable]
        private class StarterPanelConfig
        {
            /// <summary>
            /// Candidate lines for the panel text; one is chosen at random for each new HUD.
            /// </summary>
            public string[] texts;
        }
    }
}
