/*
 * Drives the plugin through its config entry and checks what ends up in the game's recipe
 * database. Each test writes a recipe line with SetData, which the plugin sees as a setting
 * change, then inspects ObjectDB.instance.m_recipes through Custom(), the captured log or the menu
 * screen. As the assertions show, entries are separated by '#', and each entry holds an enabled
 * flag, item, amount, station, minimum station level, a replace flag and a comma list of
 * ingredient:amount:perLevel. The base constructor resets data, language, scale and discovery
 * before every test, and the last test starts a second process to read a saved config back.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using ModHub;
using UnityEngine;
using Xunit;

namespace Tests
{
    // J1-J6 and the config line read back on the next start
    public class ApplyTests : GameTest
    {
        [Fact]
        public void Load_BindsSettingsInTheConfigFile_AndRegistersTheHubEntry()
        {
            // The path is relative because the fixture made a fresh temp directory the current
            // one, so these are the written defaults before any test changes them.
            string cfg = File.ReadAllText(Path.Combine("BepInEx", "config", "user.valheim.customrecipes.cfg"));
            foreach (string key in new[] { "UiScale = 1", "Language = English", "AutoDiscoverIngredients = true", "RecipesData =" })
                Assert.Contains(key, cfg);
            // Setting 9 reads back as 3, so the scale entry is capped at 3. The base constructor
            // puts it back to 1 for the next test.
            Entry<float>("UiScale").Value = 9f;
            Assert.Equal(3f, Entry<float>("UiScale").Value);

            // The hub must list a Recipes button after one frame. It is closed again so the next
            // test starts from a closed screen.
            ModHubAPI.OpenHub();
            Assert.Contains("[Recipes]", Frame());
            Click("Close hub");
        }

        [Fact]
        public void Apply_MakesGameRecipes_AtAStationOrByHand()
        {
            // Two entries: nails at forge level 2 with two ingredients, the second needing 3 more
            // per level, and resin whose station "none" must give a by-hand recipe with no
            // crafting station.
            SetData("1|IronNails|10|forge|2|0|Iron:1:0,Wood:2:3#1|Resin|2|none|1|0|Wood:1:0");
            Recipe nails = Custom().Single(r => r.m_item.name == "IronNails");
            Assert.Equal(10, nails.m_amount);
            Assert.Equal("forge", nails.m_craftingStation.name);
            Assert.Equal(2, nails.m_minStationLevel);
            // Each requirement is flattened to "name amount perLevel", so order and all three
            // numbers are checked at once. For example, "Wood:2:3" must become "Wood 2 3".
            Assert.Equal(new[] { "Iron 1 0", "Wood 2 3" }, nails.m_resources.Select(q => q.m_resItem.name + " " + q.m_amount + " " + q.m_amountPerLevel));
            Assert.Null(Custom().Single(r => r.m_item.name == "Resin").m_craftingStation);
        }

        [Fact]
        public void Replace_RemovesTheOriginals_UntilUnmarkedDisabledOrDeleted()
        {
            // A sixth field of 1 asks the plugin to remove the game's own recipes for the item.
            const string replace = "1|SwordIron|1|forge|1|1|Iron:5:0";
            // The three follow-ups are replace turned off, the entry disabled by a leading 0, and
            // an empty line. Each must bring back exactly one original, never a duplicate.
            foreach (string after in new[] { "1|SwordIron|1|forge|1|0|Iron:5:0", "0|SwordIron|1|forge|1|1|Iron:5:0", "" })
            {
                SetData(replace);
                // Original recipes are named Recipe_<item>. Custom ones carry the Recipe_Custom_
                // prefix that Custom() filters on.
                Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.name == "Recipe_SwordIron");
                SetData(after);
                Assert.Single(ObjectDB.instance.m_recipes, r => r.name == "Recipe_SwordIron");
            }
        }

        [Fact]
        public void Problems_AreSkippedWithAStatusOnTheCardAndAWarning()
        {
            // Six entries, each with one problem: empty item, unknown item, unknown station,
            // unknown ingredient, empty ingredient list, and a disabled entry. None may produce a
            // recipe, and the warnings reach the console that Log captures.
            string log = Log(() => SetData("1||1|forge|1|0|Wood:1:0#1|Nope|1|forge|1|0|Wood:1:0#1|Iron|1|sawmill|1|0|Wood:1:0" +
                                           "#1|Iron|1|forge|1|0|Nope2:1:0#1|Iron|1|forge|1|0|#0|Iron|1|forge|1|0|Wood:1:0"));
            Assert.Empty(Custom());
            Assert.Contains("Recipe #1: no item selected", log);
            Assert.Contains("item 'Nope' not found", log);
            // The station warning lists the stations the database does have, with the artisan
            // station before the mage table.
            Assert.Matches("station 'sawmill' not found. Available: .*piece_artisanstation.*piece_magetable", log);
            Assert.Contains("ingredient 'Nope2' not found", log);
            Assert.Contains("no ingredients", log);

            // The same problems must show as statuses on their cards. The disabled entry shows
            // "disabled" even though it logs no warning.
            string screen = OpenMenu();
            foreach (string status in new[] { "no item selected", "item 'Nope' not found", "station 'sawmill' not found", "ingredient 'Nope2' not found", "no ingredients", "disabled" })
                Assert.Contains(status, screen);
        }

        [Fact]
        public void Reapply_HasNoDuplicates_AndEachNewDatabaseGetsTheRecipes()
        {
            SetData("1|IronNails|1|forge|1|0|Iron:1:0#1|Resin|1|forge|1|0|Wood:1:0");
            OpenMenu();
            // Saving the unchanged line applies it again. A count of 2 shows the earlier custom
            // recipes were replaced, not added to.
            Click("Save and apply"); // the same line: applied again
            Assert.Equal(2, Custom().Count);
            // LoadDb makes a new database, and the recipes must be added to it as well.
            World.LoadDb();
            Assert.Equal(2, Custom().Count);

            // the game's copy from another database
            GameObject prefab = new GameObject("_GamePrefab");
            // The source stays inactive, as a game prefab would. The active copy filled by
            // CopyOtherDB must still end up with the two custom recipes.
            prefab.SetActive(false);
            ObjectDB source = prefab.AddComponent<ObjectDB>();
            source.m_items.AddRange(ObjectDB.instance.m_items);
            ObjectDB copy = new GameObject("_GameMain").AddComponent<ObjectDB>();
            copy.CopyOtherDB(source);
            Assert.Equal(2, Custom().Count);

            // data that came while the database was empty is applied by the poll once it has items
            ObjectDB late = new GameObject("_GameMain").AddComponent<ObjectDB>();
            // This database has no items yet, so the line cannot be applied and m_recipes stays
            // empty.
            SetData("1|IronNails|1|forge|1|0|Iron:1:0");
            Assert.Empty(late.m_recipes);
            late.m_items.AddRange(source.m_items);
            // Half a second of frames lets the plugin's poll see the items and apply. The LoadDb
            // after it restores a normal database for later tests.
            Frame(0.5f);
            Assert.Single(Custom());
            World.LoadDb();
        }

        [Fact]
        public void Discover_MakesIngredientsKnown_OnApplyAndOnSpawn_OnlyWhenOn()
        {
            Player player = World.LocalPlayer;
            // Iron is made unknown and discovery is off, so the apply must leave iron unknown and
            // keep the recipe off the crafting list.
            player.m_knownMaterial.Remove("$item_iron");
            Entry<bool>("AutoDiscover").Value = false;
            SetData("1|IronNails|1|forge|1|0|Iron:1:0");
            Assert.DoesNotContain("$item_iron", player.m_knownMaterial);
            Assert.DoesNotContain(Custom()[0], InventoryGui.instance.m_availableRecipes);

            Entry<bool>("AutoDiscover").Value = true;
            // Turning discovery on does nothing by itself. The spawn hook makes the ingredients
            // known and lists the recipe as available.
            player.OnSpawned();
            Assert.Contains("$item_iron", player.m_knownMaterial);
            Assert.Contains(Custom()[0], InventoryGui.instance.m_availableRecipes);

            player.m_knownMaterial.Remove("$item_iron");
            // The amount changes from 1 to 2, so the line differs and a real apply runs. This time
            // the apply itself marks iron known.
            SetData("1|IronNails|2|forge|1|0|Iron:1:0");
            Assert.Contains("$item_iron", player.m_knownMaterial);
        }

        [Fact]
        public void Parse_SkipsShortEntries_ClampsNumbers_AndReadsStationNames()
        {
            // The first entry has only three fields and is skipped. The second uses 5000, 99, 0
            // and -3, which must clamp to 999, 10, 1 and 0. "hand" and "inventory" both mean no
            // station, and "artisantable" must resolve to piece_artisanstation.
            SetData("1|Iron|1#1|Iron|5000|hand|99|0|Wood:0:-3#1|Resin|1|inventory|1|0|Wood:1:0#1|Coal|1|artisantable|1|0|Wood:1:0");
            Recipe iron = Custom().Single(r => r.m_item.name == "Iron");
            Assert.Equal(new[] { 999, 10, 1, 0 }, new[] { iron.m_amount, iron.m_minStationLevel, iron.m_resources[0].m_amount, iron.m_resources[0].m_amountPerLevel });
            Assert.Null(iron.m_craftingStation);
            Assert.Null(Custom().Single(r => r.m_item.name == "Resin").m_craftingStation);
            Assert.Equal("piece_artisanstation", Custom().Single(r => r.m_item.name == "Coal").m_craftingStation.name);
        }

        [Fact]
        public void NextStart_LoadsTheSavedLineAgain()
        {
            // A fresh directory means the child process reads only the config written here.
            string dir = Directory.CreateTempSubdirectory("customrecipes-start").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "user.valheim.customrecipes.cfg"),
                "[Recipes]\nRecipesData = 1|IronNails|7|forge|1|0|Iron:1:0\n");
            // The example's assembly is run as its own program with dotnet, and the working
            // directory lets it find this config.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + typeof(World).Assembly.Location + "\"")
                { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process p = Process.Start(start))
            {
                // The commands go in on standard input: list the recipes, then quit. ReadToEnd
                // returns once the child closes its output, and only then is the exit awaited.
                p.StandardInput.WriteLine("recipes");
                p.StandardInput.WriteLine("quit");
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The amount 7 from the saved line must appear in the listing.
                Assert.Contains("IronNails x7 at forge level 1: Iron 1  [known]", output);
            }
        }
    }
}
