/*
 * Host-side game logic that makes Masked the only indoor enemy by swapping a level's enemy lists
 * just before it loads, optionally emptying its outdoor and daytime lists, and raising or lowering
 * the Masked type's MaxCount. Plugin.Awake reads the config, parses the hotkey and applies the
 * Harmony patches; Patches routes level load, ship landing, disconnect and player Update into
 * MaskedSpawner. MaskedSpawner keeps static state shared by every call: the cached Masked type,
 * the backup of the changed level, and the original MaxCount. Because ApplyToLevel always calls
 * RestoreAll first, only one level is ever changed at a time, and disconnect puts it back.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace MaskmanOnlyRespawn
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "mirazo.maskmanonlyrespawn";
        public const string NAME = "MaskmanOnlyRespawn";
        public const string VERSION = "1.0.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> InsideOnlyMasked;
        internal static ConfigEntry<bool> RemoveOutsideEnemies;
        internal static ConfigEntry<int> MaxMasked;
        internal static ConfigEntry<int> SpawnOnLanding;
        internal static ConfigEntry<float> SpawnOnLandingDelay;
        internal static ConfigEntry<string> SpawnKey;
        /// <summary>
        /// Key.None means the hotkey is off; when SpawnKey is blank the parse below is skipped and
        /// this keeps its default, Key.None.
        /// </summary>
        internal static Key SpawnKeyParsed;

        /// <summary>
        /// SpawnKey is parsed only here, so later edits to it do not change the hotkey, while the
        /// other entries are read through .Value each time they are used.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            InsideOnlyMasked = Config.Bind("Spawning", "InsideOnlyMasked", true,
                "Inside the facility, Masked is the only enemy that can spawn.");
            RemoveOutsideEnemies = Config.Bind("Spawning", "RemoveOutsideEnemies", true,
                "Removes all outside and daytime enemies (dogs, giants, bees, etc).");
            MaxMasked = Config.Bind("Spawning", "MaxMasked", 10,
                "Max Masked alive at the same time from natural spawns.");
            SpawnOnLanding = Config.Bind("Testing", "SpawnOnLanding", 3,
                "Masked spawned inside the facility right after landing (0 = off).");
            SpawnOnLandingDelay = Config.Bind("Testing", "SpawnOnLandingDelay", 10f,
                "Seconds after landing before those Masked spawn.");
            SpawnKey = Config.Bind("Testing", "SpawnKey", "F9",
                "Host only: press this key to spawn a Masked in front of you. Empty = off. Key names: F9, F10, P, etc.");

            // Parsing ignores case and trims spaces, so " f9 " gives Key.F9; a name that does not
            // parse turns the hotkey off instead of failing startup.
            if (!string.IsNullOrWhiteSpace(SpawnKey.Value) &&
                !System.Enum.TryParse(SpawnKey.Value.Trim(), ignoreCase: true, out SpawnKeyParsed))
            {
                Log.LogWarning($"SpawnKey '{SpawnKey.Value}' is not a valid key. Spawn key disabled.");
                SpawnKeyParsed = Key.None;
            }

            // If PatchAll throws, the counting loop never runs, so patchCount stays 0 and the
            // summary reports ERROR.
            int patchCount = 0;
            try
            {
                var harmony = new Harmony(GUID);
                harmony.PatchAll();
                foreach (var method in harmony.GetPatchedMethods())
                    patchCount++;
            }
            catch (System.Exception e)
            {
                Log.LogError("Failed to apply patches: " + e);
            }

            Log.LogMessage("========== MaskmanOnlyRespawn ==========");
            Log.LogInfo($"Inside only Masked: {InsideOnlyMasked.Value} | Remove outside enemies: {RemoveOutsideEnemies.Value}");
            Log.LogInfo($"Max Masked: {MaxMasked.Value} | Spawn on landing: {SpawnOnLanding.Value} | Spawn key: {(SpawnKeyParsed == Key.None ? "off" : SpawnKeyParsed.ToString())}");
            // Patches.Expected must match the number of patch methods in Patches, or this check
            // reports the wrong status.
            if (patchCount >= Patches.Expected)
                Log.LogMessage($"Harmony patches: {patchCount}/{Patches.Expected} OK | Status: ENABLED (v{VERSION})");
            else
                Log.LogError($"Harmony patches: {patchCount}/{Patches.Expected} | Status: ERROR");
            Log.LogMessage("========================================");
        }
    }

    /// <summary>
    /// Finds the Masked EnemyType and overrides enemy lists per selected level.
    /// </summary>
    internal static class MaskedSpawner
    {
        /// <summary>
        /// Cached after the first successful lookup and never cleared; a failed lookup is not
        /// cached, so later calls search again.
        /// </summary>
        private static EnemyType masked;
        /// <summary>
        /// Holds at most one entry, because ApplyToLevel clears it through RestoreAll before
        /// adding.
        /// </summary>
        private static readonly List<LevelBackup> backups = new List<LevelBackup>();
        /// <summary>
        /// -1 marks that no original MaxCount is saved, so a second ApplyToLevel cannot save the
        /// already changed value as the original.
        /// </summary>
        private static int maskedOriginalMax = -1;

        private class LevelBackup
        {
            public SelectableLevel Level;
            public List<SpawnableEnemyWithRarity> Inside;
            public List<SpawnableEnemyWithRarity> Outside;
            public List<SpawnableEnemyWithRarity> Daytime;
        }

        /// <summary>
        /// Searches the levels' own enemy entries first and scans every loaded EnemyType asset only
        /// if that fails; returns null when neither search finds one.
        /// </summary>
        public static EnemyType FindMasked()
        {
            if (masked != null) return masked;

            // Real inside rarity entries live on the moon levels.
            if (StartOfRound.Instance != null)
            {
                foreach (var level in StartOfRound.Instance.levels)
                {
                    if (level == null) continue;
                    foreach (var e in level.Enemies)
                    {
                        if (IsMasked(e != null ? e.enemyType : null)) return masked = e.enemyType;
                    }
                }
            }

            // Fallback: scan every loaded EnemyType asset.
            foreach (var et in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (IsMasked(et)) return masked = et;
            }

            return null;
        }

        /// <summary>
        /// The type is recognised by the MaskedPlayerEnemy component on its prefab, not by its
        /// name.
        /// </summary>
        private static bool IsMasked(EnemyType t)
        {
            return t != null && t.enemyPrefab != null &&
                   t.enemyPrefab.GetComponent<MaskedPlayerEnemy>() != null;
        }

        public static void ApplyToLevel(SelectableLevel level)
        {
            // Restoring first puts the previous level's lists and MaxCount back before the new
            // backup is taken, so a backup never captures already changed lists.
            RestoreAll();

            if (level == null) return;

            EnemyType type = FindMasked();
            if (type == null)
            {
                Plugin.Log.LogError("Masked enemy type not found! Nothing changed.");
                return;
            }

            // The backup keeps the original list objects; the level then receives new lists, so
            // the originals are not changed. A backup is taken even when both options are off, and
            // restoring it then reassigns the same lists.
            backups.Add(new LevelBackup
            {
                Level = level,
                Inside = level.Enemies,
                Outside = level.OutsideEnemies,
                Daytime = level.DaytimeEnemies
            });

            if (Plugin.InsideOnlyMasked.Value)
                level.Enemies = new List<SpawnableEnemyWithRarity> { MakeEntry(type, 100) };

            if (Plugin.RemoveOutsideEnemies.Value)
            {
                level.OutsideEnemies = new List<SpawnableEnemyWithRarity>();
                level.DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
            }

            if (maskedOriginalMax < 0) maskedOriginalMax = type.MaxCount;
            // Example: MaxMasked 10 sets MaxCount to 10; a value of 0 or -5 gives 1 through
            // Mathf.Max, so Masked can still spawn.
            type.MaxCount = Mathf.Max(1, Plugin.MaxMasked.Value);

            Plugin.Log.LogInfo($"Level '{level.PlanetName}': only Masked will spawn (max {type.MaxCount}).");
        }

        public static void RestoreAll()
        {
            foreach (var b in backups)
            {
                if (b.Level == null) continue;
                b.Level.Enemies = b.Inside;
                b.Level.OutsideEnemies = b.Outside;
                b.Level.DaytimeEnemies = b.Daytime;
            }
            backups.Clear();

            // MaxCount is restored only when a Masked type was found and an original was saved;
            // resetting the sentinel lets the next level save it again.
            if (masked != null && maskedOriginalMax >= 0)
            {
                masked.MaxCount = maskedOriginalMax;
                maskedOriginalMax = -1;
            }
        }

        /// <summary>
        /// GetUninitializedObject builds the entry without running any constructor or field
        /// initializer, so only enemyType and rarity are set.
        /// </summary>
        private static SpawnableEnemyWithRarity MakeEntry(EnemyType type, int rarity)
        {
            var e = (SpawnableEnemyWithRarity)System.Runtime.Serialization.FormatterServices
                .GetUninitializedObject(typeof(SpawnableEnemyWithRarity));
            e.enemyType = type;
            e.rarity = rarity;
            return e;
        }

        /// <summary>
        /// The count is read when the coroutine starts; with SpawnOnLanding 3 and delay 10, spawns
        /// are tried at about 10, 10.5 and 11 seconds after landing.
        /// </summary>
        public static System.Collections.IEnumerator SpawnAfterLanding()
        {
            int count = Plugin.SpawnOnLanding.Value;
            if (count <= 0) yield break;

            yield return new WaitForSeconds(Plugin.SpawnOnLandingDelay.Value);

            var rm = RoundManager.Instance;
            if (rm == null || rm.insideAINodes == null || rm.insideAINodes.Length == 0)
            {
                Plugin.Log.LogWarning("No inside AI nodes found, could not spawn Masked on landing.");
                yield break;
            }

            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // Nodes are picked at random with repeats allowed; a null node is skipped without
                // a retry, so fewer than count may spawn.
                var node = rm.insideAINodes[UnityEngine.Random.Range(0, rm.insideAINodes.Length)];
                if (node == null) continue;
                if (SpawnAt(node.transform.position)) spawned++;
                yield return new WaitForSeconds(0.5f);
            }
            Plugin.Log.LogInfo($"Spawned {spawned} Masked inside the facility.");
        }

        public static void SpawnInFrontOf(GameNetcodeStuff.PlayerControllerB player)
        {
            var rm = RoundManager.Instance;
            if (rm == null || player == null) return;

            // The target is 4 units ahead, and GetNavMeshPosition looks for a walkable point
            // within radius 6 of it.
            Vector3 target = player.transform.position + player.transform.forward * 4f;
            Vector3 pos = rm.GetNavMeshPosition(target, default(NavMeshHit), 6f, NavMesh.AllAreas);
            // Success is read from GotNavMeshPositionResult, not from the returned position.
            if (!rm.GotNavMeshPositionResult)
            {
                Plugin.Log.LogWarning("No walkable spot in front of you, try somewhere else.");
                return;
            }

            if (SpawnAt(pos))
                Plugin.Log.LogInfo("Spawned a Masked in front of you.");
        }

        private static bool SpawnAt(Vector3 pos)
        {
            EnemyType type = FindMasked();
            if (type == null)
            {
                Plugin.Log.LogError("Masked enemy type not found!");
                return false;
            }

            try
            {
                // A random yaw between 0 and 360 degrees is used; the result is true whenever this
                // call does not throw.
                RoundManager.Instance.SpawnEnemyGameObject(pos, UnityEngine.Random.Range(0f, 360f), -1, type);
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Failed to spawn Masked: " + e.Message);
                return false;
            }
        }
    }

    [HarmonyPatch]
    internal static class Patches
    {
        public const int Expected = 4;

        /// <summary>
        /// Only the server may change levels or spawn enemies, so every patch except disconnect
        /// checks this first.
        /// </summary>
        private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
        private static void BeforeLoadLevel(SelectableLevel newLevel)
        {
            if (!IsHost) return;
            MaskedSpawner.ApplyToLevel(newLevel);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnShipLandedMiscEvents))]
        private static void OnLanded(StartOfRound __instance)
        {
            if (!IsHost) return;
            // The coroutine runs on the StartOfRound instance, so it stops if that object is
            // destroyed.
            __instance.StartCoroutine(MaskedSpawner.SpawnAfterLanding());
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
        private static void OnDisconnect()
        {
            // Not limited to the host: on a client the backup list is empty and MaxCount was never
            // saved, so this does nothing there.
            MaskedSpawner.RestoreAll();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")]
        private static void OnPlayerUpdate(GameNetcodeStuff.PlayerControllerB __instance)
        {
            // Update runs every frame for every player object, so the cheapest check comes first.
            if (Plugin.SpawnKeyParsed == Key.None) return;
            // Only the host's own controlled player reacts, so one key press spawns one Masked
            // rather than one per player object.
            if (!__instance.IsOwner || !__instance.isPlayerControlled || !IsHost) return;

            var keyboard = Keyboard.current;
            if (keyboard == null || !keyboard[Plugin.SpawnKeyParsed].wasPressedThisFrame) return;
            // Presses made while typing in chat, using the terminal or with the quick menu open
            // are ignored.
            if (__instance.isTypingChat || __instance.inTerminalMenu || __instance.quickMenuManager.isMenuOpen) return;

            // In the ship phase no moon is loaded and no spawn can happen.
            if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            {
                Plugin.Log.LogInfo("Land on a moon first to spawn a Masked.");
                return;
            }
            MaskedSpawner.SpawnInFrontOf(__instance);
        }
    }
}
