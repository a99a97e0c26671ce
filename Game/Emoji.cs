using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Emoji in UI text. The font has no colour glyphs, so each emoji becomes a &lt;quad&gt; the size of a
/// letter and EmojiLayer draws its picture (Resources/Emoji/&lt;code points in hex&gt;) where the quad
/// landed. Missing art is a blank placeholder.
/// </summary>
public static class Emoji
{
    static readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();
    static Sprite _blank;

    /// <summary>Sets the text with its emoji swapped for quads. Text without emoji, or without rich
    /// text, goes in as it is.</summary>
    public static void Set(Text t, string s)
    {
        var names = new List<string>();
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length;)
        {
            int end = t.supportRichText ? End(s, i) : i;
            if (end == i) { sb.Append(s[i++]); continue; }
            // "1f44b-1f3fd", the form the art is named by: the variation selector is left out.
            var name = new StringBuilder();
            for (; i < end; i += char.IsSurrogatePair(s, i) ? 2 : 1)
            {
                int cp = char.ConvertToUtf32(s, i);
                if (cp == 0xFE0F) continue;
                if (name.Length > 0) name.Append('-');
                name.Append(cp.ToString("x"));
            }
            names.Add(name.ToString());
            sb.Append("<quad size=").Append(t.fontSize).Append('>');
        }
        var layer = t.GetComponent<EmojiLayer>();
        if (layer == null && names.Count > 0) layer = t.gameObject.AddComponent<EmojiLayer>();
        t.text = names.Count > 0 ? sb.ToString() : s;
        if (layer == null) return;
        layer.Names.Clear();
        layer.Names.AddRange(names);
        layer.Changed();
    }

    public static Sprite Sprite(string name)
    {
        if (_sprites.TryGetValue(name, out Sprite s)) return s;
        Texture2D tex = Resources.Load<Texture2D>("Emoji/" + name);
        if (tex != null) s = UnityEngine.Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        else
        {
            if (_blank == null)
            {
                var b = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                b.SetPixels(new Color[16]);
                b.Apply();
                _blank = UnityEngine.Sprite.Create(b, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            }
            s = _blank;
        }
        return _sprites[name] = s;
    }

    /// <summary>Where the emoji starting at i ends (i when none starts there): a pictograph with its
    /// selectors, skin tones and zero-width-joined parts.</summary>
    static int End(string s, int i)
    {
        int j = Pictograph(s, i);
        if (j == i) return i;
        while (j < s.Length)
        {
            if (s[j] == '\uFE0F') j++;
            else if (s[j] == '\u200D' && Pictograph(s, j + 1) > j + 1) j = Pictograph(s, j + 1);
            else if (j + 1 < s.Length && char.IsSurrogatePair(s, j) && char.ConvertToUtf32(s, j) is >= 0x1F3FB and <= 0x1F3FF) j += 2;
            else break;
        }
        return j;
    }

    /// <summary>A character from the emoji planes, or a symbol shown as emoji (followed by U+FE0F).</summary>
    static int Pictograph(string s, int i)
    {
        if (i + 1 >= s.Length) return i;
        if (char.IsSurrogatePair(s, i) && char.ConvertToUtf32(s, i) >= 0x1F000) return i + 2;
        return s[i] >= '\u2000' && s[i + 1] == '\uFE0F' ? i + 1 : i;
    }
}
