/*
 * Shared harness: a collection fixture starts one single-player world in a temp directory, and
 * GameTest, the base of every test class, resets the plugin's settings before each test. GameTest
 * also wraps the example engine's frame loop, clicks, typing and screen text. Settings are reached
 * by reflection on the plugin's private static config fields, so SetData acts as a real config
 * change. Every test class joins the "game" collection, so xUnit shares one fixture and runs them
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using CustomRecipes;
using Example;
using ModHub;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The plugin's state is static, so one world is loaded per run, as the example loads it.
    public class GameFixture
    {
        public GameFixture()
        {
            // The GUID gives each run its own folder. Making it the current directory puts the
            // config file and adminlist there, which the tests read by relative path.
            string dir = Path.Combine(Path.GetTempPath(), "customrecipes-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            // ADMIN_1 is the id the server test gives its admin peer.
            File.WriteAllText("adminlist.txt", "ADMIN_1\n");
            World.Start("single", false);
            // One frame runs first so the plugin finishes starting before any test.
            EngineLoop.RunFrame(0.02f);
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    [Collection("game")]
    public abstract class GameTest
    {
        protected GameTest()
        {
            Localization.instance.SetLanguage("English");
            // Both the game's language and the plugin's own language setting are reset.
            Entry<CustomRecipesPlugin.LangSetting>("LanguageSetting").Value = CustomRecipesPlugin.LangSetting.English;
            Entry<float>("UiScale").Value = 1f;
            GUI.FocusControl("");
            // If the last test left unsaved edits, they are reverted and the menu closed, so each
            // test starts with the menu shut.
            if (Frame().Contains("[Revert changes]"))
            {
                Click("Revert changes");
                Click("Close");
            }
            Entry<bool>("AutoDiscover").Value = true;
            // The data is emptied last, after discovery is back on, so recipes left by the
            // previous test are removed.
            SetData("");
        }

        protected static ConfigEntry<T> Entry<T>(string field)
        {
            // The name must match a private static field exactly. An unknown name makes GetField
            // return null, and the GetValue call then throws.
            return (ConfigEntry<T>)typeof(CustomRecipesPlugin).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        // as an admin writing the config line: the plugin sees SettingChanged
        protected static void SetData(string data) { Entry<string>("RecipesData").Value = data; }
        protected static string Data() { return Entry<string>("RecipesData").Value; }

        protected static string Screen() { return EngineLoop.Screen; }

        protected static string Frame(float seconds = 0.02f)
        {
            EngineLoop.RunFrame(seconds);
            return EngineLoop.Screen;
        }

        protected static string Click(string text, int n = 1)
        {
            // Fails the test with a dump of the screen when the text is absent. n chooses among
            // several matches, counting from 1 as the tests use it.
            Assert.True(EngineLoop.Click(text, n), "no '" + text + "' on the screen:\n" + Screen());
            return Frame();
        }

        protected static string Type(string field, string text)
        {
            Assert.True(EngineLoop.Type(field, text), "no field " + field + " on the screen:\n" + Screen());
            return Frame();
        }

        protected static string OpenMenu()
        {
            ModHubAPI.OpenHub();
            Frame();
            return Click("Recipes");
        }

        protected static List<Recipe> Custom()
        {
            // Custom recipes are recognised only by their Recipe_Custom_ name prefix.
            return ObjectDB.instance.m_recipes.Where(r => r.name.StartsWith("Recipe_Custom_")).ToList();
        }

        protected static string Log(Action action)
        {
            // Console output is restored in finally, even when the action throws, so later output
            // is not lost.
            TextWriter old = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(old); }
            return log.ToString();
        }
    }
}
