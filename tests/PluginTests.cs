using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using MaskmanOnlyRespawn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-in as the host does and drives it only through the game methods its patches hang
/// on. The game world is built once: the plug-in keeps the Masked type it finds for the process.
/// </summary>
public class PluginTests : IDisposable
{
    static readonly NetworkManager network;
    static readonly StartOfRound round;
    static readonly RoundManager roundManager;
    static readonly GameNetworkManager gameNetwork;
    static readonly PlayerControllerB player;
    static readonly EnemyType masked, spider;
    static readonly GameObject[] nodes;

    static PluginTests()
    {
        // This must be set before any Plugin is made, because the BaseUnityPlugin constructor
        // builds the .cfg path from Paths.ConfigPath; the unique folder keeps runs from reading
        // each other's files.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "maskman-tests-" + Guid.NewGuid());
        network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        roundManager = new GameObject("RoundManager").AddComponent<RoundManager>();
        gameNetwork = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        var playerObject = new GameObject("Player");
        player = playerObject.AddComponent<PlayerControllerB>();
        player.quickMenuManager = playerObject.AddComponent<QuickMenuManager>();
        masked = Enemy("Masked", 2);
        masked.enemyPrefab.AddComponent<MaskedPlayerEnemy>();
        spider = Enemy("Spider", 1);
        // Worked example for the hotkey test: with the player at the origin, the node (1,0,5) lies
        // about 1.41 from (0,0,4), against 4 for (0,0,0) and 5 for (0,0,9). The node (30,0,30) is
        // far from every spot the tests use.
        nodes = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 5), new Vector3(0, 0, 9), new Vector3(30, 0, 30) }.Select(p =>
        {
            var node = new GameObject("AINode");
            node.transform.position = p;
            return node;
        }).ToArray();
    }

    static EnemyType Enemy(string name, int maxCount) => new EnemyType { enemyName = name, MaxCount = maxCount, enemyPrefab = new GameObject(name) };

    static string CfgFile => Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");

    readonly SelectableLevel level = NewLevel("Dune");

    /// <summary>
    /// xUnit builds a new instance for each test, so this resets the shared world and the level
    /// field is a fresh Dune every time.
    /// </summary>
    public PluginTests()
    {
        network.IsServer = player.IsOwner = player.isPlayerControlled = true;
        player.isTypingChat = false;
        player.transform.position = new Vector3(0, 0, 0);
        round.inShipPhase = true;
        round.levels = new[] { level };
        roundManager.insideAINodes = nodes;
        roundManager.SpawnedEnemies.Clear();
    }

    /// <summary>
    /// Disconnecting after every test puts back the lists and masked.MaxCount, 2, that the next
    /// test relies on.
    /// </summary>
    public void Dispose() => gameNetwork.Disconnect();

    static List<SpawnableEnemyWithRarity> Entries(params EnemyType[] types) =>
        types.Select(t => new SpawnableEnemyWithRarity { enemyType = t, rarity = 50 }).ToList();

    static SelectableLevel NewLevel(string name) => new SelectableLevel
    {
        PlanetName = name, Enemies = Entries(spider, masked), OutsideEnemies = Entries(spider), DaytimeEnemies = Entries(spider)
    };

    /// <summary>
    /// Console.Out is restored in finally even if the action throws, so one failing test does not
    /// swallow the output of later ones.
    /// </summary>
    static string Capture(Action action)
    {
        var old = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(old); }
        return output.ToString();
    }

    /// <summary>
    /// Loads the plug-in with the given .cfg text as a fresh game start would: its patches from an
    /// earlier load are taken off, and the hotkey starts off as in a new process.
    /// </summary>
    static string Load(string cfg = "")
    {
        // Only this plug-in's patches are removed; without this, each Load would add its patches
        // again on top of the earlier ones.
        new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
        // SpawnKeyParsed is static, so it would keep the previous load's key; reflection resets
        // it, and the field name must match the plug-in's.
        typeof(Plugin).GetField("SpawnKeyParsed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Key.None);
        Directory.CreateDirectory(Paths.ConfigPath);
        // The file has to exist before the Plugin is constructed, since ConfigFile reads it there.
        // The empty text "" makes every Bind fall back to its default.
        File.WriteAllText(CfgFile, cfg);
        return Capture(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());
    }

    static string Land(SelectableLevel level) => Capture(() =>
    {
        roundManager.LoadNewLevel(1, level);
        round.inShipPhase = false;
        round.OnShipLandedMiscEvents();
    });

    static string Press(Key key) => Capture(() =>
    {
        Keyboard.current[key].wasPressedThisFrame = true;
        player.gameObject.SendMessage("Update");
        Keyboard.current[key].wasPressedThisFrame = false;
    });

    /// <summary>
    /// The later checks compare these list objects by reference, proving the very same lists come
    /// back rather than equal copies.
    /// </summary>
    static object[] Lists(SelectableLevel level) => new object[] { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies };

    static int MaskedSpawned => roundManager.SpawnedEnemies.Count(e => e.name == "Masked");

    [Fact]
    public void Load_WritesSixEntries_ReadsAnEditedValue_AndAppliesFourPatches()
    {
        // Only MaxMasked is in the file; each Bind rewrites the file with every entry bound so
        // far, so all six entries appear afterwards.
        string log = Load("[Spawning]\nMaxMasked = 7\n");

        Assert.Contains("Max Masked: 7 | Spawn on landing: 3 | Spawn key: F9", log);
        Assert.Contains("Harmony patches: 4/4 OK | Status: ENABLED", log);
        string cfg = File.ReadAllText(CfgFile);
        foreach (var entry in new[] { "InsideOnlyMasked = True", "RemoveOutsideEnemies = True", "MaxMasked = 7", "SpawnOnLanding = 3", "SpawnOnLandingDelay = 10", "SpawnKey = F9" })
            Assert.Contains(entry, cfg);
    }

    [Fact]
    public void LevelLoad_LeavesOnlyMaskedInside_EmptiesOutsideAndDaytime_SetsMaxCount()
    {
        Load("[Spawning]\nMaxMasked = 7\n");

        roundManager.LoadNewLevel(1, level);

        var inside = Assert.Single(level.Enemies);
        Assert.Same(masked, inside.enemyType);
        Assert.Equal(100, inside.rarity);
        Assert.Empty(level.OutsideEnemies);
        Assert.Empty(level.DaytimeEnemies);
        Assert.Equal(7, masked.MaxCount);
    }

    [Fact]
    public void Landing_SpawnsTheConfiguredMaskedAtInsideNodes()
    {
        Load("[Testing]\nSpawnOnLanding = 2\n");

        Land(level);

        Assert.Equal(2, MaskedSpawned);
        Assert.All(roundManager.SpawnedEnemies, e => Assert.Contains(nodes, n => n.transform.position.Equals(e.transform.position)));
    }

    [Fact]
    public void Hotkey_SpawnsOneMaskedOnTheSpotNearestFourUnitsAhead()
    {
        Load("[Testing]\nSpawnOnLanding = 0\n");
        Land(level);

        Press(Key.F9);

        var spawned = Assert.Single(roundManager.SpawnedEnemies);
        Assert.Equal("Masked", spawned.name);
        // This spot follows if the point four units ahead, (0,0,4), goes to GetNavMeshPosition
        // with its default radius of 5; see the node distances in the static constructor.
        Assert.Equal(new Vector3(1, 0, 5), spawned.transform.position);
    }

    [Fact]
    public void Disconnect_PutsTheOriginalListsAndMaxCountBack()
    {
        Load();
        var lists = Lists(level);
        roundManager.LoadNewLevel(1, level);

        gameNetwork.Disconnect();

        Assert.Equal(lists, Lists(level), ReferenceEqualityComparer.Instance);
        Assert.Equal(2, masked.MaxCount);
    }

    [Fact]
    public void SpawnKey_BlankIsOff_BadNameWarnsAndIsOff_CaseAndSpacesAreIgnored()
    {
        // ConfigFile drops only the one space after '=', so "SpawnKey = " yields an empty value.
        Assert.Contains("Spawn key: off", Load("[Testing]\nSpawnOnLanding = 0\nSpawnKey = \n"));
        Land(level);
        Press(Key.F9);
        Assert.Equal(0, MaskedSpawned);

        // F99 is not a member of Key, so the key is turned off and F9 no longer spawns anything.
        string log = Load("[Testing]\nSpawnOnLanding = 0\nSpawnKey = F99\n");
        Assert.Contains("[Warning: MaskmanOnlyRespawn] SpawnKey 'F99' is not a valid key. Spawn key disabled.", log);
        Assert.Contains("Spawn key: off", log);
        Press(Key.F9);
        Assert.Equal(0, MaskedSpawned);

        // After the one space is dropped the value is " f10 ", so the plug-in has to trim it and
        // ignore case to get F10.
        Load("[Testing]\nSpawnOnLanding = 0\nSpawnKey =  f10 \n");
        Press(Key.F10);
        Assert.Equal(1, MaskedSpawned);
    }

    [Fact]
    public void BothOptionsOff_LeaveTheListsAlone_MaxMaskedZeroGivesMaxCountOne()
    {
        // With MaxMasked 0, MaxCount still ends at 1, and both lists are left as the same objects.
        Load("[Spawning]\nInsideOnlyMasked = false\nRemoveOutsideEnemies = false\nMaxMasked = 0\n");
        var lists = Lists(level);

        roundManager.LoadNewLevel(1, level);

        Assert.Equal(lists, Lists(level), ReferenceEqualityComparer.Instance);
        Assert.Equal(1, masked.MaxCount);
    }

    [Fact]
    public void SecondLevel_PutsTheFirstOneBackFirst()
    {
        Load();
        var inside = level.Enemies;
        roundManager.LoadNewLevel(1, level);

        var second = NewLevel("Marsh");
        roundManager.LoadNewLevel(2, second);

        Assert.Same(inside, level.Enemies);
        Assert.Single(second.Enemies);
        // Loading a second level first restores the first level's lists. The value 10 is what the
        // default MaxMasked gives, as the .cfg sets nothing.
        Assert.Equal(10, masked.MaxCount);
    }

    [Fact]
    public void Client_ChangesAndSpawnsNothing()
    {
        Load();
        // The constructor sets IsServer back to true for the next test.
        network.IsServer = false;
        var inside = level.Enemies;

        Land(level);
        Press(Key.F9);

        Assert.Same(inside, level.Enemies);
        Assert.Equal(2, masked.MaxCount);
        Assert.Empty(roundManager.SpawnedEnemies);
    }

    [Fact]
    public void Landing_ZeroSpawnsNone_NoInsideNodesWarns()
    {
        Load("[Testing]\nSpawnOnLanding = 0\n");
        Land(level);
        Assert.Empty(roundManager.SpawnedEnemies);

        Load();
        // The constructor puts the nodes back for the next test.
        roundManager.insideAINodes = new GameObject[0];
        Assert.Contains("[Warning: MaskmanOnlyRespawn] No inside AI nodes found", Land(level));
        Assert.Empty(roundManager.SpawnedEnemies);
    }

    [Fact]
    public void Hotkey_SaysToLandFirst_IgnoresAnotherKeyAndChat_WarnsWithNoWalkableSpot()
    {
        Load("[Testing]\nSpawnOnLanding = 0\n");
        // Pressing before any landing only logs this hint.
        Assert.Contains("Land on a moon first to spawn a Masked.", Press(Key.F9));
        Land(level);

        Press(Key.F10);
        player.isTypingChat = true;
        Press(Key.F9);
        player.isTypingChat = false;
        // Every node is more than 60 units from any point near here, far beyond the default sample
        // radius of 5, so GotNavMeshPositionResult comes back false.
        player.transform.position = new Vector3(-50, 0, -50);
        Assert.Contains("[Warning: MaskmanOnlyRespawn] No walkable spot in front of you", Press(Key.F9));

        Assert.Empty(roundManager.SpawnedEnemies);
    }
}
