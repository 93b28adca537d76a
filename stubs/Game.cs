// Stand-in for the game the plug-in is loaded into: its level, enemy, round, network and player types,
// with only the fields the plug-in reads. The methods the patches hang on are the game's own and stay
// empty here; NoInlining keeps callers from skipping the patched method.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class SelectableLevel
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class EnemyType : Object
{
    public string enemyName;
    public GameObject enemyPrefab;
    public int MaxCount;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class MaskedPlayerEnemy : MonoBehaviour
{
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public SelectableLevel[] levels = new SelectableLevel[0];
    public bool inShipPhase = true;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents()
    {
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public GameObject[] insideAINodes = new GameObject[0];
    public bool GotNavMeshPositionResult;
    public List<GameObject> SpawnedEnemies = new List<GameObject>();

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
    }

    /// <summary>
    /// The walkable spots are the inside AI nodes: returns the one nearest to pos within
    /// sampleRadius, else pos itself, and tells which through GotNavMeshPositionResult.
    /// </summary>
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = NavMesh.AllAreas)
    {
        GameObject nearest = null;
        float nearestDistance = float.PositiveInfinity;
        foreach (var node in insideAINodes)
        {
            float d = Vector3.Distance(node.transform.position, pos);
            if (d <= sampleRadius && d < nearestDistance)
                (nearest, nearestDistance) = (node, d);
        }
        GotNavMeshPositionResult = nearest != null;
        return nearest != null ? nearest.transform.position : pos;
    }

    public void SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        var enemy = new GameObject(enemyType.enemyName);
        enemy.transform.position = spawnPosition;
        SpawnedEnemies.Add(enemy);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled, isTypingChat, inTerminalMenu;
        public QuickMenuManager quickMenuManager;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
        }
    }
}
