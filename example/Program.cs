// The example: does the host's part for the plugins. It loads mods as BepInEx does, builds a small
// world (the local player at the enchanting table, a level-1 workbench, chests) and reads commands
// from standard input, one a line, printing what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using EpicLoot_UnityLib;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Holds the world that commands act on. m_chests keeps every chest in creation order so
    /// PrintStock can list them, while Plugins and m_world decide what Exit destroys and in which
    /// order.
    /// </summary>
    public class Program
    {
        private const string Usage = "usage: load <assembly> | carry <item> <amount> | chest <distance> <item> <amount> | open | close"
            + " | count <item> | enchant <item> <amount> | craft <item> <amount>";

        /// <summary>
        /// Plugin GameObjects are kept apart from m_world so Exit can destroy them first, while the
        /// player and chests they may still refer to exist during their OnDestroy.
        /// </summary>
        public readonly List<GameObject> Plugins = new List<GameObject>();
        public readonly Player Player;
        private readonly List<GameObject> m_world = new List<GameObject>();
        private readonly List<Container> m_chests = new List<Container>();
        private readonly EnchantingTableUI m_tableUI;
        private readonly CraftingStation m_workbench = new CraftingStation();

        public static void Main()
        {
            Program program = new Program();
            string line;
            // ReadLine gives null only at the end of input, so the loop ends when standard input
            // closes and Exit runs once, after the last command.
            while ((line = Console.ReadLine()) != null)
            {
                program.Execute(line);
            }
            program.Exit();
        }

        public Program()
        {
            // The table and its UI both sit at the origin, so a chest's distance argument is its
            // distance from the table.
            GameObject table = Spawn("enchanting table", 0f);
            m_tableUI = Spawn("enchanting table UI", 0f).AddComponent<EnchantingTableUI>();
            m_tableUI.SourceTable = table.transform;
            // Deactivated right after creation so EnchantingTableUI.IsVisible reports false until
            // an "open" command; Awake already ran inside AddComponent, so instance is set either
            // way.
            m_tableUI.gameObject.SetActive(false);
            // AddComponent runs Player's Awake, which makes this player Player.m_localPlayer, the
            // inventory InventoryManagement counts and removes from.
            Player = Spawn("player", 0f).AddComponent<Player>();
            Player.m_playerID = 1;
            // Level 1 meets Recipe's default m_minStationLevel of 1, so Craft passes the station
            // check and only the items decide.
            Player.m_currentStation = m_workbench;
        }

        // Runs one command, then one frame.
        public void Execute(string line)
        {
            // For example "  count   Wood " gives ["count", "Wood"]; an empty or all-space line
            // returns below without sending Update to the plugins.
            string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            // A missing word surfaces as IndexOutOfRangeException and a non-numeric amount or
            // distance as FormatException; both print the usage and the frame below still runs.
            // Any other exception leaves Execute.
            try
            {
                Run(words);
            }
            catch (IndexOutOfRangeException)
            {
                Console.WriteLine(Usage);
            }
            catch (FormatException)
            {
                Console.WriteLine(Usage);
            }
            // SendMessage calls Update on each component of the plugin GameObject, including the
            // plugin instance that Load added.
            foreach (GameObject plugin in Plugins)
            {
                plugin.SendMessage("Update");
            }
        }

        // At the game's exit the plugins are destroyed, then the world.
        public void Exit()
        {
            foreach (GameObject gameObject in Plugins)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
            foreach (GameObject gameObject in m_world)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        // A chest that far from the table, placed by the player and owned by this client.
        public Container AddChest(float distance, string item, int amount)
        {
            GameObject chest = Spawn("chest", distance);
            // ZNetView and Piece go on before Container because Container's Awake, run inside
            // AddComponent, looks them up only then; added later, its m_nview and m_piece would
            // stay null. Claiming ownership makes IsOwner true for this process.
            chest.AddComponent<ZNetView>().ClaimOwnership();
            chest.AddComponent<Piece>().m_creator = Player.GetPlayerID();
            Container container = chest.AddComponent<Container>();
            // For example, the first chest at distance 2.5 is named "chest 1 at 2.5m"; invariant
            // culture keeps the decimal point whatever the system locale is.
            container.m_name = "chest " + (m_chests.Count + 1) + " at " + distance.ToString(CultureInfo.InvariantCulture) + "m";
            container.GetInventory().AddItem(item, amount);
            m_chests.Add(container);
            return container;
        }

        private void Run(string[] words)
        {
            switch (words[0])
            {
                case "load":
                    Load(words[1]);
                    break;
                case "carry":
                    Player.GetInventory().AddItem(words[1], Number(words[2]));
                    break;
                case "chest":
                    AddChest(float.Parse(words[1], CultureInfo.InvariantCulture), words[2], Number(words[3]));
                    break;
                case "open":
                case "close":
                    // "open" activates the UI object and "close" deactivates it, which is all
                    // IsVisible looks at.
                    m_tableUI.gameObject.SetActive(words[0] == "open");
                    break;
                case "count":
                    // CountItem adds what each registered inventory provider reports to what the
                    // player carries, so this can exceed the carried count that PrintStock shows.
                    Console.WriteLine("count " + words[1] + ": " + InventoryManagement.CountItem(words[1]));
                    break;
                case "enchant":
                    Enchant(words[1], Number(words[2]));
                    break;
                case "craft":
                    Craft(words[1], Number(words[2]));
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        private static int Number(string text)
        {
            // With invariant culture, "3" gives 3, while "3.5" or "three" throws FormatException,
            // which Execute turns into the usage text.
            return int.Parse(text, CultureInfo.InvariantCulture);
        }

        public GameObject Spawn(string name, float distance)
        {
            GameObject gameObject = new GameObject(name);
            // Only the x axis is used, so the distance equals Vector3.Distance to the table at the
            // origin.
            gameObject.transform.position = new Vector3(distance, 0f, 0f);
            m_world.Add(gameObject);
            return gameObject;
        }

        // Starts each [BepInPlugin] class of the mod's assembly on a new GameObject.
        private void Load(string name)
        {
            // The mod is looked up by name next to the executable: "load <name>" opens <name>.dll
            // in AppContext.BaseDirectory.
            string path = Path.Combine(AppContext.BaseDirectory, name + ".dll");
            if (!File.Exists(path))
            {
                Console.WriteLine("no mod " + name + " in " + AppContext.BaseDirectory);
                return;
            }
            foreach (Type type in Assembly.LoadFrom(path).GetTypes())
            {
                BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (info != null)
                {
                    // Each plugin gets its own GameObject named after the attribute's Name.
                    // AddComponent creates the instance, which runs BaseUnityPlugin's constructor
                    // (log and config) and then Awake. Loading the same mod twice adds a second
                    // instance of each plugin.
                    GameObject plugin = new GameObject(info.Name);
                    Plugins.Add(plugin);
                    plugin.AddComponent(type);
                }
            }
            Console.WriteLine("loaded " + name);
        }

        // Pays as the enchanting table does: only when the count covers the amount.
        private void Enchant(string item, int amount)
        {
            // Example: with 3 carried and 5 reported by providers, "enchant Wood 6" sees a count
            // of 8, so RemoveItem takes 3 from the player and asks the providers for the other 3.
            // With a count of 5, nothing is removed.
            bool covered = InventoryManagement.CountItem(item) >= amount;
            if (covered)
            {
                InventoryManagement.RemoveItem(item, amount);
            }
            Console.WriteLine("enchant with " + amount + " " + item + ": " + (covered ? "paid" : "not enough"));
            PrintStock(item);
        }

        // Vanilla crafting of a recipe that needs that much of the item, at the level-1 workbench.
        private void Craft(string item, int amount)
        {
            Recipe recipe = new Recipe();
            recipe.m_resources = new Piece.Requirement[] { Requirement(item, amount) };
            recipe.m_craftingStation = m_workbench;
            // Quality level 1 and amount 1 mean the requirement needs exactly m_amount. In the
            // game stub, HaveRequirementItems reads only the carried inventory.
            bool covered = Player.HaveRequirements(recipe, false, 1, 1);
            if (covered)
            {
                // GetAmount(1) gives m_amount, and the multiplier of 1 leaves it as is, so exactly
                // the requested amount is removed.
                Player.ConsumeResources(recipe.m_resources, 1, 1, 1);
            }
            Console.WriteLine("craft with " + amount + " " + item + ": " + (covered ? "crafted" : "not enough"));
            PrintStock(item);
        }

        // A requirement of that much of the item for a craft.
        public static Piece.Requirement Requirement(string item, int amount)
        {
            Piece.Requirement requirement = new Piece.Requirement();
            // Only the shared name is set, because items are matched by that name alone.
            // m_amountPerLevel stays at 1, and quality 1 never reads it.
            requirement.m_resItem = new ItemDrop();
            requirement.m_resItem.m_itemData.m_shared.m_name = item;
            requirement.m_amount = amount;
            return requirement;
        }

        private void PrintStock(string item)
        {
            string line = "carried " + item + ": " + Player.GetInventory().CountItems(item);
            foreach (Container chest in m_chests)
            {
                // A destroyed chest compares equal to null and is skipped.
                if (chest != null)
                {
                    line += "; " + chest.m_name + ": " + chest.GetInventory().CountItems(item);
                }
            }
            Console.WriteLine(line);
        }
    }
}
