// Stand-in for the ModelReplacementAPI plugin: suit registration, a hidden manager that gives
// each player the body replacement of the suit it wears, the replacement base class and the view
// state. Not the real API.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using GameNetcodeStuff;
using ModelReplacement.Monobehaviors;
using UnityEngine;

namespace ModelReplacement
{
    public enum ViewState { None, ThirdPerson, FirstPerson, Debug }

    public static class ModelReplacementAPI
    {
        internal static readonly Dictionary<string, Type> Suits = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private static ReplacementManager manager;

        public static void RegisterSuitModelReplacement(string suitName, Type type)
        {
            Suits[suitName] = type;
            if (manager == null) manager = new GameObject("ModelReplacementManager").AddComponent<ReplacementManager>();
        }
    }

    // Each frame: every player gets a ViewStateManager, and the replacement registered for the
    // suit it wears, a new one when the suit changes; an unregistered suit removes it.
    internal class ReplacementManager : MonoBehaviour
    {
        private void Update()
        {
            var round = StartOfRound.Instance;
            if (round == null) return;
            var suits = round.unlockablesList.unlockables;
            foreach (var player in FindObjectsOfType<PlayerControllerB>())
            {
                var view = player.GetComponent<ViewStateManager>() ?? player.gameObject.AddComponent<ViewStateManager>();
                view.localPlayer = player == round.localPlayerController;
                int id = player.currentSuitID;
                Type type = null;
                if (id >= 0 && id < suits.Count) ModelReplacementAPI.Suits.TryGetValue(suits[id].unlockableName, out type);
                var body = player.GetComponent<BodyReplacementBase>();
                if (body != null && body.suitID == id && body.GetType() == type) continue;
                if (body != null) { Destroy(body.replacementModel); Destroy(body); }
                if (type != null) ((BodyReplacementBase)player.gameObject.AddComponent(type)).suitID = id;
            }
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        private static readonly ManualLogSource log = new ManualLogSource("ModelReplacementAPI");
        public PlayerControllerB controller;
        public GameObject replacementModel;
        internal int suitID;

        protected abstract GameObject LoadAssetsAndReturnModel();
        protected virtual void AddModelScripts() { }

        private void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            replacementModel = LoadAssetsAndReturnModel();
            if (replacementModel == null) { log.LogError($"{GetType().Name}: no model"); return; }
            AddModelScripts();
        }

        private void LateUpdate()
        {
            // Only the root position follows the player here. The real API also turns the model
            // and poses its bones after the player's rig.
            if (replacementModel != null) replacementModel.transform.position = controller.transform.position;
        }
    }
}

namespace ModelReplacement.Monobehaviors
{
    public class ViewStateManager : MonoBehaviour
    {
        public bool localPlayer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ViewState GetViewState() => localPlayer ? ViewState.FirstPerson : ViewState.ThirdPerson;
    }
}
