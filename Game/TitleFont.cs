using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Setzt Text in der Titelschrift auf den normalen Schnitt.
/// </summary>
public class TitleFont : MonoBehaviour
{
    void Start()
    {
        var t = GetComponent<Text>();
        // Checked once in Start. A font assigned later is not seen.
        if (t != null && t.font == Ui.TitleFont) t.fontStyle = FontStyle.Normal;
    }
}
