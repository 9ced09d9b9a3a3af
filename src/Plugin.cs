/*
 * Registers one body-replacement class for every suit named in a text sheet beside the plugin, and
 * loads each character's model from its own asset bundle when it is needed. At startup Awake binds
 * the configuration entries, then fills the suit map, which must happen before the loop that
 * registers each suit with ModelReplacementAPI. When a replacement is built, the player's current
 * suit index is turned into its unlockable name, and WuWaCharacters.LoadModel returns the prefab
 * from a bundle that is opened once and cached. Sizing and collider setup then run on the created
 * model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.Monobehaviors;
using UnityEngine;

namespace ModelReplacement
{
    // Body replacement for every suit listed in suits.txt: the equipped suit's name picks the character bundle.
    public class WuWaReplacement : BodyReplacementBase
    {
        protected override GameObject LoadAssetsAndReturnModel()
        {
            // An index outside the unlockables list gives an empty name, which matches no entry:
            // sheet lines are trimmed and need at least one character before '=', so every
            // registered name is non-empty.
            var suits = StartOfRound.Instance.unlockablesList.unlockables;
            var id = controller.currentSuitID;
            string suit = id >= 0 && id < suits.Count ? suits[id].unlockableName : "";

            // Returns null for an unregistered suit, an unreadable bundle or a bundle without the
            // named asset.
            GameObject model = WuWaCharacters.LoadModel(suit);
            if (model == null)
            {
                Plugin.Log?.LogError($"[WuWa] no model for suit '{suit}'");
            }
            return model;
        }

        /// <summary>
        /// Sizing runs before collider setup. Setup returns at once when EnableBodyColliders is
        /// off.
        /// </summary>
        protected override void AddModelScripts()
        {
            WuWaSize.Apply(replacementModel);
            WuWaColliders.Setup(replacementModel);
        }
    }

    [BepInPlugin("com.valronex.taoqiv2", "Wuthering_Waves_Characters", "1.0.0")]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first thing in Awake. Other classes call it as Log?., so a log call made before
        /// that is skipped rather than throwing.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Static so the size and collider code can read the current value at use time without
        /// holding a plugin reference.
        /// </summary>
        internal static ConfigEntry<bool> EnableColliders;
        internal static ConfigEntry<float> ThighRadius, CalfRadius, TorsoRadius, ArmRadius, HipRadius;
        internal static ConfigEntry<float> ParticleRadiusMultiplier, BodyColliderScale, ClothColliderScale;
        internal static ConfigEntry<bool> GroundFeet;
        internal static ConfigEntry<float> HeadColliderScale;
        internal static ConfigEntry<bool> RealisticSize;
        internal static ConfigEntry<float> HeightOffset;
        internal static ConfigEntry<float> PlayerHeadHeight, ReferenceHeadHeight;
        internal static ConfigEntry<string> AutoSuit;
        internal static ConfigEntry<bool> TestKeys;

        private void Awake()
        {
            Log = Logger;

            // Bind reads the value already saved in the config file, so the default given here
            // only applies when the key is absent.
            EnableColliders = Config.Bind("Physics", "EnableBodyColliders", true,
                "Leg/torso colliders for cloth and hair physics (only on rigs using the WuWa_* presets).");
            ThighRadius = Config.Bind("Physics", "ThighRadius", 0.16f,
                "Thigh capsule radius as a fraction of thigh length.");
            CalfRadius = Config.Bind("Physics", "CalfRadius", 0.11f,
                "Calf capsule radius as a fraction of calf length.");
            TorsoRadius = Config.Bind("Physics", "TorsoRadius", 0.45f,
                "Torso capsule radius as a fraction of Spine1->Neck length.");
            ArmRadius = Config.Bind("Physics", "ArmRadius", 0.17f,
                "Upper arm capsule radius as a fraction of upper arm length (forearm uses 85%). Hair collides with it.");
            HipRadius = Config.Bind("Physics", "HipRadius", 0.22f,
                "Hip capsule (across both hip joints) radius as a fraction of thigh length.");
            ParticleRadiusMultiplier = Config.Bind("Physics", "ParticleRadiusMultiplier", 1f,
                "Multiplier for the cloth/hair bone collision radius from the physics presets.");
            BodyColliderScale = Config.Bind("Physics", "BodyColliderScale", 1f,
                "Multiplier for the body capsule radii (mesh-fitted from colliders/<id>.txt; Thigh/Calf/Torso/Arm/HipRadius are only used when that file is missing).");
            RealisticSize = Config.Bind("Size", "RealisticSize", true,
                "Scale characters by their real in-game height (Encore small, Fleurdelys tall) instead of making everyone the same height.");
            PlayerHeadHeight = Config.Bind("Size", "PlayerHeadHeight", 2.5f,
                "World head height (game units) given to a character of ReferenceHeadHeight.");
            ReferenceHeadHeight = Config.Bind("Size", "ReferenceHeadHeight", 1.45f,
                "Native head bone height (metres) that maps to PlayerHeadHeight.");
            ClothColliderScale = Config.Bind("Physics", "ClothColliderScale", 1.3f,
                "Extra multiplier for all body capsules used by skirts/coats (cloth hangs outside the body; each cloth bone is still allowed as close as it is at rest).");
            HeadColliderScale = Config.Bind("Physics", "HeadColliderScale", 0.9f,
                "Extra multiplier for the head/neck capsules (hair only). Lower it if the hair puffs up off the head, raise it if hair still cuts into the head.");
            GroundFeet = Config.Bind("Size", "GroundFeet", true,
                "Every frame put the model's lowest sole at the height of the player's lowest sole (fixes feet sinking into the floor).");
            HeightOffset = Config.Bind("Size", "HeightOffset", 0f,
                "Extra vertical offset of every WuWa model in game units (+ = up). Fine-tune if the feet sink into / float above the floor.");
            AutoSuit = Config.Bind("Debug", "AutoSuit", "",
                "Suit to equip automatically when you spawn (e.g. Changli). Empty = off. Keys: F6/F7 prev/next WuWa suit, F8 showcase camera.");
            TestKeys = Config.Bind("Debug", "TestKeys", false,
                "Testing shortcuts: F10 = pull the ship lever (host), F11 = teleport outside the landed ship. Off by default (they are cheats).");

            // Must run before the loop below: until Load fills Suits the loop registers nothing.
            // Suits whose bundle file is missing never get registered.
            WuWaCharacters.Load();
            foreach (var suit in WuWaCharacters.Suits.Keys)
                ModelReplacementAPI.RegisterSuitModelReplacement(suit, typeof(WuWaReplacement));

            WuWaDebug.Create();

            // Applies every Harmony patch in this assembly, including the third-person view
            // postfix and the jiggle collision prefix.
            new Harmony("com.valronex.taoqiv2").PatchAll();
            Logger.LogInfo($"Wuthering Waves Characters loaded: {WuWaCharacters.Suits.Count} suits.");
        }
    }

    /// <summary>
    /// Static suit registry and bundle cache shared by the plugin and each replacement instance.
    /// </summary>
    public static class WuWaCharacters
    {
        // Suit display name -> bundle/model name; Order keeps the suits.txt order.
        public static readonly Dictionary<string, string> Suits =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds each display name once, in first-seen order, because duplicates are rejected
        /// before Add.
        /// </summary>
        public static readonly List<string> Order = new List<string>();

        /// <summary>
        /// Folder of the plugin assembly; suits.txt, bundles/ and colliders/ are all resolved under
        /// it.
        /// </summary>
        internal static string Dir => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Keyed by model name, so several suits that name the same model share one loaded bundle.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> loaded =
            new Dictionary<string, AssetBundle>();

        public static void Load()
        {
            string sheet = Path.Combine(Dir, "suits.txt");
            if (!File.Exists(sheet)) { Plugin.Log?.LogError("[WuWa] missing " + sheet); return; }
            foreach (var raw in File.ReadAllLines(sheet))
            {
                var line = raw.Trim();
                // Blank lines and lines starting with # are skipped.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                // Skips lines with no '=' or with '=' first. Only the first '=' splits, so
                // "Changli = changli" gives display "Changli" and model "changli", read from
                // bundles/wuwa_changli.
                if (eq <= 0) continue;
                string display = line.Substring(0, eq).Trim();
                string model = line.Substring(eq + 1).Trim();
                // A line is dropped with a warning when its bundle file is absent. Display names
                // compare case-insensitively, so a later line repeating a name is ignored and the
                // first mapping wins.
                if (!File.Exists(Path.Combine(Dir, "bundles", "wuwa_" + model)))
                    Plugin.Log?.LogWarning($"[WuWa] no bundle for {display} ({model})");
                else if (!Suits.ContainsKey(display))
                {
                    Suits[display] = model;
                    Order.Add(display);
                }
            }
        }

        public static GameObject LoadModel(string suit)
        {
            if (!Suits.TryGetValue(suit, out string model)) return null;
            // Loads on first use. A cached bundle that Unity now reports as null is loaded again
            // from disk.
            if (!loaded.TryGetValue(model, out AssetBundle bundle) || bundle == null)
            {
                bundle = AssetBundle.LoadFromFile(Path.Combine(Dir, "bundles", "wuwa_" + model));
                // A failed load is not cached, so the next call for this suit tries the file
                // again.
                if (bundle == null) { Plugin.Log?.LogError("[WuWa] failed to load bundle wuwa_" + model); return null; }
                loaded[model] = bundle;
            }
            // The prefab inside the bundle must be named exactly like the model.
            return bundle.LoadAsset<GameObject>(model);
        }
    }
}
