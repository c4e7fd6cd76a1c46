// The start: does the host's part for the plugin and no more. BepInEx's part: the config folder
// BepInEx/config under the current folder, then the plugin on an object. The game's part: a small world
// of items and stations, two of the game's own recipes, the item database, the local player, and for
// server/client the network. Then one command a line from standard input, each followed by a frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using CustomRecipes;
using Jotunn.Managers;
using ModHub;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Builds the world once through Start; its static fields are then shared with Program, which
    /// reads Net for the network commands and prints Recipes and State after each frame.
    /// </summary>
    public static class World
    {
        // prefab, English, Russian; the token is "$item_" + prefab in lower case
        private static readonly string[][] Items =
        {
            new[] { "Wood", "Wood", "Дерево" },
            new[] { "FineWood", "Fine wood", "Мелкое дерево" },
            new[] { "Stone", "Stone", "Камень" },
            new[] { "Resin", "Resin", "Смола" },
            new[] { "Flint", "Flint", "Кремень" },
            new[] { "Copper", "Copper", "Медь" },
            new[] { "Tin", "Tin", "Олово" },
            new[] { "Bronze", "Bronze", "Бронза" },
            new[] { "BronzeNails", "Bronze nails", "Бронзовые гвозди" },
            new[] { "IronScrap", "Scrap iron", "Железный лом" },
            new[] { "Iron", "Iron", "Железо" },
            new[] { "IronNails", "Iron nails", "Железные гвозди" },
            new[] { "SwordIron", "Iron sword", "Железный меч" },
            new[] { "ArrowWood", "Wood arrow", "Деревянная стрела" },
            new[] { "ArrowIron", "Iron arrow", "Железная стрела" },
            new[] { "Coal", "Coal", "Уголь" },
            new[] { "LeatherScraps", "Leather scraps", "Обрывки кожи" },
            new[] { "DeerHide", "Deer hide", "Оленья шкура" },
        };

        /// <summary>
        /// Each name becomes a prefab carrying a CraftingStation in the ZNetScene list; GameRecipe
        /// finds stations by these names, so removing "forge" or "piece_workbench" makes LoadDb
        /// throw.
        /// </summary>
        private static readonly string[] Stations =
            { "piece_workbench", "forge", "piece_cauldron", "piece_artisanstation", "piece_stonecutter", "blackforge", "piece_magetable" };

        /// <summary>
        /// Plugin, LocalPlayer and Net are assigned by Start and Connect; Net stays null in single
        /// mode and after Disconnect, which Run checks before the peer and disconnect commands.
        /// </summary>
        public static CustomRecipesPlugin Plugin;
        public static Player LocalPlayer;
        public static ZNet Net;
        private static ZNetScene scene;
        private static List<GameObject> itemPrefabs;

        /// <param name="role">single, server or client</param>
        public static void Start(string role, bool admin)
        {
            // Must come before the plugin is created: BaseUnityPlugin's constructor, run by
            // AddComponent, builds the config file path from Paths.ConfigPath.
            Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            // Keys are "item_" plus the lower-case prefab name, e.g. "item_swordiron" for
            // SwordIron; English takes the second column of Items and Russian the third.
            var words = new Dictionary<string, Dictionary<string, string>>
            {
                { "English", Items.ToDictionary(i => "item_" + i[0].ToLowerInvariant(), i => i[1]) },
                { "Russian", Items.ToDictionary(i => "item_" + i[0].ToLowerInvariant(), i => i[2]) },
            };
            // An unset GAME_LANGUAGE falls back to English.
            Localization.instance = new Localization(words, Environment.GetEnvironmentVariable("GAME_LANGUAGE") ?? "English");
            // The new object is active, so the plugin's Awake runs inside this call, before the
            // network, stations, item database and player exist.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<CustomRecipesPlugin>();

            // Connect runs before the scene and database are made, so the network is already in
            // place when they wake.
            if (role != "single") Connect(role == "server", admin);
            scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            foreach (string s in Stations)
            {
                GameObject station = new GameObject(s);
                station.AddComponent<CraftingStation>();
                scene.m_prefabs.Add(station);
            }
            // The item prefabs must exist before LoadDb, because GameRecipe resolves every item
            // name through itemPrefabs.
            itemPrefabs = Items.Select(MakeItem).ToList();
            // The returned database is not kept here; Recipes reads ObjectDB.instance instead.
            LoadDb();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            new GameObject("GameCamera").AddComponent<GameCamera>();
            LocalPlayer = new GameObject("Player").AddComponent<Player>();
            // Wood and Stone are known before OnSpawned runs; Recipes prints this set sorted.
            LocalPlayer.m_knownMaterial.UnionWith(new[] { "$item_wood", "$item_stone" });
            LocalPlayer.OnSpawned();
        }

        /// <summary>
        /// Turns one Items row into an item prefab: its ItemDrop gets the token "$item_" plus the
        /// lower-case name, e.g. "$item_ironnails" for IronNails, and a 32 by 32 icon whose texture
        /// is named after the prefab, which the GUI prints as "(icon:IronNails)".
        /// </summary>
        private static GameObject MakeItem(string[] row)
        {
            GameObject prefab = new GameObject(row[0]);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + row[0].ToLowerInvariant();
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = row[0] };
            drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) };
            return prefab;
        }

        /// <summary>A new item database with the items and the game's own recipes, as when the game loads one.</summary>
        public static ObjectDB LoadDb()
        {
            // The object stays inactive while items and recipes are filled in, so its ObjectDB
            // wakes only at SetActive(true) and sees complete lists. Each call makes another
            // _GameMain object.
            GameObject go = new GameObject("_GameMain");
            go.SetActive(false);
            ObjectDB db = go.AddComponent<ObjectDB>();
            db.m_items.AddRange(itemPrefabs);
            // Each ingredient is "Name:amount:perLevel": "Iron:20:10" means 20 Iron plus 10 more
            // per station level.
            db.m_recipes.Add(GameRecipe("SwordIron", 1, "forge", 2, "Iron:20:10", "Wood:2:1"));
            db.m_recipes.Add(GameRecipe("ArrowWood", 20, "piece_workbench", 1, "Wood:8:0"));
            go.SetActive(true);
            return db;
        }

        /// <summary>
        /// An item or station name that is not in the world makes First throw
        /// InvalidOperationException, and a part that is not a number makes int.Parse throw
        /// FormatException.
        /// </summary>
        private static Recipe GameRecipe(string item, int amount, string station, int level, params string[] ings)
        {
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + item;
            r.m_item = Item(item);
            r.m_amount = amount;
            r.m_craftingStation = scene.m_prefabs.First(p => p.name == station).GetComponent<CraftingStation>();
            r.m_minStationLevel = level;
            // Splitting "Wood:8:0" gives Wood, 8 and 0; a string with fewer than three parts
            // throws IndexOutOfRangeException.
            r.m_resources = ings.Select(s => s.Split(':')).Select(p => new Piece.Requirement
                { m_resItem = Item(p[0]), m_amount = int.Parse(p[1]), m_amountPerLevel = int.Parse(p[2]) }).ToArray();
            return r;
        }

        private static ItemDrop Item(string name) { return itemPrefabs.First(p => p.name == name).GetComponent<ItemDrop>(); }

        /// <summary>The game's network: a server, or a client whose server is peer 1.</summary>
        public static void Connect(bool server, bool admin)
        {
            // As in LoadDb, the object stays inactive until role, own id and server peer are set,
            // so ZNet wakes with them in place.
            GameObject go = new GameObject("_ZNet");
            go.SetActive(false);
            Net = go.AddComponent<ZNet>();
            Net.m_isServer = server;
            if (!server)
            {
                // A client takes id 2 and sees the server as its only peer, under ZNet.ServerId;
                // the admin flag is set only on this path, so the server role ignores it.
                Net.m_ownId = 2L;
                Net.m_peers.Add(new ZNetPeer(ZNet.ServerId, "server", true));
                SynchronizationManager.Instance.PlayerIsAdmin = admin;
            }
            go.SetActive(true);
        }

        public static void Disconnect()
        {
            // Destroying the object does not clear the reference, so Net is nulled by hand for the
            // null checks in Run; the admin flag is reset with it.
            UnityEngine.Object.Destroy(Net.gameObject);
            Net = null;
            SynchronizationManager.Instance.PlayerIsAdmin = false;
        }

        /// <summary>The game's recipe list, and which of them the crafting panel shows.</summary>
        public static string Recipes()
        {
            // One line per recipe, e.g. "SwordIron x1 at forge level 2: Iron 20 +10/level, Wood 2
            // +1/level"; a recipe without station reads "at hands", a zero per-level amount is
            // left out, and "[known]" marks recipes in the crafting panel's available list.
            return string.Join("\n", ObjectDB.instance.m_recipes.Select(r =>
                r.m_item.name + " x" + r.m_amount + " at " + (r.m_craftingStation != null ? r.m_craftingStation.name : "hands") +
                " level " + r.m_minStationLevel + ": " +
                string.Join(", ", r.m_resources.Select(q => q.m_resItem.name + " " + q.m_amount + (q.m_amountPerLevel > 0 ? " +" + q.m_amountPerLevel + "/level" : ""))) +
                (InventoryGui.instance.m_availableRecipes.Contains(r) ? "  [known]" : "")))
                + "\nknown materials: " + string.Join(", ", LocalPlayer.m_knownMaterial.OrderBy(m => m));
        }

        public static string State()
        {
            // One summary line after every frame: player input, cursor lock, and any ModHub input
            // blocks.
            string s = "(game: player input " + (LocalPlayer.m_takingInput ? "on" : "off") + ", cursor " +
                       (Cursor.lockState == CursorLockMode.Locked ? "captured" : "free") +
                       (ModHubAPI.InputBlocks.Count > 0 ? ", input blocked by " + string.Join(", ", ModHubAPI.InputBlocks) : "") + ")";
            // With no routed RPC instance there is nothing sent to report.
            if (ZRoutedRpc.instance == null) return s;
            foreach (string sent in ZRoutedRpc.instance.m_sent) s += "\nsent to " + sent;
            // Clearing after printing means each routed call is reported once, in the frame after
            // it was sent.
            ZRoutedRpc.instance.m_sent.Clear();
            return s;
        }
    }

    public static class Program
    {
        /// <summary>
        /// One frame advances 0.02 seconds unless a wait command asks for more.
        /// </summary>
        private const float FrameTime = 0.02f;
        /// <summary>
        /// Reset to FrameTime before each command; wait overwrites it, so "wait 3" makes the
        /// following frame advance 3 seconds.
        /// </summary>
        private static float seconds;

        public static void Main(string[] args)
        {
            string role = args.Length > 0 ? args[0] : "single";
            if (role != "single" && role != "server" && role != "client")
            {
                Console.WriteLine("usage: example [single|server|client [admin]]");
                return;
            }
            // Admin only when the second argument is exactly "admin", and Connect applies it only
            // for a client.
            World.Start(role, args.Length > 1 && args[1] == "admin");
            // A first frame before any input prints the starting screen.
            Frame(FrameTime);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines run no frame; every other line is echoed first, and quit leaves
                // before its frame.
                if (line.Length == 0) continue;
                Console.WriteLine("> " + line);
                if (line == "quit") break;
                string error;
                seconds = FrameTime;
                // Only FormatException becomes a message; any other exception ends the program.
                try { error = Run(line); }
                catch (FormatException) { error = "not a number in: " + line; }
                if (error != null) Console.WriteLine(error);
                // Every command, failed or not, is followed by exactly one frame of the chosen
                // length.
                Frame(seconds);
            }
        }

        private static void Frame(float seconds)
        {
            EngineLoop.RunFrame(seconds);
            // The screen is printed only when the Repaint pass drew something; the state line
            // always is.
            if (EngineLoop.Screen.Length > 0) Console.WriteLine(EngineLoop.Screen);
            Console.WriteLine(World.State());
        }

        // one command; returns what went wrong, or null
        private static string Run(string line)
        {
            // Words are split on single spaces, and the text arguments of click, type and recv are
            // joined back with single spaces.
            string[] w = line.Split(' ');
            switch (w[0])
            {
                case "hub": ModHubAPI.OpenHub(); return null;
                case "wait":
                    if (w.Length < 2) return "usage: wait SECONDS";
                    // Invariant culture, so a fraction needs a dot, as in "wait 0.5".
                    seconds = float.Parse(w[1], CultureInfo.InvariantCulture);
                    return null;
                case "recipes": Console.WriteLine(World.Recipes()); return null;
                case "key":
                    KeyCode key;
                    // This TryParse is case-sensitive, so the name must match KeyCode exactly, as
                    // in "key Escape".
                    if (w.Length < 2 || !Enum.TryParse(w[1], out key)) return "unknown key";
                    EngineLoop.PressKey(key);
                    return null;
                case "click":
                    int n = 1;
                    // A trailing number counts as the index only with at least three words: "click
                    // Save 2" clicks the second Save, while "click 2" looks for the text "2".
                    bool numbered = w.Length > 2 && int.TryParse(w[w.Length - 1], out n);
                    // Needed because a failed TryParse leaves n at 0.
                    if (!numbered) n = 1;
                    string text = string.Join(" ", w.Skip(1).Take(w.Length - (numbered ? 2 : 1)));
                    return EngineLoop.Click(text, n) ? null : "nothing to click: " + text;
                case "type":
                    if (w.Length < 2) return "usage: type FIELD TEXT";
                    // The field name is one word; the rest may be empty, so "type name" types an
                    // empty string.
                    return EngineLoop.Type(w[1], string.Join(" ", w.Skip(2))) ? null : "no such field: " + w[1];
                case "peer":
                    if (World.Net == null || w.Length < 3) return "usage (server): peer ID PLAYERID";
                    World.Net.m_peers.Add(new ZNetPeer(long.Parse(w[1]), w[2], false));
                    return null;
                case "recv":
                    if (ZRoutedRpc.instance == null || w.Length < 3) return "usage (server or client): recv SENDER NAME DATA";
                    // The second word is the numeric sender, the third the call name, and the rest
                    // of the line the data.
                    ZRoutedRpc.instance.HandleRoutedRPC(long.Parse(w[1]), w[2], string.Join(" ", w.Skip(3)));
                    return null;
                case "disconnect":
                    if (World.Net == null) return "not connected";
                    World.Disconnect();
                    return null;
            }
            return "unknown command: " + w[0];
        }
    }
}
