/*
 * Logs a description of the game's list menu for diagnosis. It looks up the ListMenu, ListMenuPage
 * and ListMenuButton types by name, then logs the menu's static instance and four of its members,
 * every loaded button with its hierarchy path, label and onClick wiring, and each page with the
 * buttons under it. All reads go through reflection and are wrapped, so a missing type or member
 * shows up as a placeholder in the log rather than an exception. Resources.FindObjectsOfTypeAll
 * also returns inactive objects, so hidden pages and buttons are included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoundsLanPhoton
{
    /// <summary>
    /// Diagnostic: describe the game's own online menu in the log: its pages, its buttons,
    /// their labels and what each button calls when pressed.
    /// </summary>
    internal static class MenuProbe
    {
        /// <summary>
        /// Caps the child buttons logged under each page; the flat list of buttons has its own cap
        /// of 120.
        /// </summary>
        private const int MaxItemsPerPage = 24;

        internal static void Run()
        {
            try
            {
                Type tMenu = PhotonReflection.FindType("ListMenu");
                Type tPage = PhotonReflection.FindType("ListMenuPage");
                Type tButton = PhotonReflection.FindType("ListMenuButton");

                Plugin.Log.LogInfo("[LAN] menu probe: ListMenu=" + Describe(tMenu)
                    + " ListMenuPage=" + Describe(tPage)
                    + " ListMenuButton=" + Describe(tButton));

                // Stops only when both the page and button types are missing; a missing ListMenu
                // alone still lets the scene scan run.
                if (tPage == null && tButton == null) { Plugin.Log.LogInfo("[LAN] menu probe: no menu types found, nothing to report"); return; }

                object menu = null;
                if (tMenu != null)
                {
                    menu = PhotonReflection.GetStatic(tMenu, "instance");
                    Plugin.Log.LogInfo("[LAN] menu probe: ListMenu.instance = " + (menu == null ? "null" : Name(menu)));
                }

                List<object> pages = FindAll(tPage);
                List<object> buttons = FindAll(tButton);
                Plugin.Log.LogInfo("[LAN] menu probe: pages in scene = " + pages.Count
                    + ", buttons in scene = " + buttons.Count);

                if (menu != null)
                {
                    foreach (string accessor in new[] { "selectedPage", "selectedButton", "menuCanvas", "bar" })
                    {
                        object value = PhotonReflection.Get(menu, accessor, false);
                        Plugin.Log.LogInfo("[LAN]   ListMenu." + accessor + " = " + (value == null ? "null" : Name(value)));
                    }
                }

                // All buttons, with where they sit and what they say.
                int n = 0;
                foreach (object o in buttons)
                {
                    // n++ counts every non-null button, so once 120 have been logged the rest are
                    // skipped; the loop still runs to the end rather than breaking.
                    if (o == null || n++ >= 120) { continue; }
                    Component c = o as Component;
                    Plugin.Log.LogInfo("[LAN]   button '" + Name(o) + "'  path=" + Path(c)
                        + "  label='" + Label(o) + "'" + Wiring(c));
                }
                foreach (object o in pages)
                {
                    if (o == null) { continue; }
                    Component c = o as Component;
                    Plugin.Log.LogInfo("[LAN]   page '" + Name(o) + "'  path=" + Path(c));

                    // The buttons that live under this page, to see the real item list.
                    if (c == null || tButton == null) { continue; }
                    List<object> under = new List<object>();
                    try
                    {
                        // All loaded buttons are searched again for each page, keeping those under
                        // the page's transform. IsChildOf is also true for the page's own
                        // transform.
                        foreach (UnityEngine.Object b in Resources.FindObjectsOfTypeAll(tButton))
                        {
                            Component bc = b as Component;
                            if (bc != null && bc.transform.IsChildOf(c.transform)) { under.Add(bc); }
                        }
                    }
                    catch { }
                    foreach (object b in under.Take(MaxItemsPerPage))
                    {
                        Plugin.Log.LogInfo("[LAN]       child button '" + Name(b) + "' label='" + Label(b) + "'");
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LAN] menu probe failed: " + ex); }
        }

        private static List<object> FindAll(Type t)
        {
            List<object> list = new List<object>();
            if (t == null) { return list; }
            try
            {
                // FindObjectsOfTypeAll can include inactive objects and loaded assets, not just
                // active scene objects.
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(t))
                {
                    if (o != null) { list.Add(o); }
                }
            }
            catch (Exception ex) { Plugin.Log.LogInfo("[LAN] menu probe: FindObjectsOfTypeAll(" + t.Name + ") failed: " + ex.Message); }
            return list;
        }

        private static string Describe(Type t)
        {
            // Shows which assembly defines the type, or NOT FOUND.
            return t == null ? "NOT FOUND" : t.Assembly.GetName().Name;
        }

        private static string Name(object o)
        {
            try
            {
                UnityEngine.Object u = o as UnityEngine.Object;
                // The cast to object skips Unity's overloaded null check, so a destroyed object
                // takes the name branch, throws there, and comes back as "(unnamed)".
                string n = (object)u != null ? u.name : PhotonReflection.Get(o, "name", false) as string;
                return n ?? "(unnamed)";
            }
            catch { return "(unnamed)"; }
        }

        private static string Path(Component c)
        {
            if (c == null) { return "-"; }
            try
            {
                List<string> parts = new List<string>();
                Transform t = c.transform;
                int guard = 0;
                // Names are inserted at the front so the path reads root first, for example
                // Canvas/Menu/Play. The guard stops after 12 levels, so a deeper object loses its
                // topmost ancestors.
                while (t != null && guard++ < 12) { parts.Insert(0, t.name); t = t.parent; }
                return string.Join("/", parts.ToArray());
            }
            catch { return "-"; }
        }

        /// <summary>The visible words of a button, for telling the items apart in the log.</summary>
        private static string Label(object button)
        {
            try
            {
                // Reads the button's text member, then that object's own text string; line breaks
                // become spaces so each button stays on one log line.
                object display = PhotonReflection.Get(button, "text", false);
                if (display != null)
                {
                    string t = PhotonReflection.Get(display, "text", false) as string;
                    if (!string.IsNullOrEmpty(t)) { return t.Replace("\n", " ").Trim(); }
                }
            }
            catch { }
            return "(no text)";
        }

        /// <summary>What a button actually does when pressed: its UI onClick target and method.</summary>
        private static string Wiring(Component c)
        {
            if (c == null) { return ""; }
            try
            {
                // Type.GetType needs the assembly-qualified name here, and returns null if no
                // loaded assembly matches.
                Type tButton = Type.GetType("UnityEngine.UI.Button, UnityEngine.UI");
                if (tButton == null) { return "  [no UnityEngine.UI.Button type]"; }
                Component ui = c.gameObject.GetComponent(tButton);
                if (ui == null) { return "  [no UI Button on this object]"; }
                UnityEngine.Events.UnityEventBase holder = tButton.GetProperty("onClick").GetValue(ui, null) as UnityEngine.Events.UnityEventBase;
                // -1 marks an onClick that could not be read. Only the first four persistent
                // listeners are listed, each as target.method with an empty target part when the
                // target is null; listeners added at run time are not persistent and do not
                // appear.
                int persistent = (object)holder != null ? holder.GetPersistentEventCount() : -1;
                List<string> targets = new List<string>();
                if ((object)holder != null)
                {
                    for (int i = 0; i < persistent && i < 4; i++)
                    {
                        UnityEngine.Object target = holder.GetPersistentTarget(i);
                        string m = holder.GetPersistentMethodName(i);
                        targets.Add(((object)target == null ? "" : target.ToString()) + "." + m);
                    }
                }
                return "  onClick persistent=" + persistent
                    + (targets.Count > 0 ? " targets=[" + string.Join(", ", targets.ToArray()) + "]" : "");
            }
            catch (Exception ex) { return "  [wiring unreadable: " + ex.Message + "]"; }
        }
    }
}
