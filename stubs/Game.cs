// Stand-in for the game's own classes (global namespace), not the game: the item database, recipes,
// items, stations, the prefab scene, the local player with its known materials and recipes, the
// crafting panel, the input methods the game calls each frame, its localization, and a plain network
// (ZNet, peers, the admin list, routed calls) that the host drives. Methods that plugins patch are
// NoInlining so that a patch always takes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name;
            public Sprite[] m_icons;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour { }

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(p => p != null && p.name == name); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() { instance = this; }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public List<Recipe> m_knownRecipes = new List<Recipe>();
    public bool m_takingInput;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_localPlayer = this;
        UpdateKnownRecipesList();
    }

    // the enabled recipes whose ingredients are all known
    private void UpdateKnownRecipesList()
    {
        m_knownRecipes = ObjectDB.instance.m_recipes.Where(r => r != null && r.m_enabled && r.m_resources.All(
            q => q.m_resItem != null && m_knownMaterial.Contains(q.m_resItem.m_itemData.m_shared.m_name))).ToList();
    }

    private void Update() { m_takingInput = TakeInput(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() { return !TextInput.IsVisible(); }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public List<Recipe> m_availableRecipes = new List<Recipe>();
    private void Awake() { instance = this; }

    private void UpdateCraftingPanel(bool focusView)
    {
        m_availableRecipes = Player.m_localPlayer != null ? new List<Recipe>(Player.m_localPlayer.m_knownRecipes) : new List<Recipe>();
    }
}

public class TextInput : MonoBehaviour
{
    // the game's text dialog is never shown here
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() { return false; }
}

public class GameCamera : MonoBehaviour
{
    private void LateUpdate() { UpdateMouseCapture(); }

    // in play the game keeps the mouse captured
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, Dictionary<string, string>> words;
    private string language;

    /// <param name="words">per language: token without "$" -> text</param>
    public Localization(Dictionary<string, Dictionary<string, string>> words, string language)
    {
        this.words = words;
        this.language = language;
    }

    public void SetLanguage(string language) { this.language = language; }
    public string GetSelectedLanguage() { return language; }

    public string Localize(string text)
    {
        Dictionary<string, string> table;
        string word;
        if (text != null && text.StartsWith("$") && words.TryGetValue(language, out table) && table.TryGetValue(text.Substring(1), out word)) return word;
        return text;
    }
}

// ---- network

public class ZSocket
{
    private readonly string hostName;
    public ZSocket(string hostName) { this.hostName = hostName; }
    public string GetHostName() { return hostName; }
}

public class ZNetPeer
{
    public long m_uid;
    public ZSocket m_socket;
    public bool m_server;
    public ZNetPeer(long uid, string hostName, bool server) { m_uid = uid; m_socket = new ZSocket(hostName); m_server = server; }
}

public class ZNet : MonoBehaviour
{
    public const long ServerId = 1L;
    public static ZNet instance;
    public bool m_isServer;
    public long m_ownId = ServerId;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<string> m_adminList = new List<string>();

    // the host sets m_isServer and m_ownId on an inactive object, then activates it
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc(m_ownId);
        if (m_isServer && File.Exists("adminlist.txt"))
            m_adminList = File.ReadAllLines("adminlist.txt").Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() { return m_isServer; }
    public ZNetPeer GetServerPeer() { return m_peers.FirstOrDefault(p => p.m_server); }
    public ZNetPeer GetPeer(long uid) { return m_peers.FirstOrDefault(p => p.m_uid == uid); }
    private bool ListContainsId(List<string> list, string id) { return list.Contains(id); }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly long m_id;
    private readonly Dictionary<string, Action<long, object[]>> handlers = new Dictionary<string, Action<long, object[]>>();

    /// <summary>What went out to peers: "peer ID: NAME ARGS", for the host to print.</summary>
    public readonly List<string> m_sent = new List<string>();

    public ZRoutedRpc(long id) { m_id = id; }

    public long GetUID() { return m_id; }

    public void Register<T>(string name, Action<long, T> handler) { handlers[name] = (sender, args) => handler(sender, (T)args[0]); }

    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        if (target == Everybody && ZNet.instance != null)
            foreach (ZNetPeer p in ZNet.instance.m_peers) Record(p.m_uid, name, args);
        if (target == Everybody || target == m_id) HandleRoutedRPC(m_id, name, args);
        else Record(target, name, args);
    }

    private void Record(long peer, string name, object[] args) { m_sent.Add("peer " + peer + ": " + name + " " + string.Join(" ", args)); }

    /// <summary>A call that arrived from a peer (or from this one) goes to its handler; an unknown name is dropped.</summary>
    public void HandleRoutedRPC(long sender, string name, params object[] args)
    {
        Action<long, object[]> handler;
        if (handlers.TryGetValue(name, out handler)) handler(sender, args);
    }
}
