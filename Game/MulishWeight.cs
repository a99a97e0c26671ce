using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fett gesetzter Text in der Grundschrift bekommt statt des synthetischen
/// Fettdrucks den fetten Schnitt; kursiv bleibt erhalten.
/// </summary>
public class MulishWeight : MonoBehaviour
{
    void Start()
    {
        var t = GetComponent<Text>();
        if (t == null || t.font != Ui.Font) return;     // andere Schriften unangetastet

        // Runs once in Start. Bold is moved into the bold font file, and italic stays as a style,
        // so only the weight changes.
        if (t.fontStyle == FontStyle.Bold) { t.font = Ui.BoldFont; t.fontStyle = FontStyle.Normal; }
        else if (t.fontStyle == FontStyle.BoldAndItalic) { t.font = Ui.BoldFont; t.fontStyle = FontStyle.Italic; }
    }
}
