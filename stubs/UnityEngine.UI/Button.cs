// Stand-in for Unity's UI package (assembly UnityEngine.UI): a Button with its onClick event.
// Only what is called; not the real package.
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }
}
