/*
 * Builds a screen-space overlay with a dimmed backdrop and a fixed 1120×660 book scaled to fit the
 * screen. Drawing methods place Unity UI objects on the current sheet in book units, with the
 * origin at the top left and y down. Begin must run before each repaint: it throws away the
 * previous sheet and its targets. Button registers enabled controls as Targets, which drive
 * pointer hits through Position and Hit, focus highlighting, stepping and directional moves
 * through PassportNavigation. Dispose destroys the canvas and the artwork.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EmotePersonalityOverhaul;

// A two-page passport spread drawn on its own overlay canvas.
internal sealed class PassportPage : IDisposable
{
    /// <summary>
    /// Design size of the spread; every coordinate passed to the drawing methods is in this space.
    /// </summary>
    internal const int Width = 1120;
    internal const int Height = 660;

    internal static readonly Color Ink = new Color32(56, 48, 45, 255);
    internal static readonly Color Blue = new Color32(42, 87, 119, 255);
    internal static readonly Color Paper = new Color32(246, 231, 199, 255);
    internal static readonly Color Tile = new Color32(235, 221, 191, 255);
    internal static readonly Color Gold = new Color32(233, 180, 92, 255);
    internal static readonly Color White = new Color32(255, 249, 230, 255);

    private readonly GameObject canvas;
    private readonly RectTransform book;
    private RectTransform sheet;
    private readonly TMP_FontAsset font;
    private readonly PassportArtwork artwork;
    internal readonly Material EyeMaterial;
    private readonly NicksButtonSFX sounds;
    /// <summary>
    /// Focusable controls of the current sheet, in drawing order.
    /// </summary>
    private readonly List<Target> targets = new();
    private string focus;
    /// <summary>
    /// Set from the focused control's X on every focus change except vertical moves and the re-find
    /// in RestoreFocus, so moving up and down keeps aiming at one column.
    /// </summary>
    private float column;

    internal sealed class Target : NavigationCell
    {
        internal string Id; internal Rect Area; internal Image Surface; internal Outline FocusRing;
        internal Color Fill; internal Action Action;
    }

    internal PassportPage(PassportManager passport)
    {
        GUIManager manager = GUIManager.instance;
        // The font comes from the emote wheel's name label, else any TextMeshPro text under the
        // GUI, else the TMP default.
        EmoteWheel wheel = manager.emoteWheel ? manager.emoteWheel.GetComponentInChildren<EmoteWheel>(true) : null;
        TextMeshProUGUI template = wheel ? wheel.selectedEmoteName : manager.GetComponentInChildren<TextMeshProUGUI>(true);
        font = template && template.font ? template.font : TMP_Settings.defaultFontAsset;
        // EyeMaterial comes from the first passport button that has a border and stays null
        // otherwise.
        PassportButton button = passport && passport.buttons != null
            ? passport.buttons.FirstOrDefault(b => b && b.border) : null;
        if (button) EyeMaterial = button.eyeMaterial;
        artwork = new PassportArtwork();
        sounds = passport ? passport.GetComponentInChildren<NicksButtonSFX>(true) : null;
        // Falls back to any NicksButtonSFX under the GUI that has a click clip; sounds may still
        // be null, which ClickSound tolerates.
        if (!sounds || sounds.sfxClick == null)
            sounds = manager.GetComponentsInChildren<NicksButtonSFX>(true)
                .FirstOrDefault(s => s && s.sfxClick != null);

        canvas = new GameObject("Emote Personality Overhaul • Passport", typeof(RectTransform),
            typeof(Canvas), typeof(GraphicRaycaster));
        Canvas overlay = canvas.GetComponent<Canvas>();
        overlay.renderMode = RenderMode.ScreenSpaceOverlay;
        overlay.sortingOrder = 25010;
        Image dim = new GameObject("Backdrop", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        dim.transform.SetParent(canvas.transform, false);
        dim.rectTransform.anchorMin = Vector2.zero; dim.rectTransform.anchorMax = Vector2.one;
        dim.rectTransform.offsetMin = dim.rectTransform.offsetMax = Vector2.zero;
        dim.color = new Color(0.12f, 0.13f, 0.1f, 0.69f);

        book = new GameObject("Open passport", typeof(RectTransform)).GetComponent<RectTransform>();
        book.SetParent(canvas.transform, false);
        book.sizeDelta = new Vector2(Width, Height);
        // Pointing sheet at the book parents the spread artwork to the book itself, so it survives
        // every Begin; resetting it to null keeps Begin from destroying the book.
        sheet = book;
        Picture(artwork.Spread, 0, 0, Width, Height, Color.white);
        sheet = null; // Begin() lays the active page
        Scale();
    }

    /// <summary>
    /// Uniform fit of the book plus a 42×36 margin: at 1920×1080, 1920/1162 ≈ 1.65 and 1080/696 ≈
    /// 1.55, so the scale is about 1.55.
    /// </summary>
    internal void Scale() => book.localScale = Vector3.one *
        Mathf.Min(Screen.width / (Width + 42f), Screen.height / (Height + 36f));

    internal void Begin()
    {
        if (sheet)
        {
            // Destroy is deferred to the end of the frame, so deactivating first hides the old
            // pages at once.
            sheet.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(sheet.gameObject); // a repaint must not leak targets
        }
        sheet = new GameObject("Pages", typeof(RectTransform)).GetComponent<RectTransform>();
        sheet.SetParent(book, false); sheet.sizeDelta = book.sizeDelta;
        targets.Clear();
    }

    private RectTransform Rect(string name, float x, float y, float w, float h)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(sheet, false);
        // The top-left pivot and anchors, with y negated, let callers measure y downward from the
        // sheet's top; y 100 becomes anchoredPosition.y -100.
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(w, h);
        return rect;
    }
    internal Image Box(string name, float x, float y, float w, float h, Color color)
    {
        Image image = Rect(name, x, y, w, h).gameObject.AddComponent<Image>();
        // No drawn graphic takes UI raycasts; pointer input is resolved through Position and Hit
        // against Target areas instead.
        image.color = color; image.raycastTarget = false;
        return image;
    }
    // The rounded corner artwork, scaled as a nine-slice.
    internal Image RoundedBox(string name, float x, float y, float w, float h, Color color)
    {
        Image image = Box(name, x, y, w, h, color);
        image.sprite = artwork.Rounded; image.type = Image.Type.Sliced;
        return image;
    }
    internal void Portrait(Texture texture, Rect area)
    {
        Image mask = RoundedBox("Portrait aperture", area.x, area.y, area.width, area.height, Color.white);
        mask.gameObject.AddComponent<Mask>().showMaskGraphic = false; // clipped to its rounded corners
        RawImage photo = new GameObject("Scout photo", typeof(RectTransform), typeof(RawImage))
            .GetComponent<RawImage>();
        photo.rectTransform.SetParent(mask.rectTransform, false);
        photo.rectTransform.anchorMin = Vector2.zero; photo.rectTransform.anchorMax = Vector2.one;
        photo.rectTransform.offsetMin = photo.rectTransform.offsetMax = Vector2.zero;
        photo.raycastTarget = false; photo.texture = texture;
    }
    // A category tab: the drawn badge above its name.
    internal void CategoryTab(int index, string name, float x, bool active, Action select)
    {
        // A captionless 64×65 button whose id carries the index; when active it is drawn selected.
        Button("category-" + index, "", x, 100, 64, 65, select, active, caption: false);
        Color label = active ? White : Ink;
        RawImage badge = Rect(name, x + 18, 105, 28, 28).gameObject.AddComponent<RawImage>();
        badge.texture = artwork.Categories;
        // The categories texture holds eight badges side by side; index 2 samples u from 0.25 to
        // 0.375.
        badge.uvRect = new Rect(index / 8f, 0, 1f / 8, 1);
        badge.color = label; badge.raycastTarget = false;
        Text(name, x + 2, 135, 60, 25, 14, label, true);
    }
    internal void Text(string value, float x, float y, float w, float h, float size, Color color, bool centered = false)
    {
        TextMeshProUGUI text = Rect("Label", x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        if (font) text.font = font;
        text.text = value; text.richText = false; text.color = color;
        // Auto-sizing shrinks from size down to the larger of 11 and 68% of size: 21 allows 14.28
        // to 21, while 14 allows 11 to 14.
        text.enableAutoSizing = true; text.fontSizeMax = text.fontSize = size;
        text.fontSizeMin = Mathf.Max(11, size * 0.68f);
        text.alignment = centered ? TextAlignmentOptions.Center : TextAlignmentOptions.MidlineLeft;
        text.overflowMode = TextOverflowModes.Ellipsis; text.raycastTarget = false;
    }
    internal void Picture(Texture texture, float x, float y, float w, float h, Color tint, Material mat = null)
    {
        if (!texture) return;
        RawImage image = Rect("Preview", x, y, w, h).gameObject.AddComponent<RawImage>();
        image.texture = texture; image.material = mat; image.color = tint; image.raycastTarget = false;
    }
    internal void Icon(Sprite icon, float x, float y, float w, float h)
    {
        if (!icon) return;
        Image image = Box("Emote icon", x, y, w, h, Color.white);
        image.sprite = icon; image.preserveAspect = true;
    }
    internal void Button(string id, string label, float x, float y, float w, float h, Action action,
        bool selected = false, bool enabled = true, bool caption = true)
    {
        Color fill = selected ? Blue : Tile;
        // The rim sits one unit lower than the surface and reaches 1.5 past each side of it,
        // leaving an edge visible below and beside it.
        RoundedBox("Key rim", x, y + 1, w, h, enabled ? new Color32(182, 161, 121, 255) : Paper);
        Image surface = RoundedBox(id, x + 1.5f, y, w - 3, h - 2, enabled ? fill : Color.Lerp(Tile, Paper, 0.65f));
        if (caption) Text(label, x + 5, y + 2, w - 10, h - 4, 21, selected ? White : (enabled ? Ink : Color.Lerp(Ink, Paper, 0.50f)), true);
        // Disabled buttons register no Target, so they can't be hit, focused, stepped to or
        // navigated to.
        if (enabled)
        {
            Outline ring = surface.gameObject.AddComponent<Outline>();
            ring.effectColor = Ink; ring.effectDistance = new Vector2(2, -2); ring.enabled = false;
            // A left edge before 510 puts the button on the left page, so a button at x 600
            // belongs to the right page.
            targets.Add(new Target { Id = id, Row = y, X = x + w / 2, OnLeft = x < 510, Area = new Rect(x, y, w, h),
                Surface = surface, FocusRing = ring, Fill = fill, Action = action });
        }
    }

    internal Vector2 Position(Vector2 screen)
    {
        RectTransformUtility.ScreenPointToLocalPointInRectangle(book, screen, null, out Vector2 local);
        // Turns a screen point into book units with the origin at the top left and y down,
        // matching Rect; the book's centre maps to (560, 330).
        return new Vector2(local.x + Width / 2f, Height / 2f - local.y);
    }
    /// <summary>
    /// Later targets sit above earlier siblings, so on overlap the last one that contains the point
    /// wins.
    /// </summary>
    internal Target Hit(Vector2 point) => targets.LastOrDefault(t => t.Area.Contains(point));
    internal Target Current => targets.Find(t => t.Id == focus);

    internal void Focus(string id, bool resetColumn = true)
    {
        // An unknown id falls back to the first target, or to null when there are none.
        focus = targets.Any(t => t.Id == id) ? id : targets.FirstOrDefault()?.Id;
        if (resetColumn && Current != null) column = Current.X;
        foreach (Target target in targets)
        {
            bool active = target.Id == focus;
            // The highlight tints the fill toward gold: 12% for selected blue keys, 42% for the
            // rest.
            target.Surface.color = active
                ? Color.Lerp(target.Fill, Gold, target.Fill == Blue ? 0.12f : 0.42f) : target.Fill;
            target.FocusRing.enabled = active;
        }
    }
    // A repaint destroys its targets; the focus must revive on the rebuilt controls.
    internal void RestoreFocus(string fallback)
    {
        if (Current == null) Focus(fallback);
        else Focus(focus, false); // same control re-found at its new row
    }
    internal void Step(int delta)
    {
        if (targets.Count == 0) return;
        // With no focus IndexOf returns -1, so a step of +1 lands on the first target.
        int i = targets.IndexOf(Current);
        Focus(targets[(i + delta + targets.Count) % targets.Count].Id);
    }
    internal void Move(int dx, int dy)
    {
        Target current = Current ?? targets.FirstOrDefault();
        if (current == null) return;
        Target next = PassportNavigation.Next(targets, current, dx, dy, column);
        // Only horizontal moves reset the remembered column.
        if (next != null) Focus(next.Id, dx != 0);
    }
    internal void ClickSound()
    {
        if (sounds && sounds.sfxClick != null && SFX_Player.instance)
            SFX_Player.instance.PlaySFX(sounds.sfxClick, sounds.transform.position, null, null);
    }
    public void Dispose()
    {
        // Deactivating before the deferred Destroy makes the overlay vanish this frame; the
        // artwork textures go with it.
        if (canvas) { canvas.SetActive(false); UnityEngine.Object.Destroy(canvas); }
        targets.Clear(); artwork.Dispose();
    }
}
