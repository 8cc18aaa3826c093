// The stand-in game: one PC's game process. It plays the host's part and no more: the game's start
// (Photon offline with the game's own cloud settings, fonts, the main menu), BepInEx's chainloader,
// Unity's player loop at about 30 frames a second, and typed commands from standard input, one a line:
// screen, click TEXT, type TEXT, key NAME, wait SECONDS, quit. Not the real game.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Standard input reaches the frame loop through a queue filled by a background thread, which adds
/// quit when input ends. Each frame takes at most one command, and none until the time a wait
/// returned has passed; every other command returns 0, so the next one runs a frame later. Click
/// tries a drawn IMGUI button before a menu button, and an exact label before one matched ignoring
/// case; type prefers the open page's first input field over the panel.
/// </summary>
public static class Program
{
    public static volatile bool Quitting;
    static readonly BlockingCollection<string> Commands = new BlockingCollection<string>();

    public static int Main(string[] args)
    {
        string gameRoot = args.Length > 0 ? args[0] : ".";
        var settings = Photon.Pun.PhotonNetwork.PhotonServerSettings.AppSettings;
        settings.AppIdRealtime = "rounds-cloud-app-id";
        settings.UseNameServer = true;
        settings.FixedRegion = "eu";
        Photon.Pun.PhotonNetwork.OfflineMode = true;
        new Font("Arial");
        new Font("MenuFont");
        new TMP_FontAsset("MenuFont SDF");
        var network = new GameObject("NetworkConnectionHandler");
        UnityEngine.Object.DontDestroyOnLoad(network);
        network.AddComponent<NetworkConnectionHandler>();
        PlayerLoop.LoadScene(MainMenuHandler.Build);
        BepInEx.Bootstrap.Chainloader.Start(gameRoot);

        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) Commands.Add(line);
            Commands.Add("quit");
        }) { IsBackground = true }.Start();

        float waitUntil = 0f;
        while (!Quitting)
        {
            if (Time.realtimeSinceStartup >= waitUntil && Commands.TryTake(out var command))
                waitUntil = Run(command.Trim());
            PlayerLoop.RunFrame();
            Thread.Sleep(33);
        }
        PlayerLoop.Quit();
        return 0;
    }

    static float Run(string command)
    {
        int space = command.IndexOf(' ');
        string verb = space < 0 ? command : command.Substring(0, space);
        string arg = space < 0 ? "" : command.Substring(space + 1).Trim();
        switch (verb)
        {
            case "": break;
            case "quit": Quitting = true; break;
            case "wait": return Time.realtimeSinceStartup + float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture);
            case "screen": PrintScreen(); break;
            case "click":
                var button = OnScreen<Button>().FirstOrDefault(b => Label(b.gameObject) == arg)
                    ?? OnScreen<Button>().FirstOrDefault(b => string.Equals(Label(b.gameObject), arg, StringComparison.OrdinalIgnoreCase));
                if (!PlayerLoop.ClickGui(arg))
                {
                    if (button != null) button.onClick.Invoke();
                    else Console.WriteLine("screen: no button '" + arg + "'");
                }
                break;
            case "type":
                var field = OnScreen<TMP_InputField>().FirstOrDefault();
                if (field != null) field.Type(arg);
                else if (!PlayerLoop.TypeGui(arg)) Console.WriteLine("screen: no text field");
                break;
            case "key":
                if (Enum.TryParse<KeyCode>(arg, true, out var key)) PlayerLoop.PressKey(key);
                else Console.WriteLine("screen: no key '" + arg + "'");
                break;
            default: Console.WriteLine("commands: screen, click TEXT, type TEXT, key NAME, wait SECONDS, quit"); break;
        }
        return 0f;
    }

    static GameObject Page() => ListMenu.instance != null && ListMenu.instance.selectedPage != null ? ListMenu.instance.selectedPage.gameObject : null;

    static T[] OnScreen<T>() where T : class => Page()?.GetComponentsInChildren<T>(false) ?? new T[0];

    static string Label(GameObject go) => go.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault()?.text ?? go.name;

    static void PrintScreen()
    {
        var page = Page();
        Console.WriteLine("== menu page: " + (page == null ? "(none)" : page.name));
        if (page != null) PrintItems(page);
        Console.WriteLine("== panel:");
        foreach (var line in PlayerLoop.GuiLines) Console.WriteLine("  " + line);
        Console.WriteLine("== clipboard: " + GUIUtility.systemCopyBuffer);
        Console.WriteLine("== end");
    }

    static void PrintItems(GameObject go)
    {
        if (!go.activeSelf) return;
        if (go.GetComponent<Button>() != null) { Console.WriteLine("  [" + Label(go) + "]"); return; }
        var field = go.GetComponent<TMP_InputField>();
        if (field != null) { Console.WriteLine("  " + field.placeholder + ": [" + field.text + "]"); return; }
        var text = go.GetComponent<TextMeshProUGUI>();
        if (text != null) Console.WriteLine("  " + text.text);
        for (int i = 0; i < go.transform.childCount; i++) PrintItems(go.transform.GetChild(i).gameObject);
    }
}
