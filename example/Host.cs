// The host example: plays BepInEx (loads WuWaCharacters.dll from a folder and creates its plugin)
// and the game (a round, the local player, a ship lever), then runs commands from standard input.
// Usage: dotnet run --project example -- <plugin folder> [suit name ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using ModelReplacement;
using ModelReplacement.Monobehaviors;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// StartGame runs before LoadPlugin, so whatever the plugin does in its Awake already finds
/// StartOfRound.Instance and the local player. Each line of standard input then goes through Run.
/// </summary>
public static class Host
{
    /// <summary>
    /// Set by StartGame. Model, Run, Status and Sole all read it, so StartGame must come first.
    /// </summary>
    public static PlayerControllerB Player;

    public static void Main(string[] args)
    {
        // args[0] is the plugin folder and the remaining arguments are suit names. With no
        // arguments, args[0] throws only after the game is built.
        StartGame(args.Skip(1));
        LoadPlugin(args[0]);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // A failing command, such as an unknown key name or a non-numeric frame count, prints
            // "error: ..." and the loop goes on. End of input ends the program.
            try { Console.WriteLine(Run(line)); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
    }

    // The local player (the host) in the ship, its toes at its feet; unlockables "Orange suit"
    // and then the given suits.
    public static void StartGame(IEnumerable<string> suits)
    {
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.IsHost = true;
        // "Orange suit" takes index 0, which is the default currentSuitID, so the player starts in
        // it. The given suits get 1, 2, ... in argument order.
        foreach (var suit in suits.Prepend("Orange suit"))
            round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = suit });
        Player = new GameObject("Player").AddComponent<PlayerControllerB>();
        round.localPlayerController = Player;
        // These are the player's toe bones that WuWaGrounding and Sole look up. They are parented
        // at local (0,0,0), so they sit at the player's position, which is y 0.3 after the next
        // line.
        foreach (var toe in new[] { "toe.L", "toe.R" })
            new GameObject(toe).transform.SetParent(Player.transform, false);
        Player.transform.position = new Vector3(0f, 0.3f, 0f);
        // This is the F11 teleport target in WuWaDebug.
        round.outsideShipSpawnPosition = new GameObject("OutsideShipSpawn").transform;
        round.outsideShipSpawnPosition.position = new Vector3(0f, 0f, -20f);
        new GameObject("StartGameLever").AddComponent<StartMatchLever>();
    }

    public static void LoadPlugin(string folder)
    {
        var assembly = Assembly.LoadFrom(Path.Combine(Path.GetFullPath(folder), "WuWaCharacters.dll"));
        // First throws when no type carries BepInPlugin. AddComponent then runs the plugin's
        // constructor and its Awake.
        var type = assembly.GetTypes().First(t => t.IsDefined(typeof(BepInPlugin)));
        new GameObject(type.Name).AddComponent(type);
    }

    /// <summary>
    /// Null while the player has no body replacement, that is, while its suit has none registered.
    /// </summary>
    public static GameObject Model() => Player.GetComponent<BodyReplacementBase>()?.replacementModel;

    // One command, then one frame (n frames for "frame n"); returns the status line.
    public static string Run(string line)
    {
        // The split is limited to two parts, so "wear Orange suit" gives the argument "Orange
        // suit" with its space kept.
        var words = line.Trim().Split(' ', 2);
        string arg = words.Length > 1 ? words[1].Trim() : "";
        int frames = 1;
        switch (words[0])
        {
            case "wear":
                int id = StartOfRound.Instance.unlockablesList.unlockables.FindIndex(u => u.unlockableName.Equals(arg, StringComparison.OrdinalIgnoreCase));
                if (id < 0) return "no suit " + arg;
                UnlockableSuit.SwitchSuitForPlayer(Player, id);
                break;
            // Enum.Parse is case-sensitive and accepts only the stub's Key names. The press is
            // seen in the frame run below.
            case "key": Keyboard.Press(Enum.Parse<Key>(arg)); break;
            // "frame 0" runs no frame and only reports the status.
            case "frame": frames = arg == "" ? 1 : int.Parse(arg); break;
            // Printed before this command's frame runs, so the positions are those left by the
            // previous frame.
            case "bones":
                if (Model() != null)
                    foreach (var t in Model().GetComponentsInChildren<Transform>(true)) Console.WriteLine($"  {t.name} {t.position}");
                break;
            // An unknown or empty command returns the help text without running a frame.
            default: return "commands: wear <suit>, key <F6|F7|F8|F10|F11>, frame [n], bones";
        }
        Frames.Run(frames);
        return Status();
    }

    public static string Status()
    {
        var round = StartOfRound.Instance;
        var model = Model();
        var view = Player.GetComponent<ViewStateManager>();
        return $"suit={round.unlockablesList.unlockables[Player.currentSuitID].unlockableName} " +
            $"model={(model == null ? "none" : model.name)} scale={(model == null ? "-" : model.transform.lossyScale.y.ToString("F3"))} " +
            $"soles model={Sole(model, "Bip001LToe0", "Bip001RToe0")} player={Sole(Player.gameObject, "toe.L", "toe.R")} " +
            $"view={(view == null ? ViewState.None : view.GetViewState())} showcase={(UnityEngine.Object.FindObjectOfType<Camera>() == null ? "off" : "on")} " +
            $"landed={(round.shipHasLanded ? "yes" : "no")} position={Player.transform.position}";
    }

    // The lower of two toe bones' world heights, "-" without them.
    private static string Sole(GameObject go, string left, string right)
    {
        // Both toe names must be found. With fewer than two matches the result is "-".
        var toes = go == null ? new Transform[0] : go.GetComponentsInChildren<Transform>(true).Where(t => t.name == left || t.name == right).ToArray();
        return toes.Length < 2 ? "-" : toes.Min(t => t.position.y).ToString("F3");
    }
}
