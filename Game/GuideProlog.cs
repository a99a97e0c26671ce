/*
 * Shows a sequence of pages in a single panel, each with text, an optional picture and an optional
 * voice. The panel is built once on the HUD's canvas and reused by every later call. Show stores
 * the pages, resets the index and callback, brings the panel to the front and renders the first
 * page. Next steps through ShowPage until the last page, where it calls Finish instead. ShowPage
 * cancels running downloads before starting the new page's picture and voice, so a slow response
 * for an earlier page never lands on a later one.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// The introduction to a storyline, described in the manifest as "pages" of { text, image, sound }.
/// Pages with images get the picture above the text, page-turn buttons below; the voice plays in
/// the background while the text is read. Finish calls back to whoever opened it.
/// </summary>
public class GuideProlog : MonoBehaviour
{
    /// <summary>
    /// One page; a null or empty Image or Audio means that page has no picture or voice.
    /// </summary>
    public class Page
    {
        public string Text, Image, Audio;
    }

    /// <summary>
    /// The one shared instance, created on the first Show that has pages and attached to that HUD's
    /// game object.
    /// </summary>
    static GuideProlog _inst;
    RectTransform _panel;
    Text _title, _text, _count;
    RawImage _image;
    Button _next;
    List<Page> _pages;
    /// <summary>
    /// Index of the page on screen; ShowPage reads _pages[_i], so it has to stay within 0..Count-1.
    /// </summary>
    int _i;
    /// <summary>
    /// Callback from Show; Finish clears it before invoking it, so it runs at most once per Show.
    /// </summary>
    System.Action _done;
    AudioSource _src;

    /// <summary>
    /// Unity's bool check on _inst and _panel makes this false when either object has been
    /// destroyed, not only when it is null.
    /// </summary>
    public static bool IsOpen => _inst && _inst._panel && _inst._panel.gameObject.activeSelf;
    /// <summary>
    /// Goes through Finish, so the caller's callback still fires when the prolog is closed from
    /// outside.
    /// </summary>
    public static void Close() { if (IsOpen) _inst.Finish(); }

    /// <summary>The voice is still playing – others should not talk over it.</summary>
    public static bool Speaking => _inst && _inst._src && _inst._src.isPlaying;

    /// <summary>Show the pages on top of everything; done is called when they are closed.</summary>
    public static void Show(Hud hud, string title, List<Page> pages, System.Action done = null)
    {
        // With nothing to show, the callback runs at once, so the caller carries on as if the
        // pages had been read and closed.
        if (hud == null || pages == null || pages.Count == 0) { done?.Invoke(); return; }

        // Build runs only when the instance is created; later calls reuse the first panel even if
        // a different hud is passed.
        if (_inst == null) { _inst = hud.gameObject.AddComponent<GuideProlog>(); _inst.Build(hud.Canvas); }
        // Calling Show while the panel is open replaces the pages and the callback; the earlier
        // callback is dropped without being invoked.
        _inst._pages = pages; _inst._i = 0; _inst._done = done;
        _inst._title.text = title ?? "";
        _inst._panel.gameObject.SetActive(true);
        // Moves the panel to the end of its parent's children, so it draws above its siblings.
        _inst._panel.SetAsLastSibling();
        _inst.ShowPage();
    }

    void Build(RectTransform root)
    {
        _panel = Ui.Framed(root, "GuideProlog");
        Ui.Place(_panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900f, 1100f));

        _title = Ui.Label(_panel, "Title", "", 44, Palette.Roslagen0, TextAnchor.UpperCenter);
        _title.font = Ui.TitleFont;
        Ui.Place(_title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -28f), new Vector2(820f, 64f));

        var img = new GameObject("Image", typeof(RectTransform)).GetComponent<RectTransform>();
        img.SetParent(_panel, false);
        Ui.Place(img, new Vector2(0.5f, 1f), new Vector2(0f, -105f), new Vector2(820f, 470f));
        _image = img.gameObject.AddComponent<RawImage>();
        _image.color = new Color(1, 1, 1, 0);                       // shown when the picture arrives

        _text = Ui.Label(_panel, "Text", "", 30, Palette.Roslagen0, TextAnchor.UpperLeft);
        _text.horizontalOverflow = HorizontalWrapMode.Wrap;
        // Text longer than the 300-pixel box is cut off instead of running down over the buttons.
        _text.verticalOverflow = VerticalWrapMode.Truncate;
        Ui.Place(_text.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -605f), new Vector2(820f, 300f));

        _count = Ui.Label(_panel, "Count", "", 26, Palette.Gray3, TextAnchor.MiddleCenter);
        Ui.Place(_count.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 150f), new Vector2(200f, 50f));

        var close = Ui.Button(_panel, "Close", S.Close, Palette.Gray3, Finish, 32);
        Ui.Place(close.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(-170f, 50f), new Vector2(320f, 90f));
        _next = Ui.Button(_panel, "Next", GeoLang.T("Next", "Nästa"), Palette.Primary, Next, 32);
        Ui.Place(_next.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(170f, 50f), new Vector2(320f, 90f));

        // playOnAwake is off, so the source only sounds when PlayAudio calls Play.
        _src = gameObject.AddComponent<AudioSource>();
        _src.playOnAwake = false;

        // The panel starts hidden; Show is what activates it.
        _panel.gameObject.SetActive(false);
    }

    void ShowPage()
    {
        var p = _pages[_i];
        _text.text = p.Text ?? "";
        // For example, the third of five pages reads "3/5"; a single page shows no counter.
        _count.text = _pages.Count > 1 ? (_i + 1) + "/" + _pages.Count : "";
        // On the last page this button reads Close, and Next then calls Finish.
        Ui.SetText(_next, _i < _pages.Count - 1 ? GeoLang.T("Next", "Nästa") : S.Close);

        // Hides the previous picture at once; the old texture stays assigned but invisible until a
        // new one loads.
        _image.color = new Color(1, 1, 1, 0);
        StopAllCoroutines();
        if (!string.IsNullOrEmpty(p.Image)) StartCoroutine(LoadImage(p.Image));

        _src.Stop();                                                 // the voice –  only while it is on
        // The voice is fetched only when MusicDirector.Enabled is true; otherwise the page stays
        // silent.
        if (!string.IsNullOrEmpty(p.Audio) && MusicDirector.Enabled) StartCoroutine(PlayAudio(p.Audio));
    }

    IEnumerator LoadImage(string url)
    {
        using (var req = UnityWebRequestTexture.GetTexture(Net.Image(url)))
        {
            // On a failure or after the 20-second timeout the coroutine exits, and the picture
            // stays invisible.
            req.timeout = 20;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success) yield break;
            var tex = DownloadHandlerTexture.GetContent(req);
            if (tex == null) yield break;
            _image.texture = tex;
            _image.color = Color.white;

            var rt = _image.rectTransform;                          // fit inside the picture area
            float w = 820f, h = 470f;
            // Mathf.Max guards against a zero height. Example: a 1600×900 texture gives ar ≈ 1.78;
            // 820/470 ≈ 1.74 is not greater, so h = 820/1.78 ≈ 461 and the text moves to
            // -105-461-30 = -596.
            float ar = (float)tex.width / Mathf.Max(1, tex.height);
            if (w / h > ar) w = h * ar; else h = w / ar;
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(0f, -105f);
            _text.rectTransform.anchoredPosition = new Vector2(0f, -105f - h - 30f);
            yield break;
        }
    }

    IEnumerator PlayAudio(string url)
    {
        // The voice URL is built with Net.Image as well and decoded as MPEG audio.
        using (var req = UnityWebRequestMultimedia.GetAudioClip(Net.Image(url), AudioType.MPEG))
        {
            ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = true;
            req.timeout = 30;
            yield return req.SendWebRequest();
            // Does not start the voice if the panel was hidden while the clip downloaded.
            if (req.result != UnityWebRequest.Result.Success || !IsOpen) yield break;
            var clip = DownloadHandlerAudioClip.GetContent(req);
            if (clip == null) yield break;
            _src.clip = clip;
            _src.volume = 0.95f;
            _src.Play();
            yield break;
        }
    }

    void Next()
    {
        if (_i < _pages.Count - 1) { _i++; ShowPage(); }
        else Finish();
    }

    void Finish()
    {
        // Downloads and sound are stopped before hiding. _done is cleared before it is invoked, so
        // a callback that calls Show again keeps the new callback it sets.
        StopAllCoroutines();
        if (_src) _src.Stop();
        _panel.gameObject.SetActive(false);
        var done = _done; _done = null;
        done?.Invoke();
    }

    void Update()
    {
        if (!IsOpen) return;
        // Keyboard handling goes to KeyNav only while the panel is open, with Finish passed in.
        KeyNav.Handle(_panel, Finish, null);
    }
}
