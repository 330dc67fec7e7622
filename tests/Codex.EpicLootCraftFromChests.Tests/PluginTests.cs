/*
 * Tests the bridge that lets crafting and the enchanting table use Wood, Iron and Resin held in
 * chests near the player. Each test sends text commands to the example game through Run and checks
 * the printed lines. Load always loads NoVikingLeftBehind first. Dispose ends the world and then
 * removes the bridge's Harmony patches, so every test starts from a fresh, unpatched game. The
 * first test runs in a process of its own so it can check the case where NoVikingLeftBehind was
 * never loaded.
 */
using System;
using System.Diagnostics;
using EpicLoot_UnityLib;
using Example;
using HarmonyLib;
using Xunit;

namespace Codex.EpicLootCraftFromChests.Tests
{
    public class PluginTests : GameTest
    {
        // The plugin has no OnDestroy, so its patches are removed here before the next world.
        public override void Dispose()
        {
            base.Dispose();
            // UnpatchAll removes only the patches registered under this id, so the id must match
            // the one the plugin patches with.
            new Harmony("codex.epiclootcraftfromchests").UnpatchAll("codex.epiclootcraftfromchests");
        }

        private string Load()
        {
            // The first test shows that loading the bridge alone prints that the API was not
            // found, so this order matters.
            return Run("load NoVikingLeftBehind", "load Codex.EpicLootCraftFromChests");
        }

        // Without NoVikingLeftBehind, in a process of its own: once loaded, a mod stays loaded.
        [Fact]
        public void StartsOnlyWithBothModsLoaded()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "Example.dll");
            start.WorkingDirectory = AppContext.BaseDirectory;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            using (Process example = Process.Start(start))
            {
                example.StandardInput.Write("load Codex.EpicLootCraftFromChests\nchest 5 Wood 5\nopen\ncount Wood\n");
                // Closing standard input ends the command stream, which lets the process exit and
                // ReadToEnd return.
                example.StandardInput.Close();
                string without = example.StandardOutput.ReadToEnd();
                Assert.Contains("EpicLoot or NoVikingLeftBehind API was not found; chest bridge was not applied.", without);
                // With no bridge applied, the 5 Wood in the chest is not counted even while the
                // table is open.
                Assert.Contains("count Wood: 0", without);
            }
            string output = Load();
            Assert.Contains("crafting requirement and consumption bridge applied.", output);
            Assert.Contains("EpicLoot enchanting table now uses nearby NoVikingLeftBehind chests.", output);
            Assert.Contains("count Wood: 5", Run("chest 5 Wood 5", "open", "count Wood"));
        }

        [Fact]
        public void TheTableCountsChestStockOnlyWhileItIsOpen()
        {
            Load();
            string output = Run("carry Wood 2", "chest 5 Wood 5", "count Wood", "open", "count Wood", "close", "count Wood");
            // The 2 carried Wood plus the 5 in the chest at 5m give 7 only while the table is
            // open; closing it brings the count back to 2.
            Assert.Contains("count Wood: 2\ncount Wood: 7\ncount Wood: 2\n", output);
        }

        [Fact]
        public void TheOpenTablePaysCarriedFirstAndTheShortfallFromChests()
        {
            Load();
            // Carried Iron is spent first: 4 of the 10, and the other 6 come from the chest of 8,
            // which leaves 2.
            Assert.Contains("carried Iron: 0; chest 1 at 5m: 2", Run("carry Iron 4", "chest 5 Iron 8", "open", "enchant Iron 10"));
            Run("close", "carry Iron 1");
            // The table is closed, so this removal reaches only carried Iron, and the chest still
            // reports 2 afterwards.
            InventoryManagement.RemoveItem("Iron", 3);
            Assert.Contains("carried Iron: 0; chest 1 at 5m: 2", Run("enchant Iron 0"));
        }

        [Fact]
        public void TheCraftingCheckAddsChestStockButKeepsTheStationLevel()
        {
            Load();
            Run("carry Wood 2", "chest 5 Wood 5");
            Recipe recipe = new Recipe();
            recipe.m_resources = new Piece.Requirement[] { Program.Requirement("Wood", 3), Program.Requirement("$item_upgrader_wood", 1), Program.Requirement("Stone", 1) };
            recipe.m_resources[2].m_upgraderResource = true;
            // Wood costs 3 per craft against 2 carried plus 5 in the chest: amount 2 needs 6 and
            // passes, amount 3 needs 9 and fails.
            Assert.True(Game.Player.HaveRequirements(recipe, false, 1, 2));
            Assert.False(Game.Player.HaveRequirements(recipe, false, 1, 3));
            Assert.True(Game.Player.HaveRequirementItems(recipe, false, 1, 2));
            recipe.m_craftingStation = new CraftingStation();
            recipe.m_minStationLevel = 2;
            // Chest stock does not lift the station requirement: with no station at level 2, both
            // checks fail.
            Assert.False(Game.Player.HaveRequirements(recipe, false, 1, 1));
            Assert.False(Game.Player.HaveRequirements(recipe, false, 2, 1));
            recipe.m_minStationLevel = 1;
            recipe.m_resources[0].m_amountPerLevel = 3;
            Assert.True(Game.Player.HaveRequirements(recipe, false, 2, 2));
            // Once the local player is cleared, the same check that passed just above now fails.
            Player.m_localPlayer = null;
            Assert.False(Game.Player.HaveRequirements(recipe, false, 2, 1));
        }

        [Fact]
        public void CraftingTakesChestStockOnlyWhenCarriedItemsFallShortAndChestsCoverTheRest()
        {
            Load();
            Inventory chest = Game.AddChest(5f, "Wood", 5).GetInventory();
            // Crafting 6 with 2 carried takes the shortfall of 4 from the chest of 5, which leaves
            // 1.
            Assert.Contains("carried Wood: 0; chest 1 at 5m: 1", Run("carry Wood 2", "craft Wood 6"));
            // Here carried Wood covers all 4, so the chest keeps its 1.
            Assert.Contains("carried Wood: 2; chest 1 at 5m: 1", Run("carry Wood 6", "craft Wood 4"));
            // Multiplier 3 needs 3 Wood: the 2 carried plus the chest's last 1.
            Game.Player.ConsumeResources(new Piece.Requirement[] { Program.Requirement("Wood", 1) }, 1, 1, 3);
            Assert.Equal(0, chest.CountItems("Wood"));
            Run("carry Wood 1");
            chest.AddItem("Wood", 1);
            // Here 5 are needed, but there are only 1 carried plus 1 in the chest, so the chest is
            // not touched while the carried one is still taken.
            Game.Player.ConsumeResources(new Piece.Requirement[] { Program.Requirement("Wood", 5) }, 1, 1, 1);
            Assert.Equal(0, Game.Player.GetInventory().CountItems("Wood"));
            Assert.Equal(1, chest.CountItems("Wood"));
        }

        [Fact]
        public void EachNewSetOfRequirementFiguresIsLoggedOnce()
        {
            Load();
            string output = Run("carry Resin 2", "chest 5 Resin 5", "craft Resin 6");
            string line = "Requirement Resin: need=6, player=2, chests=5, nearbyContainers=1";
            Assert.Contains(line, output);
            // The first and last match are at the same place only if the line was printed exactly
            // once.
            Assert.Equal(output.IndexOf(line), output.LastIndexOf(line));
            // The first craft leaves 0 carried and 1 in the chest, and these new figures are
            // logged again.
            Assert.Contains("Requirement Resin: need=6, player=0, chests=1, nearbyContainers=1", Run("craft Resin 6"));
        }
    }
}
