// Stand-in for Unity's UI, events and event-system modules: only the members the plug-in calls.
// Widgets hold their state and run their listeners; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        /// <summary>
        /// Invoke runs only the listeners added through AddListener; the names in m_persistentCalls
        /// are only counted and returned, never called, whereas Unity's Invoke also runs persistent
        /// listeners.
        /// </summary>
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
        /// <summary>Listeners wired in the editor, by method name; the scene's builder lists them.</summary>
        public readonly List<string> m_persistentCalls = new();
        public int GetPersistentEventCount() => m_persistentCalls.Count;
        public string GetPersistentMethodName(int index) => m_persistentCalls[index];
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg) { foreach (var l in _listeners.ToArray()) l(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public class BaseEventData { }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public GameObject pointerEnter { get; set; }
    }

    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        /// <summary>
        /// Always false in this stub, so no pointer is ever over UI; Unity raycasts the pointer
        /// against the event system's UI.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public CanvasRenderer canvasRenderer { get; } = new();
        /// <summary>
        /// Empty here, whereas Unity marks the graphic's layout, vertices and material for rebuild.
        /// </summary>
        public void SetAllDirty() { }
    }

    public sealed class CanvasRenderer { public bool cull { get; set; } }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite overrideSprite { get => _override ?? sprite; set => _override = value; }
        Sprite _override;
        public Material material { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public Material defaultMaterial { get; } = new Material();
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic { public Texture texture { get; set; } }

    public class Text : MaskableGraphic { public string text { get; set; } = ""; }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public static ColorBlock defaultColorBlock => new() { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.white };
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
        internal override Component CloneFor(GameObject owner) => base.CloneFor(owner);
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
        /// <summary>
        /// Only interactable is checked; Unity's Button also ignores clicks that are not the left
        /// button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { if (interactable) onClick.Invoke(); }
        internal override Component CloneFor(GameObject owner)
        {
            var copy = (Button)base.CloneFor(owner);
            copy.onClick = new ButtonClickedEvent();
            return copy;
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool _isOn;
        public ToggleEvent onValueChanged { get; set; } = new();
        public Graphic graphic { get; set; }
        public ToggleGroup group { get; set; }
        public bool isOn
        {
            get => _isOn;
            set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); }
        }
        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
        public void OnPointerClick(PointerEventData eventData) { if (interactable) isOn = !isOn; }
        internal override Component CloneFor(GameObject owner)
        {
            var copy = (Toggle)base.CloneFor(owner);
            copy.onValueChanged = new ToggleEvent();
            return copy;
        }
    }

    public class ToggleGroup : UIBehaviour { }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float _value;
        public SliderEvent onValueChanged { get; set; } = new();
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public float value
        {
            get => _value;
            set { float v = Clamp(value); if (v == _value) return; _value = v; onValueChanged.Invoke(v); }
        }
        public void SetValueWithoutNotify(float input) => _value = Clamp(input);
        float Clamp(float v)
        {
            v = Mathf.Clamp(v, minValue, maxValue);
            return wholeNumbers ? Mathf.Round(v) : v;
        }
        internal override Component CloneFor(GameObject owner)
        {
            var copy = (Slider)base.CloneFor(owner);
            copy.onValueChanged = new SliderEvent();
            return copy;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        public ScrollEvent onValueChanged { get; set; } = new();
        public Direction direction { get; set; }
        /// <summary>
        /// A plain property here, so setting it runs no listeners, whereas Unity's Scrollbar
        /// invokes onValueChanged when the value changes.
        /// </summary>
        public float value { get; set; }
        public float size { get; set; }
        public RectTransform handleRect { get; set; }
        internal override Component CloneFor(GameObject owner)
        {
            var copy = (Scrollbar)base.CloneFor(owner);
            copy.onValueChanged = new ScrollEvent();
            return copy;
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        /// <summary>
        /// Independent of normalizedPosition in this stub; in Unity both read and write the same
        /// scroll position.
        /// </summary>
        public float verticalNormalizedPosition { get; set; } = 1f;
        public Vector2 normalizedPosition { get; set; }
    }

    public class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }
    public class RectMask2D : UIBehaviour { public RectTransform rectTransform => (RectTransform)transform; }
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
    }
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Both methods are empty, so no layout is computed; Unity recalculates or queues the
        /// layout of the given rect.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
