// Stands in for the Unity engine: UnityEngine.UI controls (Selectable, Button, InputField typed into from the keyboard, ScrollRect, Scrollbar).
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour, IPointerDownHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// Reads only the flag; Unity also returns false inside a CanvasGroup that disallows
        /// interaction.
        /// </summary>
        public virtual bool IsInteractable() => interactable;

        // A press selects the control.
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // Any button selects the control here; Unity's Selectable returns early unless the
            // left button went down.
            if (IsInteractable() && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
        void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
    }

    public class Scrollbar : Selectable { }

    // Focused while selected: keyboard text goes in, Enter submits a single line, Backspace and Escape work as on a desktop.
    public class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber, Name, EmailAddress }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class EndEditEvent : UnityEvent<string> { }

        string _text = "";
        int _since;
        Keyboard _kb;

        public string text { get => _text; set => Set(value ?? ""); }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public bool shouldHideMobileInput { get; set; }
        public TouchScreenKeyboard touchScreenKeyboard => null;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public bool isFocused => _kb != null;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public EndEditEvent onEndEdit { get; set; } = new EndEditEvent();

        void Set(string v)
        {
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (v == _text) return;
            _text = v;
            if (textComponent != null) textComponent.text = v;
            if (placeholder != null) placeholder.enabled = v.Length == 0;
            onValueChanged.Invoke(v);
        }

        public void ActivateInputField()
        {
            // Focus starts at once here, whereas Unity's InputField only becomes focused at its
            // next update.
            if (!IsActive() || !IsInteractable()) return;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject);
            if (isFocused || (_kb = Keyboard.current) == null) return;
            _since = InputSystem.InputSystem.frame;
            _kb.onTextInput += Typed;
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            _kb.onTextInput -= Typed;
            _kb = null;
            onEndEdit.Invoke(_text);
        }

        public override void OnPointerDown(PointerEventData eventData) { base.OnPointerDown(eventData); ActivateInputField(); }
        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        void OnDisable() => DeactivateInputField();

        void Typed(char c)
        {
            if (char.IsControl(c)) return;
            if (contentType == ContentType.IntegerNumber && !(char.IsDigit(c) || (c == '-' && _text.Length == 0))) return;
            if (contentType == ContentType.EmailAddress && char.IsWhiteSpace(c)) return;
            if (characterLimit > 0 && _text.Length >= characterLimit) return;
            Set(_text + c);
        }

        // Keys pressed in the frame the field was activated belong to whatever activated it.
        void Update()
        {
            if (!isFocused || InputSystem.InputSystem.frame <= _since) return;
            if (_kb.backspaceKey.wasPressedThisFrame && _text.Length > 0) Set(_text.Substring(0, _text.Length - 1));
            // Escape keeps the typed text here; Unity's InputField by default restores the text it
            // held before editing began.
            if (_kb.escapeKey.wasPressedThisFrame) DeactivateInputField();
            else if (_kb.enterKey.wasPressedThisFrame || _kb.numpadEnterKey.wasPressedThisFrame)
            {
                if (lineType == LineType.MultiLineNewline) { Set(_text + "\n"); return; }
                onSubmit.Invoke(_text);
                DeactivateInputField();
            }
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;

        // 1 shows the top of the content, 0 its bottom, as the engine measures it from the content and view bounds.
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0f;
                float hidden = Hidden(out float view, out float low);
                return hidden <= 0.001f ? (view > low + 0.001f ? 1f : 0f) : (view - low) / hidden;
            }
            set
            {
                if (content == null) return;
                float hidden = Hidden(out float view, out float low);
                if (hidden <= 0f && movementType == MovementType.Clamped) value = 1f;
                content.position += new Vector3(0f, view - value * hidden - low, 0f);
            }
        }

        // World heights: how much taller the content is than the view; the bottoms of both.
        float Hidden(out float viewBottom, out float contentBottom)
        {
            var c = new Vector3[4];
            var v = new Vector3[4];
            content.GetWorldCorners(c);
            (viewport != null ? viewport : (RectTransform)transform).GetWorldCorners(v);
            viewBottom = v[0].y;
            contentBottom = c[0].y;
            return (c[1].y - c[0].y) - (v[1].y - v[0].y);
        }
    }
}
