using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using ModHub;
using UnityEngine;

namespace CustomRecipes
{
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("fentafen.modhub", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class CustomRecipesPlugin : BaseUnityPlugin
    {
        public const string Guid = "user.valheim.customrecipes";
        public const string ModName = "Custom Recipes";
        public const string Version = "2.3.0";

        private static ConfigEntry<string> RecipesData;
        private static ConfigEntry<float> UiScale;
        private static ConfigEntry<bool> AutoDiscover;
        public enum LangSetting { Auto, English, Russian, Ukrainian }
        private static ConfigEntry<LangSetting> LanguageSetting;
        private static ManualLogSource Log;

        private static ObjectDB lastDb;
        private static string lastAppliedData;
        private static string overrideData; // recipes received from the server (we are a client)

        // network calls to the server - they must match exactly on client and server
        private const string RpcSubmit = "CustomRecept_Submit"; // client -> server: here are new recipes
        private const string RpcApply = "CustomRecept_Apply";  // server -> all: recipes changed

        private static float pollTimer;
        private static bool refreshWarned;

        // ------------------------------------------------------------------
        //  Menu
        // ------------------------------------------------------------------

        private static bool MenuOpen;
        private static Rect windowRect;
        private static Vector2 scroll;

        private static readonly string[][] StationPresets =
        {
            new[] { "none", "Руки" },
            new[] { "workbench", "Верстак" },
            new[] { "forge", "Кузница" },
            new[] { "cauldron", "Котёл" },
            new[] { "artisan", "Ремесленник" },
            new[] { "stonecutter", "Камнерез" },
            new[] { "blackforge", "Чёрная кузница" },
            new[] { "magetable", "Стол мага" },
        };

        private static readonly List<Recipe> AddedRecipes = new List<Recipe>();
        private static readonly List<Recipe> RemovedOriginals = new List<Recipe>();

        private static List<string> status = new List<string>();

        private static List<RecipeDef> working = new List<RecipeDef>();
        private static bool dirty;

        private static readonly Queue<Action> pending = new Queue<Action>();
        private static void Enqueue(Action a) { pending.Enqueue(a); }

        private static string activeField;
        private static string suggKey;
        private static string suggText;
        private static List<ItemEntry> suggList = new List<ItemEntry>();
        private static readonly Dictionary<string, string> rawInts = new Dictionary<string, string>();

        private class RecipeDef
        {
            public bool Enabled = true;
            public string Item = "";
            public int Amount = 1;
            public string Station = "forge";
            public int MinLevel = 1;
            public bool Replace;
            public List<Ing> Ings = new List<Ing>();
            public bool Expanded;
            public int Saved = -1; // place in the saved list, whose statuses the card shows
        }

        private class Ing
        {
            public string Name = "";
            public int Amount = 1;
            public int PerLevel;
        }

        private class ItemEntry
        {
            public string Prefab;
            public string Display;
            public string Search;
            public Sprite Icon;
        }

        private const int WindowId = 7771234;
        private const string HubId = "customrecipes";

        // localization through the game itself - items are shown by their name in the game language
        private static bool locResolved;
        private static System.Reflection.PropertyInfo locProp;
        private static System.Reflection.FieldInfo locField;
        private static System.Reflection.MethodInfo locLocalize;

        private void Awake()
        {
            Log = Logger;
            UiScale = Config.Bind("General", "UiScale", 1f,
                new ConfigDescription("Menu size (increase it if everything looks small on a big monitor).",
                    new AcceptableValueRange<float>(0.6f, 3f)));
            LanguageSetting = Config.Bind("General", "Language", LangSetting.Auto,
                "Menu language: Auto (follows the game language), English, Russian or Ukrainian. " +
                "You can also switch it with the language button inside the menu.");
            LanguageSetting.SettingChanged += (sender, args) => RefreshLang();
            RefreshLang();
            AutoDiscover = Config.Bind("General", "AutoDiscoverIngredients", true,
                "Treat the ingredients of custom recipes as already discovered. Without this the game hides a recipe " +
                "until you have picked up every ingredient at least once.");
            RecipesData = Config.Bind("Recipes", "RecipesData", "",
                new ConfigDescription("All recipes in one line. Do not edit by hand - use the menu.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false }));
            RecipesData.SettingChanged += OnRecipesChanged;

            working = Parse(RecipesData.Value);

            Harmony harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(CustomRecipesPlugin).Assembly);
            PatchInputBlockers(harmony);

            ModHubAPI.Register(HubId, "Recipes", OpenMenu, null, null, new Color32(196, 120, 72, 255),
                "Свои рецепты крафта", 10, null, CloseMenu, () => MenuOpen);
        }

        private static string CurrentData() { return overrideData ?? RecipesData.Value; }

        private static void OnRecipesChanged(object sender, EventArgs e)
        {
            overrideData = null; // received from the user himself - it is the server's config
            ApplyAll();
        }

        private static void ApplyAll()
        {
            Apply();
            DiscoverMaterials();
            RefreshUi();
            if (!dirty) LoadWorking();
        }

        // ------------------------------------------------------------------
        //  Our own patches on game methods (the menu freezes the game's input)
        // ------------------------------------------------------------------

        private static void PatchInputBlockers(Harmony h)
        {
            TryPatch(h, typeof(TextInput), "IsVisible", null, "TextInputPostfix");
            TryPatch(h, typeof(Player), "TakeInput", null, "TakeInputPostfix");
            TryPatch(h, typeof(GameCamera), "UpdateMouseCapture", "MouseCapturePrefix", null);
            TryPatch(h, typeof(ZNet), "Awake", null, "ZNetAwakePostfix");
            TryPatch(h, typeof(ZNet), "OnDestroy", null, "ZNetDestroyPostfix");
        }

        private static void TryPatch(Harmony h, Type type, string method, string prefix, string postfix)
        {
            try
            {
                var target = AccessTools.Method(type, method);
                if (target == null)
                {
                    Log.LogWarning("Method " + type.Name + "." + method + " not found (input blocking may work worse).");
                    return;
                }
                Type me = typeof(CustomRecipesPlugin);
                h.Patch(target,
                        prefix != null ? new HarmonyMethod(me, prefix) : null,
                        postfix != null ? new HarmonyMethod(me, postfix) : null);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not patch " + type.Name + "." + method + ": " + ex.Message);
            }
        }

        private static void TextInputPostfix(ref bool __result) { if (MenuOpen) __result = true; }
        private static void TakeInputPostfix(ref bool __result) { if (MenuOpen) __result = false; }

        private static bool MouseCapturePrefix()
        {
            if (!MenuOpen) return true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }

        // ------------------------------------------------------------------
        //  Input
        // ------------------------------------------------------------------

        private void Update()
        {
            pollTimer += Time.unscaledDeltaTime;
            if (pollTimer >= 0.5f)
            {
                pollTimer = 0f;
                ObjectDB db = ObjectDB.instance;
                if (db != null && db.m_items != null && db.m_items.Count > 0 && CurrentData() != lastAppliedData)
                {
                    ApplyAll();
                }
            }

            if (MenuOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                CloseMenu();
            }
        }

        private void LateUpdate()
        {
            if (MenuOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        private static void OpenMenu()
        {
            RefreshLang();
            if (!dirty) LoadWorking();
            float s = Mathf.Max(0.1f, UiScale.Value);
            float width = Mathf.Min(1120f, Screen.width / s - 20f);
            float height = Mathf.Min(800f, Screen.height / s - 40f);
            windowRect = new Rect((Screen.width / s - width) / 2f, (Screen.height / s - height) / 2f, width, height);
            pending.Clear();
            activeField = null;
            suggKey = null;
            suggList = new List<ItemEntry>();
            MenuOpen = true;
            ModHubAPI.SetInputBlock(HubId, true);
        }

        private static void CloseMenu()
        {
            MenuOpen = false;
            ModHubAPI.SetInputBlock(HubId, false);
            activeField = null;
            GUI.FocusControl("");
        }

        private static void LoadWorking()
        {
            // keep what is opened/closed, do not drag recipes after the user
            List<RecipeDef> old = working;
            List<RecipeDef> fresh = Parse(CurrentData());
            if (old != null)
            {
                for (int i = 0; i < fresh.Count && i < old.Count; i++) fresh[i].Expanded = old[i].Expanded;
            }
            working = fresh;
            dirty = false;
            rawInts.Clear();
        }

        private static bool CanEdit()
        {
            try
            {
                if (ZNet.instance == null) return true; // single player / main menu - you are the admin anyway
                if (ZNet.instance.IsServer()) return true;
                return SynchronizationManager.Instance.PlayerIsAdmin;
            }
            catch { return true; }
        }

        // ------------------------------------------------------------------
        //  Data (simple text string)
        // ------------------------------------------------------------------

        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return new string(s.Where(c => !char.IsWhiteSpace(c) && "|#,:;".IndexOf(c) < 0).ToArray());
        }

        private static int ParseInt(string s, int fallback)
        {
            int v;
            return int.TryParse(s, out v) ? v : fallback;
        }

        private static string Serialize(List<RecipeDef> list)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                RecipeDef d = list[i];
                if (i > 0) sb.Append('#');
                sb.Append(d.Enabled ? "1" : "0").Append('|');
                sb.Append(Clean(d.Item)).Append('|');
                sb.Append(d.Amount).Append('|');
                sb.Append(Clean(d.Station)).Append('|');
                sb.Append(d.MinLevel).Append('|');
                sb.Append(d.Replace ? "1" : "0").Append('|');
                sb.Append(string.Join(",", d.Ings.Where(g => !string.IsNullOrEmpty(Clean(g.Name)))
                    .Select(g => Clean(g.Name) + ":" + g.Amount + ":" + g.PerLevel)));
            }
            return sb.ToString();
        }

        private static List<RecipeDef> Parse(string data)
        {
            var result = new List<RecipeDef>();
            if (string.IsNullOrWhiteSpace(data)) return result;

            foreach (string entry in data.Split('#'))
            {
                string[] parts = entry.Split('|');
                if (parts.Length < 7) continue;
                RecipeDef d = new RecipeDef
                {
                    Enabled = parts[0] == "1",
                    Item = parts[1],
                    Amount = Mathf.Clamp(ParseInt(parts[2], 1), 1, 999),
                    Station = parts[3],
                    MinLevel = Mathf.Clamp(ParseInt(parts[4], 1), 1, 10),
                    Replace = parts[5] == "1",
                    Saved = result.Count,
                };
                foreach (string ing in parts[6].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] p = ing.Split(':');
                    d.Ings.Add(new Ing
                    {
                        Name = p[0],
                        Amount = Mathf.Clamp(p.Length > 1 ? ParseInt(p[1], 1) : 1, 1, 999),
                        PerLevel = Mathf.Clamp(p.Length > 2 ? ParseInt(p[2], 0) : 0, 0, 999),
                    });
                }
                result.Add(d);
            }
            return result;
        }

        // ------------------------------------------------------------------
        //  Add and remove recipes
        // ------------------------------------------------------------------

        private static void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;

            if (db != lastDb)
            {
                AddedRecipes.Clear();
                RemovedOriginals.Clear();
                lastDb = db;
            }

            foreach (Recipe r in AddedRecipes) db.m_recipes.Remove(r);
            AddedRecipes.Clear();
            foreach (Recipe r in RemovedOriginals) if (r != null && !db.m_recipes.Contains(r)) db.m_recipes.Add(r);
            RemovedOriginals.Clear();

            List<RecipeDef> defs = Parse(CurrentData());
            status = new List<string>();

            for (int i = 0; i < defs.Count; i++)
            {
                RecipeDef d = defs[i];
                status.Add(null);
                if (!d.Enabled) continue;
                string tag = "Recipe #" + (i + 1);

                string itemName = Clean(d.Item);
                if (itemName.Length == 0) { status[i] = "err_no_item"; Log.LogWarning(tag + ": " + StatusText(status[i], Lang.English)); continue; }
                GameObject prefab = db.GetItemPrefab(itemName);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null) { status[i] = "err_item|" + itemName; Log.LogWarning(tag + ": " + StatusText(status[i], Lang.English)); continue; }
                CraftingStation station;
                if (!TryFindStation(db, d.Station, out station))
                {
                    status[i] = "err_station|" + d.Station;
                    Log.LogWarning(tag + ": " + StatusText(status[i], Lang.English) +
                                   ". Available: " + string.Join(", ", GetStationNames(db).ToArray()));
                    continue;
                }
                List<Piece.Requirement> reqs;
                string ingErr = BuildRequirements(db, d.Ings, out reqs);
                if (ingErr != null) { status[i] = ingErr; Log.LogWarning(tag + ": " + StatusText(ingErr, Lang.English)); continue; }

                if (d.Replace)
                {
                    List<Recipe> originals = (from r in db.m_recipes
                                              where r != null && r.m_item == item && !AddedRecipes.Contains(r)
                                              select r).ToList();
                    foreach (Recipe r in originals)
                    {
                        db.m_recipes.Remove(r);
                        RemovedOriginals.Add(r);
                    }
                }

                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_Custom_" + (i + 1) + "_" + itemName;
                recipe.m_item = item;
                recipe.m_amount = Mathf.Max(1, d.Amount);
                recipe.m_craftingStation = station;
                recipe.m_minStationLevel = Mathf.Max(1, d.MinLevel);
                recipe.m_resources = reqs.ToArray();
                recipe.m_enabled = true;
                db.m_recipes.Add(recipe);
                AddedRecipes.Add(recipe);
                status[i] = "OK";
            }

            lastAppliedData = CurrentData();
            Log.LogInfo("Custom recipes applied: " + AddedRecipes.Count + " of " + defs.Count);
        }

        private static string BuildRequirements(ObjectDB db, List<Ing> ings, out List<Piece.Requirement> result)
        {
            result = new List<Piece.Requirement>();
            foreach (Ing g in ings)
            {
                string name = Clean(g.Name);
                if (name.Length == 0) continue;
                GameObject prefab = db.GetItemPrefab(name);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null) return "err_ing|" + name;
                result.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = Mathf.Max(1, g.Amount),
                    m_amountPerLevel = Mathf.Max(0, g.PerLevel),
                    m_recover = true,
                });
            }
            return result.Count == 0 ? "err_no_ings" : null;
        }

        // ------------------------------------------------------------------
        //  Game hooks: recipes are re-applied when the item database loads
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake_Patch
        {
            private static void Postfix() { Apply(); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDB_CopyOtherDB_Patch
        {
            private static void Postfix() { Apply(); }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_Patch
        {
            private static void Postfix()
            {
                DiscoverMaterials();
                RefreshUi();
            }
        }

        // ------------------------------------------------------------------
        //  Crafting stations (reads them from the game, does not keep its own list)
        // ------------------------------------------------------------------

        private static string Normalize(string name)
        {
            name = (name ?? "").Trim().ToLowerInvariant();
            if (name.EndsWith("(clone)")) name = name.Substring(0, name.Length - 7).Trim();
            if (name.StartsWith("piece_")) name = name.Substring(6);
            return name;
        }

        private static string CanonStation(string value)
        {
            string n = Normalize(value);
            if (n.Length == 0 || n == "none" || n == "hand" || n == "inventory") return "none";
            if (n == "artisantable" || n == "artisanstation") return "artisan";
            return n;
        }

        private static IEnumerable<CraftingStation> AllStations(ObjectDB db)
        {
            var found = new Dictionary<string, CraftingStation>();
            foreach (Recipe r in db.m_recipes)
            {
                if (r != null && r.m_craftingStation != null && !found.ContainsKey(r.m_craftingStation.name))
                    found[r.m_craftingStation.name] = r.m_craftingStation;
            }
            if (ZNetScene.instance != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    CraftingStation cs = prefab.GetComponent<CraftingStation>();
                    if (cs != null && !found.ContainsKey(prefab.name)) found[prefab.name] = cs;
                }
            }
            return found.Values;
        }

        private static IEnumerable<string> GetStationNames(ObjectDB db)
        {
            return AllStations(db).Select(cs => cs.name).Distinct();
        }

        private static bool TryFindStation(ObjectDB db, string value, out CraftingStation station)
        {
            station = null;
            string want = CanonStation(value);
            if (want == "none") return true;
            if (want == "artisan") want = "artisanstation";
            foreach (CraftingStation cs in AllStations(db))
            {
                if (Normalize(cs.name) == want) { station = cs; return true; }
            }
            return false;
        }

        private static void DiscoverMaterials()
        {
            if (AutoDiscover == null || !AutoDiscover.Value || Player.m_localPlayer == null) return;
            try
            {
                HashSet<string> known = Traverse.Create(Player.m_localPlayer).Field("m_knownMaterial").GetValue<HashSet<string>>();
                if (known == null) return;
                foreach (Recipe r in AddedRecipes)
                {
                    if (r == null || r.m_resources == null) continue;
                    foreach (Piece.Requirement req in r.m_resources)
                    {
                        if (req.m_resItem == null) continue;
                        string key = req.m_resItem.m_itemData.m_shared.m_name;
                        if (!string.IsNullOrEmpty(key)) known.Add(key);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogDebug("DiscoverMaterials: " + ex.Message);
            }
        }

        private static void RefreshUi()
        {
            try
            {
                if (Player.m_localPlayer != null)
                    Traverse.Create(Player.m_localPlayer).Method("UpdateKnownRecipesList").GetValue();
                if (InventoryGui.instance != null)
                    Traverse.Create(InventoryGui.instance).Method("UpdateCraftingPanel", new object[] { false }).GetValue();
            }
            catch (Exception ex)
            {
                if (!refreshWarned)
                {
                    refreshWarned = true;
                    Log.LogWarning("Could not refresh the crafting UI: " + ex.Message);
                }
            }
        }

        // ------------------------------------------------------------------
        //  Localization and the list of items (by names of the game language)
        // ------------------------------------------------------------------

        private static void ResolveLoc()
        {
            if (locResolved) return;
            locResolved = true;
            try
            {
                Type type = null;
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try { type = asm.GetType("Localization"); } catch { }
                    if (type != null) break;
                }
                if (type == null) { Log.LogWarning("Localization class not found - item names will not be translated."); return; }
                locProp = type.GetProperty("instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance);
                locField = type.GetField("instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance);
                locLocalize = type.GetMethod("Localize", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance, null, new[] { typeof(string) }, null);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not prepare localization: " + ex.Message);
            }
        }

        private static object GetLoc()
        {
            ResolveLoc();
            try
            {
                if (locProp != null) return locProp.GetValue(null, null);
                if (locField != null) return locField.GetValue(null);
            }
            catch { }
            return null;
        }

        private static string Localize(string token)
        {
            try
            {
                object loc = GetLoc();
                if (loc == null || locLocalize == null) return token;
                return (string)locLocalize.Invoke(loc, new object[] { token });
            }
            catch { return token; }
        }

        private static void EnsureIndex()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            if (GetLoc() == null) return;
            if (itemIndex != null && indexDb == db && itemIndex.Count > 0) return;

            indexDb = db;
            itemIndex = new List<ItemEntry>();
            itemByPrefab = new Dictionary<string, ItemEntry>();
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null) continue;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null) continue;
                string token = prefab.name;
                if (drop.m_itemData != null && drop.m_itemData.m_shared != null && !string.IsNullOrEmpty(drop.m_itemData.m_shared.m_name))
                    token = drop.m_itemData.m_shared.m_name;
                string display = Localize(token);
                Sprite sprite = null;
                if (drop.m_itemData != null && drop.m_itemData.m_shared != null &&
                    drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                    sprite = drop.m_itemData.m_shared.m_icons[0];
                if (itemByPrefab.ContainsKey(prefab.name)) continue;
                ItemEntry entry = new ItemEntry
                {
                    Prefab = prefab.name,
                    Display = display,
                    Search = (prefab.name + " " + display).ToLowerInvariant(),
                    Icon = sprite,
                };
                itemIndex.Add(entry);
                itemByPrefab[prefab.name] = entry;
            }
            itemIndex.Sort((a, b) => string.CompareOrdinal(a.Prefab, b.Prefab));
        }

        private static List<ItemEntry> itemIndex;
        private static Dictionary<string, ItemEntry> itemByPrefab;
        private static ObjectDB indexDb;

        // suggestions of items: by code first, then by translated name (substring)
        private static List<ItemEntry> Query(string text)
        {
            var result = new List<ItemEntry>();
            if (itemIndex == null || string.IsNullOrEmpty(text)) return result;
            string needle = text.ToLowerInvariant();

            foreach (ItemEntry it in itemIndex)
            {
                if (it.Prefab.StartsWith(text, StringComparison.OrdinalIgnoreCase) ||
                    it.Display.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(it);
                    if (result.Count >= 12) return result;
                }
            }
            foreach (ItemEntry it in itemIndex)
            {
                if (result.Contains(it)) continue;
                if (it.Search.Contains(needle))
                {
                    result.Add(it);
                    if (result.Count >= 12) break;
                }
            }
            return result;
        }

        private static string DisplayFor(string prefab)
        {
            ItemEntry it;
            if (itemByPrefab != null && !string.IsNullOrEmpty(prefab) && itemByPrefab.TryGetValue(prefab, out it)) return it.Display;
            return null;
        }

        // ------------------------------------------------------------------
        //  Network: one shared list for everyone (admins publish it)
        // ------------------------------------------------------------------

        private static void ZNetAwakePostfix()
        {
            try
            {
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register<string>(RpcSubmit, RPC_Submit);
                ZRoutedRpc.instance.Register<string>(RpcApply, RPC_Apply);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not register network calls: " + ex.Message);
            }
        }

        private static void ZNetDestroyPostfix()
        {
            overrideData = null;
        }

        // id of the server as the network layer sees it
        private static long ServerPeerId()
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) return 0L;
                if (net.IsServer())
                {
                    ZRoutedRpc z = ZRoutedRpc.instance;
                    if (z == null) return 0L;
                    Traverse t = Traverse.Create(z);
                    object uid = t.Method("GetUID").GetValue();
                    if (uid is long) return (long)uid;
                    return t.Field("m_id").GetValue<long>();
                }
                ZNetPeer server = net.GetServerPeer();
                return server != null ? server.m_uid : 0L;
            }
            catch { return 0L; }
        }

        private static void BroadcastRecipes(string data)
        {
            try
            {
                if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
                if (ZNet.instance.IsServer())
                {
                    ServerPublish(data);
                }
                else
                {
                    long server = ServerPeerId();
                    if (server == 0) { Log.LogWarning("Could not find the server to send recipes to."); return; }
                    ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcSubmit, data);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not send recipes to other players: " + ex.Message);
            }
        }

        // only the server: keep it and send it to everyone
        private static void ServerPublish(string data)
        {
            if (RecipesData.Value != data) RecipesData.Value = data;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcApply, data);
        }

        private static void RPC_Submit(long sender, string data)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (data == null) return;
            if (data.Length > 500000) return; // protection from nonsense
            if (!IsSenderAdmin(sender)) { Log.LogWarning("Ignored a recipe update from a player who is not an admin (id " + sender + ")."); return; }
            ServerPublish(data);
        }

        private static void RPC_Apply(long sender, string data)
        {
            if (ZRoutedRpc.instance == null) return;
            if (sender != ServerPeerId()) return; // only the server talks to us
            overrideData = data ?? "";
            Log.LogInfo("Received a recipe update from the server.");
            ApplyAll();
        }

        private static bool IsSenderAdmin(long sender)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) return false;
                ZNetPeer peer = net.GetPeer(sender);
                if (peer == null) return sender == ServerPeerId(); // the server itself
                string host = peer.m_socket.GetHostName();
                object list = Traverse.Create(net).Field("m_adminList").GetValue();
                System.Reflection.MethodInfo check = AccessTools.Method(typeof(ZNet), "ListContainsId");
                if (list != null && check != null && host != null)
                    return (bool)check.Invoke(net, new object[] { list, host });
            }
            catch (Exception ex)
            {
                if (!adminCheckWarned)
                {
                    adminCheckWarned = true;
                    Log.LogWarning("Admin check failed: " + ex.Message);
                }
                return false; // could not check - only verified admins may change recipes
            }
            if (!adminCheckWarned)
            {
                adminCheckWarned = true;
                Log.LogWarning("Could not verify admin status of the sender; ignoring the update.");
            }
            return false;
        }

        private static bool adminCheckWarned;

        // ------------------------------------------------------------------
        //  Language
        // ------------------------------------------------------------------

        private enum Lang { English, Russian, Ukrainian }
        private static Lang curLang = Lang.English;

        private static readonly Dictionary<string, string[]> Tr = new Dictionary<string, string[]>
        {
            { "title", new[]{ "RECIPES", "РЕЦЕПТЫ", "РЕЦЕПТИ" } },
            { "new_recipe", new[]{ "+ New recipe", "+ Новый рецепт", "+ Новий рецепт" } },
            { "collapse_all", new[]{ "Collapse all", "Свернуть все", "Згорнути все" } },
            { "revert", new[]{ "Revert changes", "Отменить правки", "Скасувати зміни" } },
            { "save", new[]{ "Save and apply", "Сохранить и применить", "Зберегти та застосувати" } },
            { "close", new[]{ "Close", "Закрыть", "Закрити" } },
            { "lang", new[]{ "Language: {0}", "Язык: {0}", "Мова: {0}" } },
            { "hint_edit", new[]{ "Click a card to edit it. Start typing an item name (game language or English) and pick it from the list with pictures. After saving, recipes are sent to all players on the server at once.",
                    "Нажми на карточку, чтобы править. Начни вводить название предмета (на языке игры или по-английски) и выбери его из списка с картинками. После сохранения рецепты сразу приходят всем игрокам сервера.",
                    "Натисни на картку, щоб редагувати. Почни вводити назву предмета (мовою гри або англійською) і вибери його зі списку з картинками. Після збереження рецепти одразу надходять усім гравцям сервера." } },
            { "hint_noadmin", new[]{ "You are not a server admin - recipes are read-only. Only an admin can change them.",
                    "Ты не админ сервера — рецепты можно только смотреть. Менять их может админ.",
                    "Ти не адмін сервера — рецепти можна лише переглядати. Змінювати їх може адмін." } },
            { "empty_list", new[]{ "No recipes yet. Press \"+ New recipe\".", "Рецептов пока нет. Нажми «+ Новый рецепт».", "Рецептів поки немає. Натисни «+ Новий рецепт»." } },

            { "new_title", new[]{ "New recipe - choose an item", "Новый рецепт — выбери предмет", "Новий рецепт — вибери предмет" } },
            { "level_word", new[]{ "level", "уровень", "рівень" } },
            { "click_collapse", new[]{ "click to collapse", "нажми, чтобы свернуть", "натисни, щоб згорнути" } },
            { "click_edit", new[]{ "click to edit", "нажми, чтобы править", "натисни, щоб редагувати" } },
            { "stat_off", new[]{ "disabled", "выключен", "вимкнено" } },
            { "stat_ok", new[]{ "working", "работает", "працює" } },
            { "stat_unsaved", new[]{ "not saved", "не сохранён", "не збережено" } },
            { "on", new[]{ "ON", "ВКЛ", "УВІМК" } },
            { "off", new[]{ "OFF", "ВЫКЛ", "ВИМК" } },
            { "yes", new[]{ "YES", "ДА", "ТАК" } },
            { "no", new[]{ "NO", "НЕТ", "НІ" } },
            { "sec_what", new[]{ "WHAT TO CRAFT", "ЧТО КРАФТИМ", "ЩО КРАФТИМО" } },
            { "sec_where", new[]{ "WHERE TO CRAFT", "ГДЕ КРАФТИМ", "ДЕ КРАФТИМО" } },
            { "sec_from", new[]{ "INGREDIENTS", "ИЗ ЧЕГО КРАФТИМ", "З ЧОГО КРАФТИМО" } },
            { "lbl_amount", new[]{ "Amount per craft:", "Сколько за раз:", "Скільки за раз:" } },
            { "lbl_custom_station", new[]{ "Station from another mod:", "Станция из другого мода:", "Станція з іншого моду:" } },
            { "lbl_level", new[]{ "Station level:", "Уровень станции:", "Рівень станції:" } },
            { "lbl_replace", new[]{ "Remove the original recipes of this item: {0}",
                    "Убрать оригинальные рецепты этого предмета: {0}",
                    "Прибрати оригінальні рецепти цього предмета: {0}" } },
            { "lbl_pcs", new[]{ "Qty:", "Штук:", "Штук:" } },
            { "lbl_perlevel", new[]{ "+/lvl:", "+за ур.:", "+за рів.:" } },
            { "add_ing", new[]{ "+ Ingredient", "+ Ингредиент", "+ Інгредієнт" } },
            { "hint_perlevel", new[]{ "\"+/lvl\" - extra cost for each item upgrade level (usually 0).",
                    "«+за ур.» — сколько добавлять к цене за каждый уровень улучшения (обычно 0).",
                    "«+за рів.» — скільки додавати до ціни за кожен рівень покращення (зазвичай 0)." } },
            { "copy", new[]{ "Copy", "Копия", "Копія" } },
            { "up", new[]{ "Up", "Вверх", "Вгору" } },
            { "down", new[]{ "Down", "Вниз", "Вниз" } },
            { "delete", new[]{ "Delete", "Удалить", "Видалити" } },
            { "no_such_item", new[]{ "no such item", "такого предмета нет", "такого предмета немає" } },
            { "nothing_found", new[]{ "Nothing found", "Ничего не найдено", "Нічого не знайдено" } },
            { "st_none", new[]{ "Hands", "Руки", "Руки" } },
            { "st_workbench", new[]{ "Workbench", "Верстак", "Верстак" } },
            { "st_forge", new[]{ "Forge", "Кузница", "Кузня" } },
            { "st_cauldron", new[]{ "Cauldron", "Котёл", "Казан" } },
            { "st_artisan", new[]{ "Artisan table", "Ремесленник", "Ремісник" } },
            { "st_stonecutter", new[]{ "Stonecutter", "Камнерез", "Каменяр" } },
            { "st_blackforge", new[]{ "Black forge", "Чёрная кузница", "Чорна кузня" } },
            { "st_magetable", new[]{ "Mage table", "Стол мага", "Стіл мага" } },

            { "err_no_item", new[]{ "no item selected", "не выбран предмет", "не вибрано предмет" } },
            { "err_item", new[]{ "item '{0}' not found", "предмет '{0}' не найден", "предмет '{0}' не знайдено" } },
            { "err_station", new[]{ "station '{0}' not found", "станция '{0}' не найдена", "станцію '{0}' не знайдено" } },
            { "err_ing", new[]{ "ingredient '{0}' not found", "ингредиент '{0}' не найден", "інгредієнт '{0}' не знайдено" } },
            { "err_no_ings", new[]{ "no ingredients", "нет ингредиентов", "немає інгредієнтів" } },
        };

        private static string LangName(Lang lang)
        {
            switch (lang)
            {
                case Lang.Russian: return "Русский";
                case Lang.Ukrainian: return "Українська";
            }
            return "English";
        }

        private static void RefreshLang()
        {
            if (LanguageSetting == null) return;
            switch (LanguageSetting.Value)
            {
                case LangSetting.English: curLang = Lang.English; break;
                case LangSetting.Russian: curLang = Lang.Russian; break;
                case LangSetting.Ukrainian: curLang = Lang.Ukrainian; break;
                default: curLang = DetectGameLang(); break;
            }
        }

        private static Lang DetectGameLang()
        {
            try
            {
                object loc = GetLoc();
                if (loc == null) return Lang.English;
                System.Reflection.MethodInfo m = loc.GetType().GetMethod("GetSelectedLanguage",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                string lang = m != null ? m.Invoke(loc, null) as string : null;
                if (string.Equals(lang, "Russian", StringComparison.OrdinalIgnoreCase)) return Lang.Russian;
                if (string.Equals(lang, "Ukrainian", StringComparison.OrdinalIgnoreCase)) return Lang.Ukrainian;
            }
            catch { }
            return Lang.English;
        }

        private static void CycleLanguage()
        {
            Lang next = (Lang)(((int)curLang + 1) % 3);
            LanguageSetting.Value = next == Lang.English ? LangSetting.English
                : next == Lang.Russian ? LangSetting.Russian : LangSetting.Ukrainian;
        }

        private static string Tx(Lang lang, string key, params object[] args)
        {
            string[] row;
            string text = Tr.TryGetValue(key, out row) ? row[(int)lang] : key;
            return args != null && args.Length > 0 ? string.Format(text, args) : text;
        }

        private static string T(string key, params object[] args)
        {
            return Tx(curLang, key, args);
        }

        private static string StatusText(string st, Lang lang)
        {
            if (string.IsNullOrEmpty(st)) return "";
            int bar = st.IndexOf('|');
            return bar < 0 ? Tx(lang, st) : Tx(lang, st.Substring(0, bar), st.Substring(bar + 1));
        }

        // ------------------------------------------------------------------
        //  Look: dark GOLD palette, rounded frame, left header, badged slots
        // ------------------------------------------------------------------

        private static readonly Color GoldColor = new Color(0.80f, 0.66f, 0.40f);
        private static readonly Color GoldDim = new Color(0.50f, 0.41f, 0.26f);
        private static readonly Color TextColor = new Color(0.90f, 0.84f, 0.70f);
        private static readonly Color TextDimColor = new Color(0.62f, 0.57f, 0.47f);
        private static readonly Color GreenColor = new Color(0.50f, 0.88f, 0.52f);
        private static readonly Color RedColor = new Color(0.96f, 0.47f, 0.42f);

        private static GUISkin skin;
        private static GUIStyle windowStyle, cardStyle, slotStyle, slotGoldStyle;
        private static GUIStyle buttonStyle, primaryStyle, dangerStyle, chipOnStyle, flatStyle, cardBtnStyle;
        private static GUIStyle fieldStyle;
        private static GUIStyle greenLabel, redLabel, grayLabel, boldLabel, hintLabel;
        private static GUIStyle headStyle, titleStyle, badgeStyle, badgeShadowStyle, cardTextStyle;
        private static GUIStyle centerLabel;

        private static Texture2D RoundedTex(int size, int radius, Color fill, Color border, float borderWidth)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color[] pix = new Color[size * size];
            float r = radius;
            float c = size - radius;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    float qx = Mathf.Clamp(px, r, c);
                    float qy = Mathf.Clamp(py, r, c);
                    float dist = Mathf.Sqrt((px - qx) * (px - qx) + (py - qy) * (py - qy));
                    float coverage = Mathf.Clamp01(r - dist + 0.5f);
                    float ringCov = Mathf.Clamp01(dist - (r - borderWidth) + 0.5f);
                    Color col = Color.Lerp(fill, border, ringCov);
                    col.a = Mathf.Lerp(fill.a, border.a, ringCov) * coverage;
                    pix[y * size + x] = col;
                }
            }
            tex.SetPixels(pix);
            tex.Apply();
            return tex;
        }

        private static Texture2D Rounded(Color fill, Color border, float bw)
        {
            return RoundedTex(32, 8, fill, border, bw);
        }

        private static GUIStyle MakeButton(Texture2D n, Texture2D h, Texture2D a, Color text, Color hoverText)
        {
            GUIStyle s = new GUIStyle();
            s.normal.background = n; s.hover.background = h; s.active.background = a; s.focused.background = n;
            s.onNormal.background = n; s.onHover.background = h; s.onActive.background = a; s.onFocused.background = n;
            s.normal.textColor = text; s.hover.textColor = hoverText; s.active.textColor = text; s.focused.textColor = text;
            s.onNormal.textColor = text; s.onHover.textColor = hoverText; s.onActive.textColor = text; s.onFocused.textColor = text;
            s.border = new RectOffset(8, 8, 8, 8);
            s.padding = new RectOffset(10, 10, 4, 4);
            s.margin = new RectOffset(3, 3, 3, 3);
            s.alignment = TextAnchor.MiddleCenter;
            s.fontSize = 13;
            s.clipping = TextClipping.Clip;
            s.wordWrap = false;
            s.richText = true;
            return s;
        }

        private static GUIStyle MakeLabel(Color c, int size, bool bold, TextAnchor anchor)
        {
            GUIStyle s = new GUIStyle();
            s.normal.textColor = c;
            s.fontSize = size;
            s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            s.alignment = anchor;
            s.wordWrap = false;
            s.clipping = TextClipping.Clip;
            s.richText = true;
            s.margin = new RectOffset(3, 3, 3, 3);
            s.padding = new RectOffset(2, 2, 2, 2);
            return s;
        }

        private static void EnsureStyles()
        {
            if (skin != null && windowStyle != null && windowStyle.normal.background != null) return;

            Font serif = null;
            try { serif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Palatino Linotype", "Book Antiqua", "Times New Roman" }, 20); }
            catch { }

            // ---- window: dark with a golden 2px rounded frame
            windowStyle = new GUIStyle();
            windowStyle.normal.background = RoundedTex(64, 16, new Color(0.075f, 0.070f, 0.065f, 0.985f), GoldDim, 2f);
            windowStyle.onNormal.background = windowStyle.normal.background;
            windowStyle.border = new RectOffset(16, 16, 16, 16);
            windowStyle.padding = new RectOffset(18, 18, 14, 14);

            // ---- card of a recipe
            cardStyle = new GUIStyle();
            cardStyle.normal.background = Rounded(new Color(0.115f, 0.105f, 0.095f, 1f), new Color(0.27f, 0.23f, 0.17f, 1f), 1f);
            cardStyle.border = new RectOffset(8, 8, 8, 8);
            cardStyle.padding = new RectOffset(10, 10, 8, 8);
            cardStyle.margin = new RectOffset(2, 2, 4, 4);

            // ---- slots
            slotStyle = new GUIStyle();
            slotStyle.normal.background = Rounded(new Color(0.140f, 0.125f, 0.110f, 1f), new Color(0.33f, 0.27f, 0.19f, 1f), 1f);
            slotStyle.border = new RectOffset(8, 8, 8, 8);

            slotGoldStyle = new GUIStyle();
            slotGoldStyle.normal.background = Rounded(new Color(0.160f, 0.140f, 0.110f, 1f), GoldColor, 2f);
            slotGoldStyle.border = new RectOffset(8, 8, 8, 8);

            // ---- buttons
            buttonStyle = MakeButton(
                Rounded(new Color(0.15f, 0.13f, 0.11f, 1f), new Color(0.40f, 0.33f, 0.22f, 1f), 1f),
                Rounded(new Color(0.21f, 0.18f, 0.14f, 1f), GoldColor, 1f),
                Rounded(new Color(0.10f, 0.09f, 0.08f, 1f), GoldColor, 1f),
                TextColor, Color.white);

            primaryStyle = MakeButton(
                Rounded(new Color(0.42f, 0.32f, 0.14f, 1f), GoldColor, 1.5f),
                Rounded(new Color(0.55f, 0.42f, 0.18f, 1f), new Color(1f, 0.85f, 0.5f, 1f), 1.5f),
                Rounded(new Color(0.32f, 0.24f, 0.10f, 1f), GoldColor, 1.5f),
                new Color(1f, 0.93f, 0.75f), Color.white);

            dangerStyle = MakeButton(
                Rounded(new Color(0.17f, 0.11f, 0.10f, 1f), new Color(0.55f, 0.25f, 0.22f, 1f), 1f),
                Rounded(new Color(0.27f, 0.13f, 0.12f, 1f), new Color(0.92f, 0.40f, 0.35f, 1f), 1f),
                Rounded(new Color(0.12f, 0.07f, 0.06f, 1f), new Color(0.92f, 0.40f, 0.35f, 1f), 1f),
                new Color(0.95f, 0.65f, 0.60f), Color.white);

            chipOnStyle = MakeButton(
                Rounded(new Color(0.30f, 0.24f, 0.12f, 1f), GoldColor, 1.5f),
                Rounded(new Color(0.38f, 0.30f, 0.15f, 1f), new Color(1f, 0.85f, 0.5f, 1f), 1.5f),
                Rounded(new Color(0.24f, 0.19f, 0.09f, 1f), GoldColor, 1.5f),
                new Color(1f, 0.92f, 0.72f), Color.white);

            // flat button: nothing behind the text, a barely visible highlight on hover
            Texture2D clear = Rounded(new Color(1f, 1f, 1f, 0f), new Color(1f, 1f, 1f, 0f), 0f);
            Texture2D faintHover = Rounded(new Color(1f, 1f, 1f, 0.06f), new Color(1f, 1f, 1f, 0f), 0f);
            flatStyle = MakeButton(clear, faintHover, faintHover, TextColor, Color.white);
            flatStyle.alignment = TextAnchor.MiddleLeft;
            flatStyle.padding = new RectOffset(8, 8, 2, 2);

            cardBtnStyle = MakeButton(
                Rounded(new Color(0.13f, 0.115f, 0.10f, 1f), new Color(0.30f, 0.25f, 0.18f, 1f), 1f),
                Rounded(new Color(0.20f, 0.17f, 0.13f, 1f), GoldColor, 1.5f),
                Rounded(new Color(0.10f, 0.09f, 0.08f, 1f), GoldColor, 1.5f),
                TextColor, Color.white);
            cardBtnStyle.margin = new RectOffset(0, 0, 0, 0);

            // ---- text field
            fieldStyle = new GUIStyle();
            Texture2D fieldBg = Rounded(new Color(0.06f, 0.055f, 0.05f, 1f), new Color(0.30f, 0.26f, 0.19f, 1f), 1f);
            Texture2D fieldFoc = Rounded(new Color(0.08f, 0.07f, 0.06f, 1f), GoldColor, 1.5f);
            fieldStyle.normal.background = fieldBg;
            fieldStyle.hover.background = fieldBg;
            fieldStyle.focused.background = fieldFoc;
            fieldStyle.onNormal.background = fieldBg;
            fieldStyle.onHover.background = fieldBg;
            fieldStyle.onFocused.background = fieldFoc;
            fieldStyle.normal.textColor = TextColor;
            fieldStyle.hover.textColor = TextColor;
            fieldStyle.focused.textColor = Color.white;
            fieldStyle.onNormal.textColor = TextColor;
            fieldStyle.onHover.textColor = TextColor;
            fieldStyle.onFocused.textColor = Color.white;
            fieldStyle.border = new RectOffset(8, 8, 8, 8);
            fieldStyle.padding = new RectOffset(8, 8, 4, 4);
            fieldStyle.margin = new RectOffset(3, 3, 3, 3);
            fieldStyle.alignment = TextAnchor.MiddleLeft;
            fieldStyle.fontSize = 13;
            fieldStyle.clipping = TextClipping.Clip;
            fieldStyle.fixedHeight = 28f;

            // ---- labels
            grayLabel = MakeLabel(TextDimColor, 13, false, TextAnchor.MiddleLeft);
            greenLabel = MakeLabel(GreenColor, 13, false, TextAnchor.MiddleLeft);
            redLabel = MakeLabel(RedColor, 13, false, TextAnchor.MiddleLeft);
            boldLabel = MakeLabel(TextColor, 14, true, TextAnchor.MiddleLeft);
            centerLabel = MakeLabel(TextDimColor, 18, true, TextAnchor.MiddleCenter);
            hintLabel = MakeLabel(TextDimColor, 12, false, TextAnchor.UpperLeft);
            hintLabel.wordWrap = true;
            headStyle = MakeLabel(GoldColor, 12, false, TextAnchor.MiddleLeft);
            headStyle.margin = new RectOffset(3, 3, 8, 2);
            titleStyle = MakeLabel(GoldColor, 22, false, TextAnchor.MiddleLeft);
            if (serif != null) { headStyle.font = serif; titleStyle.font = serif; }
            badgeStyle = MakeLabel(Color.white, 13, true, TextAnchor.LowerRight);
            badgeShadowStyle = MakeLabel(Color.black, 13, true, TextAnchor.LowerRight);
            cardTextStyle = MakeLabel(TextColor, 13, false, TextAnchor.UpperLeft);

            // ---- skin
            skin = UnityEngine.Object.Instantiate(GUI.skin);
            skin.hideFlags = HideFlags.HideAndDontSave;
            skin.window = windowStyle;
            skin.box = cardStyle;
            skin.button = buttonStyle;
            skin.textField = fieldStyle;
            skin.label = grayLabel;

            skin.scrollView = new GUIStyle();
            Texture2D track = RoundedTex(16, 4, new Color(0.05f, 0.045f, 0.04f, 1f), new Color(0.05f, 0.045f, 0.04f, 1f), 0f);
            Texture2D thumb = RoundedTex(16, 4, GoldDim, GoldDim, 0f);
            GUIStyle vTrack = new GUIStyle(); vTrack.normal.background = track; vTrack.border = new RectOffset(4, 4, 4, 4); vTrack.fixedWidth = 10;
            GUIStyle vThumb = new GUIStyle(); vThumb.normal.background = thumb; vThumb.hover.background = thumb; vThumb.active.background = thumb; vThumb.border = new RectOffset(4, 4, 4, 4); vThumb.fixedWidth = 10;
            GUIStyle none = new GUIStyle(); none.fixedWidth = 0; none.fixedHeight = 0;
            skin.verticalScrollbar = vTrack; skin.verticalScrollbarThumb = vThumb;
            skin.verticalScrollbarUpButton = none; skin.verticalScrollbarDownButton = none;
            GUIStyle hTrack = new GUIStyle(); hTrack.fixedHeight = 0;
            skin.horizontalScrollbar = hTrack; skin.horizontalScrollbarThumb = hTrack;
            skin.horizontalScrollbarLeftButton = none; skin.horizontalScrollbarRightButton = none;
            skin.settings.cursorColor = GoldColor;
            skin.settings.selectionColor = new Color(0.8f, 0.66f, 0.4f, 0.35f);
        }

        // ------------------------------------------------------------------
        //  Drawing: the window itself has no title bar, the hub cross closes it
        // ------------------------------------------------------------------

        private void OnGUI()
        {
            if (!MenuOpen) return;
            EnsureStyles();
            EnsureIndex();

            GUISkin oldSkin = GUI.skin;
            Matrix4x4 oldMatrix = GUI.matrix;
            float s = Mathf.Max(0.1f, UiScale.Value);
            GUI.skin = skin;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            windowRect = GUI.Window(WindowId, windowRect, DrawWindow, "", windowStyle);
            GUI.matrix = oldMatrix;
            GUI.skin = oldSkin;
        }

        private static void DrawWindow(int id)
        {
            if (Event.current.type == EventType.Layout)
            {
                while (pending.Count > 0) pending.Dequeue()();
            }

            GUI.changed = false;
            bool editable = CanEdit();

            GUILayout.BeginVertical();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<", buttonStyle, GUILayout.Width(34f), GUILayout.Height(30f)))
            {
                CloseMenu();
                ModHubAPI.OpenHub();
            }
            GUILayout.Label(T("title"), titleStyle, GUILayout.Height(32f), GUILayout.Width(130f));
            if (GUILayout.Button(T("new_recipe"), buttonStyle, GUILayout.Width(140f), GUILayout.Height(30f)))
                Enqueue(() => { working.Add(new RecipeDef { Expanded = true }); dirty = true; });
            if (GUILayout.Button(T("collapse_all"), buttonStyle, GUILayout.Width(110f), GUILayout.Height(30f)))
                Enqueue(() => { foreach (RecipeDef d in working) d.Expanded = false; });
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("A-", buttonStyle, GUILayout.Width(34f), GUILayout.Height(30f)))
                UiScale.Value = Mathf.Clamp(UiScale.Value - 0.1f, 0.6f, 3f);
            if (GUILayout.Button("A+", buttonStyle, GUILayout.Width(34f), GUILayout.Height(30f)))
                UiScale.Value = Mathf.Clamp(UiScale.Value + 0.1f, 0.6f, 3f);
            string langName = LangName(curLang) + (LanguageSetting.Value == LangSetting.Auto ? " (auto)" : "");
            if (GUILayout.Button(T("lang", langName), buttonStyle, GUILayout.Width(150f), GUILayout.Height(30f)))
                Enqueue(CycleLanguage);
            if (GUILayout.Button(T("revert"), buttonStyle, GUILayout.Width(130f), GUILayout.Height(30f)))
                Enqueue(LoadWorking);
            GUI.enabled = editable;
            if (GUILayout.Button(dirty ? T("save") + " *" : T("save"), primaryStyle, GUILayout.Width(210f), GUILayout.Height(30f)))
                Enqueue(Save);
            GUI.enabled = true;
            if (GUILayout.Button(T("close"), buttonStyle, GUILayout.Width(90f), GUILayout.Height(30f)))
                CloseMenu();
            GUILayout.EndHorizontal();

            if (editable) GUILayout.Label(T("hint_edit"), hintLabel);
            else GUILayout.Label(T("hint_noadmin"), redLabel);

            GUILayout.Space(4f);

            scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
            if (working.Count == 0) GUILayout.Label(T("empty_list"), grayLabel);
            for (int i = 0; i < working.Count; i++) DrawRecipe(i);
            GUILayout.EndScrollView();

            GUILayout.EndVertical();
            if (GUI.changed) dirty = true;
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 46f));
        }

        private static void Save()
        {
            string data = Serialize(working);
            for (int i = 0; i < working.Count; i++) working[i].Saved = i;
            dirty = false;
            if (RecipesData.Value != data) RecipesData.Value = data;
            else Apply();
            BroadcastRecipes(data);
        }

        // ------------------------------------------------------------------
        //  Card of one recipe: a square item slot, a name and an arrow - all clickable
        // ------------------------------------------------------------------

        private static void DrawRecipe(int idx)
        {
            RecipeDef d = working[idx];
            string itemName = Clean(d.Item);

            GUILayout.BeginVertical(cardStyle);

            GUILayout.BeginHorizontal();

            // ON/OFF
            GUILayout.BeginVertical(GUILayout.Width(54f));
            GUILayout.Space(13f);
            d.Enabled = Switch(d.Enabled, 54f);
            GUILayout.EndVertical();

            GUILayout.Space(4f);

            SlotIcon(54f, itemName, d.Amount, d.Expanded);

            string resolved = DisplayFor(itemName);
            string title = itemName.Length > 0 ? (resolved ?? itemName) : T("new_title");
            string sub = StationLabel(d.Station) + "  ·  " + T("level_word") + " " + d.MinLevel + "  ·  " +
                         (d.Expanded ? T("click_collapse") : T("click_edit"));
            string label = "<size=16><b>" + title + "</b></size>\n<color=#9a8f7a>" + sub + "</color>";
            if (GUILayout.Button(label, flatStyle, GUILayout.ExpandWidth(true), GUILayout.Height(54f)))
            {
                bool open = !d.Expanded;
                Enqueue(() => d.Expanded = open);
            }

            string st = d.Saved >= 0 && d.Saved < status.Count ? status[d.Saved] : null;
            string statusText;
            GUIStyle statusStyle;
            if (!d.Enabled)
            {
                statusText = T("stat_off");
                statusStyle = grayLabel;
            }
            else if (st == "OK")
            {
                statusText = T("stat_ok");
                statusStyle = greenLabel;
            }
            else if (st != null)
            {
                statusText = StatusText(st, curLang);
                statusStyle = redLabel;
            }
            else
            {
                statusText = T("stat_unsaved");
                statusStyle = grayLabel;
            }
            GUILayout.Label(statusText, statusStyle, GUILayout.Width(150f), GUILayout.Height(54f));

            int shown = Mathf.Min(d.Ings.Count, 5);
            for (int k = 0; k < shown; k++)
            {
                GUILayout.BeginVertical(GUILayout.Width(46f));
                GUILayout.Space(4f);
                SlotIcon(46f, Clean(d.Ings[k].Name), d.Ings[k].Amount, false);
                GUILayout.EndVertical();
            }
            if (d.Ings.Count > shown)
                GUILayout.Label("+" + (d.Ings.Count - shown), boldLabel, GUILayout.Width(30f), GUILayout.Height(54f));

            GUILayout.EndHorizontal();

            if (d.Expanded)
            {
                GUILayout.Space(6f);

                GUILayout.Label(T("sec_what"), headStyle);
                GUILayout.BeginHorizontal();
                SlotIcon(34f, itemName, 0, false);
                d.Item = NameField("item_" + idx, d.Item, 280f);
                InfoLabel(d.Item);
                GUILayout.Label(T("lbl_amount"), grayLabel, GUILayout.Width(100f), GUILayout.Height(28f));
                d.Amount = IntField("amount_" + idx, d.Amount, 1, 999, 56f);
                GUILayout.EndHorizontal();
                Suggestions("item_" + idx, d.Item, s => d.Item = s);

                GUILayout.Label(T("sec_where"), headStyle);
                GUILayout.BeginHorizontal();
                string canon = CanonStation(d.Station);
                foreach (string[] preset in StationPresets)
                {
                    if (GUILayout.Button(T("st_" + preset[0]), canon == preset[0] ? chipOnStyle : buttonStyle, GUILayout.Height(28f)))
                    {
                        d.Station = preset[0];
                        GUI.changed = true;
                    }
                }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label(T("lbl_custom_station"), grayLabel, GUILayout.Width(170f), GUILayout.Height(28f));
                d.Station = SimpleField("station_" + idx, d.Station, 170f);
                GUILayout.Space(16f);
                GUILayout.Label(T("lbl_level"), grayLabel, GUILayout.Width(115f), GUILayout.Height(28f));
                d.MinLevel = IntField("level_" + idx, d.MinLevel, 1, 10, 44f);
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                if (GUILayout.Button(T("lbl_replace", d.Replace ? T("yes") : T("no")), d.Replace ? chipOnStyle : buttonStyle, GUILayout.Height(28f)))
                {
                    d.Replace = !d.Replace;
                    GUI.changed = true;
                }
                GUILayout.EndHorizontal();

                GUILayout.Label(T("sec_from"), headStyle);
                for (int k = 0; k < d.Ings.Count; k++)
                {
                    Ing g = d.Ings[k];
                    int jdx = k;
                    string key = "ing_" + idx + "_" + jdx;
                    GUILayout.BeginHorizontal();
                    SlotIcon(34f, Clean(g.Name), 0, false);
                    g.Name = NameField(key, g.Name, 250f);
                    InfoLabel(g.Name);
                    GUILayout.Label(T("lbl_pcs"), grayLabel, GUILayout.Width(42f), GUILayout.Height(28f));
                    g.Amount = IntField(key + "_a", g.Amount, 1, 999, 52f);
                    GUILayout.Label(T("lbl_perlevel"), grayLabel, GUILayout.Width(52f), GUILayout.Height(28f));
                    g.PerLevel = IntField(key + "_p", g.PerLevel, 0, 999, 46f);
                    if (GUILayout.Button("X", dangerStyle, GUILayout.Width(30f), GUILayout.Height(28f)))
                        Enqueue(() => { if (jdx < d.Ings.Count) { d.Ings.RemoveAt(jdx); dirty = true; } });
                    GUILayout.EndHorizontal();
                    Suggestions(key, g.Name, s => g.Name = s);
                }
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(T("add_ing"), buttonStyle, GUILayout.Width(130f), GUILayout.Height(28f)))
                    Enqueue(() => { d.Ings.Add(new Ing()); dirty = true; });
                GUILayout.Label(T("hint_perlevel"), grayLabel, GUILayout.Height(28f));
                GUILayout.EndHorizontal();

                GUILayout.Space(6f);
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(T("copy"), buttonStyle, GUILayout.Width(80f), GUILayout.Height(28f)))
                    Enqueue(() => DuplicateRecipe(idx));
                if (GUILayout.Button(T("up"), buttonStyle, GUILayout.Width(80f), GUILayout.Height(28f)))
                    Enqueue(() => MoveRecipe(idx, -1));
                if (GUILayout.Button(T("down"), buttonStyle, GUILayout.Width(80f), GUILayout.Height(28f)))
                    Enqueue(() => MoveRecipe(idx, 1));
                if (GUILayout.Button(T("delete"), dangerStyle, GUILayout.Width(90f), GUILayout.Height(28f)))
                    Enqueue(() => { if (idx < working.Count) { working.RemoveAt(idx); dirty = true; } });
                GUILayout.EndHorizontal();
            }

            GUILayout.EndVertical();
        }

        private static string StationLabel(string station)
        {
            string canon = CanonStation(station);
            foreach (string[] preset in StationPresets) if (preset[0] == canon) return T("st_" + preset[0]);
            return station;
        }

        private static void DuplicateRecipe(int idx)
        {
            if (idx < 0 || idx >= working.Count) return;
            RecipeDef d = working[idx];
            RecipeDef copy = new RecipeDef
            {
                Enabled = d.Enabled,
                Item = d.Item,
                Amount = d.Amount,
                Station = d.Station,
                MinLevel = d.MinLevel,
                Replace = d.Replace,
                Ings = d.Ings.Select(g => new Ing { Name = g.Name, Amount = g.Amount, PerLevel = g.PerLevel }).ToList(),
                Expanded = true,
            };
            working.Insert(idx + 1, copy);
            dirty = true;
        }

        private static void MoveRecipe(int idx, int delta)
        {
            int to = idx + delta;
            if (idx < 0 || idx >= working.Count || to < 0 || to >= working.Count) return;
            RecipeDef d = working[idx];
            working.RemoveAt(idx);
            working.Insert(to, d);
            dirty = true;
        }

        private static ItemEntry EntryFor(string prefab)
        {
            ItemEntry it;
            if (itemByPrefab != null && !string.IsNullOrEmpty(prefab) && itemByPrefab.TryGetValue(prefab, out it)) return it;
            return null;
        }

        private static void DrawIcon(Rect r, Sprite sprite)
        {
            if (sprite == null) return;
            Texture2D tex = sprite.texture;
            if (tex == null) return;
            Rect tr = sprite.textureRect;
            Rect uv = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
            GUI.DrawTextureWithTexCoords(r, tex, uv);
        }

        private static void SlotIcon(float size, string prefab, int count, bool gold)
        {
            Rect r = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            if (Event.current.type != EventType.Repaint) return;
            (gold ? slotGoldStyle : slotStyle).Draw(r, false, false, false, false);
            ItemEntry it = EntryFor(prefab);
            if (it != null && it.Icon != null)
            {
                DrawIcon(new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8), it.Icon);
            }
            else if (!string.IsNullOrEmpty(prefab))
            {
                centerLabel.Draw(r, new GUIContent("?"), false, false, false, false);
            }
            if (count > 1)
            {
                GUIContent badge = new GUIContent(count.ToString());
                badgeShadowStyle.Draw(new Rect(r.x + 1, r.y + 1, r.width - 4, r.height - 2), badge, false, false, false, false);
                badgeStyle.Draw(new Rect(r.x, r.y, r.width - 4, r.height - 2), badge, false, false, false, false);
            }
        }

        private static bool Switch(bool value, float width)
        {
            if (GUILayout.Button(value ? T("on") : T("off"), value ? chipOnStyle : buttonStyle, GUILayout.Width(width), GUILayout.Height(28f)))
            {
                GUI.changed = true;
                return !value;
            }
            return value;
        }

        private static void InfoLabel(string prefab)
        {
            string text = "";
            GUIStyle s = grayLabel;
            string key = Clean(prefab);
            if (key.Length > 0 && itemByPrefab != null)
            {
                string display = DisplayFor(key);
                if (display != null)
                {
                    text = display;
                    s = greenLabel;
                }
                else
                {
                    text = T("no_such_item");
                    s = redLabel;
                }
            }
            GUILayout.Label(text, s, GUILayout.Width(170f), GUILayout.Height(28f));
        }

        private static string NameField(string key, string value, float width)
        {
            string controlName = "f_" + key;
            GUI.SetNextControlName(controlName);
            string text = GUILayout.TextField(value ?? "", 64, GUILayout.Width(width));
            text = Clean(text);
            if (Event.current.type == EventType.Layout && GUI.GetNameOfFocusedControl() == controlName) activeField = controlName;
            return text;
        }

        private static string SimpleField(string key, string value, float width)
        {
            string controlName = "f_" + key;
            GUI.SetNextControlName(controlName);
            string text = GUILayout.TextField(value ?? "", 64, GUILayout.Width(width));
            text = Clean(text);
            if (Event.current.type == EventType.Layout && GUI.GetNameOfFocusedControl() == controlName) activeField = null;
            return text;
        }

        private static int IntField(string key, int value, int min, int max, float width)
        {
            string controlName = "f_" + key;
            bool focused = GUI.GetNameOfFocusedControl() == controlName;
            string show;
            if (!focused || !rawInts.TryGetValue(controlName, out show))
                show = value.ToString();

            GUI.SetNextControlName(controlName);
            string text = GUILayout.TextField(show, 5, GUILayout.Width(width));
            if (Event.current.type == EventType.Layout && focused) activeField = null;

            if (focused)
            {
                rawInts[controlName] = text;
                int parsed;
                if (int.TryParse(text, out parsed)) value = Mathf.Clamp(parsed, min, max);
            }
            else
            {
                rawInts.Remove(controlName);
            }

            return value;
        }

        // Dropdown with pictures and two columns - one click fills the field
        private static void Suggestions(string key, string current, Action<string> setter)
        {
            string controlName = "f_" + key;
            if (Event.current.type == EventType.Layout)
            {
                if (activeField == controlName && !string.IsNullOrEmpty(current))
                {
                    if (suggKey != controlName || suggText != current)
                    {
                        suggKey = controlName;
                        suggText = current;
                        suggList = Query(current);
                    }
                }
                else if (suggKey == controlName)
                {
                    suggKey = null;
                    suggText = null;
                    suggList = new List<ItemEntry>();
                }
            }
            if (suggKey != controlName) return;

            if (suggList.Count == 0)
            {
                GUILayout.Label(T("nothing_found"), grayLabel);
                return;
            }
            if (suggList.Count == 1 && suggList[0].Prefab == suggText) return;

            int count = suggList.Count;
            int cols = 3;
            int rows = (count + cols - 1) / cols;
            GUILayout.Space(2f);
            Rect box = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none, GUILayout.ExpandWidth(true), GUILayout.Height(rows * 50f + 4f));
            float cellW = box.width / cols;

            for (int i = 0; i < count; i++)
            {
                ItemEntry it = suggList[i];
                Rect cell = new Rect(box.x + (i % cols) * cellW + 2f, box.y + (i / cols) * 50f + 2f, cellW - 4f, 46f);
                if (GUI.Button(cell, GUIContent.none, cardBtnStyle))
                {
                    Enqueue(() =>
                    {
                        setter(it.Prefab);
                        dirty = true;
                        activeField = null;
                        suggKey = null;
                        suggText = null;
                        suggList = new List<ItemEntry>();
                        GUI.FocusControl("");
                    });
                }
                if (Event.current.type == EventType.Repaint)
                {
                    slotStyle.Draw(new Rect(cell.x + 5f, cell.y + 5f, 36f, 36f), false, false, false, false);
                    DrawIcon(new Rect(cell.x + 8f, cell.y + 8f, 30f, 30f), it.Icon);
                }
                GUI.Label(new Rect(cell.x + 48f, cell.y + 5f, cell.width - 52f, cell.height - 8f),
                          "<b>" + it.Display + "</b>\n<color=#9a8f7a>" + it.Prefab + "</color>", cardTextStyle);
            }
        }
    }
}
