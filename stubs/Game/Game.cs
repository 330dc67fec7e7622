// Stand-in for the game's own classes: the player, chests, wards, crafting and the network types
// that the plugins call, with the game's plain rules. Quality and world level are not modelled, and
// the network is two ZRpc ends joined in memory instead of a socket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private readonly Dictionary<string, int> m_items = new Dictionary<string, int>();

    public void AddItem(string name, int amount)
    {
        m_items[name] = CountItems(name) + amount;
    }

    /// <summary>
    /// Quality and matchWorldLevel are ignored in this stub, unlike the game, which counts only
    /// items of the given quality when one is passed.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count;
        return m_items.TryGetValue(name, out count) ? count : 0;
    }

    /// <summary>
    /// ItemQuality and worldLevelBased are ignored in this stub as well; every item of that name
    /// counts toward the removal.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        m_items[name] = Math.Max(0, CountItems(name) - amount);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public long m_playerID;
    public CraftingStation m_currentStation;
    private readonly Inventory m_inventory = new Inventory();

    private void Awake()
    {
        m_localPlayer = this;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    // A recipe that names a station needs the player at one of at least its level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount)
    {
        if (recipe.m_craftingStation != null)
        {
            CraftingStation station = GetCurrentCraftingStation();
            if (station == null || station.GetLevel() < recipe.m_minStationLevel)
            {
                return false;
            }
        }
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem != null
                && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(qualityLevel) * amount)
            {
                return false;
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem != null)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality);
            }
        }
    }
}

public class ItemDrop
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Piece : MonoBehaviour
{
    // The player who placed the piece; 0 for a piece that the world placed.
    public long m_creator;

    public bool IsPlacedByPlayer()
    {
        return m_creator != 0;
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        // A first craft needs m_amount; an upgrade to a quality level needs m_amountPerLevel for
        // each level above the first.
        public int GetAmount(int qualityLevel)
        {
            return (qualityLevel <= 1) ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

public class Recipe
{
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
}

public class CraftingStation
{
    public int m_level = 1;

    public int GetLevel()
    {
        return m_level;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public Component m_wagon;
    public Component m_rootObjectOverride;
    public bool m_checkGuardStone = true;
    // A private chest opens only for the player who placed it.
    public bool m_private;
    public bool m_inUse;
    private ZNetView m_nview;
    private Piece m_piece;
    private readonly Inventory m_inventory = new Inventory();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    private bool CheckAccess(long playerID)
    {
        return !m_private || (m_piece != null && m_piece.m_creator == playerID);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsInUse()
    {
        return m_inUse;
    }
}

// A ward: inside its radius only the player who placed it has access.
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public long m_creator;

    /// <summary>
    /// Flash and wardCheck are ignored in this stub, and only a ward's creator has access; the
    /// game's wards also admit the players on their permitted list.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        long playerID = (Player.m_localPlayer != null) ? Player.m_localPlayer.GetPlayerID() : 0;
        foreach (PrivateArea area in FindObjectsOfType<PrivateArea>())
        {
            if (area.m_creator != playerID && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius)
            {
                return false;
            }
        }
        return true;
    }
}

public static class ZDOVars
{
    /// <summary>
    /// In this stub, string.GetHashCode can differ from one .NET Core process to the next, unlike
    /// the game's ZDOVars, which use a stable hash of the name.
    /// </summary>
    public static readonly int s_inUse = "inUse".GetHashCode();
}

public class ZDO
{
    // The network session that owns this object; 0 when nobody does.
    public long m_owner;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public int GetInt(int hash, int defaultValue)
    {
        int value;
        return m_ints.TryGetValue(hash, out value) ? value : defaultValue;
    }

    public void Set(int hash, int value)
    {
        m_ints[hash] = value;
    }
}

public class ZNetView : MonoBehaviour
{
    // This process's network session.
    public const long SessionID = 1;
    public ZDO m_zdo = new ZDO();

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.m_owner == SessionID;
    }

    public void ClaimOwnership()
    {
        m_zdo.m_owner = SessionID;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;
    public bool m_isDedicated;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
    }

    // Each frame the game polls every peer's connection.
    private void Update()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
        }
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    public bool IsDedicated()
    {
        return m_isDedicated;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    // The other end's peer info makes the peer ready.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_rpc == rpc)
            {
                peer.m_ready = true;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        instance = null;
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public bool m_ready;

    public ZNetPeer(ZRpc rpc)
    {
        m_rpc = rpc;
    }

    public bool IsReady()
    {
        return m_ready;
    }
}

// One end of a connection. Invoke serializes the call to the other end, which runs the handler
// registered there for that name when it is polled. Calls carry one ZPackage each.
public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly Queue<KeyValuePair<string, byte[]>> m_received = new Queue<KeyValuePair<string, byte[]>>();
    private ZRpc m_remote;

    public static void Connect(ZRpc a, ZRpc b)
    {
        a.m_remote = b;
        b.m_remote = a;
    }

    public void Register<T>(string name, Action<ZRpc, T> f) where T : ZPackage
    {
        m_handlers[name] = (rpc, pkg) => f(rpc, (T)pkg);
    }

    public void Invoke(string method, params object[] parameters)
    {
        // Only the first parameter is sent, and it must be a ZPackage; the game's ZRpc serializes
        // parameters of several types.
        m_remote.m_received.Enqueue(new KeyValuePair<string, byte[]>(method, ((ZPackage)parameters[0]).GetArray()));
    }

    // Runs the calls that arrived; a call with no handler registered is dropped.
    public void Update()
    {
        while (m_received.Count > 0)
        {
            KeyValuePair<string, byte[]> call = m_received.Dequeue();
            Action<ZRpc, ZPackage> handler;
            if (m_handlers.TryGetValue(call.Key, out handler))
            {
                handler(this, new ZPackage(call.Value));
            }
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int value)
    {
        m_writer.Write(value);
    }

    public void Write(bool value)
    {
        m_writer.Write(value);
    }

    public void Write(float value)
    {
        m_writer.Write(value);
    }

    public int ReadInt()
    {
        return m_reader.ReadInt32();
    }

    public bool ReadBool()
    {
        return m_reader.ReadBoolean();
    }

    public float ReadSingle()
    {
        return m_reader.ReadSingle();
    }

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }
}
