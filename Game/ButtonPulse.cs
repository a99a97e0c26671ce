using UnityEngine;
using UnityEngine.UI;

// Gently pulses a button so the player can see it is waiting for them
// (the dice's "+3", the start circle). Scale-only.
public class ButtonPulse : MonoBehaviour
{
    public bool Active;
    private float _t;
    private Vector3 _base = Vector3.one;
    private bool _hasBase;

    private void Update()
    {
        // The first scale seen becomes the rest size. The pulse scales relative to it and returns
        // to it when stopped.
        if (!_hasBase) { _base = transform.localScale; _hasBase = true; }
        if (Active)
        {
            // Unscaled time keeps the pulse running while the game is paused.
            _t += Time.unscaledDeltaTime;
            // The scale swings between 1.0 and 1.12 times the base, about 1.27 pulses per second.
            float s = 1f + 0.12f * Mathf.Abs(Mathf.Sin(_t * 4f));
            transform.localScale = _base * s;
        }
        else if (_t != 0f)
        {
            _t = 0f;
            transform.localScale = _base;
        }
    }

    public static void Set(Button b, bool on)
    {
        if (b == null) return;
        var p = b.GetComponent<ButtonPulse>();
        if (p == null) p = b.gameObject.AddComponent<ButtonPulse>();
        // A button that is inactive in the hierarchy does not start pulsing.
        p.Active = on && b.gameObject.activeInHierarchy;
    }
}
