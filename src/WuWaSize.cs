using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    // Sizes each WuWa model by its head height (Size settings in Plugin.cs) and keeps its feet on
    // the player's floor.
    public static class WuWaSize
    {
        /// <summary>
        /// Runs once per built model, before WuWaColliders.Setup. The native head height is read
        /// in root space, so the root's own scale does not change it. A model without the head
        /// bone keeps its size.
        /// </summary>
        public static void Apply(GameObject model)
        {
            if (model == null) return;
            Transform root = model.transform, head = Bone(model, "Bip001Head");
            if (head == null)
                Plugin.Log?.LogWarning($"[WuWa] {model.name}: no Bip001Head, size kept");
            else
            {
                float h = root.InverseTransformPoint(head.position).y;
                // Example: with the defaults a head at 1.25 ends at 2.5 × 1.25 / 1.45 ≈ 2.16 world
                // units when RealisticSize is on, at 2.5 when it is off.
                float wanted = Plugin.RealisticSize.Value
                    ? Plugin.PlayerHeadHeight.Value * h / Plugin.ReferenceHeadHeight.Value
                    : Plugin.PlayerHeadHeight.Value;
                root.localScale *= wanted / (h * root.lossyScale.y);
            }
            model.AddComponent<WuWaGrounding>();
        }

        // The first transform with that name, as in WuWaColliders.Setup.
        internal static Transform Bone(GameObject go, string name)
        {
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
    }

    // Runs after the API has put the model on its player this frame: moves the model's root up by
    // HeightOffset and, with GroundFeet, by the player's lowest sole less the model's lowest sole.
    internal class WuWaGrounding : MonoBehaviour
    {
        private Transform modelL, modelR, playerL, playerR;
        private PlayerControllerB player;

        private void Awake()
        {
            modelL = WuWaSize.Bone(gameObject, "Bip001LToe0");
            modelR = WuWaSize.Bone(gameObject, "Bip001RToe0");
        }

        private void LateUpdate()
        {
            // The player is the controller of the body replacement that owns this model.
            if (player == null)
                foreach (var body in FindObjectsOfType<BodyReplacementBase>())
                    if (body.replacementModel == gameObject)
                    {
                        player = body.controller;
                        playerL = WuWaSize.Bone(player.gameObject, "toe.L");
                        playerR = WuWaSize.Bone(player.gameObject, "toe.R");
                    }

            float lift = Plugin.HeightOffset.Value;
            // A rig without its toe bones gets HeightOffset only.
            if (Plugin.GroundFeet.Value && modelL != null && modelR != null && playerL != null && playerR != null)
                lift += Mathf.Min(playerL.position.y, playerR.position.y) - Mathf.Min(modelL.position.y, modelR.position.y);
            transform.position += Vector3.up * lift;
        }
    }
}
