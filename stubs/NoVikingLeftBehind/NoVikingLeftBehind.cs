// Stand-in for the NoVikingLeftBehind mod: its chest source, which finds the chests near a point and
// counts and takes items from them.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace NoVikingLeftBehind
{
    public static class ChestSource
    {
        // How far from the point chests are found, in meters.
        public const float Range = 20f;

        public static IList Nearby(Vector3 position)
        {
            List<Container> chests = new List<Container>();
            foreach (Container container in UnityEngine.Object.FindObjectsOfType<Container>())
            {
                if (Vector3.Distance(container.transform.position, position) <= Range)
                {
                    chests.Add(container);
                }
            }
            return chests;
        }

        public static int Count(string itemName, IList chests, int quality)
        {
            int count = 0;
            foreach (Container container in chests)
            {
                count += container.GetInventory().CountItems(itemName, quality);
            }
            return count;
        }

        // Takes from the chests in list order and returns how many it took.
        public static int Consume(string itemName, int amount, int quality, IList chests)
        {
            int taken = 0;
            foreach (Container container in chests)
            {
                int take = Math.Min(amount - taken, container.GetInventory().CountItems(itemName, quality));
                container.GetInventory().RemoveItem(itemName, take, quality);
                taken += take;
            }
            return taken;
        }
    }
}
