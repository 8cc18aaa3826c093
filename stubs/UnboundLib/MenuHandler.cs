// Stand-in for UnboundLib (assembly UnboundLib), the mod library players install beside the plugin:
// its MenuHandler, which adds pages and widgets to the game's menu. Only what is called; not the real mod.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnboundLib.Utils.UI
{
    public static class MenuHandler
    {
        /// A new page beside the parent page, and a button on the parent page that opens it.
        public static GameObject CreateMenu(string text, UnityAction onClickAction, GameObject parentForMenu, out GameObject button,
            int size = 50, bool forceUpper = true, bool setBarHeight = true, GameObject pageParent = null, bool setBackButton = true, int siblingIndex = -1)
        {
            // The size and fontSize arguments of these helpers are ignored in this stub, while
            // UnboundLib uses them as the font size of the text it creates.
            var page = ListMenuPage.Create(text, pageParent != null ? pageParent.transform : parentForMenu.transform.parent);
            var pageComponent = page.GetComponent<ListMenuPage>();
            button = ListMenuButton.Create(ListMenuPage.ContentOf(parentForMenu), forceUpper ? text.ToUpperInvariant() : text);
            if (siblingIndex >= 0) button.transform.SetSiblingIndex(siblingIndex);
            button.GetComponent<Button>().onClick.AddListener(() =>
            {
                ListMenu.instance.OpenPage(pageComponent);
                onClickAction?.Invoke();
            });
            if (setBackButton)
            {
                var back = ListMenuButton.Create(page.transform, "BACK");
                back.GetComponent<Button>().onClick.AddListener(() => ListMenu.instance.OpenPage(parentForMenu.GetComponent<ListMenuPage>()));
            }
            return page;
        }

        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uiText, int fontSize = 60, bool forceUpper = true)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(ListMenuPage.ContentOf(parent));
            uiText = go.AddComponent<TextMeshProUGUI>();
            uiText.text = forceUpper ? text.ToUpperInvariant() : text;
            uiText.font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault();
            return go;
        }

        public static GameObject CreateInputField(string placeholder, int fontSize, GameObject parent, UnityAction<string> onValueChangedAction)
        {
            var go = new GameObject("InputField");
            go.transform.SetParent(ListMenuPage.ContentOf(parent));
            var field = go.AddComponent<TMP_InputField>();
            field.placeholder = placeholder;
            field.onValueChanged.AddListener(onValueChangedAction);
            return go;
        }

        public static GameObject CreateButton(string text, GameObject parent, UnityAction onClickAction = null, int fontSize = 60, bool forceUpper = true)
        {
            var go = ListMenuButton.Create(ListMenuPage.ContentOf(parent), forceUpper ? text.ToUpperInvariant() : text);
            if (onClickAction != null) go.GetComponent<Button>().onClick.AddListener(onClickAction);
            return go;
        }
    }
}
