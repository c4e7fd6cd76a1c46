/*
 * Checks the recipe menu as text drawn by the example engine: buttons appear as "[label]", text
 * fields as "{id: value}" and icons as "(icon:name)" lines. Tests open the menu from the hub, edit
 * cards with Click and Type, then compare Data() with the expected line after saving. Field ids
 * are f_<part>_<card> and f_ing_<card>_<ingredient>, with _a and _p suffixes for the amount and
 * per-level fields, as the edits show.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using ModHub;
using UnityEngine;
using Xunit;
using static CustomRecipes.CustomRecipesPlugin;

namespace Tests
{
    // J7-J12: the menu on screen
    public class MenuTests : GameTest
    {
        [Fact]
        public void Menu_OpensFromTheHub_BlocksInput_AndClosesFourWays()
        {
            // Four ways out: the Close button, the Escape key, closing the hub and the "<" back
            // button. Only "<" must return to the hub screen.
            foreach (string close in new[] { "Close", "Escape", "Close (hub)", "<" })
            {
                OpenMenu();
                Frame();
                // While the menu is open, the player takes no input, the cursor is free, and a
                // block is registered under "customrecipes".
                Assert.False(World.LocalPlayer.m_takingInput);
                Assert.True(Cursor.lockState == CursorLockMode.None && Cursor.visible);
                Assert.Contains("customrecipes", ModHubAPI.InputBlocks);

                if (close == "Escape") EngineLoop.PressKey(KeyCode.Escape);
                else Click(close);
                string screen = Frame();
                Assert.DoesNotContain("RECIPES", screen);
                Assert.Empty(ModHubAPI.InputBlocks);
                Assert.True(World.LocalPlayer.m_takingInput);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.Equal(close == "<", screen.Contains("MOD HUB"));
            }
            // The last round went back to the hub, so the hub is closed here.
            Click("Close hub");
        }

        [Fact]
        public void Cards_EditEveryPart_ClampNumbers_AndMarkSave()
        {
            OpenMenu();
            // A new card marks the save button with "*" for unsaved changes.
            Assert.Contains("[Save and apply *]", Click("+ New recipe"));
            Type("f_item_0", "IronNails");
            // 5000 must save as 999 and level 0 as 1, as the line below shows.
            Type("f_amount_0", "5000");
            Type("f_level_0", "0");
            Click("Workbench");
            // Clicking the NO label turns replace on, so the sixth field saves as 1.
            Click("Remove the original recipes of this item: NO");
            Click("+ Ingredient");
            Type("f_ing_0_0", "Iron");
            Type("f_ing_0_0_p", "2");
            Click("+ Ingredient");
            Type("f_ing_0_1", "Wood");
            Type("f_ing_0_1_a", "4");
            // X on the first ingredient removes Iron along with its per-level 2, leaving Wood:4:0.
            Click("X", 1);
            // ON turns the card off, which saves as a leading 0.
            Click("ON");
            // Copy adds a second card, whose station is then typed as the stonecutter.
            Click("Copy");
            Type("f_station_1", "piece_stonecutter");
            // Up on the second card moves the copy first. Up on the first card then changes
            // nothing.
            Click("Up", 2);
            Click("Up", 1); // the first stays first
            Assert.DoesNotContain("click to collapse", Click("Collapse all"));
            Click("Save and apply *");
            // After the saved line is checked, all cards are still collapsed.
            Assert.Equal("0|IronNails|999|piece_stonecutter|1|1|Wood:4:0#0|IronNails|999|workbench|1|1|Wood:4:0", Data());

            // Clicking the title opens only the stonecutter card. Its Down moves it last, a second
            // Down leaves it there, and Delete removes it, so only the workbench card is saved.
            Click("Iron nails", 1);
            Click("Down", 1);
            Click("Down", 1); // the last stays last
            Click("Delete");
            Click("Save and apply *");
            Assert.Equal("0|IronNails|999|workbench|1|1|Wood:4:0", Data());

            // a card keeps its own status when cards before it go or come
            SetData("1|Nope|1|forge|1|0|Wood:1:0#1|IronNails|1|forge|1|0|Iron:1:0");
            Frame();
            Click("Nope");
            Click("Delete");
            string screen = Click("+ New recipe");
            Assert.DoesNotContain("not found", screen);
            Assert.Contains("]  not saved", screen);
        }

        [Fact]
        public void Find_ListsUpTo12Items_PrefixFirst_AndOneClickFills()
        {
            OpenMenu();
            Click("+ New recipe");
            // Reads item names from the icon lines in the order shown.
            string[] Found(string screen) { return Regex.Matches(screen, @"^\(icon:(\w+)\)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray(); }

            // Case is ignored: lowercase "wood" must find these three items in this order.
            Assert.Equal(new[] { "ArrowWood", "Wood", "FineWood" }, Found(Type("f_item_0", "wood")));
            Assert.Equal(new[] { "IronScrap", "LeatherScraps" }, Found(Type("f_item_0", "Scrap")));
            // A single letter matches many items, and the list stops at 12.
            Assert.Equal(12, Found(Type("f_item_0", "o")).Length);
            Assert.Contains("Nothing found", Type("f_item_0", "zzz"));
            // Text with no match stays in the field, which is marked as no such item.
            Assert.Contains("{f_item_0: zzz}  no such item", Screen());

            Type("f_item_0", "Iro");
            // Clicking a match fills the field with its name and clears the list.
            string screen = Click("Iron");
            Assert.Contains("{f_item_0: Iron}  Iron", screen);
            Assert.Empty(Found(screen));
        }

        [Fact]
        public void Save_WritesTheCleanedLine_AndRevertDropsEdits()
        {
            SetData("1|Iron|1|forge|1|0|Wood:1:0");
            OpenMenu();
            Click("Iron");
            Type("f_amount_0", "3");
            // The edit shows in the field at once. Revert restores the saved 1 and drops the "*"
            // from the save button.
            Assert.DoesNotContain("{f_amount_0: 1}", Screen());
            Assert.Contains("{f_amount_0: 1}", Click("Revert changes"));
            Assert.Contains("[Save and apply]", Screen());

            Type("f_amount_0", "3");
            // The line's separators ",", ":", "|" and "#" must be stripped, so this saves as Coal.
            Type("f_ing_0_0", "Co,a:l|#");
            Click("Save and apply *");
            Assert.Equal("1|Iron|3|forge|1|0|Coal:1:0", Data());
            // Saving also writes the config file and applies the new amount 3.
            Assert.Contains("RecipesData = 1|Iron|3|forge|1|0|Coal:1:0", File.ReadAllText(Path.Combine("BepInEx", "config", "user.valheim.customrecipes.cfg")));
            Assert.Equal(3, Custom().Single().m_amount);
        }

        [Fact]
        public void Language_FollowsTheGame_OrTheButton_InEveryText()
        {
            OpenMenu(); // item names stay as the game gave them when the menu first showed this database
            Click("Close");
            // With Auto, the menu follows the game's language, so a Russian game gives Russian
            // headings and card statuses.
            Entry<LangSetting>("LanguageSetting").Value = LangSetting.Auto;
            Localization.instance.SetLanguage("Russian");
            SetData("1|Nope|1|forge|1|0|Wood:1:0");
            string screen = OpenMenu();
            Assert.Contains("РЕЦЕПТЫ", screen);
            Assert.Contains("предмет 'Nope' не найден", screen);

            // The language button cycles from Auto to Ukrainian to English and stores each choice
            // in the setting.
            Assert.Contains("РЕЦЕПТИ", Click("Язык: Русский (auto)"));
            Assert.Equal(LangSetting.Ukrainian, Entry<LangSetting>("LanguageSetting").Value);
            Assert.Contains("RECIPES", Click("Мова: Українська"));
            Assert.Contains("[Language: English]", Screen());
        }

        [Fact]
        public void Size_FollowsTheButtons_AndTheSetting()
        {
            // The window is 1120x800 at scale 1, and A+ adds 0.1, giving 1232x880. A setting of
            // 0.1 must give 672x480, which is 0.6 times the base.
            Assert.Contains("=== window 1120x800", OpenMenu());
            Assert.Contains("=== window 1232x880", Click("A+"));
            Assert.Equal(1.1f, Entry<float>("UiScale").Value, 3);
            Entry<float>("UiScale").Value = 0.1f;
            Assert.Contains("=== window 672x480", Frame());
        }
    }
}
