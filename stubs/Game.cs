// Stand-in for Lethal Company's classes that the plugin and the host use: the round, its
// unlockables, the player, suits and the ship lever. Not the game.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public UnlockablesList unlockablesList = new UnlockablesList();
    public PlayerControllerB localPlayerController;
    public bool shipHasLanded;
    public Transform outsideShipSpawnPosition;
    public bool IsHost;

    private void Awake() => Instance = this;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableItem
{
    public string unlockableName;
}

public class UnlockableSuit : MonoBehaviour
{
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true) => player.currentSuitID = suitID;
}

// Pulled, it lands the ship; pushed back, it takes off.
public class StartMatchLever : MonoBehaviour
{
    public bool leverHasBeenPulled;
    public void PullLever() => StartOfRound.Instance.shipHasLanded = leverHasBeenPulled;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public int currentSuitID;
        public void TeleportPlayer(Vector3 pos) => transform.position = pos;
    }
}
