using HarmonyLib;
using ModelReplacement.Monobehaviors;

namespace ModelReplacement
{
    // While the showcase camera is active, the local player's own model is shown in third person.
    [HarmonyPatch(typeof(ViewStateManager), "GetViewState")]
    internal static class ShowcaseViewStatePatch
    {
        /// <summary>
        /// Only the local player's first-person view is changed. Every other view state passes
        /// through unchanged.
        /// </summary>
        private static void Postfix(ViewStateManager __instance, ref ViewState __result)
        {
            if (WuWaDebug.ShowcaseActive && __result == ViewState.FirstPerson && __instance.localPlayer)
                __result = ViewState.ThirdPerson;
        }
    }
}
