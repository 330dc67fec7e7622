/*
 * Lets the enchanting table of the Epic Loot mod for Valheim use materials stored in chests near
 * it. Awake binds the config, looks up private Container members and Epic Loot's table UI by
 * reflection, applies the Harmony patches and registers a count callback and a remove callback
 * with Epic Loot's API. Both callbacks go through GetUsableContainers, which filters the
 * containers gathered by a Container.Awake postfix by their distance to the table and by access
 * rules, nearest first. ServerSync lays settings received from a server over the local config, so
 * the filtering reads its properties instead of the config entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EpicLootCraftFromChests
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(EpicLootGuid)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id and as the provider key passed to Epic Loot when
        /// registering and unregistering.
        /// </summary>
        public const string PluginGuid = "servidor.epicloot.craftfromchests";
        public const string PluginName = "EpicLoot Craft From Chests";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Declared as a hard dependency, so BepInEx loads this plugin only when a plugin with this
        /// GUID is present.
        /// </summary>
        private const string EpicLootGuid = "randyknapp.mods.epicloot";

        /// <summary>
        /// Static so that the callbacks handed to Epic Loot and the patch classes can reach the
        /// logger and settings without a plugin instance.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<bool> RespectWards;
        internal static ConfigEntry<bool> SkipChestsInUse;
        internal static ConfigEntry<bool> OnlyChestsIOwn;
        internal static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// Filled in Awake. Later code dereferences _fNview, _fPiece and _mCheckAccess without null
        /// checks, because Awake stops before registering anything if any of them is missing.
        /// </summary>
        private static FieldInfo _fNview;
        private static FieldInfo _fPiece;
        private static MethodInfo _mCheckAccess;
        private static MethodInfo _mTableIsVisible;
        private static PropertyInfo _pTableInstance;
        private static PropertyInfo _pTableSource;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            // The entries marked as synced are read through ServerSync so a server's values can
            // override them. DebugLog is read directly and stays local.
            Enabled = Config.Bind("General", "Enabled", true,
                "[Synced with Server] Let the Epic Loot enchanting table use materials from nearby chests.");
            Range = Config.Bind("General", "Range", 20f,
                "[Synced with Server] How far from the enchanting table (in meters) chests are searched.");
            RespectWards = Config.Bind("General", "Respect wards", true,
                "[Synced with Server] Skip chests inside a ward you do not have access to.");
            SkipChestsInUse = Config.Bind("General", "Skip chests in use", true,
                "[Synced with Server] Skip chests that someone currently has open.");
            OnlyChestsIOwn = Config.Bind("Multiplayer", "Only chests I already own", false,
                "[Synced with Server] Safer but less convenient: only use chests whose network ownership already belongs to you " +
                "(normally the ones nearest to you when nobody else is around). When off, the mod takes ownership of a chest " +
                "right before taking items from it, the same way opening a chest does.");
            DebugLog = Config.Bind("Debug", "Debug log", false,
                "Write every count and removal to the BepInEx log.");

            // Private Valheim members are looked up by their string names, so these calls return
            // null if the game renames them.
            _fNview = AccessTools.Field(typeof(Container), "m_nview");
            _fPiece = AccessTools.Field(typeof(Container), "m_piece");
            _mCheckAccess = AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });

            // Returning here skips patching and registration, so Epic Loot can never call
            // CountItem or RemoveItem while the handles are null.
            if (_fNview == null || _fPiece == null || _mCheckAccess == null)
            {
                Log.LogError("Could not find Container internals (Valheim update?). The mod stays disabled.");
                return;
            }

            // Looks for the UI type first in the assembly that defines EpicLoot.API, then by name
            // across all loaded assemblies.
            Type epicLootApi = AccessTools.TypeByName("EpicLoot.API");
            Type tableType = (epicLootApi != null) ? epicLootApi.Assembly.GetType("EpicLoot_UnityLib.EnchantingTableUI") : null;
            if (tableType == null)
            {
                tableType = AccessTools.TypeByName("EpicLoot_UnityLib.EnchantingTableUI");
            }
            if (tableType != null)
            {
                // Only IsVisible is required. If instance or SourceTable is missing,
                // GetTablePosition falls back to the player's position.
                _mTableIsVisible = AccessTools.Method(tableType, "IsVisible");
                _pTableInstance = AccessTools.Property(tableType, "instance");
                _pTableSource = AccessTools.Property(tableType, "SourceTable");
            }
            if (_mTableIsVisible == null)
            {
                Log.LogError("Could not find Epic Loot's EnchantingTableUI. The mod stays disabled.");
                return;
            }

            // ContainerPatches starts collecting chests and ServerSync hooks the network before
            // the callbacks are registered, so the callbacks run only once both are in place.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(ContainerPatches));
            _harmony.PatchAll(typeof(ServerSync));
            ServerSync.Init(this);
            RegisterWithEpicLoot();
        }

        /// <summary>
        /// Polls ServerSync on the main thread, because the file watcher raises its events on
        /// another thread and only sets a flag.
        /// </summary>
        private void Update()
        {
            ServerSync.Update();
        }

        /// <summary>
        /// The unregister attempt is wrapped in a try block so that an error from it cannot stop
        /// Harmony from unpatching.
        /// </summary>
        private void OnDestroy()
        {
            ServerSync.Shutdown();
            try
            {
                Type epicLootApi = AccessTools.TypeByName("EpicLoot.API");
                MethodInfo unregister = (epicLootApi != null) ? AccessTools.Method(epicLootApi, "UnregisterInventoryProvider") : null;
                if (unregister != null)
                {
                    unregister.Invoke(null, new object[] { PluginGuid });
                }
            }
            catch (Exception)
            {
            }
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
        }

        private static void RegisterWithEpicLoot()
        {
            Type epicLootApi = AccessTools.TypeByName("EpicLoot.API");
            MethodInfo register = (epicLootApi != null) ? AccessTools.Method(epicLootApi, "RegisterInventoryProvider") : null;
            if (register == null)
            {
                Log.LogError("This Epic Loot version has no RegisterInventoryProvider (needs 0.14.10 or newer). The mod stays disabled.");
                return;
            }

            // Passes the plugin GUID, the two callbacks and two nulls for the remaining
            // parameters. Registration counts as successful only if the call returns the boolean
            // true.
            object[] args = new object[] { PluginGuid, null, new Func<string, int>(CountItem), new Func<string, int, int>(RemoveItem), null };
            object result = register.Invoke(null, args);
            if (result is bool && (bool)result)
            {
                Log.LogInfo("Registered with Epic Loot: the enchanting table can now use nearby chests.");
            }
            else
            {
                Log.LogError("Epic Loot refused the registration (already registered?).");
            }
        }

        /// <summary>
        /// Sums the matching items across every usable chest. Because GetUsableContainers returns
        /// an empty list when the table is closed or the mod is off, the result is 0 in those
        /// cases. It uses the same quality and flag arguments as RemoveItem so the two callbacks
        /// agree.
        /// </summary>
        private static int CountItem(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return 0;
            }

            int count = 0;
            foreach (Container container in GetUsableContainers())
            {
                Inventory inventory = container.GetInventory();
                if (inventory != null)
                {
                    count += inventory.CountItems(itemName, -1, true);
                }
            }

            if (DebugLog.Value)
            {
                Log.LogInfo("Count " + itemName + " in chests: " + count);
            }
            return count;
        }

        /// <summary>
        /// Removes items from the nearest chests first and returns how many it actually removed,
        /// which can be fewer than requested. Example: asked for 10 with chest A holding 6 and
        /// chest B holding 8, it takes 6 from A, leaving 4, then 4 from B, and returns 10.
        /// </summary>
        private static int RemoveItem(string itemName, int amount)
        {
            if (string.IsNullOrEmpty(itemName) || amount <= 0)
            {
                return 0;
            }

            int remaining = amount;
            foreach (Container container in GetUsableContainers())
            {
                if (remaining <= 0)
                {
                    break;
                }
                Inventory inventory = container.GetInventory();
                if (inventory == null)
                {
                    continue;
                }
                // Chests that hold none of the item are skipped before any ownership is claimed.
                int before = inventory.CountItems(itemName, -1, true);
                if (before <= 0)
                {
                    continue;
                }

                ZNetView nview = (ZNetView)_fNview.GetValue(container);
                if (!nview.IsOwner())
                {
                    // Take ownership of the chest the same way opening it does.
                    nview.ClaimOwnership();
                    // Ownership is checked again after the claim. If the chest is still not owned,
                    // it is left untouched and its items do not count toward the amount removed.
                    if (!nview.IsOwner())
                    {
                        continue;
                    }
                }

                int take = Math.Min(before, remaining);
                inventory.RemoveItem(itemName, take, -1, true);

                // The amount removed is measured as the change in count rather than taken from the
                // requested amount, so remaining tracks what the inventory really lost.
                int after = inventory.CountItems(itemName, -1, true);
                int removed = before - after;
                remaining -= removed;
                if (DebugLog.Value)
                {
                    Log.LogInfo("Took " + removed + "x " + itemName + " from " + container.m_name);
                }
            }

            return amount - remaining;
        }

        private static List<Container> GetUsableContainers()
        {
            List<Container> hits = new List<Container>();
            Player player = Player.m_localPlayer;
            // When the mod is off, there is no local player or the table UI is hidden, the list
            // stays empty and both callbacks do nothing.
            if (!ServerSync.Enabled || player == null || !IsTableOpen())
            {
                return hits;
            }
            Vector3 tablePos = GetTablePosition(player);
            float range = ServerSync.Range;
            long playerId = player.GetPlayerID();

            // Unity's overloaded == reports destroyed objects as null, so this drops chests
            // destroyed since the last prune.
            KnownContainers.RemoveAll(c => c == null);

            // Sorting by distance makes us pull from the nearest chests first.
            List<KeyValuePair<float, Container>> candidates = new List<KeyValuePair<float, Container>>();
            foreach (Container container in KnownContainers)
            {
                // Each chest is checked in its own try block, so one chest that throws is skipped
                // without ending the scan.
                try
                {
                    float distance = Vector3.Distance(container.transform.position, tablePos);
                    if (distance <= range && IsUsable(container, playerId))
                    {
                        candidates.Add(new KeyValuePair<float, Container>(distance, container));
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.Value)
                    {
                        Log.LogWarning("Skipped a chest: " + ex.Message);
                    }
                }
            }

            // Sorts by ascending distance. List.Sort is not stable, so chests at exactly the same
            // distance come out in no fixed order.
            candidates.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (KeyValuePair<float, Container> candidate in candidates)
            {
                hits.Add(candidate.Value);
            }
            return hits;
        }

        /// <summary>
        /// Rejects a chest as soon as any rule fails: invalid network view, cart or multi-part
        /// container, not placed by a player, open, not owned when that setting is on, private
        /// access denied, or inside a ward the player cannot use.
        /// </summary>
        private static bool IsUsable(Container container, long playerId)
        {
            ZNetView nview = (ZNetView)_fNview.GetValue(container);
            if (nview == null || !nview.IsValid())
            {
                return false;
            }
            // Ship/cart chests and stages of multi-part containers (root override).
            if (container.m_wagon != null || container.m_rootObjectOverride != null)
            {
                return false;
            }
            Piece piece = (Piece)_fPiece.GetValue(container);
            if (piece == null || !piece.IsPlacedByPlayer())
            {
                return false;
            }
            if (ServerSync.SkipChestsInUse)
            {
                // A chest counts as open if either the local container reports it or the shared
                // ZDO value for inUse is 1, which also covers a chest opened on another client.
                if (container.IsInUse() || nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
                {
                    return false;
                }
            }
            // When true only chests we already own are used;
            // when false we take ownership right before removing (see RemoveItem).
            if (ServerSync.OnlyChestsIOwn && !nview.IsOwner())
            {
                return false;
            }
            // Calls the game's own private CheckAccess with the local player's ID, so private
            // chests that belong to others are excluded.
            if (!((bool)_mCheckAccess.Invoke(container, new object[] { playerId })))
            {
                return false;
            }
            // The ward test applies only to containers whose m_checkGuardStone is set and is
            // checked at the chest's position, not the table's.
            if (ServerSync.RespectWards && container.m_checkGuardStone
                && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any failure of the reflected call is treated as the table being closed.
        /// </summary>
        private static bool IsTableOpen()
        {
            try
            {
                return (bool)_mTableIsVisible.Invoke(null, null);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Distances are measured from the table the UI was opened from. If that cannot be read,
        /// the player's position is used instead.
        /// </summary>
        private static Vector3 GetTablePosition(Player player)
        {
            try
            {
                object instance = (_pTableInstance != null) ? _pTableInstance.GetValue(null, null) : null;
                Component source = (instance != null && _pTableSource != null) ? (_pTableSource.GetValue(instance, null) as Component) : null;
                if (source != null)
                {
                    return source.transform.position;
                }
            }
            catch (Exception)
            {
            }
            return player.transform.position;
        }

        /// <summary>
        /// Shared by the Awake patch, which adds to it, and GetUsableContainers, which reads and
        /// prunes it. Between prunes it can hold destroyed chests.
        /// </summary>
        internal static readonly List<Container> KnownContainers = new List<Container>();
    }

    [HarmonyPatch]
    internal static class ContainerPatches
    {
        /// <summary>
        /// Counts additions so the list is pruned of destroyed entries once every 256 chest
        /// awakenings.
        /// </summary>
        private static int _addsSincePrune;

        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPostfix]
        private static void AwakePostfix(Container __instance)
        {
            // A dedicated server has no local player, so GetUsableContainers would never use these
            // chests and collecting them would only grow the list.
            ZNet net = ZNet.instance;
            if (net != null && net.IsDedicated())
            {
                return;
            }

            // Chests are destroyed without any "destroyed" hook, so the list is pruned every now and then.
            if (++_addsSincePrune >= 256)
            {
                _addsSincePrune = 0;
                Plugin.KnownContainers.RemoveAll(c => c == null);
            }

            // Contains is a linear scan, which keeps the list free of duplicates if Awake runs
            // again for the same container.
            if (__instance != null && !Plugin.KnownContainers.Contains(__instance))
            {
                Plugin.KnownContainers.Add(__instance);
            }
        }
    }

    // Server-authoritative settings: when the server has the mod installed the connecting
    // client uses those values until it disconnects.
    [HarmonyPatch]
    internal static class ServerSync
    {
        /// <summary>
        /// Server and client must use the same name or the RPC is never matched.
        /// </summary>
        private const string RpcName = "servidor.epicloot.craftfromchests.config";
        /// <summary>
        /// The client rejects packages that carry a different value, so this must change whenever
        /// BuildPackage's layout changes.
        /// </summary>
        private const int ProtocolVersion = 1;

        private static Plugin _plugin;
        private static FileSystemWatcher _watcher;
        /// <summary>
        /// Volatile because the watcher sets it on a background thread and Update reads it on the
        /// main thread.
        /// </summary>
        private static volatile bool _fileChanged;
        /// <summary>
        /// Set only after a package with a matching version arrives, and cleared when ZNet is
        /// destroyed.
        /// </summary>
        private static bool _hasServerValues;
        private static bool _sEnabled;
        private static float _sRange;
        private static bool _sRespectWards;
        private static bool _sSkipChestsInUse;
        private static bool _sOnlyChestsIOwn;

        /// <summary>
        /// Each property returns the server's value while one is held, otherwise the local config
        /// value.
        /// </summary>
        internal static bool Enabled { get { return _hasServerValues ? _sEnabled : Plugin.Enabled.Value; } }
        internal static float Range { get { return _hasServerValues ? _sRange : Plugin.Range.Value; } }
        internal static bool RespectWards { get { return _hasServerValues ? _sRespectWards : Plugin.RespectWards.Value; } }
        internal static bool SkipChestsInUse { get { return _hasServerValues ? _sSkipChestsInUse : Plugin.SkipChestsInUse.Value; } }
        internal static bool OnlyChestsIOwn { get { return _hasServerValues ? _sOnlyChestsIOwn : Plugin.OnlyChestsIOwn.Value; } }

        internal static void Init(Plugin plugin)
        {
            _plugin = plugin;
            // Any settings change on a server is pushed straight to the connected clients.
            plugin.Config.SettingChanged += (sender, args) => BroadcastIfServer();
            try
            {
                string configFile = plugin.Config.ConfigFilePath;
                // Watches only the plugin's own .cfg file. If the watcher cannot be created, edits
                // to the file apply only after a restart.
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(configFile), Path.GetFileName(configFile));
                _watcher.Changed += (sender, args) => _fileChanged = true;
                _watcher.Created += (sender, args) => _fileChanged = true;
                _watcher.Renamed += (sender, args) => _fileChanged = true;
                _watcher.IncludeSubdirectories = false;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Config file watcher unavailable (" + ex.Message + "); edits to the .cfg will apply after a restart.");
            }
        }

        internal static void Update()
        {
            if (!_fileChanged)
            {
                return;
            }
            // The flag is cleared before the reload, so a failed reload is not retried until the
            // file changes again.
            _fileChanged = false;
            try
            {
                _plugin.Config.Reload();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not reload the config: " + ex.Message);
                return;
            }
            BroadcastIfServer();
        }

        internal static void Shutdown()
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }
        }

        /// <summary>
        /// Writes the version and then the five settings in a fixed order, which RPC_ReceiveConfig
        /// must read in exactly the same order.
        /// </summary>
        private static ZPackage BuildPackage()
        {
            ZPackage package = new ZPackage();
            package.Write(ProtocolVersion);
            package.Write(Plugin.Enabled.Value);
            package.Write(Plugin.Range.Value);
            package.Write(Plugin.RespectWards.Value);
            package.Write(Plugin.SkipChestsInUse.Value);
            package.Write(Plugin.OnlyChestsIOwn.Value);
            return package;
        }

        private static void SendTo(ZRpc rpc)
        {
            if (rpc != null)
            {
                rpc.Invoke(RpcName, new object[] { BuildPackage() });
            }
        }

        /// <summary>
        /// Only a server sends, and only to peers that are ready and have an RPC channel.
        /// </summary>
        private static void BroadcastIfServer()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer())
            {
                return;
            }
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (peer != null && peer.m_rpc != null && peer.IsReady())
                {
                    SendTo(peer.m_rpc);
                }
            }
        }

        private static void RPC_ReceiveConfig(ZRpc rpc, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            // A server ignores the package so it keeps using its own config.
            if (net != null && net.IsServer())
            {
                return;
            }
            int version = pkg.ReadInt();
            if (version != ProtocolVersion)
            {
                Plugin.Log.LogWarning("Server runs a different version of this mod (settings format " + version
                    + "); using local settings. Update the mod on both sides.");
                return;
            }
            _sEnabled = pkg.ReadBool();
            _sRange = pkg.ReadSingle();
            _sRespectWards = pkg.ReadBool();
            _sSkipChestsInUse = pkg.ReadBool();
            _sOnlyChestsIOwn = pkg.ReadBool();
            _hasServerValues = true;
            Plugin.Log.LogInfo("Using the server's settings: Enabled=" + _sEnabled + ", Range=" + _sRange
                + ", Respect wards=" + _sRespectWards + ", Skip chests in use=" + _sSkipChestsInUse
                + ", Only chests I already own=" + _sOnlyChestsIOwn);
        }

        /// <summary>
        /// Clients register the handler on every new connection so the server's package can be
        /// received on it.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPostfix]
        private static void OnNewConnectionPostfix(ZNet __instance, ZNetPeer peer)
        {
            if (!__instance.IsServer() && peer != null && peer.m_rpc != null)
            {
                peer.m_rpc.Register<ZPackage>(RpcName, new Action<ZRpc, ZPackage>(RPC_ReceiveConfig));
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        [HarmonyPostfix]
        private static void PeerInfoPostfix(ZNet __instance, ZRpc rpc)
        {
            // The server sends its current settings to each peer once it has received that peer's
            // info.
            if (__instance.IsServer())
            {
                SendTo(rpc);
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPostfix]
        private static void ZNetDestroyPostfix()
        {
            // Clears the server values when ZNet is destroyed, so the client falls back to its
            // local config after disconnecting.
            _hasServerValues = false;
        }
    }
}
