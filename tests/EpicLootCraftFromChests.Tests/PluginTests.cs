/*
 * Tests the EpicLootCraftFromChests plugin through the example game and the config file in each
 * test's own folder. The tests cover registering with Epic Loot, tracking chests as they appear,
 * the usability rules that settings control, taking from the nearest chest first, and sending the
 * server's settings to a client over an in-memory ZRpc pair. Tests that need other settings write
 * the config file before the plugin loads. The multiplayer tests build ZNet objects by hand and
 * send them Update messages to move packages between the two ends.
 */
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using EpicLoot_UnityLib;
using UnityEngine;
using Xunit;

namespace EpicLootCraftFromChests.Tests
{
    public class PluginTests : GameTest
    {
        private const string Load = "load EpicLootCraftFromChests";

        private string ConfigFile
        {
            // GameTest gives each test a new temporary ConfigPath, so this file never holds
            // another test's settings.
            get { return Path.Combine(Paths.ConfigPath, "servidor.epicloot.craftfromchests.cfg"); }
        }

        [Fact]
        public void StartBindsTheSettingsAndRegistersOnce()
        {
            string output = Run(Load, "carry Iron 2", "chest 5 Iron 3", "open", "count Iron");
            Assert.Contains("Registered with Epic Loot", output);
            Assert.Contains("count Iron: 5", output);
            string config = File.ReadAllText(ConfigFile);
            foreach (string key in new string[] { "Enabled", "Range", "Respect wards", "Skip chests in use", "Only chests I already own", "Debug log" })
            {
                // The leading newline makes each key match only at the start of a line.
                Assert.Contains("\n" + key + " = ", config);
            }
            // Loading a second time in the same world makes Epic Loot refuse the registration.
            Assert.Contains("Epic Loot refused the registration", Run(Load));
        }

        [Fact]
        public void ChestsAreTrackedAsTheyWakeExceptOnADedicatedServerAndDropOutWhenDestroyed()
        {
            Run(Load, "open");
            Container chest = Game.AddChest(5f, "Iron", 3);
            Assert.Contains("count Iron: 3", Run("count Iron"));
            UnityEngine.Object.Destroy(chest.gameObject);
            Assert.Contains("count Iron: 0", Run("count Iron"));
            // A chest added while a dedicated-server ZNet exists is never counted, even after that
            // ZNet is gone.
            ZNet net = Game.Spawn("dedicated server", 0f).AddComponent<ZNet>();
            net.m_isDedicated = true;
            Game.AddChest(5f, "Iron", 4);
            UnityEngine.Object.Destroy(net.gameObject);
            Assert.Contains("count Iron: 0", Run("count Iron"));
        }

        // One usable chest holds 1; the others each fail one rule. Those that settings decide hold
        // 2, 10, 20 and 40, and those that are never usable 1000.
        private void BuildChests()
        {
            Game.AddChest(5f, "Iron", 1);
            Game.AddChest(5f, "Iron", 2).GetComponent<ZNetView>().GetZDO().m_owner = 2;
            Game.AddChest(5f, "Iron", 10).m_inUse = true;
            // These two chests are in use in two ways, through the component flag and through the
            // ZDO value.
            Game.AddChest(5f, "Iron", 20).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, 1);
            Game.AddChest(15f, "Iron", 40);
            // The ward's 1m radius covers only the chest at 15m.
            Game.Spawn("ward", 15f).AddComponent<PrivateArea>().m_radius = 1f;
            // At 25m this chest is outside the default Range of 20 that the sync test prints.
            Game.AddChest(25f, "Iron", 1000);
            // The remaining chests of 1000 have no ZDO, belong to a wagon, have a root-object
            // override, have creator 0, or are private to another player.
            Game.AddChest(5f, "Iron", 1000).GetComponent<ZNetView>().m_zdo = null;
            Container wagon = Game.AddChest(5f, "Iron", 1000);
            wagon.m_wagon = wagon;
            Container stage = Game.AddChest(5f, "Iron", 1000);
            stage.m_rootObjectOverride = stage;
            Game.AddChest(5f, "Iron", 1000).GetComponent<Piece>().m_creator = 0;
            Container othersPrivate = Game.AddChest(5f, "Iron", 1000);
            othersPrivate.m_private = true;
            othersPrivate.GetComponent<Piece>().m_creator = 2;
        }

        [Fact]
        public void CountAddsTheUsableChestsWithinRangeOfTheOpenTable()
        {
            Run(Load);
            BuildChests();
            // The table is not open, so nothing is counted.
            Assert.Contains("count Iron: 0", Run("count Iron"));
            // Range is measured from the table, not from the player: with the player 100m away,
            // the default settings still count 1 + 2 = 3.
            Game.Player.transform.position = new Vector3(-100f, 0f, 0f);
            Assert.Contains("count Iron: 3", Run("open", "count Iron"));
            // Clearing the UI's SourceTable counts as a closed table.
            EnchantingTableUI.instance.SourceTable = null;
            Assert.Contains("count Iron: 0", Run("count Iron"));
        }

        [Fact]
        public void SettingsDecideTheInUseWardAndOwnershipRules()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile, "[General]\nRespect wards = false\nSkip chests in use = false\n[Multiplayer]\nOnly chests I already own = true\n");
            Run(Load);
            BuildChests();
            // 1 + 10 + 20 + 40 = 71. The owner-2 chest's 2 drops out under the ownership rule, and
            // no chest of 1000 counts.
            Assert.Contains("count Iron: 71", Run("open", "count Iron"));
        }

        [Fact]
        public void RemoveTakesFromTheNearestChestFirstAndClaimsTheChestsItDoesNotOwn()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile, "[Debug]\nDebug log = true\n");
            Run(Load);
            Game.AddChest(12f, "Iron", 5);
            ZNetView near = Game.AddChest(5f, "Iron", 3).GetComponent<ZNetView>();
            near.GetZDO().m_owner = 2;
            // 5 + 3 = 8 in the chests. The 4 come first from the chest at 5m (3) and then 1 from
            // the chest at 12m, which leaves 4 and 0.
            string output = Run("open", "enchant Iron 4");
            Assert.Contains("Count Iron in chests: 8", output);
            Assert.Contains("Took 3x Iron from chest 2 at 5m", output);
            Assert.True(output.IndexOf("Took 3x Iron from chest 2") < output.IndexOf("Took 1x Iron from chest 1"));
            Assert.Contains("chest 1 at 12m: 4; chest 2 at 5m: 0", output);
            // Taking items claims ownership of the ZDO that player 2 held.
            Assert.True(near.IsOwner());
        }

        private ZNet Net(bool server, ZRpc end)
        {
            ZNet net = Game.Spawn(server ? "server" : "client", 0f).AddComponent<ZNet>();
            net.m_isServer = server;
            // Registering a peer on this end lets the ZNet exchange RPCs with whatever is
            // connected to the other end.
            net.OnNewConnection(new ZNetPeer(end));
            return net;
        }

        // A server whose one client has sent its peer info; returns the client's end.
        private ZRpc StartServerWithOneClient(out ZNet server)
        {
            ZRpc serverEnd = new ZRpc();
            ZRpc clientEnd = new ZRpc();
            ZRpc.Connect(serverEnd, clientEnd);
            server = Net(true, serverEnd);
            // The server handles the client's peer info on its next Update and answers with its
            // settings.
            clientEnd.Invoke("PeerInfo", new ZPackage());
            server.gameObject.SendMessage("Update");
            return clientEnd;
        }

        // The server, then the client, over one in-memory connection.
        [Fact]
        public void AClientUsesTheServersSettingsUntilZNetIsDestroyed()
        {
            Run(Load, "chest 10 Iron 3", "open");
            ZNet server;
            ZRpc clientEnd = StartServerWithOneClient(out server);
            ConfigEntry<float> range = Game.Plugins[0].GetComponent<BaseUnityPlugin>().Config.Bind("General", "Range", 0f, "");
            // While the server exists, the Range of 5 is sent as well, after the first package
            // that carries Range 20.
            range.Value = 5f;
            UnityEngine.Object.Destroy(server.gameObject);
            // The client reads the queued packages only now, so it applies the server's Range of
            // 5, not the local 50, and the chest at 10m drops out.
            range.Value = 50f;
            ZNet client = Net(false, clientEnd);
            client.gameObject.SendMessage("Update");
            Assert.Contains("Using the server's settings: Enabled=True, Range=20,", Output.ToString());
            Assert.Contains("Using the server's settings: Enabled=True, Range=5,", Output.ToString());
            Assert.Contains("count Iron: 0", Run("count Iron"));
            UnityEngine.Object.Destroy(client.gameObject);
            // Destroying the client's ZNet brings back the local settings, where Range 50 reaches
            // the chest.
            Assert.Contains("count Iron: 3", Run("count Iron"));
        }

        [Fact]
        public void ASettingsPackageOfAnotherVersionKeepsTheLocalSettings()
        {
            Run(Load, "chest 10 Iron 3", "open");
            ZRpc serverEnd = new ZRpc();
            ZRpc clientEnd = new ZRpc();
            ZRpc.Connect(serverEnd, clientEnd);
            ZNet client = Net(false, clientEnd);
            ZPackage package = new ZPackage();
            package.Write(2);
            package.Write(false);
            serverEnd.Invoke("servidor.epicloot.craftfromchests.config", package);
            client.gameObject.SendMessage("Update");
            Assert.Contains("Server runs a different version of this mod (settings format 2)", Output.ToString());
            Assert.Contains("count Iron: 3", Run("count Iron"));
        }

        [Fact]
        public void AnEditedConfigFileIsReadOnTheNextUpdateAndSentToThePeers()
        {
            Run(Load, "chest 5 Iron 3", "open");
            ZNet server;
            ZRpc clientEnd = StartServerWithOneClient(out server);
            File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace("Enabled = True", "Enabled = False"));
            string output = "";
            // The edited file is picked up some time later, so the count is polled for up to 100
            // rounds of 20ms.
            for (int frame = 0; frame < 100 && !output.Contains("count Iron: 0"); frame++)
            {
                Thread.Sleep(20);
                output = Run("count Iron");
            }
            Assert.Contains("count Iron: 0", output);
            UnityEngine.Object.Destroy(server.gameObject);
            ZNet client = Net(false, clientEnd);
            client.gameObject.SendMessage("Update");
            UnityEngine.Object.Destroy(client.gameObject);
            // The client received the setting read from the edited file.
            Assert.Contains("Using the server's settings: Enabled=False", Output.ToString());
        }

        [Fact]
        public void OnDestroyUnregistersAndRemovesThePatches()
        {
            Run(Load, "chest 5 Iron 3", "open");
            UnityEngine.Object.Destroy(Game.Plugins[0]);
            // The destroyed plugin no longer adds chest stock to the count.
            Assert.Contains("count Iron: 0", Run("count Iron"));
            string output = Run("chest 6 Iron 4", Load, "count Iron");
            Assert.Contains("Registered with Epic Loot", output);
            // After reloading, the count is 3 rather than 7: the chest added while the plugin was
            // unloaded is not counted.
            Assert.Contains("count Iron: 3", output);
        }
    }
}
