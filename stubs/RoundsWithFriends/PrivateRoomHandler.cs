// Stand-in for the Rounds With Friends mod (a BepInEx plugin players install): its private room page,
// added to the game's menu once the menu is built, with the invite button and its label. Not the real mod.
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RWF
{
    [BepInPlugin("rwf.standin", "Rounds With Friends (stand-in)", "1.0.0")]
    public class RWFMod : BaseUnityPlugin
    {
        void Update()
        {
            if (PrivateRoomHandler.instance == null && MainMenuHandler.instance != null) PrivateRoomHandler.Build(MainMenuHandler.instance.transform.Find("Canvas/ListSelector"));
        }
    }

    public class PrivateRoomHandler : MonoBehaviour
    {
        public static PrivateRoomHandler instance;
        public TextMeshProUGUI inviteText;

        public bool IsOpen => ListMenu.instance != null && ListMenu.instance.selectedPage == GetComponent<ListMenuPage>();

        public void Open() => ListMenu.instance.OpenPage(GetComponent<ListMenuPage>());

        internal static void Build(Transform selector)
        {
            var page = ListMenuPage.Create("PrivateRoom", selector);
            instance = page.AddComponent<PrivateRoomHandler>();
            var invite = ListMenuButton.Create(ListMenuPage.ContentOf(page), "INVITE");
            instance.inviteText = invite.GetComponent<ListMenuButton>().text;
            invite.GetComponent<Button>().onClick.AddListener(() => Debug.Log("RWF: the invite goes through Steam, which is not here"));
            var back = ListMenuButton.Create(page.transform, "BACK");
            back.GetComponent<Button>().onClick.AddListener(() => ListMenu.instance.OpenPage(selector.Find("Main").GetComponent<ListMenuPage>()));
        }
    }
}
