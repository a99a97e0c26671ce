/*
 * Opens the stored URL as soon as the pointer goes down on the button, not when it is released.
 * Arm reuses an existing component and replaces its URL. Remove clears the URL so that later
 * presses do nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// Öppnar en webbadress i webbläsaren när knappen trycks ner.
public class WebOpen : MonoBehaviour, IPointerDownHandler
{
    string _url;

    public static void Arm(GameObject button, string url)
    {
        var w = button.GetComponent<WebOpen>();
        if (w == null) w = button.AddComponent<WebOpen>();
        w._url = url;
    }

    public static void Remove(GameObject button)
    {
        var w = button.GetComponent<WebOpen>();
        if (w != null) w._url = null;
        Disarm();
    }

    public static void Disarm() { }

    public void OnPointerDown(PointerEventData e)
    {
        if (string.IsNullOrEmpty(_url)) return;
        Application.OpenURL(_url);
    }
}
