// The host's part: loads the plug-in as the mod loader does, then plays one hosted session in the
// stand-in game. Each argument is a key to press for one frame, or else a moon to load and land on.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MaskmanOnlyRespawn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

new GameObject("NetworkManager").AddComponent<NetworkManager>().IsServer = true;
var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
var roundManager = new GameObject("RoundManager").AddComponent<RoundManager>();
var network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();

var playerObject = new GameObject("Player");
var player = playerObject.AddComponent<PlayerControllerB>();
player.IsOwner = player.isPlayerControlled = true;
player.quickMenuManager = playerObject.AddComponent<QuickMenuManager>();

EnemyType Enemy(string name, int maxCount) => new EnemyType { enemyName = name, MaxCount = maxCount, enemyPrefab = new GameObject(name) };
var masked = Enemy("Masked", 2);
masked.enemyPrefab.AddComponent<MaskedPlayerEnemy>();
EnemyType spider = Enemy("Spider", 1), slime = Enemy("Slime", 2), dog = Enemy("Dog", 3), giant = Enemy("Giant", 1), bees = Enemy("Bees", 4);
SpawnableEnemyWithRarity Entry(EnemyType type, int rarity) => new SpawnableEnemyWithRarity { enemyType = type, rarity = rarity };

roundManager.insideAINodes = new[] { (2f, 5f), (-3f, 8f), (10f, 20f), (0f, 40f) }.Select(p =>
{
    var node = new GameObject("AINode");
    node.transform.position = new Vector3(p.Item1, 0f, p.Item2);
    return node;
}).ToArray();

// TryParse also accepts numbers, so IsDefined is what makes "99" count as a moon name, while "f9"
// or " F9 " still count as the F9 key.
bool IsKey(string arg, out Key key) => Enum.TryParse(arg.Trim(), true, out key) && Enum.IsDefined(key);
// Distinct keeps ToDictionary from throwing when a moon is named twice; a later load of that moon
// reuses the same level object.
var moons = args.Where(a => !IsKey(a, out _)).Distinct().ToDictionary(name => name, name => new SelectableLevel
{
    PlanetName = name,
    Enemies = new List<SpawnableEnemyWithRarity> { Entry(spider, 50), Entry(slime, 30), Entry(masked, 5) },
    OutsideEnemies = new List<SpawnableEnemyWithRarity> { Entry(dog, 40), Entry(giant, 20) },
    DaytimeEnemies = new List<SpawnableEnemyWithRarity> { Entry(bees, 60) },
});
round.levels = moons.Values.ToArray();

string List(List<SpawnableEnemyWithRarity> list) => "[" + string.Join(", ", list.Select(e => $"{e.enemyType.enemyName} {e.rarity}")) + "]";
void Print(SelectableLevel level) => Console.WriteLine(
    $"{level.PlanetName}: inside {List(level.Enemies)} | outside {List(level.OutsideEnemies)} | daytime {List(level.DaytimeEnemies)} | Masked MaxCount {masked.MaxCount}");

int seed = 0;
foreach (var arg in args)
{
    if (IsKey(arg, out var key))
    {
        Console.WriteLine($"> press {key}");
        // The key counts as pressed for exactly one Update, and it is reset afterwards so no later
        // frame sees it.
        Keyboard.current[key].wasPressedThisFrame = true;
        playerObject.SendMessage("Update");
        Keyboard.current[key].wasPressedThisFrame = false;
        continue;
    }
    Console.WriteLine($"> load {arg}");
    roundManager.LoadNewLevel(seed++, moons[arg]);
    Print(moons[arg]);
    round.inShipPhase = false;
    round.OnShipLandedMiscEvents();
    // SpawnedEnemies is never cleared here, so this count adds up over all the moons loaded so
    // far.
    Console.WriteLine($"{arg}: landed, {roundManager.SpawnedEnemies.Count(e => e.name == "Masked")} Masked spawned so far");
}

Console.WriteLine("> disconnect");
network.Disconnect();
// Printing after the disconnect shows the lists and the Masked MaxCount as they stand at the end
// of the session.
foreach (var level in moons.Values) Print(level);
