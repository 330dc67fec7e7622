/*
 * Lets crafting and enchanting draw materials from nearby chests as well as from the player's
 * inventory. Awake finds the EpicLoot and NoVikingLeftBehind types by name across loaded
 * assemblies, stores their methods in static fields, and applies Harmony patches. While the
 * enchanting table UI is active, EpicLoot's item count adds chest stock, and its item removal
 * takes from the inventory first and then from the chests. When Valheim's requirement and
 * consumption methods are found, the requirement postfixes turn a failed check into a pass if the
 * station level is met and inventory plus chests cover every consumable requirement. The
 * ConsumeResources prefix takes over only when the inventory alone falls short and the combined
 * stock is enough.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Codex.EpicLootCraftFromChests {
    /// <summary>
    /// All state is static and set only in Awake; the patch methods read these handles, and patches
    /// are applied only after the required handles resolve.
    /// </summary>
    [BepInPlugin("codex.epiclootcraftfromchests", "Epic Loot Craft From Chests", "1.1.0")]
    [BepInDependency("Nosferatu.NoVikingLeftBehind", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin {
        static Type _inventoryManagement;
        static Type _chestSource;
        static Type _tableUi;
        static MethodInfo _nearby;
        static MethodInfo _count;
        static MethodInfo _consume;
        static PropertyInfo _instance;
        static BepInEx.Logging.ManualLogSource _log;
        /// <summary>
        /// Holds the last logged diagnostic message so that the same line is not written twice in a
        /// row.
        /// </summary>
        static string _lastRequirementDiagnostic;

        void Awake()
        {
            _log = Logger;
            // A type that is missing here leaves the plugin inactive rather than failing to load.
            _inventoryManagement = FindType("EpicLoot_UnityLib.InventoryManagement");
            _chestSource = FindType("NoVikingLeftBehind.ChestSource");
            _tableUi = FindType("EpicLoot_UnityLib.EnchantingTableUI");

            if (_inventoryManagement == null || _chestSource == null || _tableUi == null)
            {
                Logger.LogError("EpicLoot or NoVikingLeftBehind API was not found; chest bridge was not applied.");
                return;
            }

            // These are looked up by name only. Later calls pass argument arrays shaped as
            // Nearby(position), Count(name, chests, -1) and Consume(name, amount, -1, chests).
            _nearby = AccessTools.Method(_chestSource, "Nearby");
            _count = AccessTools.Method(_chestSource, "Count");
            _consume = AccessTools.Method(_chestSource, "Consume");
            _instance = AccessTools.Property(_tableUi, "instance");

            // The explicit parameter types select the single-string CountItem and the (string,
            // int) RemoveItem overloads.
            var countItem = AccessTools.Method(_inventoryManagement, "CountItem", new Type[] { typeof(string) });
            var removeItem = AccessTools.Method(_inventoryManagement, "RemoveItem", new Type[] { typeof(string), typeof(int) });

            // Any missing handle stops setup before any patch is applied, so EpicLoot is never
            // left half patched.
            if (_nearby == null || _count == null || _consume == null || _instance == null || countItem == null || removeItem == null)
            {
                Logger.LogError("A required CraftFromChests bridge method was not found; patch was not applied.");
                return;
            }

            var harmony = new Harmony("codex.epiclootcraftfromchests");
            harmony.Patch(countItem, postfix: new HarmonyMethod(typeof(Plugin).GetMethod("CountItemPostfix", BindingFlags.Static | BindingFlags.NonPublic)));
            harmony.Patch(removeItem, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("RemoveItemPrefix", BindingFlags.Static | BindingFlags.NonPublic)));

            // The Valheim patches are optional. If either signature is missing, only the
            // enchanting bridge is active.
            var haveRequirements = AccessTools.Method(typeof(Player), "HaveRequirements", new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
            var consumeResources = AccessTools.Method(typeof(Player), "ConsumeResources", new Type[] { typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int) });
            if (haveRequirements != null && consumeResources != null)
            {
                // Priority.Last makes this postfix run after other postfixes, so it sees the result
                // they have already settled before adding chest stock.
                harmony.Patch(haveRequirements, postfix: LastPostfix("HaveRequirementsPostfix"));
                // HaveRequirementItems is patched only when found; its absence does not block the
                // other two Valheim patches.
                var haveRequirementItems = AccessTools.Method(typeof(Player), "HaveRequirementItems", new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
                if (haveRequirementItems != null)
                    harmony.Patch(haveRequirementItems, postfix: LastPostfix("HaveRequirementItemsPostfix"));
                harmony.Patch(consumeResources, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("ConsumeResourcesPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                Logger.LogInfo("Valheim crafting requirement and consumption bridge applied.");
            }
            else
            {
                Logger.LogWarning("Valheim crafting bridge methods were not found; only EpicLoot enchanting is patched.");
            }
            Logger.LogInfo("EpicLoot enchanting table now uses nearby NoVikingLeftBehind chests.");
        }

        static Type FindType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Passing false makes GetType return null instead of throwing. The first assembly
                // that defines the name wins.
                var type = assembly.GetType(fullName, false);
                if (type != null) return type;
            }
            return null;
        }

        static HarmonyMethod LastPostfix(string methodName)
        {
            var patch = new HarmonyMethod(typeof(Plugin).GetMethod(methodName, BindingFlags.Static | BindingFlags.NonPublic));
            patch.priority = Priority.Last;
            return patch;
        }

        static bool IsEnchantingTableOpen()
        {
            if (_instance == null) return false;
            // The instance property is static, so it is read with a null target. A null or
            // non-Component value counts as closed.
            var ui = _instance.GetValue(null) as Component;
            return ui != null && ui.gameObject.activeInHierarchy;
        }

        static IList NearbyChests()
        {
            var player = Player.m_localPlayer;
            if (player == null || _nearby == null) return null;
            // A result that is not an IList becomes null, and callers treat null chests as zero
            // stock.
            return _nearby.Invoke(null, new object[] { player.transform.position }) as IList;
        }

        static int ChestCount(string itemName, IList chests)
        {
            if (chests == null || _count == null) return 0;
            // Convert.ToInt32 unboxes whatever numeric object Count returns.
            return Convert.ToInt32(_count.Invoke(null, new object[] { itemName, chests, -1 }));
        }

        static int ConsumeFromChests(string itemName, int amount, IList chests)
        {
            if (amount <= 0 || chests == null || _consume == null) return 0;
            // Returns the amount Consume reports; every caller here ignores it.
            return Convert.ToInt32(_consume.Invoke(null, new object[] { itemName, amount, -1, chests }));
        }

        static void CountItemPostfix(string item, ref int __result)
        {
            if (!IsEnchantingTableOpen()) return;
            // Example: 3 carried and 5 in nearby chests make EpicLoot see 8. With the table
            // closed, the original count stands.
            __result += ChestCount(item, NearbyChests());
        }

        static bool RemoveItemPrefix(string item, int amount)
        {
            // Returning true lets EpicLoot's own RemoveItem run.
            if (!IsEnchantingTableOpen()) return true;
            var player = Player.m_localPlayer;
            if (player == null || amount <= 0) return true;
            var inventory = player.GetInventory();
            // Example: amount 8 with 3 carried removes 3 from the inventory and asks the chests
            // for the remaining 5.
            var fromPlayer = Math.Min(amount, inventory.CountItems(item));
            if (fromPlayer > 0) inventory.RemoveItem(item, fromPlayer);
            var remaining = amount - fromPlayer;
            if (remaining > 0) ConsumeFromChests(item, remaining, NearbyChests());
            // Returning false skips the original, so the items are not removed a second time.
            return false;
        }

        static void HaveRequirementsPostfix(Recipe recipe, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            // Only a false result is ever changed, and only to true. A result already true is left
            // alone.
            if (__result || recipe == null || recipe.m_resources == null || Player.m_localPlayer == null) return;
            if (!HasRequiredStation(recipe)) return;
            if (!CanCoverRequirements(recipe.m_resources, qualityLevel, amount)) return;
            __result = true;
        }

        /// <summary>
        /// Applies the same rule as HaveRequirementsPostfix to HaveRequirementItems.
        /// </summary>
        static void HaveRequirementItemsPostfix(Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            if (__result || piece == null || piece.m_resources == null || Player.m_localPlayer == null) return;
            if (!HasRequiredStation(piece)) return;
            if (CanCoverRequirements(piece.m_resources, qualityLevel, amount)) __result = true;
        }

        /// <summary>
        /// The station level is checked for a first craft and an upgrade alike at a recipe that
        /// names a station. Station-free recipes always pass, so the chest fallback cannot bypass
        /// the minimum station level.
        /// </summary>
        static bool HasRequiredStation(Recipe recipe)
        {
            if (recipe.m_craftingStation == null) return true;
            var station = Player.m_localPlayer.GetCurrentCraftingStation();
            return station != null && station.GetLevel() >= recipe.m_minStationLevel;
        }

        static bool ConsumeResourcesPrefix(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            // Returning true in these early exits lets Valheim's ConsumeResources run unchanged.
            if (requirements == null || Player.m_localPlayer == null) return true;
            // If the inventory alone covers every consumable requirement, or the combined stock
            // still falls short, the original handles consumption.
            if (!NeedsChestMaterials(requirements, qualityLevel, multiplier)) return true;
            if (!CanCoverRequirements(requirements, qualityLevel, multiplier)) return true;

            var inventory = Player.m_localPlayer.GetInventory();
            var chests = NearbyChests();
            foreach (var req in requirements)
            {
                // Every requirement is walked. Non-consumable ones still lose carried items, but
                // the chests are touched only for consumable ones.
                var itemName = RequirementItemName(req);
                if (string.IsNullOrEmpty(itemName)) continue;
                // Example: a per-quality amount of 4 with multiplier 2 needs 8. With 3 carried, 3
                // come from the inventory and 5 from the chests.
                var needed = req.GetAmount(qualityLevel) * multiplier;
                var fromInventory = Math.Min(needed, inventory.CountItems(itemName));
                if (fromInventory > 0) inventory.RemoveItem(itemName, fromInventory);
                var remaining = needed - fromInventory;
                if (remaining > 0 && IsConsumableRequirement(req)) ConsumeFromChests(itemName, remaining, chests);
            }
            // Returning false skips the original, so the materials are not consumed twice.
            return false;
        }

        /// <summary>
        /// Returns true as soon as one named consumable requirement needs more than is carried.
        /// </summary>
        static bool NeedsChestMaterials(Piece.Requirement[] requirements, int qualityLevel, int multiplier)
        {
            var inventory = Player.m_localPlayer.GetInventory();
            foreach (var req in requirements)
            {
                if (!IsConsumableRequirement(req)) continue;
                var needed = req.GetAmount(qualityLevel) * multiplier;
                var itemName = RequirementItemName(req);
                if (!string.IsNullOrEmpty(itemName) && inventory.CountItems(itemName) < needed) return true;
            }
            return false;
        }

        /// <summary>
        /// Each named consumable requirement must be met by carried plus chest stock. Other
        /// requirements are ignored, and an empty array passes.
        /// </summary>
        static bool CanCoverRequirements(Piece.Requirement[] requirements, int qualityLevel, int multiplier)
        {
            var player = Player.m_localPlayer;
            if (player == null) return false;
            var inventory = player.GetInventory();
            // The chest list is fetched once per call, so all requirements are counted against the
            // same containers.
            var chests = NearbyChests();
            foreach (var req in requirements)
            {
                if (!IsConsumableRequirement(req)) continue;
                var itemName = RequirementItemName(req);
                if (string.IsNullOrEmpty(itemName)) continue;
                var needed = req.GetAmount(qualityLevel) * multiplier;
                var fromInventory = inventory.CountItems(itemName);
                var fromChests = ChestCount(itemName, chests);
                LogRequirementDiagnostic(itemName, needed, fromInventory, fromChests, chests == null ? 0 : chests.Count);
                // Example: need 10, carrying 4, chests 5 gives 9, which is less than 10, so the
                // check fails.
                if (fromInventory + fromChests < needed) return false;
            }
            return true;
        }

        /// <summary>
        /// Null entries, entries without an item, flagged upgrader resources and names containing
        /// "$item_upgrader_" are not consumable. A null name counts as consumable, but callers skip
        /// nameless entries.
        /// </summary>
        static bool IsConsumableRequirement(Piece.Requirement requirement)
        {
            if (requirement == null || requirement.m_resItem == null) return false;
            if (requirement.m_upgraderResource) return false;
            var itemName = RequirementItemName(requirement);
            return string.IsNullOrEmpty(itemName) || itemName.IndexOf("$item_upgrader_", StringComparison.Ordinal) < 0;
        }

        static void LogRequirementDiagnostic(string itemName, int required, int carried, int chestCount, int containerCount)
        {
            var message = string.Format(
                "Requirement {0}: need={1}, player={2}, chests={3}, nearbyContainers={4}",
                itemName,
                required,
                carried,
                chestCount,
                containerCount
            );
            // Only the immediately previous message is compared, so alternating messages are all
            // logged.
            if (message == _lastRequirementDiagnostic) return;
            _lastRequirementDiagnostic = message;
            if (_log != null) _log.LogInfo(message);
        }

        static string RequirementItemName(Piece.Requirement requirement)
        {
            // Any missing link in the chain yields null, which callers treat as a requirement to
            // skip.
            if (requirement == null || requirement.m_resItem == null || requirement.m_resItem.m_itemData == null || requirement.m_resItem.m_itemData.m_shared == null) return null;
            return requirement.m_resItem.m_itemData.m_shared.m_name;
        }
    }
}
