/*
 * Runs the preset editor shown in a passport window. Show checks that nothing else owns input,
 * copies the player's saved look as a baseline, opens the menu window and creates the page and the
 * scout preview. Input then runs every frame, closing the editor when use is no longer allowed,
 * turning keyboard, mouse and pad input into focus moves and actions, advancing playback and
 * rendering the portrait. Draw rebuilds the page from state whenever redraw is set, and its button
 * callbacks edit the draft or the page and call Invalidate. Leaving unsaved edits passes through
 * Decide and the confirm page.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Zorro.Core;
using Zorro.Core.CLI;
using Zorro.UI.Modal;

namespace EmotePersonalityOverhaul;

/// <summary>Passport editor: UI creation/destruction, window open/close state, page
/// navigation and the preset editing actions.</summary>
internal sealed class Editor : IDisposable {
    /// <summary>
    /// Tiles per grid page, laid out three by three; the emote grid and the option grid both page
    /// by it.
    /// </summary>
    private const int GridSize = 9;
    private readonly Presets store;
    private readonly EditorControls controls;
    private readonly ManualLogSource log;
    private readonly PassportWindow window;
    /// <summary>
    /// MenuWindow's Open and Close, bound once in the constructor and called on the editor window.
    /// </summary>
    private readonly Action<MenuWindow> enter;
    private readonly Action<MenuWindow> leave;
    private PassportPage ui;
    private ScoutPreview studio;
    private Character owner;
    /// <summary>
    /// UI selection captured in Show and given back in Close if that object is still active.
    /// </summary>
    private GameObject previousFocus;
    /// <summary>
    /// Copy of the player's saved look; every preset is layered over it, and it is rendered as is
    /// while comparing.
    /// </summary>
    private CharacterCustomizationData baseline;
    /// <summary>
    /// Baseline with the draft applied, rebuilt after every change to the draft.
    /// </summary>
    private CharacterCustomizationData preview;
    private string[] emotes;
    private Draft draft;
    /// <summary>
    /// pressedId is the target under the mouse at press time; previewError replaces the portrait
    /// after a failure; message overrides the save status line until the next edit.
    /// </summary>
    private string id, pressedId, previewError, message;
    /// <summary>
    /// returnPage is where Keep editing goes back to from the confirm page.
    /// </summary>
    private Page page, returnPage;
    /// <summary>
    /// Action waiting behind the confirm page; Proceed runs it, while Back and Close drop it.
    /// </summary>
    private Action afterDecision;
    /// <summary>
    /// category indexes Category.All; gridPage and emotePage are zero-based grid pages.
    /// </summary>
    private int category, gridPage, emotePage;
    private bool comparing, dragging, playing, looping = true, redraw;
    /// <summary>
    /// seconds is the playback position; nextFrame and nextMove are unscaled times of the next
    /// allowed render and the next repeated move; lastPadInput times the mouse-drift grace period.
    /// </summary>
    private float seconds, yaw, nextFrame, nextMove, lastPadInput;
    /// <summary>
    /// updateFrame forces one render even while playback is paused.
    /// </summary>
    private bool updateFrame, usingPad;
    private Vector2Int heldDirection;
    private readonly DirectionLatch padAxis = new();
    /// <summary>
    /// Target id to focus after the next Draw, used once and then cleared.
    /// </summary>
    private string focusAfterDraw;
    /// <summary>
    /// Indices into the current category's customization list that Category.Selectable accepts, in
    /// list order.
    /// </summary>
    private int[] options = Array.Empty<int>();
    private bool Picking => page is Page.Emotes or Page.Copy;
    /// <summary>
    /// The page object exists only between Show and Close, so it doubles as the open flag.
    /// </summary>
    internal bool Open => ui != null;

    /// <summary>
    /// The window host is created inactive under parent and stays closed until Show calls enter.
    /// </summary>
    internal Editor(Presets store, EditorControls controls, ManualLogSource log, Transform parent) {
        this.store = store; this.controls = controls; this.log = log;
        enter = Bind("Open"); leave = Bind("Close");

        GameObject host = new("Emote Personality Overhaul • Editor window");
        host.SetActive(false);
        host.transform.SetParent(parent, false);
        window = host.AddComponent<PassportWindow>();
    }

    // Delegates to MenuWindow's own parameterless Open/Close on the editor window.
    private static Action<MenuWindow> Bind(string name) =>
        (Action<MenuWindow>) Delegate.CreateDelegate(typeof(Action<MenuWindow>), AccessTools.DeclaredMethod(typeof(MenuWindow), name, Type.EmptyTypes));

    /// <summary>
    /// Gate for opening and for staying open: Input closes the editor on the first frame this turns
    /// false, such as on losing focus, loading, unconsciousness or a native overlay opening.
    /// </summary>
    private bool CanUse() {
        GUIManager gui = GUIManager.instance;
        Character local = Character.localCharacter;
        if (!gui || !Application.isFocused || LoadingScreenHandler.loading
            || !Presence.Owned(local) || !local.data || !local.data.fullyConscious
            || GUIManager.InPauseMenu || DebugUIHandler.IsOpen || Modal.IsOpen
            // Do not open over the native emote or backpack wheel.
            || (gui.emoteWheel && gui.emoteWheel.activeSelf)
            || (gui.backpackWheel && gui.backpackWheel.gameObject.activeSelf)) return false;
        // Do not enter/restore while another native menu owns input and selection. An
        // already-open editor remains Escape-closable, while this prevents stacking one
        // passport behind the inventory or another native menu.
        if (MenuWindow.AllActiveWindows.Any(w => w && w != window && (w.blocksPlayerInput || w.showCursorWhileOpen))) return false;
        // While closed, no native window may block input or show a cursor; an already open editor
        // skips that check, since its own window may now set those flags.
        return Open || (!gui.windowBlockingInput && !gui.windowShowingCursor);
    }

    /// <summary>
    /// For a keyboard open lastPadInput starts at negative infinity, so the first mouse movement
    /// always switches the help line to mouse text.
    /// </summary>
    internal void Show(bool fromPad) {
        if (!CanUse()) return;
        usingPad = fromPad;
        lastPadInput = fromPad ? Time.unscaledTime : float.NegativeInfinity;
        emotes = store.Discover();
        owner = Character.localCharacter;
        CharacterCustomizationData original = GameHandler.GetService<PersistentPlayerDataService>()?
            .GetPlayerData(PhotonNetwork.LocalPlayer)?
            .customizationData;
        // Without saved customization data the editor does not open at all.
        if (original == null) return;

        // CorrectValues runs on the copy only; the saved customization data is never modified
        // here.
        baseline = Category.Copy(original);
        baseline.CorrectValues();
        PassportManager manager = PassportManager.instance;
        // When the singleton lacks a dummy, any loaded PassportManager that has one is used,
        // inactive objects included.
        if (!manager || !manager.dummy)
            manager = Resources.FindObjectsOfTypeAll<PassportManager>().FirstOrDefault(p => p && p.dummy);

        // The native selection is cleared here and handed back in Close.
        previousFocus = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
        if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
        enter(window);
        GUIManager.instance.UpdateWindowStatus();
        ui = new PassportPage(manager);

        previewError = null;
        // A preview failure is logged and leaves studio null; the editor still opens, with text in
        // place of the portrait.
        try {
            studio = ScoutPreview.Create(
                manager,
                owner,
                log.LogInfo);
        } catch (Exception ex) { PreviewFailed(ex); }
        // Keeps the last edited emote if it is still available, otherwise takes the first; with
        // none, the emote list opens without a draft.
        id = emotes.Contains(id) ? id : emotes.FirstOrDefault();
        if (id != null) SelectEmote(id);
        else { draft = null; preview = baseline; page = Page.Emotes; }
        Draw();
        // Drawn again after the first portrait, so the caption carries its note.
        redraw = true;
    }

    /// <summary>
    /// Replaces the draft with a fresh copy of the stored preset, discarding unsaved edits, so
    /// callers route through Decide first; the category tab carries over from the previous emote.
    /// </summary>
    private void SelectEmote(string selected) {
        id = selected; draft = new Draft(store.Get(id));
        preview = draft.Look(baseline);
        seconds = 0f; playing = true; message = null; page = Page.Cosmetics;
        focusAfterDraw = "category-" + category;
        LoadOptions();
        Invalidate();
    }

    /// <summary>
    /// Picks the grid page holding the current value: a value at options index 11 gives 11 / 9 =
    /// page 1; a value not in options, -1 included, gives IndexOf -1 and -1 / 9 = 0, so page 0.
    /// </summary>
    private void LoadOptions() {
        Category selected = Category.All[category];
        // With no customization singleton the grid is empty.
        CustomizationOption[] list = Singleton<Customization>.Instance ? Singleton<Customization>.Instance.GetList(selected.Type) : null;
        options = list == null ? Array.Empty<int>() : Enumerable.Range(0, list.Length).Where(selected.Selectable).ToArray();
        int current = Array.IndexOf(options, draft.Values[category]);
        gridPage = Mathf.Max(0, current / GridSize);
    }

    private void SelectCategory(int i) {
        category = i; message = null; LoadOptions(); Invalidate();
    }

    /// <summary>
    /// A preset that is off with every value at -1 is switched on by its first real choice;
    /// choosing -1 never changes Enabled.
    /// </summary>
    private void Choose(int value) {
        bool empty = !draft.Enabled && draft.Values.All(x => x == -1);
        draft.Values[category] = value;
        if (empty && value >= 0) draft.Enabled = true;
        preview = draft.Look(baseline);
        message = null;
        Invalidate();
    }

    /// <summary>
    /// Resetting nextFrame to zero lets the next Input render the portrait at once instead of
    /// waiting out the frame limit.
    /// </summary>
    private void Invalidate() {
        redraw = true; updateFrame = true; nextFrame = 0f;
    }

    /// <summary>
    /// Opens the grid on the page holding the current emote; with no current emote IndexOf gives
    /// -1, clamped to the first tile.
    /// </summary>
    private void ToEmotes(bool copy = false) {
        page = copy ? Page.Copy : Page.Emotes;
        int selected = Mathf.Max(0, Array.IndexOf(emotes, id));
        emotePage = selected / GridSize;
        focusAfterDraw = "emote-" + selected;
        Invalidate();
    }

    /// <summary>
    /// Runs next at once when nothing is unsaved; otherwise stores next and the current page and
    /// shows the confirm page, whose buttons run or drop it.
    /// </summary>
    private void Decide(Action next) {
        if (draft == null || !draft.Dirty) { next(); return; }
        returnPage = page; afterDecision = next; page = Page.Confirm; Invalidate();
    }

    /// <summary>
    /// Returns false on a failed save so the confirm page stays instead of proceeding; the
    /// exception goes to the log and the message line.
    /// </summary>
    private bool Apply() {
        try { draft.Save(); message = "Preset saved"; Invalidate(); return true; }
        catch (Exception ex) { message = "Could not save this preset"; log.LogWarning(ex); Invalidate(); return false; }
    }

    /// <summary>
    /// One step back: confirm page to the page it interrupted, emote or copy grid to cosmetics when
    /// an emote is selected, otherwise a close that asks about unsaved changes first.
    /// </summary>
    internal void Back() {
        if (!Open) return;
        if (page == Page.Confirm) { page = returnPage; afterDecision = null; Invalidate(); }
        else if (Picking && id != null) { focusAfterDraw = page == Page.Copy ? "copy" : "emotes"; page = Page.Cosmetics; Invalidate(); }
        else Decide(Close);
    }

    // Close request: from the confirm page it returns to editing, otherwise it closes
    // after asking about unsaved changes.
    internal void RequestClose() {
        if (page == Page.Confirm) Back(); else Decide(Close);
    }

    // One frame of the open editor: keyboard, mouse and gamepad, then the portrait and the page.
    internal void Input() {
        // Also closes when the local character is no longer the one captured in Show.
        if (!CanUse() || Character.localCharacter != owner) { Close(); return; }
        float now = Time.unscaledTime;
        // wasPad lets the help line redraw only when the input mode actually flips.
        bool wasPad = usingPad, compare = false;
        float turn = 0f;

        Keyboard keyboard = Keyboard.current;
        if (keyboard != null) {
            bool shift = keyboard[Key.LeftShift].isPressed || keyboard[Key.RightShift].isPressed;
            // Shift is read every frame, so comparing lasts only while it is held.
            compare = shift;
            if (keyboard[Key.Tab].wasPressedThisFrame) { usingPad = false; ui.Step(shift ? -1 : 1); }
            else if (keyboard[Key.Enter].wasPressedThisFrame || keyboard[Key.Space].wasPressedThisFrame) {
                usingPad = false; Activate(ui.Current);
            } else if (keyboard[Key.Escape].wasPressedThisFrame) { usingPad = false; Back(); }
            // Any activated action may have closed the editor, so input handling stops as soon as
            // ui is gone.
            if (!Open) return;
        }

        Mouse mouse = Mouse.current;
        if (mouse != null) {
            // Converts the screen position to page coordinates for hit tests and the portrait
            // area.
            Vector2 point = ui.Position(mouse.position.ReadValue());
            Vector2 delta = mouse.delta.ReadValue();
            // A small pointer drift right after pad input doesn't take the help line back.
            if ((delta.x != 0 || delta.y != 0) && now - lastPadInput > 0.5f) usingPad = false;
            if (mouse.leftButton.wasPressedThisFrame) {
                usingPad = false;
                pressedId = ui.Hit(point)?.Id;
                // A press on bare portrait area starts a rotate drag; a press on any target never
                // does.
                dragging = pressedId == null && studio != null && id != null && Portrait.Contains(point);
            } else if (mouse.leftButton.wasReleasedThisFrame) {
                // A click is a press and a release over the same key.
                PassportPage.Target hit = ui.Hit(point);
                bool click = hit != null && hit.Id == pressedId;
                pressedId = null; dragging = false;
                if (click) { Activate(hit); if (!Open) return; }
            }
            if (mouse.leftButton.isPressed) {
                // The compare button has an empty action; it works only while the press that
                // started on it is held.
                if (pressedId == "compare") compare = true;
                // Half a degree per pixel of horizontal movement.
                if (dragging) turn += delta.x * 0.5f;
            }
        }

        Gamepad pad = controls.Pad;
        if (pad != null) {
            Vector2 stick = pad.leftStick.ReadValue(), look = pad.rightStick.ReadValue();
            Direction held = padAxis.Read(stick.x, stick.y);
            // Rows grow downward, so Up moves to a smaller row.
            var direction = new Vector2Int(
                (pad[GamepadButton.DpadRight].isPressed ? 1 : 0) - (pad[GamepadButton.DpadLeft].isPressed ? 1 : 0),
                (pad[GamepadButton.DpadDown].isPressed ? 1 : 0) - (pad[GamepadButton.DpadUp].isPressed ? 1 : 0));
            // The D-pad takes precedence; the stick fills in only when no D-pad direction is held,
            // and gives one axis at a time.
            if (direction == Vector2Int.zero)
                direction = held switch {
                    Direction.Left => new Vector2Int(-1, 0), Direction.Right => new Vector2Int(1, 0),
                    Direction.Up => new Vector2Int(0, -1), Direction.Down => new Vector2Int(0, 1),
                    _ => Vector2Int.zero
                };
            int shoulder = pad[GamepadButton.RightShoulder].wasPressedThisFrame ? 1
                : pad[GamepadButton.LeftShoulder].wasPressedThisFrame ? -1 : 0;
            // Confirm, back and compare come from config; confirm and back fire on the press,
            // compare while held.
            bool confirm = pad[controls.Confirm.Value].wasPressedThisFrame, back = pad[controls.Back.Value].wasPressedThisFrame,
                comparePad = pad[controls.Compare.Value].isPressed, rotate = Mathf.Abs(look.x) > 0.2f;
            if (direction != Vector2Int.zero || shoulder != 0 || confirm || back || comparePad || rotate) {
                usingPad = true; lastPadInput = now;
            }
            // A direction moves once, then repeats while it is held.
            if (direction != heldDirection) {
                heldDirection = direction;
                if (direction != Vector2Int.zero) { ui.Move(direction.x, direction.y); nextMove = now + 0.4f; }
            } else if (direction != Vector2Int.zero && now >= nextMove) {
                ui.Move(direction.x, direction.y); nextMove = now + 0.12f;
            }
            if (confirm) Activate(ui.Current);
            else if (back) Back();
            else if (shoulder != 0 && page == Page.Cosmetics && draft != null)
                Choose(Category.All[category].Cycle(draft.Values[category], shoulder));
            if (!Open) return;
            compare |= comparePad;
            // Speed is degrees per second times frame time, so turning does not depend on the
            // frame rate.
            if (rotate) turn += look.x * controls.Rotation.Value * Time.unscaledDeltaTime;
        }

        if (compare != comparing) { comparing = compare; Invalidate(); }
        if (usingPad != wasPad) redraw = true;
        // Yaw wraps into 0 to 360, so 350 plus 20 becomes 10.
        if (turn != 0f) { yaw = Mathf.Repeat(yaw + turn, 360f); updateFrame = true; }

        if (playing && studio != null) {
            seconds += Time.unscaledDeltaTime;
            // With looping off, playback stops at the clip length and holds the last pose.
            if (!looping && seconds >= studio.Duration) { seconds = studio.Duration; playing = false; redraw = true; }
        }
        // At most 30 portraits a second.
        if (studio != null && id != null && (updateFrame || playing) && now >= nextFrame) {
            updateFrame = false;
            nextFrame = now + 1f / 30f;
            // Comparing renders the baseline instead of the draft preview; face framing is used
            // unless full body is set.
            try { studio.RenderFrame(id, comparing ? baseline : preview, seconds, looping, !controls.FullBody.Value, yaw); }
            catch (Exception ex) { PreviewFailed(ex); redraw = true; }
        }
        // Drawn after the render, so the caption carries the note of the emote just posed.
        if (redraw) Draw();
        ui.Scale();
    }

    /// <summary>
    /// Shared by keyboard, mouse and pad; the click sound plays only when MenuSounds is on.
    /// </summary>
    private void Activate(PassportPage.Target target) {
        if (target == null) return;
        if (controls.Sounds.Value) ui.ClickSound();
        target.Action();
    }

    /// <summary>
    /// The preview stays off for the rest of this session; the next Show tries to create it again.
    /// </summary>
    private void PreviewFailed(Exception ex) {
        studio?.Dispose();
        studio = null;
        previewError = "Scout preview unavailable";
        log.LogWarning("Passport preview: " + ex);
    }

    /// <summary>
    /// Moves the active grid by delta pages, clamped, and keeps focus usable: Previous landing on
    /// the first page hands focus to Next and the reverse on the last page, and a focused tile
    /// keeps its cell, e.g. cell 4 moved to page 1 of 12 items targets index min(13, 11) = 11.
    /// </summary>
    private void ChangePage(int delta) {
        if (page == Page.Confirm) return;
        int total = Picking ? emotes.Length : options.Length;
        int current = Picking ? emotePage : gridPage;
        int last = Pages(total) - 1;
        int target = Mathf.Clamp(current + delta, 0, last);
        if (target == current) return;
        string focused = ui.Current?.Id;
        if (focused == "prev" && target == 0) focusAfterDraw = "next";
        else if (focused == "next" && target == last) focusAfterDraw = "prev";
        else {
            string tilePrefix = Picking ? "emote-" : "option-";
            if (focused != null && focused.StartsWith(tilePrefix, StringComparison.Ordinal)
                && int.TryParse(focused.Substring(tilePrefix.Length), out int value)) {
                // Emote tile ids carry the emote index, option ids carry the option value, so an
                // option is mapped back to its position before taking the cell.
                int cell = (Picking ? value : Array.IndexOf(options, value)) % GridSize;
                int index = Mathf.Min(target * GridSize + cell, total - 1);
                focusAfterDraw = tilePrefix + (Picking ? index : options[index]);
            }
        }
        if (Picking) emotePage = target; else gridPage = target;
        redraw = true;
    }

    /// <summary>
    /// Ceiling division with at least one page: 0 items give 1, 9 give 1, 10 give 2.
    /// </summary>
    private static int Pages(int count) => Mathf.Max(1, (count + GridSize - 1) / GridSize);

    /// <summary>
    /// Drops the text up to the first underscore and turns the remaining underscores into spaces,
    /// so A_B_C becomes B C; a lone trailing underscore is only replaced, so A_ becomes A and a
    /// space.
    /// </summary>
    private static string Clean(string name) {
        int separator = name.IndexOf('_');
        if (separator >= 0 && separator + 1 < name.Length) name = name.Substring(separator + 1);
        return name.Replace('_', ' ');
    }

    /// <summary>
    /// Portrait area in page coordinates, also used as the drag-to-rotate hit area.
    /// </summary>
    private static readonly Rect Portrait = new(51, 98, 405, 405);

    /// <summary>
    /// Rebuilds the whole page from state on each call; callbacks capture per-iteration copies such
    /// as slot, item and index so each tile acts on its own value.
    /// </summary>
    private void Draw() {
        redraw = false;
        ui.Begin();

        ui.Text("Emote Personality Overhaul", 91, 22, 393, 46, 30, PassportPage.Blue, false);
        ui.Text(id == null ? "Choose an emote" : store.Label(id), 93, 63, 388, 27, 22, PassportPage.Ink, false);

        if (studio != null && id != null) ui.Portrait(studio.Picture, Portrait);
        else ui.Text(previewError ?? "Open the emote wheel once, then reopen the passport.",
            65, 250, 374, 90, 22, PassportPage.Ink, true);
        string note = comparing ? "Original passport" : studio?.Note;
        if (!string.IsNullOrEmpty(note)) {
            ui.RoundedBox("Photo caption", 59, 463, 389, 34, PassportPage.Paper);
            ui.Text(note, 63, 464, 381, 31, 18, PassportPage.Ink, true);
        }

        // Playback controls are disabled without a preview or an emote and on the confirm page.
        bool usable = id != null && page is not Page.Confirm &&
            studio != null;
        ui.Button("play", playing ? "Pause" : "Play", 39, 523, 126, 43, () => {
            // Play after a finished non-looping clip starts it over from zero.
            if (!playing && !looping && seconds >= studio!.Duration) seconds = 0f;
            playing = !playing; Invalidate();
        }, enabled: usable);
        ui.Button("replay", "Replay", 174, 523, 126, 43, () => { seconds = 0f; playing = true; Invalidate(); }, enabled: usable);
        ui.Button("loop", looping ? "Loop on" : "Loop off", 309, 523, 153, 43, () => { looping = !looping; seconds = 0f; Invalidate(); }, looping, usable);
        ui.Button("view", controls.FullBody.Value ? "Face view" : "Full body", 39, 577, 166, 45, () => { controls.FullBody.Value = !controls.FullBody.Value; Invalidate(); }, enabled: usable);
        ui.Button("compare", "Hold for original", 214, 577, 248, 45, () => { }, comparing, usable);

        // The confirm page adds only its own buttons and returns early, so no editing target
        // exists while a decision is pending.
        if (page == Page.Confirm) {
            ui.Text("Save your changes?", 554, 140, 506, 68, 37, PassportPage.Blue, false);
            ui.Text(store.Label(id), 556, 211, 494, 52, 25, PassportPage.Ink, false);
            ui.Button("stay", "Keep editing", 556, 314, 490, 52, Back);
            // Proceeds only after a successful save; on failure the page stays and shows the error
            // message.
            ui.Button("save-next", "Apply and continue", 556, 383, 490, 52, () => { if (Apply()) Proceed(); }, true);
            ui.Button("discard", "Discard changes", 556, 452, 490, 52, Proceed);
            if (message != null) ui.Text(message, 555, 525, 490, 38, 19, PassportPage.Ink, false);
            ui.RestoreFocus("stay");
            return;
        }

        ui.Button("emotes", page == Page.Emotes ? "Emotes" : "Choose emote", 541, 34, 195, 43, () => {
            if (Picking && id != null) Back(); else ToEmotes();
        }, page == Page.Emotes);
        if (id != null) ui.Icon(store.Icon(id), 744, 33, 48, 48);
        ui.Button("close", "Close", 991, 34, 89, 43, RequestClose);

        if (Picking) {
            ui.Text(page == Page.Copy ? "Copy look from…" : "Emotes", 544, 101, 450, 44, 34, PassportPage.Ink, false);
            if (emotes.Length == 0) ui.Text("Use your emote wheel once to load available gestures.", 550, 173, 510, 75, 21, PassportPage.Ink, false);
            for (int i = emotePage * GridSize; i < Mathf.Min(emotes.Length, (emotePage + 1) * GridSize); i++) {
                string item = emotes[i];
                // Three columns: cell 4 sits in column 1, row 1, at x 726 and y 272.
                int cell = i % GridSize, x = 542 + cell % 3 * 184, y = 161 + cell / 3 * 111;
                bool current = item == id;
                // On the copy page a tile copies that emote's look; otherwise the current emote
                // goes back, and another emote asks about unsaved changes first.
                ui.Button("emote-" + i, "", x, y, 175, 102, () => {
                    if (page == Page.Copy) CopyLook(item);
                    else if (current) Back();
                    else Decide(() => SelectEmote(item));
                }, current, true, false);
                ui.Icon(store.Icon(item), x + 59, y + 4, 54, 54);
                // The check marks emotes whose stored preset is on, not the unsaved draft.
                if (store.Get(item).Enabled.Value) ui.Text("✓", x + 139, y + 3, 31, 25, 20, current ? PassportPage.White : PassportPage.Blue, false);
                ui.Text(store.Label(item), x + 5, y + 60, 165, 38, 21, current ? PassportPage.White : PassportPage.Ink);
            }
            Paging(emotePage, emotes.Length, 523);
        } else if (draft != null) {
            ui.Button("enabled", draft.Enabled ? "Preset on" : "Preset off", 806, 34, 166, 43, () => { draft.Enabled = !draft.Enabled; message = null; Invalidate(); }, draft.Enabled);
            for (int i = 0; i < Category.All.Length; i++) {
                int slot = i;
                ui.CategoryTab(i, Category.All[i].Name, 542 + i * 68, category == i, () => SelectCategory(slot));
            }
            Category selected = Category.All[category];
            int value = draft.Values[category];
            ui.Button("keep", "Keep Original", 542, 183, 235, 40, () => Choose(-1), value == -1);
            ui.Text(value == -1 ? selected.Name : selected.Label(value), 791, 183, 292, 40, 21, PassportPage.Ink, false);

            // Indexed by option value; options filters this list, so tile ids may skip numbers.
            CustomizationOption[] list = Singleton<Customization>.Instance.GetList(selected.Type);
            for (int i = gridPage * GridSize; i < Mathf.Min(options.Length, (gridPage + 1) * GridSize); i++) {
                int index = options[i], cell = i % GridSize;
                CustomizationOption choice = list[index];
                int x = 542 + cell % 3 * 184, y = 237 + cell / 3 * 88;
                bool current = index == value;
                ui.Button("option-" + index, "", x, y, 175, 80, () => Choose(index), current, true, false);
                // Skin pictures are tinted with the option colour and eyes use the eye material;
                // skin without a texture gets a plain colour box.
                if (choice.texture) ui.Picture(choice.texture, x + 62, y + 3, 49, 46,
                    selected.Type == Customization.Type.skin ? choice.color : Color.white,
                    selected.Type == Customization.Type.eyes ? ui.EyeMaterial : null);
                else if (selected.Type == Customization.Type.skin) ui.Box("Skin swatch", x + 62, y + 7, 49, 37, choice.color);
                ui.Text(Clean(choice.name), x + 4, y + 46, 167, 32, 18, current ? PassportPage.White : PassportPage.Ink);
            }
            Paging(gridPage, options.Length, 505);
            ui.Button("copy", "Copy look…", 542, 551, 114, 34, () => ToEmotes(true), enabled: true);
            ui.Button("reset", "Reset preset", 663, 551, 135, 34, ResetDraft, enabled: true);
            // A save, copy or reset message overrides the status until the next choice or tab
            // change clears it.
            ui.Text(message ?? (draft.Dirty ? "Unsaved changes" : "Saved preset"), 544, 591, 207, 41, 21, PassportPage.Ink, false);
            // Revert reloads the stored preset through SelectEmote.
            ui.Button("revert", "Revert", 758, 591, 133, 41, () => SelectEmote(id), enabled: draft.Dirty);
            ui.Button("apply", "Apply", 901, 591, 184, 41, () => Apply(), true, draft.Dirty);
        }

        // The pad help names the configured confirm button.
        string help = usingPad && controls.Pad != null
            ? "D-pad to navigate  ·  " + controls.Pad[controls.Confirm.Value].shortDisplayName + " to select  ·  R stick to rotate"
            : "Drag to rotate  ·  Shift compares  ·  Tab navigates";
        ui.Text(help, 39, 624, 429, 25, 15, PassportPage.Ink);

        // A pending focus target is used once; otherwise RestoreFocus gets the first tile of the
        // emote page or the current category tab.
        if (focusAfterDraw != null) { ui.Focus(focusAfterDraw); focusAfterDraw = null; }
        else ui.RestoreFocus(Picking ? "emote-" + emotePage * GridSize : "category-" + category);
    }

    private void Paging(int current, int total, int y) {
        int pages = Pages(total);
        ui.Button("prev", "Previous", 542, y, 145, 39, () => ChangePage(-1), enabled: current > 0);
        ui.Text($"{current + 1} / {pages}", 705, y, 204, 39, 20, PassportPage.Ink);
        ui.Button("next", "Next", 938, y, 146, 39, () => ChangePage(1), enabled: current + 1 < pages);
    }

    /// <summary>
    /// Overwrites only the draft with the source's stored values, so nothing is persisted until
    /// Apply.
    /// </summary>
    private void CopyLook(string source) {
        Preset from = store.Get(source);
        for (int i = 0; i < draft.Values.Length; i++) draft.Values[i] = from.Values[i].Value;
        draft.Enabled = from.Enabled.Value;
        preview = draft.Look(baseline);
        page = Page.Cosmetics; focusAfterDraw = "copy"; message = "Copied · Apply to save"; LoadOptions(); Invalidate();
    }

    /// <summary>
    /// Sets every category back to keep-original and turns the preset off; like copying, nothing is
    /// stored until Apply.
    /// </summary>
    private void ResetDraft() {
        for (int i = 0; i < draft.Values.Length; i++) draft.Values[i] = -1;
        draft.Enabled = false;
        preview = draft.Look(baseline);
        message = "Reset · Apply to save";
        LoadOptions();
        Invalidate();
    }

    /// <summary>
    /// afterDecision is cleared before the call, so an action that sets a new pending decision does
    /// not have it wiped.
    /// </summary>
    private void Proceed() {
        Action next = afterDecision;
        afterDecision = null;
        next?.Invoke();
    }

    /// <summary>
    /// Returns when neither the page nor the window is open; the finally block still removes page
    /// and window, updates the window status and restores the selection when disposing the preview
    /// throws.
    /// </summary>
    internal void Close() {
        if (!Open && (!window || !window.isOpen)) return;
        afterDecision = null;
        pressedId = null; comparing = dragging = false;
        heldDirection = Vector2Int.zero; padAxis.Reset();
        focusAfterDraw = null;
        try { studio?.Dispose(); }
        finally {
            studio = null;
            ui?.Dispose();
            ui = null;
            if (window && window.isOpen) leave(window);
            if (GUIManager.instance) GUIManager.instance.UpdateWindowStatus();
            if (EventSystem.current && previousFocus && previousFocus.activeInHierarchy)
                EventSystem.current.SetSelectedGameObject(previousFocus);
            previousFocus = null;
        }
    }

    /// <summary>
    /// Closes first, then destroys the host object built in the constructor.
    /// </summary>
    public void Dispose() {
        Close();
        if (window) UnityEngine.Object.Destroy(window.gameObject);
    }

    /// <summary>
    /// Copy reuses the emote grid; Confirm is the unsaved-changes question.
    /// </summary>
    private enum Page { Cosmetics, Emotes, Copy, Confirm }
}
