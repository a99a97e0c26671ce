/*
 * Builds the whole in-game interface in code and then drives it from game code through public
 * methods, reporting taps back through the public Action callbacks. Create makes the canvas,
 * attaches this component and calls BuildStatic, which creates every panel once; most panels start
 * hidden. After that, setters such as SetStatus, ShowCard, ShowQuiz, News and Toast only change
 * text, sizes and visibility. Update runs each frame to keep visibility in line with game state,
 * to lay the status bar and place badge out again when the canvas width changes, to read number
 * keys during a quiz and to expire toasts. News items are kept as JSON in PlayerPrefs, newest
 * first and capped at 60, so the news list outlives a session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Whole in-game interface built in code: status bar, place badge, toasts,
/// news, asset card, quiz and the travel overlay.
/// </summary>
public class Hud : MonoBehaviour
{
    /// <summary>
    /// The canvas returned by Ui.Canvas. Every panel is parented here, and its rect width drives
    /// all the width-dependent layout below.
    /// </summary>
    private RectTransform _root;
    private RectTransform _card, _quiz, _statusBar;
    private CanvasScaler _scaler;
    private Text _status;
    private Text _toast;
    private Text _loading;
    private Button _action;
    /// <summary>
    /// Whatever is stored here runs when the action button is clicked. Null means the button stays
    /// hidden, and Update checks this every frame.
    /// </summary>
    private Action _actionHandler;

    /// <summary>The card's picture.</summary>
    private RawImage _cardImage;
    /// <summary>
    /// Backing frame behind the picture. LayoutCard keeps it 16 units larger than the picture in
    /// each direction and hides both when there is no picture.
    /// </summary>
    private RectTransform _imageFrame;
    private Text _cardTitle, _cardText;
    private RectTransform _cardDivider;
    private RectTransform _cardScroll, _cardContent;
    private ScrollRect _cardScrollRect;

    /// <summary>Card layout constants: card size, the room kept below the
    /// body text for the buttons, and the tallest picture.</summary>
    private const float CardW = 940f, CardH = 1300f, CardTextBottom = 290f, MaxImageH = 480f;
    private Button _cardClaim, _cardMore;

    private Text _quizQuestion, _quizResult;
    private Button[] _quizAnswers;

    /// <summary>
    /// Time.time at which Update clears the toast. Toast sets it.
    /// </summary>
    private float _toastUntil;
    /// <summary>
    /// The running picture download. ShowCard stops it, so a slow picture for an earlier card never
    /// lands on a newer one.
    /// </summary>
    private Coroutine _imageLoad;

    private Button _travelBtn;
    private RectTransform _placeBadge;
    private Text _placeTown, _placeSub;
    /// <summary>
    /// Width used the last time LayoutPlaceBadge ran. Setting it to 0 forces a fresh layout on the
    /// next frame the badge is active.
    /// </summary>
    private float _layoutWidth;
    public Action OnTravelButton;

    private RectTransform _overlay;
    private Text _overlayText;
    private RectTransform _train;

    public Action OnClaim;
    public Action<int> OnAnswer;
    public Action<float> OnZoom;
    public Action OnReport;
    public Action OnShare;
    public Action<string> OnShareHere;

    private const float BarH = 112f;
    private const float ChipsW = 250f;
    private RectTransform _lvlBadge;
    private RectTransform _xpFill;
    private Text _lvlNum;
    private Text _xpText;
    private Text _discChip, _claimChip;

    private const float ToastWidth = 1000f;
    private const float NewsWidth = 460f;
    private RectTransform _newsBox;
    private RectTransform _newsRule;
    private Text _newsTitle, _newsBody;
    private Coroutine _newsAnim;
    /// <summary>
    /// Number of news items that arrived while the box could not show them. OpenNewsList and
    /// ShowLatestNews reset it to 0 and raise NewsCountChanged.
    /// </summary>
    public int NewsUnseen;
    public Action NewsCountChanged;
    /// <summary>
    /// While true, News only counts items as unseen, and ShowLatestNews returns without showing
    /// anything.
    /// </summary>
    private bool _newsSuppressed;
    private RectTransform _newsList;
    private RectTransform _newsListContent;
    private Text _newsListText;
    private ScrollRect _newsListScroll;
    private const string NewsKey = "hh_news";
    /// <summary>
    /// BuildNewsList sets this to true. OpenNewsList narrows the list to the screen on mobile only
    /// while it is set.
    /// </summary>
    private bool _newsListMobileFit;
    private RectTransform _newsListView;

    private RectTransform _toastBox;
    private Action _toastTap;

    public const float ActionY = 340f;
    public const float ActionW = 600f;

    private RectTransform _quizBar;
    private Text _quizSecs;
    /// <summary>
    /// Width used the last time LayoutStatusBar ran. It starts at 0, so the first Update lays the
    /// bar out.
    /// </summary>
    private float _barWidth;
    private Image _xpRing;
    private RectTransform _ringBg;
    private RectTransform _xpTrack;

    public VirtualJoystick Joystick { get; private set; }
    public RectTransform Canvas => _root;
    public Button ActionButton => _action;

    /// <summary>Second status line: level name and where you are.</summary>
    private Text _status2;

    /// <summary>The XP strip's track.</summary>
    public RectTransform XpBar => _xpFill != null ? (RectTransform)_xpFill.parent : null;
    /// <summary>
    /// Half the length of the vehicle's run. TravelAnimation overwrites it before each animation
    /// loop.
    /// </summary>
    private float _trainHalf = 480f;

    /// <summary>The town/county badge.</summary>
    public RectTransform PlaceBadge => _placeBadge;

    /// <summary>The empty drag-to-look area.</summary>
    public LookArea LookArea { get; private set; }

    private Button _shareBtn, _zoomIn, _zoomOut;

    public bool CardImageLoaded { get; private set; }

    public bool QuizOpen => _quiz != null && _quiz.gameObject.activeSelf;
    /// <summary>
    /// Counts the quiz as well as the card, so the action button stays hidden while either one is
    /// showing.
    /// </summary>
    public bool CardOpen => _card.gameObject.activeSelf || _quiz.gameObject.activeSelf;

    // Reference height of the canvas on a TV.
    private const float TvCanvasHeight = 1350f;
    /// <summary>
    /// Read when the More button is clicked. ShowCard replaces it for each card.
    /// </summary>
    private string _moreUrl;

    public bool NewsOn = true;
    private string _levelName = "";
    private string _town = "";
    private string _street = "";
    /// <summary>
    /// The last ObjectScene.Covering value Update acted on. Starting at true means the first frame
    /// with Covering false runs the block that shows the status bar.
    /// </summary>
    private bool _wasRoom = true;

    public static readonly Color Parchment = Ui.Paper;
    private static readonly Color QuizIdle = Palette.Hex("E0EFEF");
    private static Color Accent => Ui.Teal;
    private static Color Dark => Parchment;
    private static Color Ink => Ui.Ink;

    /// <summary>
    /// Order matters. The look area and joystick are created before BuildStatic, so they are
    /// earlier siblings of the canvas and sit beneath every HUD element, both for drawing and for
    /// taps.
    /// </summary>
    public static Hud Create()
    {
        var root = Ui.Canvas();
        var hud = root.gameObject.AddComponent<Hud>();
        hud._root = root;
        hud._scaler = root.GetComponent<CanvasScaler>();
        hud.LookArea = LookArea.Create(root);
        hud.Joystick = VirtualJoystick.Create(root);
        hud.BuildStatic();
        return hud;
    }

    /// <summary>
    /// Creates every widget exactly once. Later methods only reposition, resize, retext or toggle
    /// these objects.
    /// </summary>
    private void BuildStatic()
    {
        _statusBar = Ui.Framed(_root, "StatusBar");
        var panel = _statusBar;
        // Initial placement only. LayoutStatusBar replaces it on the first Update.
        Ui.Place(panel, new Vector2(0, 1), new Vector2(24, -24), new Vector2(1000, 112));

        // XP ring around the level badge, like the app's button. The badge sits
        // on its own dark disc so the ring reads on any bar colour.
        _ringBg = Ui.Circle(panel, "XpRingBg", 100, Ui.Line);
        var ringHolder = _ringBg;
        // The ring holder is pinned to the bar's left edge and centred vertically. The ring, the
        // badge and the number all hang off it.
        ringHolder.anchorMin = ringHolder.anchorMax = new Vector2(0, 0.5f);
        ringHolder.pivot = new Vector2(0, 0.5f);
        ringHolder.anchoredPosition = new Vector2(6, 0);
        var ring = Ui.Circle(ringHolder, "XpRing", 100, Ui.Terracotta);
        ring.anchorMin = ring.anchorMax = new Vector2(0.5f, 0.5f);
        _xpRing = ring.GetComponent<Image>();
        // The ring is a radial filled image starting at the top and filling clockwise. SetStatus
        // writes the level progress fraction into fillAmount.
        _xpRing.type = Image.Type.Filled;
        _xpRing.fillMethod = Image.FillMethod.Radial360;
        _xpRing.fillOrigin = 2; // top
        _xpRing.fillClockwise = true;
        _xpRing.fillAmount = 0;
        // The badge is drawn after the ring and is smaller (82 against 100), so only an outer band
        // of the ring stays visible around it.
        _lvlBadge = Ui.Circle(ringHolder, "Level", 82, Accent);
        _lvlBadge.anchorMin = _lvlBadge.anchorMax = new Vector2(0.5f, 0.5f);
        // inner ring of the app's progress style
        var innerRing = Ui.Circle(_lvlBadge, "Ring", 82, new Color(1, 1, 1, 0));
        innerRing.anchorMin = innerRing.anchorMax = new Vector2(0.5f, 0.5f);
        // Just the level number: the bar already reads "Level X", repeating it
        // in the badge crowded both.
        _lvlNum = Ui.Title(Ui.Label(_lvlBadge, "N", "1", 40, Ui.Paper, TextAnchor.MiddleCenter));
        _lvlNum.raycastTarget = false;
        Ui.Stretch(_lvlNum.rectTransform);

        _status = Ui.Label(panel, "Status", "", 32, Ink, TextAnchor.MiddleLeft);
        _status.fontStyle = FontStyle.Bold;
        // Long names shrink between 20 and 32 points instead of overflowing. LayoutStatusBar later
        // raises the upper limit.
        _status.resizeTextForBestFit = true;
        _status.resizeTextMinSize = 20;
        _status.resizeTextMaxSize = 32;
        _status.verticalOverflow = VerticalWrapMode.Truncate;
        _status.rectTransform.anchorMin = new Vector2(0, 1);
        _status.rectTransform.anchorMax = new Vector2(1, 1);
        _status.rectTransform.pivot = new Vector2(0, 1);
        // Leaves 116 units at the left for the ring and 250 at the right for the counter chips.
        // LayoutStatusBar recomputes the left margin from the ring size.
        _status.rectTransform.offsetMin = new Vector2(116, -56);
        _status.rectTransform.offsetMax = new Vector2(-250, -10);
        _status2 = Ui.Label(panel, "Status2", "", 26, Ui.Muted, TextAnchor.MiddleLeft);
        _status2.fontStyle = FontStyle.Bold;
        _status2.raycastTarget = false;
        _status2.resizeTextForBestFit = true;
        _status2.resizeTextMinSize = 18;
        _status2.resizeTextMaxSize = 28;
        _status2.verticalOverflow = VerticalWrapMode.Truncate;

        // XP strip along the bottom: a slim dark track, teal to the level's end.
        _xpTrack = Ui.Panel(panel, "XpTrack", new Color(Ui.Line.r, Ui.Line.g, Ui.Line.b, 1f));
        var track = _xpTrack;
        track.anchorMin = new Vector2(0, 0);
        track.anchorMax = new Vector2(1, 0);
        track.pivot = new Vector2(0, 0);
        track.offsetMin = new Vector2(116, 20);
        track.offsetMax = new Vector2(-250, 40);
        track.GetComponent<Image>().pixelsPerUnitMultiplier = 2.4f;
        track.GetComponent<Image>().raycastTarget = false;

        _xpFill = Ui.Panel(track, "Fill", Ui.Teal);
        _xpFill.anchorMin = Vector2.zero;
        // With zero offsets the fill's width is exactly anchorMax.x times the track width.
        // SetStatus sets that fraction.
        _xpFill.anchorMax = new Vector2(0, 1);
        _xpFill.offsetMin = _xpFill.offsetMax = Vector2.zero;
        _xpFill.GetComponent<Image>().pixelsPerUnitMultiplier = 2.4f;
        _xpFill.GetComponent<Image>().raycastTarget = false;

        _xpText = Ui.Label(panel, "Xp", "", 22, Ui.Muted, TextAnchor.LowerRight);
        _xpText.raycastTarget = false;
        _xpText.rectTransform.anchorMin = new Vector2(0, 0);
        _xpText.rectTransform.anchorMax = new Vector2(1, 0);
        _xpText.rectTransform.pivot = new Vector2(1, 0);
        _xpText.rectTransform.offsetMin = new Vector2(116, 40);
        _xpText.rectTransform.offsetMax = new Vector2(-250, 66);
        // The track and the XP text are built but hidden, so progress is shown only by the ring.
        // XpBar still returns the track.
        track.gameObject.SetActive(false);
        _xpText.gameObject.SetActive(false);
        // Chips have a left pivot on the bar's right edge and are 101 wide. Discovered spans -232
        // to -131 and claimed spans -119 to -18, which fits inside the 250 units the text leaves
        // free.
        _discChip = Chip(panel, "ic_discovered", -232);
        _claimChip = Chip(panel, "ic_claimed", -119);

        // Place badge at the top centre; tapping it shares the place.
        _placeBadge = Ui.Framed(_root, "PlaceBadge");
        _placeTown = Ui.Label(_placeBadge, "Town", "", 44, Ink, TextAnchor.MiddleCenter);
        _placeTown.fontStyle = FontStyle.Bold;
        Ui.Place(_placeTown.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -14), new Vector2(520, 58));
        _placeSub = Ui.Label(_placeBadge, "County", "", 26, Palette.Roslagen2, TextAnchor.MiddleCenter);
        Ui.Place(_placeSub.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 12), new Vector2(520, 36));

        // Share the place it's standing in.
        _shareBtn = RoundIcon(_root, "ShareBtn", "dock_share", Ui.Paper, Ui.Ink, () => OnShareHere?.Invoke(_placeTown.text));
        Ui.Place((RectTransform)_shareBtn.transform, new Vector2(1, 1), new Vector2(-(Dock.Mobile ? 40 : 24), -(Dock.Mobile ? 40 : 24)),
            new Vector2(Dock.Mobile ? 120 : 110, Dock.Mobile ? 120 : 110));
        _shareBtn.gameObject.SetActive(false);

        // Tap the place name to share it.
        var badgeBtn = _placeBadge.gameObject.AddComponent<Button>();
        badgeBtn.targetGraphic = _placeBadge.GetComponent<Graphic>();
        badgeBtn.onClick.AddListener(() => OnShareHere?.Invoke(_placeTown.text));
        // Stays hidden until Update sees Covering become true with a town known.
        _placeBadge.gameObject.SetActive(false);

        // Map attribution along the bottom edge.
        var credit = Ui.Label(_root, "Attribution", S.Attribution, 20, new Color(1, 1, 1, 0.7f), TextAnchor.LowerCenter);
        Ui.Place(credit.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 6), new Vector2(700, 36));
        credit.horizontalOverflow = HorizontalWrapMode.Wrap;
        credit.resizeTextForBestFit = true;
        credit.resizeTextMinSize = 12;
        credit.resizeTextMaxSize = 20;

        // SetLoading turns this label on and off.
        _loading = Ui.Label(_root, "Loading", S.LoadingWorld, 44, Ink, TextAnchor.MiddleCenter);
        Ui.Place(_loading.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 120));

        // Toast: parchment with a ruled line on a brass frame; it only catches
        // taps when it has a tap action.
        _toastBox = Ui.Panel(_root, "ToastBox", Palette.Hex("7A6A4E"));
        Ui.Place(_toastBox, new Vector2(0.5f, 0.5f), new Vector2(0, 360), new Vector2(1000, 140));
        var cream = Ui.Panel(_toastBox, "Newsprint", Palette.Hex("EEE4C9"));
        Ui.Stretch(cream, 4);
        var rule = Ui.Panel(cream, "Rule", Palette.Hex("B9A982"));
        // The rule is placed and then given stretched anchors. The sizeDelta of -60 then leaves it
        // 30 units short of each side of the cream panel.
        Ui.Place(rule, new Vector2(0.5f, 1), new Vector2(0, -12), new Vector2(940, 3));
        rule.anchorMin = new Vector2(0, 1);
        rule.anchorMax = new Vector2(1, 1);
        rule.sizeDelta = new Vector2(-60, 3);
        rule.GetComponent<Image>().raycastTarget = false;
        _toast = Ui.Label(cream, "Toast", "", 42, Palette.Hex("2B2620"), TextAnchor.MiddleCenter);
        _toast.fontStyle = FontStyle.Bold;
        _toast.raycastTarget = false;
        Ui.Stretch(_toast.rectTransform, 30);
        // The box ignores taps by default. Only the Toast overload that takes a tap action turns
        // raycasts back on.
        _toastBox.GetComponent<Image>().raycastTarget = false;
        // Uses a Button the panel already has, if any; otherwise one is added.
        var tapBox = _toastBox.GetComponent<Button>();
        if (tapBox == null) tapBox = _toastBox.gameObject.AddComponent<Button>();
        tapBox.transition = Selectable.Transition.None;
        // The handler is copied to a local and cleared before the box hides and the handler runs.
        // A second tap therefore does nothing, and the handler is free to set up a new toast with
        // its own tap.
        tapBox.onClick.AddListener(() =>
        {
            var tap = _toastTap;
            if (tap == null) return;
            _toastTap = null;
            _toastBox.gameObject.SetActive(false);
            tap();
        });
        cream.GetComponent<Image>().raycastTarget = false;
        _toastBox.gameObject.SetActive(false);

        // News: masthead over a ruled line over body lines, same parchment box
        // as the toast, pinned at the right side of the screen.
        _newsBox = Ui.Panel(_root, "NewsBox", Palette.Hex("7A6A4E"));
        Ui.Place(_newsBox, new Vector2(1, 1), new Vector2(-Dock.Inset, -500), new Vector2(460, 200));
        var cream2 = Ui.Panel(_newsBox, "Newsprint", Palette.Hex("EEE4C9"));
        Ui.Stretch(cream2, 4);
        _newsBox.GetComponent<Image>().raycastTarget = true; // catches taps so the box behind doesn't fire
        // Tap the box to open the list of earlier news.
        var tapNews = _newsBox.gameObject.AddComponent<Button>();
        tapNews.transition = Selectable.Transition.None;
        tapNews.onClick.AddListener(() =>
        {
            _newsBox.gameObject.SetActive(false);
            OpenNewsList();
        });
        _newsTitle = Ui.Label(cream2, "Masthead", "", 28, Palette.Hex("2B2620"), TextAnchor.UpperCenter);
        _newsTitle.fontStyle = FontStyle.Bold;
        Ui.Place(_newsTitle.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -14), new Vector2(420, 70));
        _newsRule = Ui.Panel(cream2, "Rule", Palette.Hex("8C7B58"));
        _newsBody = Ui.Label(cream2, "Body", "", 26, Palette.Hex("2B2620"), TextAnchor.UpperLeft);
        // Only the box itself catches taps.
        foreach (var g in _newsBox.GetComponentsInChildren<Graphic>())
            g.raycastTarget = false;
        _newsBox.GetComponent<Image>().raycastTarget = true;
        _newsBox.gameObject.SetActive(false);

        _newsBox.GetComponent<Image>().raycastTarget = true; // catches taps so the box behind doesn't fire
        // Swiping the box away turns the news off.
        SwipeAway.Add(_newsBox, () =>
        {
            if (_newsAnim != null) StopCoroutine(_newsAnim);
            _newsAnim = null;
            _newsBox.gameObject.SetActive(false);
            NewsOn = false;
            NewsCountChanged?.Invoke();
        });
        BuildNewsList();

        // Zoom in/out: bottom right.
        _zoomIn = Ui.Button(_root, "ZoomIn", "+", Ui.FrameColor, () => OnZoom?.Invoke(0.75f), 54);
        Ui.Place((RectTransform)_zoomIn.transform, new Vector2(1, 0), new Vector2(-44, 370), new Vector2(110, 110));
        _zoomOut = Ui.Button(_root, "ZoomOut", "-", Ui.FrameColor, () => OnZoom?.Invoke(1f / 0.75f), 72);
        Ui.Place((RectTransform)_zoomOut.transform, new Vector2(1, 0), new Vector2(-44, 240), new Vector2(110, 110));

        // Travel button, part of the corner row.
        _travelBtn = RoundIcon(_root, "TravelBtn", "dock_travel", Ui.FrameColor, Ui.Paper, () => OnTravelButton?.Invoke(), S.Travel);
        var corner = CornerRow.Size;
        CornerRow.Add(_root, _travelBtn, 0);
        // Centres a 110-wide zoom button under a corner-row cell. For example, with a cell size of
        // 130 and an edge margin of 24, rowX is -(24 + 10) = -34.
        float rowX = -(Dock.EdgeMargin + (corner - 110) / 2f);
        if (!Dock.Mobile)
        {
            // line the zoom buttons up under the corner row
            _zoomIn.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(rowX, 370);
            _zoomOut.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(rowX, 240);
        }

        // Action button: centred on the bottom edge, higher and narrower on touch.
        _action = Ui.Button(_root, "Action", "", Accent, () => _actionHandler?.Invoke(), 42);
        if (Dock.Mobile)
            Ui.Place((RectTransform)_action.transform, new Vector2(0.5f, 0), new Vector2(0, ActionY), new Vector2(ActionW, 120));
        else
            Ui.Place((RectTransform)_action.transform, new Vector2(0.5f, 0), new Vector2(0, 140), new Vector2(760, 130));
        _action.gameObject.SetActive(false);

        // Asset card: the picture in a frame at the top, then the title, a ruled
        // divider, the body text in a scrolling window, and the buttons at the
        // card's bottom edge.
        _card = Ui.Framed(_root, "Card");
        Ui.Place(_card, new Vector2(0.5f, 0.5f), new Vector2(0, 40), new Vector2(CardW, CardH));
        _imageFrame = Ui.Panel(_card, "ImageFrame", Ui.FrameColor);
        // The frame starts 876 wide (940 minus 64). LayoutCard resizes it to the picture.
        Ui.Place(_imageFrame, new Vector2(0.5f, 1), new Vector2(0, -32), new Vector2(CardW - 64, 576));
        // A RawImage is used because LoadImage assigns a downloaded Texture2D, not a sprite.
        _cardImage = new GameObject("Image", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        _cardImage.rectTransform.SetParent(_card, false);
        Ui.Place(_cardImage.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -40), new Vector2(860, 560));

        _cardTitle = Ui.Label(_card, "Title", "", 50, Ink, TextAnchor.UpperLeft);
        _cardTitle.fontStyle = FontStyle.Bold;
        Ui.Place(_cardTitle.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -630), new Vector2(860, 150));

        _cardDivider = Ui.Divider(_card, new Vector2(0.5f, 1), new Vector2(0, -780), 760);

        _cardScroll = Ui.Panel(_card, "TextScroll", new Color(0, 0, 0, 0));
        // The mask clips the body text to the scroll window.
        _cardScroll.gameObject.AddComponent<RectMask2D>();

        _cardContent = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        _cardContent.SetParent(_cardScroll, false);
        _cardContent.anchorMin = new Vector2(0, 1);
        _cardContent.anchorMax = new Vector2(1, 1);
        _cardContent.pivot = new Vector2(0.5f, 1);
        _cardContent.anchoredPosition = Vector2.zero;
        // A placeholder height. LayoutCard sets the real content height from the measured text.
        _cardContent.sizeDelta = new Vector2(0, 100);

        _cardText = Ui.Label(_cardContent, "Text", "", 34, Palette.Roslagen2, TextAnchor.UpperLeft);
        _cardText.supportRichText = true;
        _cardText.raycastTarget = false;
        Ui.Stretch(_cardText.rectTransform);

        _cardScrollRect = _cardScroll.gameObject.AddComponent<ScrollRect>();
        _cardScrollRect.content = _cardContent;
        _cardScrollRect.viewport = _cardScroll;
        _cardScrollRect.horizontal = false;
        _cardScrollRect.vertical = true;
        // With Clamped movement the text cannot be dragged past its ends. Because LayoutCard keeps
        // the content at least as tall as the view, short text does not move.
        _cardScrollRect.movementType = ScrollRect.MovementType.Clamped;
        _cardScrollRect.scrollSensitivity = 30;
        _cardClaim = Ui.Button(_card, "Claim", S.Claim, Accent, () => OnClaim?.Invoke());
        Ui.Place((RectTransform)_cardClaim.transform, new Vector2(0.5f, 0), new Vector2(-220, 150), new Vector2(400, 120));
        _cardMore = Ui.Button(_card, "More", S.ReadMore, Palette.Roslagen1, () =>
        {
            // Does nothing when there is no URL. ShowCard also hides this button in that case.
            if (!string.IsNullOrEmpty(_moreUrl)) Application.OpenURL(_moreUrl);
        });
        Ui.Place((RectTransform)_cardMore.transform, new Vector2(0.5f, 0), new Vector2(220, 150), new Vector2(400, 120));
        var shareCard = Ui.Button(_card, "Share", S.Share, Palette.Roslagen2, () => OnShare?.Invoke());
        Ui.Place((RectTransform)shareCard.transform, new Vector2(0.5f, 0), new Vector2(0, 20), new Vector2(840, 110));
        // The card's close path is routed to CloseCard, which also hides the quiz.
        Ui.Popup(_card, CloseCard);
        _card.gameObject.SetActive(false);

        // Quiz
        _quiz = Ui.Framed(_root, "Quiz");
        Ui.Place(_quiz, new Vector2(0.5f, 0.5f), new Vector2(0, 40), new Vector2(940, 1100));
        _quizQuestion = Ui.Label(_quiz, "Question", "", 48, Ink, TextAnchor.UpperCenter);
        _quizQuestion.fontStyle = FontStyle.Bold;
        Ui.Place(_quizQuestion.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -50), new Vector2(840, 250));
        _quizQuestion.resizeTextForBestFit = true;
        _quizQuestion.resizeTextMinSize = 24;
        _quizQuestion.resizeTextMaxSize = 48;
        _quizQuestion.verticalOverflow = VerticalWrapMode.Truncate;
        // A faint track for the countdown. QuizTimer shrinks the fill inside it by changing
        // anchorMax.x.
        var timerBg = Ui.Panel(_quiz, "TimeBar", new Color(0, 0, 0, 0.1f));
        timerBg.GetComponent<Image>().raycastTarget = false;
        Ui.Place(timerBg, new Vector2(0.5f, 1), new Vector2(-40, -316), new Vector2(760, 22));
        _quizBar = Ui.Panel(timerBg, "Fill", Palette.Hex("1F6F6A"));
        _quizBar.GetComponent<Image>().raycastTarget = false;
        _quizBar.anchorMin = Vector2.zero;
        _quizBar.anchorMax = new Vector2(1, 1);
        _quizBar.offsetMin = _quizBar.offsetMax = Vector2.zero;
        _quizSecs = Ui.Label(_quiz, "TimeLeft", "", 40, Ink, TextAnchor.MiddleCenter);
        _quizSecs.fontStyle = FontStyle.Bold;
        Ui.Place(_quizSecs.rectTransform, new Vector2(0.5f, 1), new Vector2(400, -306), new Vector2(90, 50));
        // Exactly three answer slots exist. ShowQuiz hides unused slots, and answers beyond the
        // third are not shown.
        _quizAnswers = new Button[3];
        for (int i = 0; i < 3; i++)
        {
            // The index is copied because a for-loop variable is shared across iterations; without
            // the copy every button would report 3.
            int idx = i;
            _quizAnswers[i] = Ui.Button(_quiz, "Answer" + i, "", Palette.Hex("E0EFEF"), () => OnAnswer?.Invoke(idx), 38, Ink, true);
            // Buttons are 140 tall and spaced 170 apart, leaving a 30-unit gap. Their tops sit at
            // -360, -530 and -700.
            Ui.Place((RectTransform)_quizAnswers[i].transform, new Vector2(0.5f, 1), new Vector2(0, -360 - i * 170), new Vector2(840, 140));
        }
        _quizResult = Ui.Label(_quiz, "Result", "", 42, Palette.Legendary * 0.85f, TextAnchor.MiddleCenter);
        Ui.Place(_quizResult.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 80), new Vector2(840, 140));
        _quiz.gameObject.SetActive(false);
    }

    /// <summary>
    /// Null is treated as empty. An unchanged street returns early and skips rebuilding the second
    /// status line.
    /// </summary>
    public void SetStreet(string street)
    {
        street = street ?? "";
        if (street == _street)
            return;
        _street = street;
        UpdateStatus2();
    }

    /// <summary>
    /// An empty town is ignored and the previous place stays. The county line hides when sub is
    /// empty, and clearing _layoutWidth makes the badge lay itself out again on the next frame.
    /// </summary>
    public void SetPlace(string town, string sub)
    {
        if (string.IsNullOrEmpty(town)) return;
        _placeTown.text = town;
        _placeSub.text = sub ?? "";
        _placeSub.gameObject.SetActive(!string.IsNullOrEmpty(sub));
        _town = town;
        UpdateStatus2();
        _layoutWidth = 0;
    }

    /// <summary>
    /// When logged out the level name is left out here, because SetStatus already shows it on the
    /// first line. Parts are joined with a spaced middle dot; for example level "A", town "B" and
    /// street "C" give "A  ·  B  ·  C", and with only a street it shows just the street.
    /// </summary>
    private void UpdateStatus2()
    {
        if (_status2 == null) return;
        var levelName = Session.LoggedIn ? _levelName : "";
        var place = _street != "" ? (_town != "" ? _town + "  ·  " + _street : _street) : _town;
        _status2.text = levelName != "" && place != "" ? levelName + "  ·  " + place : levelName + place;
    }

    /// <summary>
    /// Sizes follow the device. On mobile at width 1080: inset 40, bar 1000 by 150, ring 128, text
    /// starting at x 156. On desktop at width 1920: bar 1000 by 112, ring 90, badge 74, level
    /// number 38 points, text starting at 118.
    /// </summary>
    private void LayoutStatusBar(float rw)
    {
        float inset = Dock.Mobile ? 40 : 24;
        float barH = Dock.Mobile ? 150 : 112;
        float barW = Dock.Mobile ? rw - 2 * inset : Mathf.Min(1000, rw - 48);
        Ui.Place(_statusBar, new Vector2(0, 1), new Vector2(inset, -inset), new Vector2(barW, barH));

        // The XP ring sits at the left like the app's radial button: tall bar,
        // bigger badge, text to match the bar height.
        float ringSize = barH - 22;
        _ringBg.sizeDelta = new Vector2(ringSize, ringSize);
        _ringBg.anchoredPosition = new Vector2(10, 0);
        _xpRing.rectTransform.sizeDelta = new Vector2(ringSize, ringSize);
        _lvlBadge.sizeDelta = new Vector2(ringSize - 16, ringSize - 16);
        _lvlNum.fontSize = Mathf.RoundToInt(ringSize * 0.42f);
        float textX = 10 + ringSize + 18;
        Ui.Title(_status);
        _status.resizeTextMaxSize = Dock.Mobile ? 40 : 34;
        // The name fills the top half of the bar and the second line fills the bottom half. Both
        // stop 250 units short of the right edge for the chips.
        _status.rectTransform.offsetMin = new Vector2(textX, -barH / 2 - 2);
        _status.rectTransform.offsetMax = new Vector2(-250, -10);
        var status2Rt = _status2.rectTransform;
        status2Rt.anchorMin = new Vector2(0, 0);
        status2Rt.anchorMax = new Vector2(1, 0);
        status2Rt.pivot = new Vector2(0, 0);
        status2Rt.offsetMin = new Vector2(textX, 10);
        status2Rt.offsetMax = new Vector2(-250, barH / 2 - 4);
    }

    /// <summary>
    /// Returns early while the canvas width is unchanged. The badge leaves room for a round button
    /// plus a 20-unit gap on each side. Desktop at 1920 gives min(760, 1612) = 760; mobile at 1080
    /// gives 1080 - 2 * (40 + 120 + 20) = 720.
    /// </summary>
    private void LayoutPlaceBadge()
    {
        float w = _root.rect.width;
        if (Mathf.Approximately(w, _layoutWidth)) return;
        _layoutWidth = w;
        float inset = Dock.Mobile ? 40 : 24;
        float badgeW = Mathf.Min(760, w - 2 * (inset + (Dock.Mobile ? 120 : 110) + 20));
        float badgeH = Dock.Mobile ? 120 : 110;
        Ui.Place(_placeBadge, new Vector2(0.5f, 1), new Vector2(0, -inset), new Vector2(badgeW, badgeH));
        _placeTown.fontSize = Dock.Mobile ? 38 : 36;
        Ui.Place(_placeTown.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -10), new Vector2(badgeW - 40, badgeH * 0.5f));
        _placeSub.fontSize = 24;
        Ui.Place(_placeSub.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 10), new Vector2(badgeW - 40, badgeH * 0.34f));
        _placeTown.resizeTextForBestFit = true;
        _placeTown.resizeTextMinSize = 24;
        _placeTown.resizeTextMaxSize = Dock.Mobile ? 38 : 36;
        _placeSub.resizeTextForBestFit = true;
        _placeSub.resizeTextMinSize = 16;
        _placeSub.resizeTextMaxSize = 24;
    }

    /// <summary>Overlay for a journey between places: the vehicle runs along a
    /// dashed track from one station to the other, bobbing on a boat.</summary>
    public IEnumerator TravelAnimation(string toName, bool byBoat, float seconds)
    {
        // Build it once, then size it to the actual screen each time so the
        // train never drives into the edges.
        if (_overlay == null)
        {
            // First call only. The positions here assume a 1100-wide overlay and are recomputed
            // below for the real width.
            _overlay = Ui.Framed(_root, "TravelOverlay");
            Ui.Place(_overlay, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1100, 520));
            _overlayText = Ui.Label(_overlay, "Text", "", 52, Ink, TextAnchor.MiddleCenter);
            _overlayText.fontStyle = FontStyle.Bold;
            Ui.Place(_overlayText.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -60), new Vector2(1000, 120));
            // dashed track between the two stations
            for (int i = 0; i < 14; i++)
                Ui.Place(Ui.Panel(_overlay, "Dash", Palette.Gray3), new Vector2(0.5f, 0.5f), new Vector2(-455 + i * 70, -60), new Vector2(36, 8));
            Ui.Place(Ui.Circle(_overlay, "From", 40, Palette.Primary), new Vector2(0.5f, 0.5f), new Vector2(-480, -60), new Vector2(40, 40));
            Ui.Place(Ui.Circle(_overlay, "To", 40, Palette.Legendary), new Vector2(0.5f, 0.5f), new Vector2(480, -60), new Vector2(40, 40));
            _train = Ui.Panel(_overlay, "Vehicle", Ui.FrameColor);
            Ui.Place(_train, new Vector2(0.5f, 0.5f), new Vector2(-480, -20), new Vector2(110, 56));
            Ui.Place(Ui.Panel(_train, "Chimney", Ui.FrameColor), new Vector2(0, 1), new Vector2(18, 22), new Vector2(18, 26));
            Ui.Place(Ui.Circle(_train, "W1", 26, Palette.Hex("24252B")), new Vector2(0, 0), new Vector2(14, -12), new Vector2(26, 26));
            Ui.Place(Ui.Circle(_train, "W2", 26, Palette.Hex("24252B")), new Vector2(1, 0), new Vector2(-14, -12), new Vector2(26, 26));
        }
        // The overlay width comes from Ui.ModalW. Stations sit 70 in from each edge, so a width of
        // 1100 gives a half-run of 480, matching the build positions.
        float w = Ui.ModalW(_root, 1100);
        float half = w / 2 - 70;
        _overlay.sizeDelta = new Vector2(w, 520);
        _overlayText.rectTransform.sizeDelta = new Vector2(w - 2 * Ui.Pad, 120);
        Ui.Fit(_overlayText, 32);

        // spread the dashes evenly between the stations
        int dashIndex = 0, dashCount = 0;
        // Dashes are counted first because the even spacing needs the total. With 14 dashes, the
        // first sits at -half + 25, the last at half - 25, and the rest are evenly spaced between.
        foreach (Transform child in _overlay)
            if (child.name == "Dash") dashCount++;
        foreach (Transform child in _overlay)
        {
            var rt = (RectTransform)child;
            if (child.name == "Dash")
            {
                // With a single dash the guard puts it in the middle instead of dividing by zero.
                rt.anchoredPosition = new Vector2(Mathf.Lerp(-half + 25, half - 25, dashCount > 1 ? (float)dashIndex / (dashCount - 1) : 0.5f), -60);
                dashIndex++;
            }
            else if (child.name == "From")
                rt.anchoredPosition = new Vector2(-half, -60);
            else if (child.name == "To")
                rt.anchoredPosition = new Vector2(half, -60);
        }
        _trainHalf = half;
        _overlay.gameObject.SetActive(true);
        // Becoming the last sibling draws the overlay above every other HUD element.
        _overlay.SetAsLastSibling();
        _overlayText.text = string.Format(S.TravelOnTheWay, toName);
        // The loop runs until seconds have passed; a zero or negative duration skips it. The
        // overlay is not hidden at the end, so callers use HideTravelOverlay.
        float t = 0f;
        while (t < seconds)
        {
            t += Time.deltaTime;
            // SmoothStep eases the start and stop, and it clamps the last frame's overshoot where
            // t passes seconds. By boat the vehicle bobs ±6 units at a rate of 6; otherwise it
            // hops 0 to 3 units using the absolute sine.
            float p = Mathf.SmoothStep(0, 1, t / seconds);
            _train.anchoredPosition = new Vector2(Mathf.Lerp(-_trainHalf, _trainHalf, p), -20f + (byBoat ? Mathf.Sin(t * 6f) * 6f : Mathf.Abs(Mathf.Sin(t * 14f)) * 3f));
            yield return null;
        }
    }

    public void HideTravelOverlay()
    {
        // Safe to call before any travel, because the overlay is only built on the first
        // TravelAnimation.
        if (_overlay != null) _overlay.gameObject.SetActive(false);
    }

    public void ShareHere()
    {
        OnShareHere?.Invoke(_placeTown.text);
    }

    /// <summary>A counter chip at the right of the status bar: icon and number.</summary>
    private Text Chip(RectTransform bar, string icon, float x)
    {
        // Returns the number label, which SetStatus updates. The claimed chip's icon is terracotta
        // and the others are teal.
        var chip = Ui.Panel(bar, "Chip", new Color(Ui.Line.r, Ui.Line.g, Ui.Line.b, 0.55f));
        chip.anchorMin = chip.anchorMax = new Vector2(1, 0.5f);
        chip.pivot = new Vector2(0, 0.5f);
        chip.anchoredPosition = new Vector2(x, 0);
        chip.sizeDelta = new Vector2(101, 70);
        chip.GetComponent<Image>().raycastTarget = false;
        Ui.Icon(chip, icon, 38, new Vector2(-28, 0)).color = icon == "ic_claimed" ? Ui.Terracotta : Ui.Teal;
        var count = Ui.Label(chip, "N", "0", 30, Ink, TextAnchor.MiddleLeft);
        count.fontStyle = FontStyle.Bold;
        count.raycastTarget = false;
        count.rectTransform.anchorMin = new Vector2(0.5f, 0);
        count.rectTransform.anchorMax = new Vector2(1, 1);
        count.rectTransform.offsetMin = new Vector2(-6, 0);
        count.rectTransform.offsetMax = Vector2.zero;
        return count;
    }

    public void SetStatus(int xp, int discovered, int claimed)
    {
        // The badge shows level + 1, so level 0 from Levels.FromXp is shown as "1".
        int level = Levels.FromXp(xp);
        var (lo, hi) = Levels.Range(level);
        _levelName = Levels.Name(level);
        // The first line shows the player's name when logged in and the level name otherwise.
        // UpdateStatus2 puts the level name on the second line only in the logged-in case.
        _status.text = Session.LoggedIn ? Session.Name : _levelName;
        UpdateStatus2();
        _lvlNum.text = (level + 1).ToString();
        _lvlBadge.GetComponent<Image>().color = Ui.Teal;
        // Progress within the level. For a range of 100 to 300 and 150 XP, it is 50 / 200 = 0.25.
        // A range with hi not above lo counts as full.
        float progress = hi > lo ? Mathf.Clamp01((float)(xp - lo) / (hi - lo)) : 1f;
        if (_xpRing != null) _xpRing.fillAmount = progress;
        // The 0.02 floor keeps a sliver of fill visible at the start of a level.
        _xpFill.anchorMax = new Vector2(Mathf.Max(0.02f, progress), 1);
        // The "/ hi" part is shown only when the level has a positive upper bound.
        _xpText.text = hi > 0 ? string.Format("{0} {1} / {2}", S.Xp, xp, hi) : string.Format("{0} {1}", S.Xp, xp);
        _discChip.text = discovered.ToString();
        _claimChip.text = claimed.ToString();
    }

    public void SetLoading(bool on)
    {
        _loading.gameObject.SetActive(on);
    }

    private static NewsStore LoadNews()
    {
        try
        {
            // A missing key yields an empty string and an empty store. Unparseable JSON, or a null
            // parse result, also yields an empty store.
            var json = PlayerPrefs.GetString(NewsKey, "");
            if (!string.IsNullOrEmpty(json))
                return JsonUtility.FromJson<NewsStore>(json) ?? new NewsStore();
        }
        catch
        {
            // an unreadable store counts as empty
        }
        return new NewsStore();
    }

    /// <summary>Keeps the newest 60 news items, newest first, without duplicates.</summary>
    public static void RememberNews(string masthead, string text)
    {
        // An identical masthead-and-body pair is removed before inserting at the front, so a
        // repeat moves to the top instead of appearing twice. A 61st item drops the oldest.
        var store = LoadNews();
        store.items.RemoveAll(x => x.t == masthead && x.b == text);
        store.items.Insert(0, new NewsItem { t = masthead, b = text });
        if (store.items.Count > 60)
            store.items.RemoveRange(60, store.items.Count - 60);
        try
        {
            // If saving fails, the error is swallowed and the store on disk stays as it was.
            PlayerPrefs.SetString(NewsKey, JsonUtility.ToJson(store));
        }
        catch
        {
            // not saved; the news still shows
        }
    }

    private void BuildNewsList()
    {
        _newsList = Ui.Framed(_root, "NewsList");
        // Pinned at the top right like the news box. OpenNewsList may narrow it on mobile.
        Ui.Place(_newsList, new Vector2(1, 1), new Vector2(-Dock.Inset, Dock.TopY), new Vector2(900, 1400));
        _newsListMobileFit = true;
        float side = 102;
        float ruleY = 110;

        var title = Ui.Label(_newsList, "Title", S.NewsListTitle, 44, Palette.Hex("2B2620"), TextAnchor.MiddleCenter);
        title.fontStyle = FontStyle.Bold;
        Ui.Fit(title, 30);
        var titleRt = title.rectTransform;
        titleRt.anchorMin = new Vector2(0, 1);
        titleRt.anchorMax = new Vector2(1, 1);
        titleRt.pivot = new Vector2(0.5f, 1);
        titleRt.offsetMin = new Vector2(side, -102);
        titleRt.offsetMax = new Vector2(-side, -16);

        var divider = Ui.Divider(_newsList, new Vector2(0.5f, 1), new Vector2(0, -ruleY), 760);
        divider.anchorMin = new Vector2(0, 1);
        divider.anchorMax = new Vector2(1, 1);
        divider.offsetMin = new Vector2(Ui.Pad, -ruleY - 1);
        divider.offsetMax = new Vector2(-Ui.Pad, -ruleY + 1);

        var view = Ui.Panel(_newsList, "View", new Color(0, 0, 0, 0));
        view.gameObject.AddComponent<RectMask2D>();
        view.anchorMin = Vector2.zero;
        view.anchorMax = Vector2.one;
        view.offsetMin = new Vector2(Ui.Pad, Ui.Pad);
        // The view starts 128 units below the top: the rule at 110, plus 2 for its thickness, plus
        // a 16-unit gap.
        view.offsetMax = new Vector2(-Ui.Pad, -(ruleY + 2 + 16));
        _newsListView = view;

        _newsListContent = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        _newsListContent.SetParent(view, false);
        _newsListContent.anchorMin = new Vector2(0, 1);
        _newsListContent.anchorMax = new Vector2(1, 1);
        _newsListContent.pivot = new Vector2(0.5f, 1);

        _newsListText = Ui.Label(_newsListContent, "Text", "", 30, Palette.Hex("2B2620"), TextAnchor.UpperLeft);
        _newsListText.supportRichText = true;
        _newsListText.raycastTarget = false;
        Ui.Lock(_newsListText);
        Ui.Stretch(_newsListText.rectTransform);

        _newsListScroll = view.gameObject.AddComponent<ScrollRect>();
        _newsListScroll.content = _newsListContent;
        _newsListScroll.viewport = view;
        _newsListScroll.horizontal = false;
        _newsListScroll.movementType = ScrollRect.MovementType.Clamped;
        _newsListScroll.scrollSensitivity = 30;
        // The popup close hides the list without touching the news box.
        Ui.Popup(_newsList, () => _newsList.gameObject.SetActive(false), true);
        _newsList.gameObject.SetActive(false);
    }

    public void OpenNewsList()
    {
        if (Dock.Mobile && _newsListMobileFit)
        {
            // On mobile the list is narrowed to the canvas width minus the inset and 40, up to a
            // maximum of 900.
            float fitW = Mathf.Min(900, _root.rect.width - Dock.Inset - 40);
            _newsList.sizeDelta = new Vector2(fitW, _newsList.sizeDelta.y);
        }
        NewsUnseen = 0;
        NewsCountChanged?.Invoke();
        var store = LoadNews();
        var sb = new StringBuilder();
        if (store.items.Count == 0)
            sb.Append(S.NewsListEmpty);
        foreach (var item in store.items)
            sb.Append("<b>").Append(Esc(item.t)).Append("</b>\n").Append(Esc(item.b)).Append("\n\n");
        _newsListText.text = sb.ToString().TrimEnd();
        // Forces a layout pass so the view's rect reflects any width change before measuring. If
        // the view still reports 10 or less, a width of 820 is assumed.
        UnityEngine.Canvas.ForceUpdateCanvases();
        float viewW = _newsListView != null && _newsListView.rect.width > 10 ? _newsListView.rect.width : 820;
        var settings = _newsListText.GetGenerationSettings(new Vector2(viewW, 0));
        // The generator works in pixels, so dividing by pixelsPerUnit gives canvas units. 20 is
        // added as bottom slack, and the content is kept at least 1100 tall.
        float textH = _newsListText.cachedTextGeneratorForLayout.GetPreferredHeight(_newsListText.text, settings) / _newsListText.pixelsPerUnit + 20;
        _newsListContent.sizeDelta = new Vector2(0, Mathf.Max(1100, textH));
        // A value of 1 scrolls to the top, where the newest item is.
        _newsListScroll.verticalNormalizedPosition = 1;
        _newsList.gameObject.SetActive(true);
        _newsList.SetAsLastSibling();
    }

    public bool NewsBoxVisible => _newsBox != null && _newsBox.gameObject.activeSelf;
    public bool NewsListOpen => _newsList != null && _newsList.gameObject.activeSelf;

    public void CloseNewsList()
    {
        if (_newsList != null) _newsList.gameObject.SetActive(false);
    }

    public void News(string masthead, string text, float seconds = 14f)
    {
        // Every item is stored first, even when it is not shown, so the list always has it.
        RememberNews(masthead, text);
        MusicDirector.LcEvent("news");
        // While news is off or suppressed, the item is only counted, and listeners hear about the
        // new count.
        if (!NewsOn || _newsSuppressed)
        {
            NewsUnseen++;
            NewsCountChanged?.Invoke();
            return;
        }
        // A new item replaces any one being typed or shown.
        if (_newsAnim != null) StopCoroutine(_newsAnim);
        _newsAnim = StartCoroutine(NewsRoutine(masthead ?? "", text ?? "", seconds));
    }

    public void ShowLatestNews()
    {
        NewsUnseen = 0;
        NewsCountChanged?.Invoke();
        var store = LoadNews();
        // This does not check NewsOn, so it can bring back the newest item after a swipe turned
        // news off. Only suppression or an empty store stops it.
        if (store.items.Count == 0 || _newsSuppressed) return;
        if (_newsAnim != null) StopCoroutine(_newsAnim);
        _newsAnim = StartCoroutine(NewsRoutine(store.items[0].t ?? "", store.items[0].b ?? "", 14f));
    }

    public void SuppressNews(bool s)
    {
        _newsSuppressed = s;
        // Suppressing also hides an item already on screen. Turning suppression off does not bring
        // it back.
        if (s && _newsBox.gameObject.activeSelf)
        {
            if (_newsAnim != null) StopCoroutine(_newsAnim);
            _newsAnim = null;
            _newsBox.gameObject.SetActive(false);
        }
    }

    private IEnumerator NewsRoutine(string masthead, string text, float seconds)
    {
        // Size the box to its lines: masthead, rule, body.
        _newsTitle.text = masthead;
        // The masthead is measured at 420 wide and the body at 416, and the box height is titleH +
        // bodyH + 56. For example, a masthead of 34 and a body of 100 give a 190-tall box, with
        // the rule at -56 and the body at -68.
        var titleSettings = _newsTitle.GetGenerationSettings(new Vector2(420, 0));
        float titleH = _newsTitle.cachedTextGeneratorForLayout.GetPreferredHeight(masthead, titleSettings) / _newsTitle.pixelsPerUnit;
        var bodySettings = _newsBody.GetGenerationSettings(new Vector2(416, 0));
        float bodyH = _newsBody.cachedTextGeneratorForLayout.GetPreferredHeight(text, bodySettings) / _newsBody.pixelsPerUnit;
        Ui.Place(_newsTitle.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -14), new Vector2(420, titleH));
        Ui.Place(_newsRule, new Vector2(0.5f, 1), new Vector2(0, -22 - titleH), new Vector2(412, 2));
        Ui.Place(_newsBody.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -34 - titleH), new Vector2(416, bodyH + 4));
        _newsBox.sizeDelta = new Vector2(NewsWidth, titleH + bodyH + 56);
        // under the minimap when it shows, else at the top
        Minimap map = GameBootstrap.Instance != null ? GameBootstrap.Instance.Map : null;
        // When the minimap is showing, the box goes below it with a 16-unit gap; otherwise it sits
        // at the top position.
        _newsBox.anchoredPosition = new Vector2(-Dock.Inset, map != null && map.Visible ? Dock.TopY - Dock.MapSize - 16 : Dock.TopY);
        // The body starts empty and the box opens at its final size, so typing the text does not
        // resize it.
        _newsBody.text = "";
        _newsBox.gameObject.SetActive(true);
        // type the body out letter by letter
        for (int i = 1; i <= text.Length; i++)
        {
            _newsBody.text = text.Substring(0, i);
            yield return new WaitForSeconds(0.028f);
        }
        yield return new WaitForSeconds(seconds);
        _newsBox.gameObject.SetActive(false);
        // Clearing the field tells the other methods no item is animating, so they skip
        // StopCoroutine.
        _newsAnim = null;
    }

    public void Toast(string text, float seconds, Action tap)
    {
        // The plain overload runs first because it clears the tap. The tap is set afterwards, and
        // raycasts are turned on only when a tap action exists.
        Toast(text, seconds);
        _toastTap = tap;
        _toastBox.GetComponent<Image>().raycastTarget = tap != null;
    }

    public void Toast(string text, float seconds = 2.2f)
    {
        // Any earlier tap action is dropped, so a plain toast never runs a stale handler.
        _toastTap = null;
        _toastBox.GetComponent<Image>().raycastTarget = false;
        _toast.text = text;
        _toastUntil = Time.time + seconds;
        // Empty or null text hides the box. Update hides a shown toast once _toastUntil passes.
        _toastBox.gameObject.SetActive(!string.IsNullOrEmpty(text));
        _toastBox.SetAsLastSibling();
        // Up to 1000 wide, narrower on small canvases. The text width is boxW - 68, which is the
        // cream's 4-unit inset plus the label's 30-unit inset on each side. The height is the
        // measured text plus 72, with a minimum of 110.
        float boxW = Mathf.Min(ToastWidth, _root.rect.width - 2 * (Dock.Mobile ? 40 : 24));
        _toastBox.anchoredPosition = new Vector2(0, Dock.Mobile ? -300 : 360);
        var settings = _toast.GetGenerationSettings(new Vector2(boxW - 68, 0));
        float textH = _toast.cachedTextGeneratorForLayout.GetPreferredHeight(text ?? "", settings) / _toast.pixelsPerUnit;
        _toastBox.sizeDelta = new Vector2(boxW, Mathf.Max(110, textH + 72));
    }

    public void ShowAction(string text, Action handler)
    {
        _actionHandler = handler;
        Ui.SetText(_action, text);
        // Uses the same rule as Update. A handler set while a card is open stays stored, and
        // Update shows the button once the card closes.
        _action.gameObject.SetActive(handler != null && !CardOpen && !Ui.PopupOpen(_root));
    }

    public void HideAction()
    {
        ShowAction("", null);
    }

    public bool ActionVisible => _action != null && _action.gameObject.activeSelf;

    /// <summary>Round button with an icon and an optional caption under it.</summary>
    public static Button RoundIcon(RectTransform parent, string name, string icon, Color bg, Color fg, Action click, string label = null)
    {
        // Uses a circle sprite in place of the button's normal image. With a caption, the glyph is
        // moved up 12 units to leave room below it.
        var btn = Ui.Button(parent, name, "", bg, click, 24, fg);
        var img = btn.GetComponent<Image>();
        img.sprite = Ui.CircleSprite();
        img.type = Image.Type.Simple;
        var glyph = Ui.Icon((RectTransform)btn.transform, icon, 10, label != null ? new Vector2(0, 12) : Vector2.zero);
        glyph.color = fg;
        glyph.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        glyph.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        btn.gameObject.AddComponent<RoundIconLayout>().Init(glyph.rectTransform, label != null);
        if (label != null)
        {
            // The caption reuses the first Text under the button, the label Ui.Button created with
            // empty text.
            var caption = btn.GetComponentInChildren<Text>();
            caption.text = label;
            caption.fontSize = 22;
            caption.color = fg;
            caption.alignment = TextAnchor.LowerCenter;
            caption.rectTransform.offsetMin = new Vector2(4, 14);
            caption.rectTransform.offsetMax = new Vector2(-4, 0);
        }
        return btn;
    }

    /// <summary>Landscape: dialog at the left edge at full size. Portrait: at the
    /// top centre, scaled down to fit beside the dock.</summary>
    private void PlaceDialog(RectTransform panel)
    {
        // Landscape means wider than 1.1 times the height; 1920 by 1080 qualifies. There the
        // dialog sits 40 units from the left edge at full size.
        if (_root.rect.width > _root.rect.height * 1.1f)
        {
            panel.anchorMin = panel.anchorMax = new Vector2(0, 0.5f);
            panel.pivot = new Vector2(0, 0.5f);
            panel.anchoredPosition = new Vector2(40, 0);
            panel.localScale = Vector3.one;
            return;
        }
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 1);
        panel.pivot = new Vector2(0.5f, 1);
        float room = _root.rect.width - Dock.EdgeMargin - Dock.Inset;
        // The scale never exceeds 0.8. For example, with 1000 units of room and a 940-wide card,
        // 1000 / 940 ≈ 1.06, so 0.8 is used. Max(1, …) avoids dividing by zero for a zero-width
        // panel.
        float scale = Mathf.Min(0.8f, room / Mathf.Max(1, panel.sizeDelta.x));
        panel.anchoredPosition = new Vector2(Dock.Mobile ? (Dock.EdgeMargin - Dock.Inset) / 2f : 0, Dock.Mobile ? Dock.TopY : -40);
        panel.localScale = Vector3.one * scale;
    }

    public void ShowCard(string title, string meta, string owner, string imageUrl, string moreUrl, bool canClaim)
    {
        PlaceDialog(_card);
        _card.gameObject.SetActive(true);
        _quiz.gameObject.SetActive(false);
        // The action button is hidden at once, and Update keeps it hidden while the card is open.
        _action.gameObject.SetActive(false);
        _cardTitle.text = title;
        var ownerColor = ColorUtility.ToHtmlStringRGB(Palette.Green0);
        // A non-empty owner comes first as a coloured line. Both owner and meta are escaped, while
        // the colour tag itself stays live rich text.
        _cardText.text = (string.IsNullOrEmpty(owner) ? "" : "<color=#" + ownerColor + ">" + Esc(owner) + "</color>\n") + Esc(meta);
        _moreUrl = moreUrl;
        _cardMore.gameObject.SetActive(!string.IsNullOrEmpty(moreUrl) && !Tv.Active);
        // The Claim button needs both the caller's canClaim and the Claim feature gate to be open.
        _cardClaim.gameObject.SetActive(canClaim && HhFeatures.Open(TelroRix.Shared.Game.FeatureGate.Feature.Claim));
        // The previous downloaded texture is destroyed before it is dropped, so repeated cards do
        // not pile up textures. The tint shows a placeholder colour until the picture arrives.
        if (_cardImage.texture != null) Destroy(_cardImage.texture);
        _cardImage.texture = null;
        _cardImage.color = new Color(0.86f, 0.8f, 0.68f);
        if (_imageLoad != null) StopCoroutine(_imageLoad);
        bool hasImage = !string.IsNullOrEmpty(imageUrl);
        // With a URL, the full picture space is reserved up front so the text doesn't jump much
        // when the picture arrives. CardImageLoaded is true immediately only when there is no
        // picture.
        LayoutCard(hasImage ? 860 : 0, hasImage ? MaxImageH : 0);
        CardImageLoaded = !hasImage;
        if (hasImage)
            _imageLoad = StartCoroutine(LoadImage(imageUrl));
    }

    /// <summary>Keeps user text from being read as rich-text tags.</summary>
    private static string Esc(string s)
    {
        // Turns "<" and ">" into single guillemets, so "<b>" shows as "‹b›" instead of making text
        // bold. Null becomes empty.
        return (s ?? "").Replace("<", "‹").Replace(">", "›");
    }

    private void LayoutCard(float imgW, float imgH)
    {
        // Stacks the card from the top down. With a 480-high picture the title starts at 32 + 480
        // + 16 + 24 = 552; without one it starts at 50.
        bool hasImage = imgH > 1;
        _imageFrame.gameObject.SetActive(hasImage);
        _cardImage.gameObject.SetActive(hasImage);
        if (hasImage)
        {
            _cardImage.rectTransform.sizeDelta = new Vector2(imgW, imgH);
            _imageFrame.sizeDelta = new Vector2(imgW + 16, imgH + 16);
        }
        float y = hasImage ? 32 + imgH + 16 + 24 : 50;
        var titleSettings = _cardTitle.GetGenerationSettings(new Vector2(860, 0));
        // Title height is capped at 170. For a title of 66, the divider lands at 632 and the
        // scroll window starts at 658, leaving 1300 - 658 - 290 = 352 for the text.
        float titleH = Mathf.Min(170, _cardTitle.cachedTextGeneratorForLayout.GetPreferredHeight(_cardTitle.text ?? "", titleSettings) / _cardTitle.pixelsPerUnit + 6);
        Ui.Place(_cardTitle.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -y), new Vector2(860, titleH));
        y += titleH + 14;
        _cardDivider.anchoredPosition = new Vector2(0, -y);
        y += 26;
        // The window keeps at least 120 units even when a tall picture and a long title crowd it.
        float viewH = Mathf.Max(120, CardH - y - CardTextBottom);
        Ui.Place(_cardScroll, new Vector2(0.5f, 1), new Vector2(0, -y), new Vector2(860, viewH));
        var textSettings = _cardText.GetGenerationSettings(new Vector2(860, 0));
        float textH = _cardText.cachedTextGeneratorForLayout.GetPreferredHeight(_cardText.text ?? "", textSettings) / _cardText.pixelsPerUnit + 10;
        // The content is at least the view's height, and it is reset to the top for each layout.
        _cardContent.sizeDelta = new Vector2(0, Mathf.Max(viewH, textH));
        _cardContent.anchoredPosition = Vector2.zero;
        _cardScrollRect.verticalNormalizedPosition = 1;
    }

    public void CloseCard()
    {
        _card.gameObject.SetActive(false);
        _quiz.gameObject.SetActive(false);
    }

    public void ShowQuiz(string question, string[] answers)
    {
        // MarkAnswers colours from the previous quiz are reset to idle before the new one shows.
        PlaceDialog(_quiz);
        foreach (var answer in _quizAnswers)
        {
            var bg = answer.GetComponent<Image>();
            if (bg != null) bg.color = QuizIdle;
            var label = answer.GetComponentInChildren<Text>();
            if (label != null) label.color = Ink;
        }
        _card.gameObject.SetActive(false);
        _quiz.gameObject.SetActive(true);
        _quizQuestion.text = question;
        _quizResult.text = "";
        if (_quizSecs != null) _quizSecs.text = "";
        // The timer bar starts full. The countdown number stays blank until the first QuizTimer
        // call.
        if (_quizBar != null) _quizBar.anchorMax = new Vector2(1, 1);
        for (int i = 0; i < _quizAnswers.Length; i++)
        {
            _quizAnswers[i].gameObject.SetActive(i < answers.Length);
            if (i < answers.Length)
                Ui.SetText(_quizAnswers[i], answers[i]);
            // Answers are re-enabled here after QuizResult disabled them.
            _quizAnswers[i].interactable = true;
        }
    }

    public void MarkAnswers(int chosen, int correct)
    {
        // A correct choice turns green. A wrong choice turns red and the right answer gets a pale
        // green. When chosen matches no slot, only the correct one is highlighted. The chosen
        // button's label turns white.
        for (int i = 0; i < _quizAnswers.Length; i++)
        {
            var bg = _quizAnswers[i].GetComponent<Image>();
            if (bg == null) continue;
            if (i == chosen)
                bg.color = i == correct ? Palette.Hex("4E9A5B") : Palette.Hex("F54840");
            else if (i == correct && chosen != correct)
                bg.color = Palette.Hex("A9D8B0");
            else
                bg.color = QuizIdle;
            var label = _quizAnswers[i].GetComponentInChildren<Text>();
            if (label != null) label.color = i == chosen ? Color.white : Ink;
        }
    }

    public void QuizTimer(int seconds)
    {
        // With a total of 0, only the number updates and the bar stays as it is.
        QuizTimer((float)seconds, 0f);
    }

    public void QuizTimer(float left, float total)
    {
        // Rounds up, so 4.2 seconds left shows "5". The number switches to the warning colour
        // below 5 seconds.
        int secs = Mathf.CeilToInt(left);
        // Each tick clears the result line, so a result should be set with QuizResult after the
        // last tick.
        _quizResult.text = "";
        if (_quizSecs != null)
        {
            _quizSecs.text = secs.ToString();
            _quizSecs.color = left < 5 ? Palette.Hex("C2643C") : Ink;
        }
        if (_quizBar != null && total > 0)
        {
            float frac = Mathf.Clamp01(left / total);
            _quizBar.anchorMax = new Vector2(frac, 1);
            // The colour is fully the second colour while half or more of the time remains. Below
            // that it blends toward the first colour; at a quarter left it is halfway.
            _quizBar.GetComponent<Image>().color = Color.Lerp(Palette.Hex("C2643C"), Palette.Hex("1F6F6A"), Mathf.Clamp01(frac * 2));
        }
    }

    public void QuizResult(string text)
    {
        _quizResult.text = text;
        // Disables all three buttons so no more clicks register.
        foreach (var answer in _quizAnswers)
            answer.interactable = false;
    }

    private IEnumerator LoadImage(string url)
    {
        url = Net.Image(url);
        using (var req = UnityWebRequestTexture.GetTexture(url))
        {
            yield return req.SendWebRequest();
            // On failure the picture space collapses and CardImageLoaded turns true, so anything
            // waiting on it can proceed.
            if (req.result != UnityWebRequest.Result.Success)
            {
                LayoutCard(0, 0);
                CardImageLoaded = true;
                yield break;
            }
            // The texture is owned by the card. It survives the using block, and the next ShowCard
            // destroys it.
            var tex = DownloadHandlerTexture.GetContent(req);
            _cardImage.texture = tex;
            _cardImage.color = Color.white;
            // fit inside 860 x MaxImageH, keeping the aspect
            float maxW = 860;
            float maxH = MaxImageH;
            // Fits inside 860 by 480 while keeping the aspect ratio. A 1200 by 800 picture (aspect
            // 1.5) first gives 860 by 573, which is too tall, so it becomes 720 by 480. Max(1, …)
            // avoids dividing by a zero height.
            float aspect = (float)tex.width / Mathf.Max(1, tex.height);
            float w = maxW;
            float h = w / aspect;
            if (h > maxH)
            {
                h = maxH;
                w = h * aspect;
            }
            LayoutCard(w, h);
            CardImageLoaded = true;
        }
    }

    private void Update()
    {
        PlaceManager.ShowClaimLock(_cardClaim);
        if (_action != null)
        {
            // The action button shows only while a handler exists and no card, quiz or popup is
            // open.
            bool showAction = _actionHandler != null && !CardOpen && !Ui.PopupOpen(_root);
            if (_action.gameObject.activeSelf != showAction)
                _action.gameObject.SetActive(showAction);
        }

        bool covering = ObjectScene.Covering;
        bool museum = MuseumRoom.IsOpen;
        // The travel button is shown exactly when Covering is false.
        if (_travelBtn != null && _travelBtn.gameObject.activeSelf == covering)
            _travelBtn.gameObject.SetActive(!covering);
        // Runs only when Covering changes. The status bar and the place badge are swapped, and the
        // badge and share button need a known town and are kept hidden in the museum.
        if (covering != _wasRoom)
        {
            _wasRoom = covering;
            _statusBar.gameObject.SetActive(!covering);
            _placeBadge.gameObject.SetActive(covering && !museum && !string.IsNullOrEmpty(_placeTown.text));
            if (_shareBtn != null)
                _shareBtn.gameObject.SetActive(covering && !museum && !Tv.Active);
            // Forces the badge to lay itself out again when it next shows.
            _layoutWidth = 0;
        }

        // Zoom buttons only show on non-mobile devices while nothing is covering the view.
        bool showZoom = !covering && !Dock.Mobile;
        if (_zoomIn != null && _zoomIn.gameObject.activeSelf != showZoom)
        {
            _zoomIn.gameObject.SetActive(showZoom);
            _zoomOut.gameObject.SetActive(showZoom);
        }

        float width = _root.rect.width;
        // The status bar is laid out again whenever the canvas width changes.
        if (!Mathf.Approximately(width, _barWidth) && _statusBar != null)
        {
            _barWidth = width;
            LayoutStatusBar(width);
        }

        // The badge is hidden as soon as the museum opens, even if it was already showing.
        if (_placeBadge.gameObject.activeSelf)
        {
            if (museum) _placeBadge.gameObject.SetActive(false);
            else LayoutPlaceBadge();
        }

        // Number keys pick quiz answers.
        if (QuizOpen)
        {
            var kb = Keyboard.current;
            if (kb != null)
            {
                // Keys 1 to 4 are read, but the loop stops at the three answer slots. Only visible
                // answers count, and the first key found wins for the frame.
                KeyControl[] keys = { kb.digit1Key, kb.digit2Key, kb.digit3Key, kb.digit4Key };
                for (int i = 0; i < keys.Length && i < _quizAnswers.Length; i++)
                {
                    if (keys[i].wasPressedThisFrame && _quizAnswers[i] != null && _quizAnswers[i].gameObject.activeInHierarchy)
                    {
                        OnAnswer?.Invoke(i);
                        break;
                    }
                }
                KeyNav.Handle(_quiz, null, null);
            }
        }

        // A CanvasScaler match of 1 scales by height; 0.5 blends width and height. Landscape uses
        // height and portrait uses the blend.
        if (_scaler != null)
            _scaler.matchWidthOrHeight = Screen.width > Screen.height ? 1f : 0.5f;
        // When Tv.Active is true, the reference resolution becomes 1080 by 1350. It is set only
        // when the height differs, so it is not rewritten every frame.
        if (_scaler != null && Tv.Active && _scaler.referenceResolution.y != TvCanvasHeight)
            _scaler.referenceResolution = new Vector2(1080, TvCanvasHeight);

        // Hides the toast once its time has passed. Empty text also stops this check from
        // repeating.
        if (_toast.text != "" && Time.time > _toastUntil)
        {
            _toast.text = "";
            _toastBox.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The field names t and b are the JSON keys saved in PlayerPrefs. Renaming them would make
    /// stored news read back empty.
    /// </summary>
    [Serializable]
    private class NewsItem
    {
        public string t;
        public string b;
    }

    [Serializable]
    private class NewsStore
    {
        public List<NewsItem> items = new List<NewsItem>();
    }
}
