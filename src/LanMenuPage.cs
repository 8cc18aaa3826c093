using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RoundsLanPhoton;

/// Puts the LAN page on the game's own main menu, next to the F8 panel.
///
/// UnboundLib's MenuHandler.CreateMenu(name, onOpen, parent, out GameObject button, ...) creates
/// both the page and a button on the main menu that opens it. The handler and its widget
/// functions are bound by name through reflection, the same way the Photon calls go through
/// PhotonReflection.
internal static class LanMenuPage
{
    /// <summary>
    /// Used both as the page title handed to CreateMenu and in the log line, so the two always
    /// match.
    /// </summary>
    const string PageName = "LAN";
    static bool _installed;
    static bool _built;
    static GameObject _page;
    static object _statusText;
    static Type _menuHandler;
    static Type _unityAction;
    static object _hostText;

    /// <summary>
    /// The null check matters: a destroyed Unity object compares equal to null, so a page lost with
    /// a rebuilt menu reads as not installed.
    /// </summary>
    internal static bool Installed => _installed && _page != null;

    /// Starts the coroutine that keeps trying while the main menu is still being built.
    internal static void Install(Plugin host)
    {
        // A failure here is only logged; the page is then never added during this run.
        try { host.StartCoroutine(InstallRoutine(host)); }
        catch (Exception e) { Plugin.Log.LogWarning($"[LAN] native menu: could not start: {e.Message}"); }
    }

    static IEnumerator InstallRoutine(Plugin host)
    {
        // Counts attempts failed in a row and resets on success. At 0.5 s per attempt, 240
        // failures is about two minutes.
        int failures = 0; bool gaveUp = false;
        while (true)
        {
            // Runs for as long as the game does: when the menu is rebuilt the page is gone,
            // so it is added again.
            if (!Installed)
            {
                if (_installed) Plugin.Log.LogInfo("[LAN] native menu: the menu was rebuilt, adding LAN again");
                // Every cached widget belongs to the lost page. Clearing _built lets OnOpen fill
                // the new page, and clearing the texts stops writes to destroyed objects.
                _installed = false; _built = false; _page = null; _statusText = null; _hostText = null;
                bool ok = false;
                try { ok = TryInstall(); }
                catch (Exception e)
                {
                    // Reflection's Invoke wraps anything thrown inside CreateMenu, so it is
                    // unwrapped to log the real exception type.
                    var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    // Only the first three failures are logged, so up to 240 retries do not flood
                    // the log.
                    if (failures < 3) Plugin.Log.LogInfo($"[LAN] native menu: not ready yet ({inner.GetType().Name})");
                }
                // The exact comparison fires once when the count reaches 240. gaveUp keeps
                // NativeMenuUnavailable from being called again if the counter resets and climbs a
                // second time.
                if (ok) failures = 0; else if (++failures == 240 && !gaveUp)
                {
                    gaveUp = true;
                    Plugin.Log.LogInfo("[LAN] native menu: main menu not found, the F8 panel is still available");
                    host.NativeMenuUnavailable();
                }
            }
            else if (_built) RefreshHostLine();
            // Realtime seconds keep the loop running while Time.timeScale is 0. It polls every 0.5
            // s while searching and every 1 s once installed.
            yield return new WaitForSecondsRealtime((_installed) ? 1f : 0.5f);
        }
    }

    /// The one live line of the page: whether this PC hosts, or a host was heard on the network.
    static void RefreshHostLine()
    {
        var d = Plugin.Instance != null ? Plugin.Instance.Discovery : null;
        string line;
        // Hosting takes precedence over beacons heard from others.
        if (d != null && d.IsBeacon) line = "YOU ARE HOSTING. FRIENDS FIND " + LocalServer.BestLanAddress() + " BY THEMSELVES";
        else if (d != null && d.BeaconsHeard > 0 && (DateTime.UtcNow - d.LastSeenUtc).TotalSeconds < 20)
            line = "HOST FOUND ON YOUR NETWORK: " + d.LastAddress;
        else line = "NO HOST FOUND YET. ONE PC PRESSES HOST, THE OTHERS JOIN";
        // Does nothing until OnOpen has created the line.
        SetText(_hostText, line);
    }

    static bool TryInstall()
    {
        // Null while UnboundLib is not loaded; returning false makes the loop try again.
        _menuHandler = PhotonReflection.FindType("UnboundLib.Utils.UI.MenuHandler");
        if (_menuHandler == null) return false;
        var anchor = FindMainPage();
        if (anchor == null) return false;

        MethodInfo create = null;
        foreach (var m in _menuHandler.GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            if (m.Name != "CreateMenu") continue;
            var ps = m.GetParameters();
            // The overload is picked by shape: ten parameters, with the fourth by-ref (the out
            // button).
            if (ps.Length == 10 && ps[3].ParameterType.IsByRef) { create = m; break; }
        }
        if (create == null) { Plugin.Log.LogWarning("[LAN] native menu: CreateMenu signature not found"); return false; }

        // OnOpen is bound to whatever delegate type this overload declares for its open handler.
        _unityAction = create.GetParameters()[1].ParameterType;
        // The open handler has to be a delegate type; refuse anything else.
        if (!typeof(Delegate).IsAssignableFrom(_unityAction.BaseType) &&
            !typeof(MulticastDelegate).IsAssignableFrom(_unityAction))
        { Plugin.Log.LogWarning($"[LAN] native menu: unexpected action type {_unityAction}"); return false; }

        var handle = Delegate.CreateDelegate(_unityAction,
            typeof(LanMenuPage).GetMethod(nameof(OnOpen), BindingFlags.NonPublic | BindingFlags.Static));
        // The order follows the ten parameters: name, open handler, parent, then the out button
        // slot, which goes in as null and is filled by the call.
        var args = new object[] { PageName, handle, anchor, null, 50, true, true, null, true, 2 };
        _page = (GameObject)create.Invoke(null, args);
        // No page means the loop retries.
        if (_page == null) return false;
        _installed = true;

        // Invoke copies out parameters back into args, so args[3] holds the button after the call.
        var button = args.Length > 3 ? args[3] as GameObject : null;
        string order = "(button not returned)";
        // Diagnostic only: lists the active siblings of the new button.
        if (button != null && button.transform.parent != null)
        {
            var parent = button.transform.parent;
            var names = new List<string>();
            for (int k = 0; k < parent.childCount; k++)
                if (parent.GetChild(k).gameObject.activeSelf) names.Add(parent.GetChild(k).name);
            order = PathOf(parent) + " [" + string.Join(", ", names.ToArray()) + "]";
        }
        Plugin.Log.LogInfo($"[LAN] native menu: added the '{PageName}' page under {PathOf(anchor.transform)}, button order {order}");
        return true;
    }

    /// The game's own "Main" page, at Canvas/ListSelector/Main under MainMenuHandler.
    static GameObject FindMainPage()
    {
        var mm = PhotonReflection.FindType("MainMenuHandler");
        if (mm != null)
        {
            // Null before the main menu exists, which sends the lookup to the fallback.
            var inst = PhotonReflection.GetStatic(mm, "instance") as Component;
            if (inst != null)
            {
                // Transform.Find walks this name path. Any renamed level returns null.
                var tr = inst.transform.Find("Canvas/ListSelector/Main");
                if (tr != null) return tr.gameObject;
            }
        }
        // Fallback: the "Main" ListMenuPage of the main menu scene.
        var pageType = PhotonReflection.FindType("ListMenuPage");
        if (pageType == null) return null;
        try
        {
            // FindObjectsOfType skips inactive objects, so a hidden main page is not found here.
            foreach (var o in UnityEngine.Object.FindObjectsOfType(pageType))
            {
                var c = o as Component;
                if (c == null || c.gameObject.name != "Main") continue;
                // The path check keeps other pages named Main from matching.
                if (PathOf(c.transform).Contains("UI_MainMenu/Canvas/ListSelector/Main")) return c.gameObject;
            }
        }
        catch { }
        return null;
    }

    static string PathOf(Transform t)
    {
        string p = t.name;
        // Example: Main under ListSelector under Canvas gives "Canvas/ListSelector/Main".
        for (var c = t.parent; c != null; c = c.parent) p = c.name + "/" + p;
        return p;
    }

    /// Visible entries of the page's Group/Grid/Scroll View/Viewport/Content, in order.
    static string ButtonOrder(GameObject page)
    {
        try
        {
            var content = page.transform.Find("Group/Grid/Scroll View/Viewport/Content");
            if (content == null) return "(no content)";
            var names = new List<string>();
            for (int k = 0; k < content.childCount; k++)
            {
                var ch = content.GetChild(k);
                if (ch.gameObject.activeSelf) names.Add(ch.name);
            }
            return string.Join(", ", names.ToArray());
        }
        catch (Exception e) { return "(" + e.Message + ")"; }
    }

    /// Opens the page from code the way the game does: the ListMenuPage component on the page
    /// object, then ListMenu.OpenPage.
    internal static bool OpenForTest()
    {
        if (!Installed) return false;
        try
        {
            var pageType = PhotonReflection.FindType("ListMenuPage");
            var menuType = PhotonReflection.FindType("ListMenu");
            var comp = _page.GetComponent(pageType);
            var inst = PhotonReflection.GetStatic(menuType, "instance");
            menuType.GetMethod("OpenPage", BindingFlags.Public | BindingFlags.Instance).Invoke(inst, new object[] { comp });
            // Called directly as well; it returns at once if the page is already built.
            OnOpen();
            Plugin.Log.LogInfo($"[LAN] native menu: LAN page opened for the test, page order: {PageOrder()}");
            return true;
        }
        catch (Exception e)
        {
            var inner = e.InnerException ?? e;
            Plugin.Log.LogWarning($"[LAN] native menu: test open failed: {inner.Message}");
            return false;
        }
    }

    static string PageOrder() => _page == null ? "(none)" : ButtonOrder(_page);

    /// Runs when the player opens the page and fills it in the first time.
    static void OnOpen()
    {
        // Fills the page once per page instance. Reopening only shows it again, until a menu
        // rebuild clears _built.
        if (_built || _page == null) return;
        // Set before building, so a build that throws halfway stays partial until the next menu
        // rebuild.
        _built = true;
        try
        {
            _hostText = CreateText("", 34, upper: true);
            RefreshHostLine();
            CreateInputField("ROOM NAME", 50, new Action<string>(OnRoomNameChanged), Plugin.LanRoomName);
            CreateButton("HOST", new Action(HostClicked));
            CreateButton("JOIN", new Action(JoinClicked));
            CreateButton("LEAVE", new Action(LeaveClicked));
            // Before any host or join, the hint is shown. Afterwards the last status is shown.
            _statusText = CreateText(_status == "not connected" ? "SAME ROOM NAME ON EVERY PC" : _status, 30, upper: true);
            Plugin.Log.LogInfo("[LAN] native menu: LAN page built");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[LAN] native menu: building the page failed: {e.Message}"); }
    }

    static void HostClicked() => Connect(true);
    static void JoinClicked() => Connect(false);

    static void LeaveClicked()
    {
        // LanBusy is shared with HOST and JOIN, so LEAVE is ignored while either is running.
        if (Plugin.LanBusy) { Plugin.Log.LogInfo("[LAN] native menu: ignored LEAVE, still working"); return; }
        SetStatus("leaving ...");
        if (Plugin.Instance != null) Plugin.Instance.LeaveLan();
    }

    static void Connect(bool host)
    {
        if (Plugin.LanBusy) { Plugin.Log.LogInfo("[LAN] native menu: ignored a click, still working"); return; }
        // Set before the call, so a second click during Host or Join is ignored.
        Plugin.LanBusy = true;
        SetStatus((host ? "hosting" : "joining") + " ...");
        LanRooms.Report done = (ok, msg) =>
        {
            // A null ok is a progress report and keeps LanBusy set. True or false ends the
            // operation. Example: (false, "timeout") clears LanBusy and shows "FAILED: timeout".
            Plugin.LanBusy = ok == null;
            SetStatus((ok == null ? msg : (ok.Value ? "OK: " : "FAILED: ") + msg));
            Plugin.Log.LogInfo($"[LAN] native menu: {(host ? "host" : "join")} -> {Plugin.LanStatus}");
        };
        if (host) LanRooms.Host(Plugin.LanRoomName, done);
        else LanRooms.Join(Plugin.LanRoomName, done);
    }

    /// <summary>
    /// An empty value keeps the previous room name, so clearing the field does not blank it.
    /// </summary>
    static void OnRoomNameChanged(string value) { if (!string.IsNullOrEmpty(value)) Plugin.LanRoomName = value; }

    /// Shows the result on the page too, the same string the F8 panel shows, and keeps it
    /// so the next build of this page shows it first.
    static string _status = "not connected";
    static void SetStatus(string s)
    {
        _status = s;
        Plugin.LanStatus = s;
        SetText(_statusText, s);
    }
    static void SetText(object tmp, string s)
    {
        // Before the page is built there is no text object. _status still holds the value for
        // OnOpen to show.
        if (tmp == null) return;
        try { var p = tmp.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance); if (p != null) p.SetValue(tmp, s, null); }
        catch { }
    }

    /// Returns the text object CreateText hands back through its out parameter, so the
    /// line can be written to later.
    static object CreateText(string text, int fontSize, bool upper)
    {
        MethodInfo mi = null;
        foreach (var m in _menuHandler.GetMethods(BindingFlags.Public | BindingFlags.Static))
            if (m.Name == "CreateText") { mi = m; break; }
        if (mi == null) return null;
        // Index 2 is the out slot for the text object. Entries beyond the method's parameter count
        // are dropped.
        var args = BuildArgs(mi, new object[] { text, _page, null, fontSize, upper, null, null, null, null });
        mi.Invoke(null, args);
        return args.Length > 2 ? args[2] : null;
    }

    static GameObject CreateInputField(string placeholder, int fontSize, Action<string> onChanged, string initial)
    {
        MethodInfo mi = null;
        foreach (var m in _menuHandler.GetMethods(BindingFlags.Public | BindingFlags.Static))
            if (m.Name == "CreateInputField") { mi = m; break; }
        if (mi == null) return null;
        // The change callback's delegate type is read from the method itself.
        var p = mi.GetParameters()[3];
        // false makes a failed bind return null instead of throwing.
        Delegate bridged = Delegate.CreateDelegate(p.ParameterType, onChanged.Target, onChanged.Method, false);
        if (bridged == null)
            bridged = Delegate.CreateDelegate(p.ParameterType, typeof(LanMenuPage).GetMethod(nameof(OnRoomNameChanged), BindingFlags.NonPublic | BindingFlags.Static));
        var go = (GameObject)mi.Invoke(null, new object[] { placeholder, fontSize, _page, bridged });
        // The room name is the join key between PCs, so the field starts with the current one.
        if (go != null && !string.IsNullOrEmpty(initial))
        {
            try
            {
                foreach (var c in go.GetComponentsInChildren<Component>(true))
                {
                    // Matched by type name, and only the first input field is set.
                    if (c == null || c.GetType().Name != "TMP_InputField") continue;
                    var tp = c.GetType().GetProperty("text");
                    if (tp != null) tp.SetValue(c, initial, null);
                    break;
                }
            }
            catch { }
        }
        return go;
    }

    static GameObject CreateButton(string label, Action onClick)
    {
        MethodInfo mi = null;
        foreach (var m in _menuHandler.GetMethods(BindingFlags.Public | BindingFlags.Static))
            if (m.Name == "CreateButton") { mi = m; break; }
        if (mi == null) return null;
        // The third parameter is the click action. A null result means no button is created.
        var bridged = Delegate.CreateDelegate(mi.GetParameters()[2].ParameterType, onClick.Target, onClick.Method, false);
        if (bridged == null) return null;
        var args = BuildArgs(mi, new object[] { label, _page, bridged, 50, true, null, null, null, null });
        return (GameObject)mi.Invoke(null, args);
    }

    /// Parameters that are not provided take their defaults through Type.Missing.
    static object[] BuildArgs(MethodInfo mi, object[] provided)
    {
        var ps = mi.GetParameters();
        var args = new object[ps.Length];
        // Example: nine provided values for eleven parameters leave the last two as Type.Missing,
        // so they take their defaults.
        for (int k = 0; k < ps.Length; k++) args[k] = k < provided.Length ? provided[k] : Type.Missing;
        return args;
    }
}
