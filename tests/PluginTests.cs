/*
 * Tests that drive the plugin through a host harness. Each test calls Start to reset the scene,
 * Harmony patches, static registries and files on disk, then starts the game and loads the plugin.
 * Results are checked three ways: Host.Run command output, the captured console log, and the
 * transforms of the worn model. Plugin state is static and the files are shared, so tests run one
 * at a time. Start must come before any Host.Run, and the shown tests write bundles with Bundle
 * before calling Start.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using JigglePhysics;
using ModelReplacement;
using ModelReplacement.Monobehaviors;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the game of the host example and the plugin as the host starts it.
public class PluginTests
{
    /// <summary>
    /// The tests write suits.txt, colliders and bundles here, and the plugin is loaded from this
    /// same directory.
    /// </summary>
    private static readonly string Dir = AppContext.BaseDirectory;
    /// <summary>
    /// xUnit builds a new instance per test, so this holds the output of every Start within one
    /// test and is never cleared. Checks made after a second Start can still match lines from the
    /// first run.
    /// </summary>
    private readonly StringWriter log = new StringWriter();

    // suits: the suits.txt text (null: no file); config: the BepInEx config file's text.
    private void Start(string suits = "Changli = changli", string config = "", params string[] unlockables)
    {
        // Destroying each root object also removes its children, which empties the previous game's
        // scene.
        foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
            if (t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
        // Removes this plugin's patches so the reload in LoadPlugin does not patch the same
        // methods a second time.
        new Harmony("com.valronex.taoqiv2").UnpatchAll("com.valronex.taoqiv2");
        // These registries are static and would keep suits from an earlier test.
        WuWaCharacters.Suits.Clear();
        WuWaCharacters.Order.Clear();
        // A leftover collider file would replace the default capsules, as
        // ClothRigsGetBodyCapsules... shows.
        if (Directory.Exists(Path.Combine(Dir, "colliders"))) Directory.Delete(Path.Combine(Dir, "colliders"), true);
        // Passing null means no suits.txt exists at all, which the plugin logs as missing.
        if (suits == null) File.Delete(Path.Combine(Dir, "suits.txt"));
        else File.WriteAllText(Path.Combine(Dir, "suits.txt"), suits);
        // This path is relative to the working directory, not to Dir.
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", "com.valronex.taoqiv2.cfg"), config);
        // Output is redirected before the game starts so that startup log lines are captured.
        Console.SetOut(log);
        // When no unlockables are passed, only Changli is unlocked.
        Host.StartGame(unlockables.Length > 0 ? unlockables : new[] { "Changli" });
        Host.LoadPlugin(Dir);
    }

    /// <summary>
    /// File.WriteAllText does not create folders, so the bundles directory must already exist under
    /// Dir.
    /// </summary>
    private static void Bundle(string name, string text) => File.WriteAllText(Path.Combine(Dir, "bundles", "wuwa_" + name), text);
    /// <summary>
    /// Searches inactive children too, and throws if no bone has that name.
    /// </summary>
    private static Transform Bone(string name) => Host.Model().GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    [Fact]
    public void LoadsSuitsTxtAndRegistersEachSuit()
    {
        // Comment and blank lines are skipped, and lines with an empty name or no '=' are
        // rejected. CHANGLI does not replace changli, so the value stays "changli". Ghost has no
        // bundle, so it is left out of Order.
        Start("# comment\n\nChangli = changli\n= nameless\nno equals sign\nCHANGLI = other\nGhost = ghost\n", "", "Changli", "Ghost");
        Assert.Equal(new[] { "Changli" }, WuWaCharacters.Order);
        Assert.Equal("changli", WuWaCharacters.Suits["changli"]);
        Assert.Contains("[WuWa] no bundle for Ghost (ghost)", log.ToString());
        Assert.Contains("model=changli", Host.Run("wear Changli"));
        // Ghost can still be worn but gets no model, and no error is logged for it.
        Assert.Contains("model=none", Host.Run("wear Ghost"));
        Assert.DoesNotContain("no model for suit", log.ToString());

        Start(suits: null);
        Assert.Empty(WuWaCharacters.Suits);
        Assert.Contains("[WuWa] missing", log.ToString());
    }

    [Fact]
    public void WearingASuitGivesItsModelAndAnUnknownAssetNone()
    {
        // The echo bundle holds only an asset named "other", so the Echo suit cannot find its
        // model.
        Bundle("echo", "other - 0 0 0\n");
        Start("Changli = changli\nEcho = echo", "", "Changli", "Echo");
        Assert.Contains("model=changli", Host.Run("wear changli"));
        Assert.Contains("model=none", Host.Run("wear echo"));
        Assert.Contains("[Error  :Wuthering_Waves_Characters] [WuWa] no model for suit 'Echo'", log.ToString());
    }

    /// <summary>
    /// Finds the single rig using the given preset and looks up its collider set by the rig's
    /// colliders. It returns the distinct capsule kinds sorted, and throws if the number of
    /// matching rigs is not exactly one.
    /// </summary>
    private static string[] Kinds(string preset) => Host.Model().GetComponentsInChildren<JiggleRigBuilder>(true)
        .Where(r => r.jiggleSettings.name == preset)
        .Select(r => JiggleCollisionPatch.Sets.TryGetValue(r.colliders, out var set) ? set : null)
        .Single().Capsules.Select(c => c.Kind).Distinct().OrderBy(k => k).ToArray();

    [Fact]
    public void ClothRigsGetBodyCapsulesHairRigsAllAndTheColliderFileWins()
    {
        Start();
        Host.Run("wear changli");
        Assert.Equal(new[] { "body", "hip", "leg" }, Kinds("WuWa_Cloth"));
        Assert.Equal(new[] { "arm", "body", "hip", "leg" }, Kinds("WuWa_Hair"));

        Start();
        // The collider file is written after Start and is picked up when the suit is worn.
        Directory.CreateDirectory(Path.Combine(Dir, "colliders"));
        // The leg line names a missing bone and is dropped. Head capsules reach hair rigs only,
        // while foot capsules reach both.
        File.WriteAllText(Path.Combine(Dir, "colliders", "changli.txt"),
            "# kind boneA x y z boneB x y z radiusA radiusB\nhead Bip001Neck 0 0 0 Bip001Head 0 0.1 0 0.1 0.1\n" +
            "leg Bip001LThigh 0 0 0 NoSuchBone 0 0 0 0.1 0.1\nfoot Bip001LFoot 0 0 0 Bip001LToe0 0 0 0 0.05 0.05\n");
        Host.Run("wear changli");
        Assert.Equal(new[] { "foot" }, Kinds("WuWa_Cloth"));
        Assert.Equal(new[] { "foot", "head" }, Kinds("WuWa_Hair"));
    }

    // A thigh lying level at height 1 and a cloth bone 0.5 above it, 20 frames of falling.
    [Theory]
    [InlineData("", 1f + 0.5f * 0.16f * 1.3f + 0.02f)]
    [InlineData("[Physics]\nEnableBodyColliders = false", 1.5f - 20 * 0.05f)]
    public void AFallingClothBoneRestsOnTheLegCapsule(string config, float height)
    {
        // Skirt starts at 1.6, so Skirt1 starts at 1.5. With body colliders disabled it falls 0.05
        // per frame for 20 frames, ending at 0.5.
        Bundle("lap", "lap - 0 0 0\nBip001LThigh lap 0 1 0\nBip001LCalf Bip001LThigh 0.5 0 0\n" +
            "Skirt lap 0.25 1.6 0\nSkirt1 Skirt 0 -0.1 0\njiggle Skirt WuWa_Cloth 0.02\n");
        Start("Lap = lap", config, "Lap");
        Host.Run("wear lap");
        Host.Run("frame 19");
        // Measured from the model root, so where the model is placed does not change the height.
        Assert.Equal(height, Bone("Skirt1").position.y - Host.Model().transform.position.y, 3);
    }

    [Theory]
    [InlineData("", 2.5f / 1.45f)]
    [InlineData("[Size]\nRealisticSize = false", 2.5f / 1.53f)]
    public void ModelsAreSizedByTheirHeadHeight(string config, float scale)
    {
        Start(config: config);
        Host.Run("wear changli");
        Assert.Equal(scale, Host.Model().transform.lossyScale.y, 4);
    }

    [Fact]
    public void TheModelsLowestSoleIsAtThePlayersPlusHeightOffset()
    {
        Start(config: "[Size]\nHeightOffset = 0.1");
        Host.Player.transform.position = new Vector3(0f, 2f, 0f);
        Host.Run("wear changli");
        // The lower of the two toes should sit at the player's y of 2 plus the 0.1 offset, which
        // is 2.1.
        Assert.Equal(2.1f, Math.Min(Bone("Bip001LToe0").position.y, Bone("Bip001RToe0").position.y), 4);
    }

    [Fact]
    public void AutoSuitWearsAKnownSuitOnSpawn()
    {
        Start(config: "[Debug]\nAutoSuit = changli");
        // On the first frame the suit is set but no model is present yet; the model appears on the
        // next frame.
        Assert.Contains("suit=Changli model=none", Host.Run("frame"));
        Assert.Contains("model=changli", Host.Run("frame"));

        Start(config: "[Debug]\nAutoSuit = Nobody");
        // An unknown name leaves the default suit in place.
        Assert.Contains("suit=Orange suit", Host.Run("frame"));
        Assert.Contains("[WuWa] no suit named 'Nobody'", log.ToString());
    }

    [Fact]
    public void F6AndF7CycleTheWuWaSuitsWithWrapAndSkip()
    {
        Start("Changli = changli\nEcho = changli\nRover = changli", "", "Changli", "Rover");
        // Select is lazy, so the keys are only pressed when Assert.Equal enumerates worn. Starting
        // at suit 0, F6 steps back to 2 and F7 steps forward, wrapping between 1 and 2. Echo is
        // not unlocked, so it is skipped.
        var worn = new[] { "F6", "F7", "F7", "F6", "F6" }.Select(key => { Host.Run("key " + key); return Host.Player.currentSuitID; });
        Assert.Equal(new[] { 2, 1, 2, 1, 2 }, worn);

        // Rover is unlocked but is not a WuWa suit, so F7 has nothing to switch to.
        Start("Changli = changli", "", "Rover");
        Host.Run("key F7");
        Assert.Equal(0, Host.Player.currentSuitID);
        Assert.Contains("[WuWa] no WuWa suit is among the unlockables", log.ToString());
    }

    [Fact]
    public void F8ShowsTheLocalPlayersModelInThirdPerson()
    {
        Start();
        var view = () => Host.Player.GetComponent<ViewStateManager>().GetViewState();
        Host.Run("wear changli");
        Assert.Equal(ViewState.FirstPerson, view());
        Host.Run("key F8");
        Assert.Equal(ViewState.ThirdPerson, view());
        // Third-person view adds a camera under the player, and going back to first person removes
        // every camera in the scene.
        Assert.NotNull(Host.Player.GetComponentsInChildren<Camera>().SingleOrDefault());
        Host.Run("key F8");
        Assert.Equal(ViewState.FirstPerson, view());
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<Camera>());
    }

    [Fact]
    public void TestKeysPullTheLeverAsHostAndTeleportOnceLanded()
    {
        Start(config: "[Debug]\nTestKeys = true");
        // Before the ship lands, F11 leaves the player at its starting position.
        Assert.Contains("landed=no position=(0.00, 0.30, 0.00)", Host.Run("key F11"));
        Assert.Contains("[WuWa] F11: the ship has not landed", log.ToString());
        Assert.Contains("landed=yes", Host.Run("key F10"));
        Assert.Contains("landed=yes position=(0.00, 0.00, -20.00)", Host.Run("key F11"));
        Assert.Contains("landed=no", Host.Run("key F10"));
        // Once the player is no longer host, F10 no longer changes the landed state.
        StartOfRound.Instance.IsHost = false;
        Assert.Contains("landed=no", Host.Run("key F10"));
        Assert.Contains("[WuWa] F10: only the host can pull the lever", log.ToString());

        // TestKeys is off by default, so here F10 and F11 change nothing.
        Start();
        StartOfRound.Instance.shipHasLanded = true;
        Host.Run("key F10");
        Assert.Contains("landed=yes position=(0.00, 0.30, 0.00)", Host.Run("key F11"));
    }
}
