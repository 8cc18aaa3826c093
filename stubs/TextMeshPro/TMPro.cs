// Stand-in for TextMeshPro (assembly Unity.TextMeshPro): a text, an input field and a font asset.
// Only what is called; not the real package.
using UnityEngine;
using UnityEngine.Events;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
        public TMP_FontAsset(string name) { this.name = name; }
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
    }

    public class TMP_InputField : MonoBehaviour
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public string placeholder { get; set; } = "";
        public string text { get; set; } = "";

        /// What a player's typing does: the text changes and the field's listeners hear it.
        public void Type(string value)
        {
            text = value;
            onValueChanged.Invoke(value);
        }
    }
}
