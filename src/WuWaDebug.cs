using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ModelReplacement
{
    // The Debug settings in Plugin.cs: AutoSuit on spawn, F6/F7 previous/next WuWa suit, F8
    // showcase camera, and with TestKeys F10 (ship lever, host) and F11 (out of the landed ship).
    public class WuWaDebug : MonoBehaviour
    {
        /// <summary>
        /// Read by ShowcaseViewStatePatch. True while the showcase camera exists.
        /// </summary>
        internal static bool ShowcaseActive;
        private PlayerControllerB spawned;
        private GameObject showcase;

        /// <summary>
        /// Called once from Plugin.Awake. The object is kept across scene loads.
        /// </summary>
        public static void Create()
        {
            var go = new GameObject("WuWaDebug");
            DontDestroyOnLoad(go);
            go.AddComponent<WuWaDebug>();
        }

        private void Update()
        {
            var round = StartOfRound.Instance;
            var player = round == null ? null : round.localPlayerController;
            if (player == null) return;

            // The first frame of each local player object, so a new one gets the suit again.
            if (player != spawned)
            {
                spawned = player;
                if (Plugin.AutoSuit.Value != "") Wear(player, Plugin.AutoSuit.Value);
            }

            var keys = Keyboard.current;
            if (keys[Key.F6].wasPressedThisFrame) Cycle(player, -1);
            if (keys[Key.F7].wasPressedThisFrame) Cycle(player, 1);
            if (keys[Key.F8].wasPressedThisFrame) ToggleShowcase(player);
            if (!Plugin.TestKeys.Value) return;

            if (keys[Key.F10].wasPressedThisFrame)
            {
                if (!round.IsHost) Plugin.Log?.LogWarning("[WuWa] F10: only the host can pull the lever");
                else
                {
                    var lever = FindObjectOfType<StartMatchLever>();
                    lever.leverHasBeenPulled = !lever.leverHasBeenPulled;
                    lever.PullLever();
                }
            }
            if (keys[Key.F11].wasPressedThisFrame)
            {
                if (!round.shipHasLanded) Plugin.Log?.LogWarning("[WuWa] F11: the ship has not landed");
                else player.TeleportPlayer(round.outsideShipSpawnPosition.position);
            }
        }

        // Index in the unlockables of the suit with that name, ignoring case; -1 when none has it.
        private static int SuitIndex(string suit) =>
            StartOfRound.Instance.unlockablesList.unlockables.FindIndex(u => string.Equals(u.unlockableName, suit, StringComparison.OrdinalIgnoreCase));

        private static void Wear(PlayerControllerB player, string suit)
        {
            int index = SuitIndex(suit);
            if (index < 0) { Plugin.Log?.LogWarning($"[WuWa] no suit named '{suit}'"); return; }
            UnlockableSuit.SwitchSuitForPlayer(player, index);
        }

        /// <summary>
        /// Wears the suit of WuWaCharacters.Order that is step (1 or -1) after the one worn,
        /// wrapping around and skipping names that no unlockable has. From a suit not in Order,
        /// 1 gives the first and -1 the last.
        /// </summary>
        private static void Cycle(PlayerControllerB player, int step)
        {
            var order = WuWaCharacters.Order;
            var suits = StartOfRound.Instance.unlockablesList.unlockables;
            int id = player.currentSuitID;
            int at = id >= 0 && id < suits.Count
                ? order.FindIndex(s => string.Equals(s, suits[id].unlockableName, StringComparison.OrdinalIgnoreCase)) : -1;
            if (at < 0) at = step > 0 ? -1 : order.Count;
            for (int i = 1; i <= order.Count; i++)
            {
                int index = SuitIndex(order[((at + step * i) % order.Count + order.Count) % order.Count]);
                if (index >= 0) { UnlockableSuit.SwitchSuitForPlayer(player, index); return; }
            }
            Plugin.Log?.LogWarning("[WuWa] no WuWa suit is among the unlockables");
        }

        // On: a camera in front of the player, facing it and drawn over the gameplay camera.
        private void ToggleShowcase(PlayerControllerB player)
        {
            ShowcaseActive = showcase == null;
            if (!ShowcaseActive) { Destroy(showcase); return; }
            showcase = new GameObject("WuWaShowcaseCamera");
            showcase.transform.SetParent(player.transform, false);
            showcase.transform.localPosition = new Vector3(0f, 1.6f, 2.2f);
            showcase.transform.LookAt(player.transform.position + Vector3.up * 1.3f);
            showcase.AddComponent<Camera>().depth = 100f;
        }
    }
}
