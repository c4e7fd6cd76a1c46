// Stand-in for the ModHub plugin (namespace ModHub), not ModHub itself: it keeps the registered
// entries, opens a hub window that lists them as buttons (a click closes the hub and opens the entry),
// draws the hub's own close button over an open entry, and records which menus block the game's input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ModHub
{
    public static class ModHubAPI
    {
        internal class Entry
        {
            public string Id, Title;
            public int Order;
            public Action Open, Close;
            public Func<bool> IsOpen;
        }

        internal static readonly List<Entry> entries = new List<Entry>();
        internal static bool hubOpen;
        private static HubWindow window;

        /// <summary>Ids of the menus that block the game's input now.</summary>
        public static readonly HashSet<string> InputBlocks = new HashSet<string>();

        public static void Register(string id, string title, Action open, Sprite icon, string iconText, Color32 color,
            string description, int order, string category, Action close, Func<bool> isOpen)
        {
            entries.RemoveAll(e => e.Id == id);
            entries.Add(new Entry { Id = id, Title = title, Order = order, Open = open, Close = close, IsOpen = isOpen });
            if (window == null) window = new GameObject("ModHub").AddComponent<HubWindow>();
        }

        public static void OpenHub() { hubOpen = true; }

        public static void SetInputBlock(string id, bool block)
        {
            if (block) InputBlocks.Add(id);
            else InputBlocks.Remove(id);
        }
    }

    internal class HubWindow : MonoBehaviour
    {
        private void OnGUI()
        {
            if (ModHubAPI.hubOpen)
                GUI.Window(7770000, new Rect(0f, 0f, 400f, 300f), DrawHub, "MOD HUB", GUI.skin.window);
            else if (ModHubAPI.entries.Any(e => e.IsOpen != null && e.IsOpen()))
                GUI.Window(7770001, new Rect(0f, 0f, 40f, 40f), DrawCross, "hub", GUI.skin.window);
        }

        private static void DrawHub(int id)
        {
            foreach (ModHubAPI.Entry e in ModHubAPI.entries.OrderBy(e => e.Order).ToList())
            {
                if (!GUILayout.Button(e.Title, GUI.skin.button)) continue;
                ModHubAPI.hubOpen = false;
                e.Open();
            }
            if (GUILayout.Button("Close hub", GUI.skin.button)) ModHubAPI.hubOpen = false;
        }

        private static void DrawCross(int id)
        {
            foreach (ModHubAPI.Entry e in ModHubAPI.entries.ToList())
                if (e.IsOpen != null && e.IsOpen() && GUILayout.Button("Close (hub)", GUI.skin.button) && e.Close != null) e.Close();
        }
    }
}
