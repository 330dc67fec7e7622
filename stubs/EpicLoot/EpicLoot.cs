// Stand-in for the EpicLoot mod: its inventory-provider API, the count and removal that its
// enchanting table pays with, and the table's UI.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLoot
{
    public static class API
    {
        internal static readonly Dictionary<string, KeyValuePair<Func<string, int>, Func<string, int, int>>> Providers =
            new Dictionary<string, KeyValuePair<Func<string, int>, Func<string, int, int>>>();

        // The second and fifth slots are not used by this stand-in; the plugin passes null there.
        public static bool RegisterInventoryProvider(string id, object slot2, Func<string, int> countItem, Func<string, int, int> removeItem, object slot5)
        {
            if (Providers.ContainsKey(id))
            {
                return false;
            }
            Providers.Add(id, new KeyValuePair<Func<string, int>, Func<string, int, int>>(countItem, removeItem));
            return true;
        }

        public static bool UnregisterInventoryProvider(string id)
        {
            return Providers.Remove(id);
        }
    }
}

namespace EpicLoot_UnityLib
{
    public static class InventoryManagement
    {
        // What the player carries plus what every registered provider counts.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int CountItem(string item)
        {
            int count = Player.m_localPlayer.GetInventory().CountItems(item);
            foreach (KeyValuePair<Func<string, int>, Func<string, int, int>> provider in EpicLoot.API.Providers.Values)
            {
                count += provider.Key(item);
            }
            return count;
        }

        // Takes what the player carries first, then asks the providers in turn for the rest.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveItem(string item, int amount)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            int fromPlayer = Math.Min(amount, inventory.CountItems(item));
            inventory.RemoveItem(item, fromPlayer);
            int remaining = amount - fromPlayer;
            foreach (KeyValuePair<Func<string, int>, Func<string, int, int>> provider in EpicLoot.API.Providers.Values)
            {
                if (remaining > 0)
                {
                    remaining -= provider.Value(item, remaining);
                }
            }
        }
    }

    public class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance { get; private set; }

        // The table that the UI was opened at.
        public Component SourceTable { get; set; }

        private void Awake()
        {
            instance = this;
        }

        public static bool IsVisible()
        {
            return instance != null && instance.gameObject.activeInHierarchy;
        }
    }
}
