// Stand-in for the game's own main menu classes (global namespace, as the plugin looks them up),
// built in code: ListMenu, its pages and buttons, and the main menu. Not the real game.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ListMenu : MonoBehaviour
{
    public static ListMenu instance;
    public ListMenuPage selectedPage;

    void Awake() { instance = this; }

    public void OpenPage(ListMenuPage page)
    {
        if (selectedPage != null) selectedPage.gameObject.SetActive(false);
        selectedPage = page;
        page.gameObject.SetActive(true);
    }
}

public class ListMenuPage : MonoBehaviour
{
    public const string ContentPath = "Group/Grid/Scroll View/Viewport/Content";

    /// A page as the menu holds it: hidden until opened, its items under Group/Grid/Scroll View/Viewport/Content.
    public static GameObject Create(string name, Transform parent)
    {
        var page = new GameObject(name);
        page.transform.SetParent(parent);
        page.AddComponent<ListMenuPage>();
        var at = page.transform;
        foreach (var part in ContentPath.Split('/'))
        {
            var child = new GameObject(part);
            child.transform.SetParent(at);
            at = child.transform;
        }
        page.SetActive(false);
        return page;
    }

    public static Transform ContentOf(GameObject page) => page.transform.Find(ContentPath) ?? page.transform;
}

public class ListMenuButton : MonoBehaviour
{
    public TextMeshProUGUI text;

    /// A menu button: a UI Button and its label.
    public static GameObject Create(Transform parent, string label)
    {
        var go = new GameObject(label);
        go.transform.SetParent(parent);
        go.AddComponent<Button>();
        var item = go.AddComponent<ListMenuButton>();
        var textObject = new GameObject("Text");
        textObject.transform.SetParent(go.transform);
        item.text = textObject.AddComponent<TextMeshProUGUI>();
        item.text.text = label;
        item.text.font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault();
        return go;
    }
}

public class MainMenuHandler : MonoBehaviour
{
    public static MainMenuHandler instance;

    void Awake() { instance = this; }

    /// The main menu scene: UI_MainMenu/Canvas/ListSelector/Main with ONLINE, LOCAL and QUIT.
    public static void Build()
    {
        var root = new GameObject("UI_MainMenu");
        var handler = root.AddComponent<MainMenuHandler>();
        var canvas = new GameObject("Canvas");
        canvas.transform.SetParent(root.transform);
        var selector = new GameObject("ListSelector");
        selector.transform.SetParent(canvas.transform);
        var menu = selector.AddComponent<ListMenu>();
        var offline = new GameObject("SetOfflineMode").AddComponent<SetOfflineMode>();

        var main = ListMenuPage.Create("Main", selector.transform);
        var content = ListMenuPage.ContentOf(main);
        ListMenuButton.Create(content, "ONLINE").GetComponent<Button>().onClick.AddPersistentListener(handler, nameof(Online));
        ListMenuButton.Create(content, "LOCAL").GetComponent<Button>().onClick.AddPersistentListener(offline, nameof(SetOfflineMode.SetOffline));
        ListMenuButton.Create(content, "QUIT").GetComponent<Button>().onClick.AddPersistentListener(handler, nameof(Quit));
        menu.OpenPage(main.GetComponent<ListMenuPage>());
    }

    public void Online()
    {
        Debug.Log("ONLINE: connecting with the game's Photon settings");
        Photon.Pun.PhotonNetwork.OfflineMode = false;
        Photon.Pun.PhotonNetwork.ConnectUsingSettings();
    }

    public void Quit() { Program.Quitting = true; }
}

/// The game's offline switch, a scene object.
public class SetOfflineMode : MonoBehaviour
{
    public void SetOffline()
    {
        if (Photon.Pun.PhotonNetwork.IsConnected && !Photon.Pun.PhotonNetwork.OfflineMode) Photon.Pun.PhotonNetwork.Disconnect();
        Photon.Pun.PhotonNetwork.OfflineMode = true;
        Debug.Log("SetOfflineMode: the game is offline");
    }
}

/// The game's network layer: NetworkRestart leaves the room, disconnects and reloads the scene.
public class NetworkConnectionHandler : MonoBehaviour
{
    public static NetworkConnectionHandler instance;

    void Awake() { instance = this; }

    public void NetworkRestart()
    {
        Debug.Log("NetworkConnectionHandler: restarting the network");
        if (Photon.Pun.PhotonNetwork.InRoom) Photon.Pun.PhotonNetwork.LeaveRoom(false);
        Photon.Pun.PhotonNetwork.Disconnect();
        Invoke(nameof(Reload), 0.5f);
    }

    void Reload() { PlayerLoop.LoadScene(MainMenuHandler.Build); }
}
