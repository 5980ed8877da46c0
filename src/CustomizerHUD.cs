/*
 * Builds and runs an in-game appearance panel under the game's UI canvas. The panel has a list of
 * slot rows and an HSV color picker, and all its state lives in static fields. SetVisible creates
 * the widgets on first show. After that, Tick polls the mouse every frame, hit-tests buttons with
 * rectangle math rather than event-system raycasts, and calls AppearanceService to cycle, reset or
 * recolor a slot. Refresh repaints the labels and picks the visible view from the current
 * appearance and the IsUnlocked and IsPickerOpen flags, so each state change ends with a call to
 * it. Picker edits apply live, and the color from before the edit is kept so Cancel can restore
 * it.
 */
using System;

using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ReLoupKing
{
    /// <summary>
    /// The panel has three nested states: shown (root active), unlocked (mouse interaction on) and
    /// picker open. Picker open only holds while the menu is unlocked and the active slot is a
    /// color slot, and Refresh enforces this.
    /// </summary>
    public static class CustomizerHUD
    {
        /// <summary>
        /// Top GameObject of the panel. Null means it has not been built yet or the build failed.
        /// IsShown reads its active flag.
        /// </summary>
        private static GameObject? _root;
        /// <summary>
        /// Canvas found at build time. Its render mode decides which camera the screen-to-rect
        /// conversions use.
        /// </summary>
        private static Canvas? _canvas;
        /// <summary>
        /// Number of seconds an error message stays up before Tick hides it.
        /// </summary>
        private const float ErrorDuration = 3.5f;

        /// <summary>
        /// The two alternate views. After a build, Refresh keeps exactly one of them active.
        /// </summary>
        private static GameObject? _listView;
        private static GameObject? _pickerView;
        /// <summary>
        /// Sized from Catalog.Slots.Length and indexed by the Slot's integer value. BuildSlotRow
        /// fills one entry per call.
        /// </summary>
        private static Row[]? _rows;
        private static TextMeshProUGUI? _error;
        private static TextMeshProUGUI? _controls;

        private static GameObject? _tooltipObj;
        private static RectTransform? _tooltipRect;
        private static TextMeshProUGUI? _tooltipText;

        /// <summary>
        /// Procedural sprites, generated on first request and reused afterwards.
        /// </summary>
        private static Sprite? _circle;
        private static Sprite? _ring;
        private static Sprite? _paletteIcon;
        private static Sprite? _eraserIcon;

        /// <summary>
        /// Time.time after which Tick hides the error text.
        /// </summary>
        private static float _errorUntil;
        /// <summary>
        /// Hue the SV texture was last drawn for. The starting value -1 lies outside the 0..1 hue
        /// range, so it forces the next RebuildSvTexture to draw.
        /// </summary>
        private static float _renderedHue = -1f;
        /// <summary>
        /// Frame on which the menu was last locked. Starting at -10 keeps ShouldBlockGameInput
        /// false on the first frames, since frameCount is never at or below -9.
        /// </summary>
        private static int _closedFrame = -10;

        /// <summary>
        /// Picker widgets, created once in BuildPickerView.
        /// </summary>
        private static Image? _pickerSwatch;
        private static TextMeshProUGUI? _pickerSlotText;
        private static RectTransform? _cancelRect;
        private static Image? _cancelBg;
        private static RectTransform? _confirmRect;
        private static Image? _confirmBg;
        private static GameObject? _clipboardRow;
        private static RectTransform? _clipboardRect;
        private static Image? _clipboardBg;
        private static Image? _clipboardSwatch;
        private static TextMeshProUGUI? _clipboardText;

        /// <summary>
        /// _svRect and _hueRect are the hit-test areas. Their cursors are child images that
        /// UpdatePickerCursors positions by anchors.
        /// </summary>
        private static RectTransform? _svRect;
        private static Texture2D? _svTex;
        private static RectTransform? _svCursor;
        private static RectTransform? _hueRect;
        private static Texture2D? _hueTex;
        private static RectTransform? _hueCursor;
        /// <summary>
        /// Current picker color as hue, saturation and value, each in 0..1. Hue is kept below 1 by
        /// wrapping 1 to 0.
        /// </summary>
        private static float _h;
        private static float _s;
        private static float _v;
        /// <summary>
        /// Records which area the mouse press started on, so a held drag keeps editing that area
        /// after the pointer leaves it.
        /// </summary>
        private static DragTarget _drag;
        /// <summary>
        /// Slot color captured when the picker opened. CancelPicker writes it back.
        /// </summary>
        private static ColorChoice _previousColor;
        /// <summary>
        /// Set once the user changes the color in the current picker session. ConfirmPicker only
        /// pushes the HSV color when this is true.
        /// </summary>
        private static bool _pickerEdited;
        /// <summary>
        /// Last clipboard state shown in the paste row, so RefreshClipboardOption can skip
        /// rebuilding the row when nothing changed.
        /// </summary>
        private static bool _clipboardValid;
        private static string? _clipboardHex;

        /// <summary>
        /// Shared colors for borders and the two button states. UpdateHover switches between
        /// ButtonNormal and ButtonHover.
        /// </summary>
        private static readonly Color BorderColor = new(0.28f, 0.32f, 0.45f, 0.85f);
        private static readonly Color ButtonNormal = new(0.11f, 0.13f, 0.20f, 0.96f);
        private static readonly Color ButtonHover = new(0.18f, 0.22f, 0.34f, 0.98f);
        /// <summary>
        /// Rich-text color values for highlighted values, idle values and idle labels.
        /// </summary>
        private const string Accent = "#FFCC00";
        private const string Muted = "#7E8299";
        private const string LabelIdle = "#A0A5B8";

        /// <summary>
        /// Layout sizes are in canvas units. The texture sizes are pixel counts per side for the SV
        /// square, and the height for the hue strip.
        /// </summary>
        private const float RowHeight = 40f;
        private const float SwatchSize = 26f;
        private const int SvTexSize = 128;
        private const int HueTexSize = 128;

        private enum DragTarget { None, Sv, Hue }

        /// <summary>
        /// Widget references for one slot row. The palette button fields are set only for color
        /// slots, and PaletteSpacerObj only for the other slots. Every row gets a reset button.
        /// </summary>
        private sealed class Row
        {
            public Slot Slot;
            public GameObject? PrevObj;
            public RectTransform? PrevRect;
            public Image? PrevBg;
            public Image? Swatch;
            public TextMeshProUGUI? LabelText;
            public GameObject? NextObj;
            public RectTransform? NextRect;
            public Image? NextBg;
            public TextMeshProUGUI? ValueText;
            public GameObject? PaletteObj;
            public RectTransform? PaletteRect;
            public Image? PaletteBg;
            public GameObject? PaletteSpacerObj;
            public GameObject? ResetObj;
            public RectTransform? ResetRect;
            public Image? ResetBg;
        }

        /// <summary>
        /// True only after a successful build and while the root is active.
        /// </summary>
        public static bool IsShown => _root != null && _root.activeSelf;
        public static bool IsUnlocked { get; private set; }
        public static bool IsPickerOpen { get; private set; }
        /// <summary>
        /// True when the paste-from-clipboard row is visible. RefreshClipboardOption shows that row
        /// only when the clipboard parses as a color.
        /// </summary>
        public static bool IsClipboardOptionShown => IsUnlocked && IsPickerOpen &&
            _clipboardRow != null && _clipboardRow.activeSelf;
        /// <summary>
        /// Blocks game input while the menu is interactive, and also for the frame it was locked on
        /// plus the next frame. This keeps the click or key that closed it from reaching the game.
        /// Example: locked on frame 500, input is blocked through 501 and free again on 502.
        /// </summary>
        public static bool ShouldBlockGameInput => IsUnlocked || Time.frameCount <= _closedFrame + 1;

        /// <summary>
        /// Shows or hides the panel, building it on the first show. Hiding first locks the menu
        /// (handing the cursor back except on the main menu) and then clears any error.
        /// </summary>
        public static void SetVisible(bool visible, GameUI? gameUI = null)
        {
            // Build needs a GameUI. If the caller passes none, the GameManager's is used. If the
            // build fails, _root stays null and the call returns below.
            if (visible && _root == null)
            {
                gameUI ??= GameManager.Instance?.gameUI;
                Build(gameUI);
            }
            if (_root == null) return;
            if (!visible)
            {
                // Passing false while on the main menu leaves the cursor as it is there.
                LockMenu(GameManager.LocalGameState != GameState.EGameState.MainMenu);
            }
            _root.SetActive(visible);
            if (visible)
            {
                // Refresh runs after SetActive because it returns early while the panel is not
                // shown.
                Refresh();
            }
            else
            {
                ClearError();
            }
        }

        /// <summary>
        /// Switches between the read-only and interactive states.
        /// </summary>
        public static void ToggleLock()
        {
            if (IsUnlocked)
            {
                LockMenu();
            }
            else
            {
                UnlockMenu();
            }
        }

        /// <summary>
        /// Enters interactive mode: shows the row buttons, frees the cursor and clears IsPickerOpen
        /// without changing the slot color. Does nothing while the panel is hidden.
        /// </summary>
        public static void UnlockMenu()
        {
            if (!IsShown) return;
            IsUnlocked = true;
            IsPickerOpen = false;
            _drag = DragTarget.None;
            // Resets hover colors and hides the tooltip, so no highlight from the previous mode
            // remains visible.
            ResetButtonColors();
            GameManager.Instance?.gameUI?.UpdateCursor(true);
            UnlockCursor();
            ClearError();
            Refresh();
        }

        /// <summary>
        /// Leaves interactive mode and closes the picker. Whatever color the picker last applied
        /// stays on the slot, because no cancel is performed.
        /// </summary>
        public static void LockMenu(bool restoreCursor = true)
        {
            // Returns early if the menu is already locked, so repeated calls do not move
            // _closedFrame forward.
            if (!IsUnlocked && !IsPickerOpen) return;
            IsUnlocked = false;
            IsPickerOpen = false;
            // Recorded for ShouldBlockGameInput.
            _closedFrame = Time.frameCount;
            _drag = DragTarget.None;
            ResetButtonColors();
            // The game cursor is handed back only outside the main menu.
            if (restoreCursor && GameManager.LocalGameState != GameState.EGameState.MainMenu)
            {
                GameManager.Instance?.gameUI?.UpdateCursor(false);
            }
            Refresh();
        }

        /// <summary>
        /// Opens the picker for the currently active slot.
        /// </summary>
        public static void OpenPicker() => OpenPicker(AppearanceService.ActiveSlot);

        /// <summary>
        /// Opens the picker on a color slot, unlocking the menu first if needed. The slot becomes
        /// active, and its current color is saved for Cancel and converted to HSV to seed the
        /// picker.
        /// </summary>
        public static void OpenPicker(Slot slot)
        {
            if (!IsShown || !Catalog.IsColor(slot)) return;
            // UnlockMenu clears IsPickerOpen, so it must run before the flag is set below.
            if (!IsUnlocked)
            {
                UnlockMenu();
            }
            AppearanceService.ActiveSlot = slot;
            _previousColor = AppearanceService.Local.GetColor(slot);
            _previousColor.Color.ToHsv(out _h, out _s, out _v);
            _pickerEdited = false;
            // Makes the following RebuildSvTexture draw without checking the hue.
            _renderedHue = -1f;
            _drag = DragTarget.None;
            IsPickerOpen = true;
            ResetButtonColors();
            RebuildSvTexture();
            // Cursor freeing and the Refresh come last, after all picker state is set.
            UnlockCursor();
            ClearError();
            Refresh();
        }

        /// <summary>
        /// Closes the picker and keeps the chosen color. Edits were already applied live by
        /// ApplyPickerColor. If edited, the same HSV color is applied once more. If not edited, the
        /// slot is left untouched.
        /// </summary>
        public static void ConfirmPicker()
        {
            if (!IsPickerOpen) return;
            if (_pickerEdited)
            {
                AppearanceService.SetCustomColor(Rgb.FromHsv(_h, _s, _v));
            }
            IsPickerOpen = false;
            _pickerEdited = false;
            _drag = DragTarget.None;
            ResetButtonColors();
            Refresh();
        }

        /// <summary>
        /// Closes the picker and writes back the color saved when it opened, undoing the live
        /// edits.
        /// </summary>
        public static void CancelPicker()
        {
            if (!IsPickerOpen) return;
            Slot slot = AppearanceService.ActiveSlot;
            IsPickerOpen = false;
            _pickerEdited = false;
            _drag = DragTarget.None;
            ResetButtonColors();
            // _previousColor came from the slot OpenPicker made active. The restore runs only
            // while the active slot is still a color slot.
            if (Catalog.IsColor(slot))
            {
                AppearanceService.SetColor(slot, _previousColor);
            }
            Refresh();
        }

        /// <summary>
        /// Alias that confirms the picker; it does not cancel.
        /// </summary>
        public static void ClosePicker() => ConfirmPicker();

        /// <summary>
        /// Applies the clipboard color to the active slot and closes the picker. Returns false and
        /// does nothing if the picker is not open in an interactive panel, or if the clipboard
        /// holds no parseable color.
        /// </summary>
        public static bool ClickClipboardOption()
        {
            if (!IsShown || !IsUnlocked || !IsPickerOpen) return false;
            if (!TryGetClipboardColor(out Rgb color)) return false;
            // Cleared first so the confirm inside ClosePicker does not overwrite the pasted color
            // with the picker's HSV values.
            _pickerEdited = false;
            AppearanceService.SetCustomColor(color);
            ClosePicker();
            return true;
        }

        /// <summary>
        /// Sets the picker color from outside the mouse handlers, opening the picker first if
        /// needed. Inputs are clamped to 0..1, and a hue of 1 wraps to 0. Example: PickColor(1.2,
        /// -0.5, 0.5) gives h 0, s 0, v 0.5.
        /// </summary>
        public static void PickColor(float h, float s, float v)
        {
            if (!IsShown || !Catalog.IsColor(AppearanceService.ActiveSlot)) return;
            if (!IsPickerOpen) OpenPicker(AppearanceService.ActiveSlot);
            _h = Mathf.Clamp01(h);
            if (_h >= 1f) _h = 0f;
            _s = Mathf.Clamp01(s);
            _v = Mathf.Clamp01(v);
            ApplyPickerColor();
        }

        /// <summary>
        /// Shows a red message in the header for ErrorDuration seconds; ignored while the panel is
        /// hidden. The message is inserted into the rich text as given.
        /// </summary>
        public static void ShowError(string message)
        {
            if (!IsShown) return;
            // _error is created by Build, and IsShown being true means the build succeeded.
            _error!.text = "<color=#FF5566>" + message + "</color>";
            _error.gameObject.SetActive(true);
            _errorUntil = Time.time + ErrorDuration;
        }

        public static void ClearError()
        {
            if (_error != null)
            {
                _error.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Per-frame update. The error expiry is checked even while the menu is locked. After that,
        /// only in interactive mode, the cursor is kept free and the mouse is routed to the active
        /// view.
        /// </summary>
        public static void Tick()
        {
            if (_error != null && _error.gameObject.activeSelf && Time.time >= _errorUntil)
            {
                ClearError();
            }
            if (!IsShown || !IsUnlocked) return;
            // Applied again on every frame while the menu is unlocked.
            UnlockCursor();

            // Screen pixel position. TryGetNormalizedPoint converts it separately for each
            // control.
            Vector2 mouse = Input.mousePosition;
            if (IsPickerOpen)
            {
                TickPicker(mouse);
            }
            else
            {
                TickList(mouse);
            }
        }

        /// <summary>
        /// Updates each row's button hover colors and picks one tooltip. On a left click it acts on
        /// the first hovered button found, scanning rows in array order.
        /// </summary>
        private static void TickList(Vector2 mouse)
        {
            if (_rows == null) return;
            bool click = Input.GetMouseButtonDown(0);
            string? tip = null;
            RectTransform? tipTarget = null;
            foreach (Row row in _rows)
            {
                // Each UpdateHover call also repaints that button's background, so all checks run
                // before the branches below. The palette and reset checks are skipped when that
                // background is null. Hidden buttons never count as hovered.
                bool previewPrev = UpdateHover(row.PrevBg, row.PrevRect!, mouse);
                bool previewNext = UpdateHover(row.NextBg, row.NextRect!, mouse);
                bool previewPalette = row.PaletteBg != null && UpdateHover(row.PaletteBg, row.PaletteRect!, mouse);
                bool previewReset = row.ResetBg != null && UpdateHover(row.ResetBg, row.ResetRect!, mouse);
                // Within a row, the priority is previous, next, palette, reset. A hover in a later
                // row overwrites the tip chosen for an earlier row.
                if (previewPrev)
                {
                    tip = "précédent";
                    tipTarget = row.PrevRect;
                }
                else if (previewNext)
                {
                    tip = "suivant";
                    tipTarget = row.NextRect;
                }
                else if (previewPalette)
                {
                    tip = "colorpicker";
                    tipTarget = row.PaletteRect;
                }
                else if (previewReset)
                {
                    tip = "reset";
                    tipTarget = row.ResetRect;
                }

                // A click returns right after its action. Later rows skip their hover update for
                // this frame, and the tooltip is hidden before the call.
                if (click)
                {
                    if (previewPrev)
                    {
                        HideTooltip();
                        AppearanceService.CycleSlot(row.Slot, -1);
                        return;
                    }
                    if (previewNext)
                    {
                        HideTooltip();
                        AppearanceService.CycleSlot(row.Slot, 1);
                        return;
                    }
                    if (previewPalette)
                    {
                        HideTooltip();
                        OpenPicker(row.Slot);
                        return;
                    }
                    if (previewReset)
                    {
                        HideTooltip();
                        AppearanceService.ResetSlot(row.Slot);
                        return;
                    }
                }
            }
            // tipTarget is always assigned together with tip.
            if (tip != null)
            {
                ShowTooltip(tip, tipTarget!);
            }
            else
            {
                HideTooltip();
            }
        }

        /// <summary>
        /// Runs the picker each frame. It refreshes the paste row, updates button hovers, and on a
        /// new press either runs a button or starts a drag in the SV square or hue strip. While the
        /// button is held, it continues that drag.
        /// </summary>
        private static void TickPicker(Vector2 mouse)
        {
            // Reads the system clipboard every frame, so the paste row follows copies made while
            // the picker is open.
            RefreshClipboardOption();
            bool hoverCancel = UpdateHover(_cancelBg, _cancelRect!, mouse);
            bool hoverOk = UpdateHover(_confirmBg, _confirmRect!, mouse);
            // A hover on the paste row counts only while the row is visible. When it is hidden,
            // UpdateHover is short-circuited, so its background is reset here instead.
            bool hoverClipboard = IsClipboardOptionShown && UpdateHover(_clipboardBg, _clipboardRect!, mouse);
            if (!IsClipboardOptionShown && _clipboardBg != null)
            {
                _clipboardBg.color = ButtonNormal;
            }
            bool click = Input.GetMouseButtonDown(0);
            if (click)
            {
                // Buttons take priority over the color areas. Each button handler closes the
                // picker, so the method returns at once.
                if (hoverCancel)
                {
                    CancelPicker();
                    return;
                }
                if (hoverOk)
                {
                    ConfirmPicker();
                    return;
                }
                if (hoverClipboard)
                {
                    ClickClipboardOption();
                    return;
                }
                // A press inside the square sets saturation from x and value from y, and starts an
                // SV drag. This hit test is unclamped, so a press outside both areas starts no
                // drag.
                if (TryGetNormalizedPoint(_svRect!, mouse, out float s, out float v))
                {
                    _drag = DragTarget.Sv;
                    _s = s;
                    _v = v;
                    ApplyPickerColor();
                }
                else if (TryGetNormalizedPoint(_hueRect!, mouse, out _, out float hue))
                {
                    // A press on the strip sets hue from y and ignores x. A press at the very top
                    // (1) wraps to 0.
                    _drag = DragTarget.Hue;
                    _h = hue >= 1f ? 0f : hue;
                    // With saturation or value near zero, the color stays gray or black whatever
                    // the hue, so values below 0.02 jump to 1. Example: s 0, v 0.5 becomes s 1, v
                    // 0.5 after the hue is picked.
                    if (_s < 0.02f) _s = 1f;
                    if (_v < 0.02f) _v = 1f;
                    ApplyPickerColor();
                }
            }
            else if (Input.GetMouseButton(0))
            {
                // While the button is held, only the area the press started on is edited. clamp:
                // true makes positions past an edge pin to 0 or 1 instead of ending the drag.
                if (_drag == DragTarget.Sv
                    && TryGetNormalizedPoint(_svRect!, mouse, out float s, out float v, clamp: true))
                {
                    _s = s;
                    _v = v;
                    ApplyPickerColor();
                }
                else if (_drag == DragTarget.Hue
                    && TryGetNormalizedPoint(_hueRect!, mouse, out _, out float hue,
                        clamp: true))
                {
                    _h = hue >= 1f ? 0f : hue;
                    ApplyPickerColor();
                }
            }
            // Releasing the button ends the drag, so the next press must start inside an area
            // again.
            if (!Input.GetMouseButton(0))
            {
                _drag = DragTarget.None;
            }
        }

        /// <summary>
        /// Repaints from AppearanceService.Local and the active slot; does nothing while hidden.
        /// Exceptions are logged and not passed on to the caller.
        /// </summary>
        public static void Refresh()
        {
            if (!IsShown) return;
            try
            {
                Appearance a = AppearanceService.Local;
                Slot slot = AppearanceService.ActiveSlot;
                // The picker view shows only while unlocked and on a color slot. Otherwise the
                // open flag is dropped so the state matches the display.
                bool picker = IsUnlocked && IsPickerOpen && Catalog.IsColor(slot);
                if (IsPickerOpen && !picker)
                {
                    IsPickerOpen = false;
                }
                if (_listView != null)
                {
                    _listView.SetActive(!picker);
                }
                if (_pickerView != null)
                {
                    _pickerView.SetActive(picker);
                }
                if (picker)
                {
                    // The header shows the slot label and the hex of the slot's current color,
                    // which already includes live edits.
                    ColorChoice c = a.GetColor(slot);
                    if (_pickerSwatch != null)
                    {
                        _pickerSwatch.color = new Color32(c.Color.R, c.Color.G, c.Color.B, 255);
                    }
                    if (_pickerSlotText != null)
                    {
                        string label = Catalog.Label(slot, a);
                        _pickerSlotText.text = "<b><color=#FFFFFF>" + label + "</color></b>  <color=" + Accent + ">#"
                            + c.Color.ToHex() + "</color>";
                    }
                    UpdatePickerCursors();
                    // force: true rebuilds the paste row even when the cached clipboard state has
                    // not changed.
                    RefreshClipboardOption(true);
                    _controls!.text = "<color=" + Muted + ">[K] Verrouiller</color>";
                    // The list rows are not updated while the picker view replaces them.
                    return;
                }
                foreach (Row row in _rows!)
                {
                    string val;
                    if (Catalog.IsColor(row.Slot))
                    {
                        ColorChoice c = a.GetColor(row.Slot);
                        row.Swatch!.color = new Color32(c.Color.R, c.Color.G, c.Color.B, 255);
                        // Custom colors show as hex. Presets show a 1-based position. Example:
                        // Preset 2 in a slot with 8 presets shows "3/8".
                        val = c.IsCustom ? "#" + c.Color.ToHex() : (c.Preset + 1) + "/" + Catalog.Count(row.Slot);
                    }
                    else
                    {
                        // Non-color slots show the name of the chosen option, indexed by
                        // GetOption.
                        val = Catalog.Options(row.Slot)[a.GetOption(row.Slot)];
                    }
                    // Row buttons appear only in interactive mode. The 36-wide palette spacer
                    // matches the palette button's width, so non-color rows keep the same column
                    // positions.
                    row.PrevObj!.SetActive(IsUnlocked);
                    row.NextObj!.SetActive(IsUnlocked);
                    if (row.PaletteObj != null) row.PaletteObj.SetActive(IsUnlocked);
                    if (row.PaletteSpacerObj != null) row.PaletteSpacerObj.SetActive(IsUnlocked);
                    if (row.ResetObj != null) row.ResetObj.SetActive(IsUnlocked);
                    string label = Catalog.Label(row.Slot, a);
                    row.LabelText!.text = IsUnlocked
                        ? "<b><color=#FFFFFF>" + label + "</color></b>"
                        : "<color=" + LabelIdle + ">" + label + "</color>";
                    // Locked rows left-align the value. Unlocked rows center it between the < and
                    // > buttons.
                    row.ValueText!.alignment = IsUnlocked
                        ? TextAlignmentOptions.Midline
                        : TextAlignmentOptions.MidlineLeft;
                    row.ValueText.text = IsUnlocked
                        ? "<color=" + Accent + ">" + val + "</color>"
                        : "<color=" + Muted + ">" + val + "</color>";
                }
                _controls!.text = IsUnlocked
                    ? "<color=" + Muted + ">[K] Verrouiller</color>"
                    : "<color=" + Muted + ">[K] Personnaliser</color>";
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("Error refreshing CustomizerHUD: " + e);
            }
        }

        /// <summary>
        /// Creates the whole widget tree under the game's canvas, copying the font and material of
        /// a GameUI text field read through Harmony's Traverse. The tree ends up hidden. On any
        /// exception the partial tree is destroyed and the state reset, so a later SetVisible(true)
        /// tries the build again.
        /// </summary>
        private static void Build(GameUI gameUI)
        {
            if (gameUI == null) return;
            try
            {
                // Without this template text there is no font to copy, so the panel is not built.
                TextMeshProUGUI template = Traverse.Create(gameUI).Field<TextMeshProUGUI>("pgmShortcutSkinText").Value;
                if (template == null) return;

                // Parent lookup order: a child named "Canvas", then any Canvas below GameUI
                // (inactive ones included), then the template's own parent.
                Transform canvas = gameUI.transform.Find("Canvas")
                    ?? gameUI.GetComponentInChildren<Canvas>(true)?.transform
                    ?? template.transform.parent;
                // The Canvas component may sit on this transform or on an ancestor. GetEventCamera
                // reads it.
                _canvas = canvas.GetComponent<Canvas>()
                    ?? canvas.GetComponentInParent<Canvas>();

                _root = new GameObject("ReLoupKingHUD", typeof(RectTransform));
                _root.transform.SetParent(canvas, false);
                // As the last sibling, the panel draws over the canvas's earlier children.
                _root.transform.SetAsLastSibling();
                var root = (RectTransform)_root.transform;
                // Anchor and pivot both sit at the parent's right-middle, so the panel hangs 40
                // units in from the right edge, centered vertically, and measures 520 by 600.
                root.anchorMin = root.anchorMax = root.pivot = new Vector2(1f, 0.5f);
                root.anchoredPosition = new Vector2(-40f, 0f);
                root.sizeDelta = new Vector2(520, 600f);

                // The background is stretched with a one-unit inset inside the border image,
                // leaving a thin visible frame.
                var border = CreateImage("Border", _root.transform, new Color(0.22f, 0.25f, 0.35f, 0.65f));
                Stretch((RectTransform)border.transform, 0f);

                var bg = CreateImage("Background", border.transform, new Color(0.06f, 0.07f, 0.11f, 0.94f));
                Stretch((RectTransform)bg.transform, 1f);

                // This vertical layout stacks the header, the margin, the list and picker views, a
                // flexible spacer and the controls text, in creation order.
                var vert = AddVerticalLayout(bg.gameObject, 10f);
                vert.padding = new RectOffset(22, 22, 18, 18);

                Transform header = CreateHorizontalRow("Header", bg.transform, 32f, 12f);
                var title = CreateText(template, header, "Title", 24f, TextAlignmentOptions.TopLeft, 260f, 32f);
                title.text = "<b><color=#FFFFFF>" + "ReLoupKing" + "</color></b>  <size=18><color=#8888AA>" + "v2.1.0" + "</color></size>";

                // flexibleWidth lets the error text take the header width the title leaves.
                // Overflow lets long messages draw past the box instead of being cut.
                _error = CreateText(template, header, "Error", 19f, TextAlignmentOptions.MidlineRight, 170f, 32f);
                _error.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;
                _error.overflowMode = TextOverflowModes.Overflow;
                _error.gameObject.SetActive(false);

                CreateFixedBox("HeaderMargin", bg.transform, 6f);

                BuildListView(template, bg.transform);
                BuildPickerView(template, bg.transform);

                // The flexible spacer takes the leftover height, which pushes the controls text to
                // the bottom.
                var spacer = new GameObject("Spacer", typeof(RectTransform));
                spacer.transform.SetParent(bg.transform, false);
                spacer.AddComponent<LayoutElement>().flexibleHeight = 1f;

                _controls = CreateText(template, bg.transform, "Controls", 24f, TextAlignmentOptions.BottomLeft, -1f, 36f);
                _controls.enableWordWrapping = true;
                _controls.lineSpacing = 3f;

                // The tooltip is parented to the root, outside the layout groups, so it can be
                // positioned freely.
                BuildTooltip(template, _root.transform);

                // The picker view starts hidden. Refresh decides later which view shows.
                _pickerView!.SetActive(false);
                _root.SetActive(false);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("Error building CustomizerHUD: " + e);
                if (_root != null) UnityEngine.Object.Destroy(_root);
                _root = null; _listView = null; _pickerView = null; IsUnlocked = false; IsPickerOpen = false;
            }
        }

        /// <summary>
        /// Lays out two titled sections of slot rows. Each BuildSlotRow call stores its row at the
        /// slot's index in _rows.
        /// </summary>
        private static void BuildListView(TextMeshProUGUI template, Transform parent)
        {
            _listView = new GameObject("ListView", typeof(RectTransform));
            _listView.transform.SetParent(parent, false);
            AddVerticalLayout(_listView, 8f);
            _rows = new Row[Catalog.Slots.Length];

            CreateSectionHeader(template, _listView.transform, "Style");
            BuildSlotRow(template, _listView.transform, Slot.Style);
            BuildSlotRow(template, _listView.transform, Slot.PantsCut);

            CreateFixedBox("SectionGap", _listView.transform, 4f);

            CreateSectionHeader(template, _listView.transform, "Couleurs");
            BuildSlotRow(template, _listView.transform, Slot.Hair);
            BuildSlotRow(template, _listView.transform, Slot.Skin);
            BuildSlotRow(template, _listView.transform, Slot.Pants);
            BuildSlotRow(template, _listView.transform, Slot.Boots);
        }

        private static void CreateSectionHeader(TextMeshProUGUI template, Transform parent, string title)
        {
            var header = CreateText(template, parent, title + "Header", 18f,
                TextAlignmentOptions.BottomLeft, 200f, 24f);
            header.text = $"<b><color=#8F96B0>{title}</color></b>";
        }

        /// <summary>
        /// Builds one horizontal row: a swatch (color slots only), label, &lt;, value, &gt;, then a
        /// palette button or spacer, then reset. All buttons start hidden until the menu is
        /// unlocked.
        /// </summary>
        private static void BuildSlotRow(TextMeshProUGUI template, Transform parent, Slot slot)
        {
            Transform row = CreateHorizontalRow(slot + "Row", parent, RowHeight, 6f);
            var r = new Row { Slot = slot };
            bool color = Catalog.IsColor(slot);
            if (color)
            {
                r.Swatch = CreateSwatch(row, SwatchSize);
            }
            // Color rows give up 32 units of label width for the swatch: 160 − 128 = 26 swatch + 6
            // spacing.
            float labelWidth = color ? 128f : 160f;
            r.LabelText = CreateText(template, row, "Label", 22f, TextAlignmentOptions.MidlineLeft,
                labelWidth, RowHeight);
            r.PrevObj = CreateButton(template, row, "PrevBtn", "<", 34f, 34f, out r.PrevRect, out r.PrevBg);
            r.PrevObj.SetActive(false);
            r.ValueText = CreateText(template, row, "Value", 22f, TextAlignmentOptions.MidlineLeft, 144f, RowHeight);
            // The value text absorbs any spare row width, pushing the buttons after it toward the
            // right edge.
            r.ValueText.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;
            r.NextObj = CreateButton(template, row, "NextBtn", ">", 34f, 34f, out r.NextRect, out r.NextBg);
            r.NextObj.SetActive(false);
            if (color)
            {
                r.PaletteObj = CreateIconButton(row, "PaletteBtn", PaletteIconSprite(),
                    36f, 34f, out r.PaletteRect, out r.PaletteBg);
                r.PaletteObj.SetActive(false);
            }
            else
            {
                r.PaletteSpacerObj = CreateFixedBox("PaletteSpacer", row, 36f);
                r.PaletteSpacerObj.SetActive(false);
            }
            r.ResetObj = CreateIconButton(row, "ResetBtn", EraserIconSprite(),
                36f, 34f, out r.ResetRect, out r.ResetBg);
            r.ResetObj.SetActive(false);
            _rows![(int)slot] = r;
        }

        /// <summary>
        /// Builds the picker view: a header with swatch and slot text, the paste-from-clipboard
        /// row, the SV area beside the hue strip, then the Cancel and Confirm buttons.
        /// </summary>
        private static void BuildPickerView(TextMeshProUGUI template, Transform parent)
        {
            _pickerView = new GameObject("PickerView", typeof(RectTransform));
            _pickerView.transform.SetParent(parent, false);
            AddVerticalLayout(_pickerView, 10f);

            Transform slotRow = CreateHorizontalRow("PickerSlotRow", _pickerView.transform, 38f, 10f);
            _pickerSwatch = CreateSwatch(slotRow, SwatchSize);
            _pickerSlotText = CreateText(template, slotRow, "SlotText", 22f, TextAlignmentOptions.MidlineLeft, 260f, 36f);
            _pickerSlotText.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;

            // The outer border image is the hit-test rect for the paste row. The inner ClipboardBg
            // image is inset by 1 and receives the hover colors.
            var clipboard = CreateImage("ClipboardOption", _pickerView.transform, BorderColor);
            _clipboardRow = clipboard.gameObject;
            _clipboardRow.AddComponent<LayoutElement>().preferredHeight = 42f;
            _clipboardRect = (RectTransform)_clipboardRow.transform;
            _clipboardBg = CreateImage("ClipboardBg", _clipboardRow.transform, ButtonNormal);
            Stretch((RectTransform)_clipboardBg.transform, 1f);
            var clipboardLayout = _clipboardBg.gameObject.AddComponent<HorizontalLayoutGroup>();
            clipboardLayout.padding = new RectOffset(12, 12, 6, 6);
            clipboardLayout.spacing = 10f;
            clipboardLayout.childAlignment = TextAnchor.MiddleLeft;
            clipboardLayout.childControlWidth = clipboardLayout.childControlHeight = true;
            clipboardLayout.childForceExpandWidth = clipboardLayout.childForceExpandHeight = false;
            _clipboardSwatch = CreateSwatch(_clipboardBg.transform, SwatchSize);
            _clipboardText = CreateText(template, _clipboardBg.transform, "ClipboardText", 20f,
                TextAlignmentOptions.MidlineLeft, 380f, 30f);
            _clipboardRow.SetActive(false);

            Transform row = CreateHorizontalRow("HsvPickerRow", _pickerView.transform, 220f, 14f);
            // The SV box is 380 by 220 with flexibleWidth 1, so it takes spare width. The hue
            // strip beside it stays 36 wide.
            var sv = CreateBorderedBox("SvBox", row, 380f, 220f, 1f);
            // RebuildSvTexture draws the texture's pixels. Bilinear filtering smooths the
            // 128-pixel gradient when it is stretched over the box.
            _svTex = new Texture2D(SvTexSize, SvTexSize, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var svMap = CreateImage("SvMap", sv.transform, Color.white);
            svMap.sprite = Sprite.Create(_svTex!, new Rect(0f, 0f, SvTexSize, SvTexSize),
                new Vector2(0.5f, 0.5f), 100f);
            Stretch((RectTransform)svMap.transform, 1f);
            // The map itself, not the bordered box, is the hit area, so normalized points match
            // the drawn gradient.
            _svRect = (RectTransform)svMap.transform;
            var svCursor = CreateImage("SvCursor", svMap.transform, Color.white);
            svCursor.sprite = PickerRingSprite();
            _svCursor = (RectTransform)svCursor.transform;
            _svCursor.pivot = new Vector2(0.5f, 0.5f);
            _svCursor.sizeDelta = new Vector2(16f, 16f);
            var hue = CreateBorderedBox("HueBox", row, 36f, 220f, 0f);
            var hueMap = CreateImage("HueMap", hue.transform, Color.white);
            hueMap.sprite = CreateHueSprite();
            Stretch((RectTransform)hueMap.transform, 1f);
            _hueRect = (RectTransform)hueMap.transform;
            // Hue cursor: a dark bar whose anchors span the strip's width, with sizeDelta adding 6
            // to that width and setting its height to 8. A white inner bar sits 2 units inside it.
            var hueCursor = CreateImage("HueCursor", hueMap.transform, new Color(0.08f, 0.09f, 0.13f, 0.95f));
            _hueCursor = (RectTransform)hueCursor.transform;
            _hueCursor.pivot = new Vector2(0.5f, 0.5f);
            _hueCursor.sizeDelta = new Vector2(6f, 8f);
            var hueMarker = CreateImage("HueCursorInner", hueCursor.transform, Color.white);
            Stretch((RectTransform)hueMarker.transform, 2f);

            Transform actions = CreateHorizontalRow("PickerActionsRow", _pickerView.transform, 36f, 12f);
            // Both buttons have flexibleWidth 1, so they share spare width equally.
            GameObject cancel = CreateButton(template, actions, "CancelBtn", "Annuler", 231f, 36f,
                out _cancelRect, out _cancelBg);
            cancel.GetComponent<LayoutElement>().flexibleWidth = 1f;
            GameObject ok = CreateButton(template, actions, "ConfirmBtn", "Valider", 231f, 36f,
                out _confirmRect, out _confirmBg);
            ok.GetComponent<LayoutElement>().flexibleWidth = 1f;
        }

        /// <summary>
        /// Hit-tests the mouse against rect, paints bg with the hover or normal color, and returns
        /// the hit result. Inactive rects never count as hovered.
        /// </summary>
        private static bool UpdateHover(Image? bg, RectTransform rect, Vector2 mouse)
        {
            bool hover = TryGetNormalizedPoint(rect, mouse, out _, out _);
            if (bg != null)
            {
                bg.color = hover ? ButtonHover : ButtonNormal;
            }
            return hover;
        }

        /// <summary>
        /// Returns every button to its normal color and hides the tooltip. Tick only updates hover
        /// colors in the active view, so this runs on state changes.
        /// </summary>
        private static void ResetButtonColors()
        {
            HideTooltip();
            if (_cancelBg != null) _cancelBg.color = ButtonNormal;
            if (_confirmBg != null) _confirmBg.color = ButtonNormal;
            if (_clipboardBg != null) _clipboardBg.color = ButtonNormal;
            if (_rows == null) return;
            foreach (Row row in _rows)
            {
                // Skips array entries that BuildSlotRow did not fill.
                if (row == null) continue;
                if (row.PrevBg != null) row.PrevBg.color = ButtonNormal;
                if (row.NextBg != null) row.NextBg.color = ButtonNormal;
                if (row.PaletteBg != null) row.PaletteBg.color = ButtonNormal;
                if (row.ResetBg != null) row.ResetBg.color = ButtonNormal;
            }
        }

        /// <summary>
        /// The tooltip is anchored at the root's right-middle, the same point as the root's pivot,
        /// so root-local coordinates can be used directly as its anchored position. A bottom-center
        /// pivot makes it extend upward from that point.
        /// </summary>
        private static void BuildTooltip(TextMeshProUGUI template, Transform root)
        {
            var border = CreateImage("Tooltip", root, BorderColor);
            _tooltipObj = border.gameObject;
            _tooltipRect = (RectTransform)border.transform;
            _tooltipRect.anchorMin = _tooltipRect.anchorMax = new Vector2(1f, 0.5f);
            _tooltipRect.pivot = new Vector2(0.5f, 0f);
            _tooltipRect.sizeDelta = new Vector2(110f, 28f);

            var inner = CreateImage("Bg", border.transform, new Color(0.08f, 0.09f, 0.14f, 0.98f));
            Stretch((RectTransform)inner.transform, 1f);

            _tooltipText = CreateText(template, inner.transform, "Text", 17f, TextAlignmentOptions.Center, -1f, -1f);
            Stretch((RectTransform)_tooltipText.transform, 0f);
            _tooltipObj.SetActive(false);
        }

        /// <summary>
        /// Sizes the tooltip to its text and places it 4 units above the top center of targetRect.
        /// </summary>
        private static void ShowTooltip(string text, RectTransform targetRect)
        {
            if (_tooltipObj == null || targetRect == null) return;
            _tooltipText!.text = text;
            _tooltipObj.SetActive(true);
            // Width is the text's preferred width plus 20, but at least 68. Example: text 40 wide
            // gives 68; text 70 wide gives 90.
            float w = Mathf.Max(68f, _tooltipText.preferredWidth + 20f);
            _tooltipRect!.sizeDelta = new Vector2(w, 28f);
            // Moved to last sibling so it draws over the views.
            _tooltipObj.transform.SetAsLastSibling();
            // Takes the point at the target's horizontal center on its top edge, converts it to
            // world space, then into root space.
            Vector3 worldBottom = targetRect.TransformPoint(
                new Vector3(targetRect.rect.center.x, targetRect.rect.yMax, 0f));
            Vector3 rootLocal = _root!.transform.InverseTransformPoint(worldBottom);
            _tooltipRect.anchoredPosition = new Vector2(rootLocal.x, rootLocal.y + 4f);
        }

        private static void HideTooltip()
        {
            if (_tooltipObj != null && _tooltipObj.activeSelf)
            {
                _tooltipObj.SetActive(false);
            }
        }

        /// <summary>
        /// A button is a bordered box, an inner background inset by 1, and an optional bold
        /// centered label. The box is returned and used as the hit-test rect; the background
        /// receives hover colors.
        /// </summary>
        private static GameObject CreateButton(TextMeshProUGUI template, Transform parent, string name, string? label,
            float width, float height, out RectTransform rect, out Image bg)
        {
            var border = CreateBorderedBox(name, parent, width, height, 0f);
            rect = (RectTransform)border.transform;
            bg = CreateImage("Bg", border.transform, ButtonNormal);
            Stretch((RectTransform)bg.transform, 1f);
            // With a null label the template is never read, which is why CreateIconButton can pass
            // null.
            if (label != null)
            {
                var str = CreateText(template, bg.transform, "Label", 20f, TextAlignmentOptions.Center, -1f, -1f);
                Stretch((RectTransform)str.transform, 0f);
                str.text = "<b>" + label + "</b>";
            }
            return border.gameObject;
        }

        /// <summary>
        /// Icon buttons reuse CreateButton without a label and add a centered 22 by 22 sprite on
        /// the background.
        /// </summary>
        private static GameObject CreateIconButton(Transform parent, string name,
            Sprite sprite, float width, float height, out RectTransform rect, out Image bg)
        {
            GameObject btn = CreateButton(null!, parent, name, null, width, height, out rect, out bg);
            var icon = CreateImage("Icon", bg.transform, Color.white);
            icon.sprite = sprite;
            var ir = (RectTransform)icon.transform;
            ir.pivot = new Vector2(0.5f, 0.5f);
            ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 0.5f);
            ir.sizeDelta = new Vector2(22f, 22f);
            return btn;
        }

        /// <summary>
        /// Writes the Cursor properties only when they differ from the wanted values.
        /// </summary>
        private static void UnlockCursor()
        {
            if (Cursor.lockState != CursorLockMode.None)
            {
                Cursor.lockState = CursorLockMode.None;
            }
            if (!Cursor.visible)
            {
                Cursor.visible = true;
            }
        }

        /// <summary>
        /// Marks the session as edited, redraws the SV square if the hue moved, and applies the
        /// color to the active slot right away.
        /// </summary>
        private static void ApplyPickerColor()
        {
            _pickerEdited = true;
            RebuildSvTexture();
            AppearanceService.SetCustomColor(Rgb.FromHsv(_h, _s, _v));
        }

        /// <summary>
        /// Places the SV ring at (s, v) as fractions of the square by collapsing both anchors to
        /// that point, with zero offset. The hue cursor spans the strip's width at height h.
        /// Example: s 0.25, v 1 puts the ring a quarter of the way across, on the top edge.
        /// </summary>
        private static void UpdatePickerCursors()
        {
            if (_svCursor != null)
            {
                _svCursor.anchorMin = _svCursor.anchorMax = new Vector2(_s, _v);
                _svCursor.anchoredPosition = Vector2.zero;
            }
            if (_hueCursor != null)
            {
                _hueCursor.anchorMin = new Vector2(0f, _h);
                _hueCursor.anchorMax = new Vector2(1f, _h);
                _hueCursor.anchoredPosition = Vector2.zero;
            }
        }

        /// <summary>
        /// Shows the paste row only when the clipboard parses as a color. The swatch and hex text
        /// are repainted only when validity or the hex changed, or when forced.
        /// </summary>
        private static void RefreshClipboardOption(bool force = false)
        {
            if (_clipboardRow == null) return;
            bool valid = TryGetClipboardColor(out Rgb color);
            string? hex = valid ? color.ToHex() : null;
            // Comparing against the cached state avoids rewriting the text on every frame.
            if (!force && valid == _clipboardValid && hex == _clipboardHex) return;
            _clipboardValid = valid;
            _clipboardHex = hex;
            _clipboardRow.SetActive(valid);
            if (!valid) return;
            if (_clipboardSwatch != null)
            {
                _clipboardSwatch.color = new Color32(color.R, color.G, color.B, 255);
            }
            if (_clipboardText != null)
            {
                _clipboardText.text = "Coller presse-papier   <color=" + Accent + ">#" + hex + "</color>";
            }
        }

        /// <summary>
        /// Reads the system clipboard through GUIUtility.systemCopyBuffer and parses it with
        /// Rgb.TryParseHex. Any exception counts as no color.
        /// </summary>
        private static bool TryGetClipboardColor(out Rgb color)
        {
            try
            {
                return Rgb.TryParseHex(GUIUtility.systemCopyBuffer, out color);
            }
            catch (Exception)
            {
                color = default;
                return false;
            }
        }

        /// <summary>
        /// Screen Space Overlay canvases use a null camera with RectTransformUtility. Other render
        /// modes use the canvas's world camera.
        /// </summary>
        private static Camera? GetEventCamera()
        {
            return _canvas == null || _canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : _canvas.worldCamera;
        }

        /// <summary>
        /// Converts a screen point to 0..1 coordinates inside rt, with the origin at the
        /// bottom-left. Fails for a null or inactive rect, a zero-size rect, or (unless clamp is
        /// set) a point outside it. Example: width 380 and local x 95 past xMin gives nx 0.25.
        /// </summary>
        private static bool TryGetNormalizedPoint(RectTransform? rt, Vector2 screenPos, out float nx, out float ny,
            bool clamp = false)
        {
            nx = ny = 0f;
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screenPos,
                    GetEventCamera(), out Vector2 local))
            {
                return false;
            }
            Rect r = rt.rect;
            if (r.width <= 0f || r.height <= 0f) return false;
            // With clamp set, points outside still succeed, and the result is pinned to 0..1
            // below.
            if (!clamp && !r.Contains(local)) return false;
            nx = Mathf.Clamp01((local.x - r.xMin) / r.width);
            ny = Mathf.Clamp01((local.y - r.yMin) / r.height);
            return true;
        }

        /// <summary>
        /// Redraws the SV square for the current hue. x maps to saturation and y to value, each
        /// running from 0 at the first pixel to 1 at the last (divisor 127). Skipped when the hue
        /// is within 0.0001 of the hue last drawn.
        /// </summary>
        private static void RebuildSvTexture()
        {
            if (_svTex == null || Mathf.Abs(_h - _renderedHue) < 0.0001f) return;
            _renderedHue = _h;
            // 16,384 pixels in row-major order starting at the bottom row, the layout SetPixels32
            // takes.
            Color32[] pixels = new Color32[SvTexSize * SvTexSize];
            float denom = SvTexSize - 1f;
            for (int y = 0; y < SvTexSize; y++)
            {
                float val = y / denom;
                int row = y * SvTexSize;
                for (int x = 0; x < SvTexSize; x++)
                {
                    Rgb c = Rgb.FromHsv(_h, x / denom, val);
                    pixels[row + x] = new Color32(c.R, c.G, c.B, 255);
                }
            }
            _svTex.SetPixels32(pixels);
            _svTex.Apply();
        }

        /// <summary>
        /// Builds the hue strip texture once (8 pixels wide, 128 tall, full saturation and value,
        /// hue rising with y). Each call wraps the cached texture in a new sprite.
        /// </summary>
        private static Sprite CreateHueSprite()
        {
            if (_hueTex == null)
            {
                _hueTex = new Texture2D(8, HueTexSize, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                Color32[] pixels = new Color32[8 * HueTexSize];
                float denom = HueTexSize - 1f;
                for (int y = 0; y < HueTexSize; y++)
                {
                    Rgb c = Rgb.FromHsv(y / denom, 1f, 1f);
                    Color32 col = new Color32(c.R, c.G, c.B, 255);
                    int row = y * 8;
                    for (int x = 0; x < 8; x++) pixels[row + x] = col;
                }
                _hueTex.SetPixels32(pixels);
                _hueTex.Apply();
            }
            return Sprite.Create(_hueTex, new Rect(0f, 0f, _hueTex.width, HueTexSize),
                new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Vertical stack that sizes children from their layout elements, stretches them to full
        /// width and does not force their heights to expand.
        /// </summary>
        private static VerticalLayoutGroup AddVerticalLayout(GameObject go, float spacing)
        {
            var group = go.AddComponent<VerticalLayoutGroup>();
            group.spacing = spacing;
            group.childAlignment = TextAnchor.UpperLeft;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            return group;
        }

        /// <summary>
        /// Border-colored image with a fixed minimum and preferred size. flexibleWidth is set only
        /// when positive.
        /// </summary>
        private static Image CreateBorderedBox(string name, Transform parent, float width, float height, float flexibleWidth = 0f)
        {
            var img = CreateImage(name, parent, BorderColor);
            var le = img.gameObject.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = width;
            le.minHeight = le.preferredHeight = height;
            if (flexibleWidth > 0f)
            {
                le.flexibleWidth = flexibleWidth;
            }
            return img;
        }

        /// <summary>
        /// Fills the parent, leaving inset units free on every side.
        /// </summary>
        private static void Stretch(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>
        /// Images made here have raycastTarget off. All input goes through TryGetNormalizedPoint
        /// instead of the event system.
        /// </summary>
        private static Image CreateImage(string name, Transform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Horizontal row with a fixed preferred height and left-middle alignment, without forced
        /// expansion. Extra width goes only to children with flexibleWidth.
        /// </summary>
        private static Transform CreateHorizontalRow(string name, Transform parent, float height, float spacing)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var group = go.AddComponent<HorizontalLayoutGroup>();
            group.spacing = spacing;
            group.childAlignment = TextAnchor.MiddleLeft;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = group.childForceExpandHeight = false;
            var le = go.AddComponent<LayoutElement>();
            le.preferredHeight = height;
            return go.transform;
        }

        /// <summary>
        /// Empty spacer of size by size, used for vertical gaps and as the palette placeholder.
        /// </summary>
        private static GameObject CreateFixedBox(string name, Transform parent, float size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var le = go.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = le.minHeight = le.preferredHeight = size;
            return go;
        }

        /// <summary>
        /// Circle image tinted by its color, used for every swatch.
        /// </summary>
        private static Image CreateSwatch(Transform parent, float size = SwatchSize)
        {
            var img = CreateImage("Swatch", parent, Color.white);
            img.sprite = CircleSprite();
            var le = img.gameObject.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = le.minHeight = le.preferredHeight = size;
            return img;
        }

        /// <summary>
        /// Creates a text object using the template's font and material. A width or height of 0 or
        /// less means no layout size in that direction; if both are, no LayoutElement is added.
        /// Callers that later call GetComponent&lt;LayoutElement&gt; pass a positive size.
        /// </summary>
        private static TextMeshProUGUI CreateText(TextMeshProUGUI template, Transform parent,
            string name, float fontSize, TextAlignmentOptions alignment, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            go.transform.SetParent(parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.font = template.font;
            tmp.fontSharedMaterial = template.fontSharedMaterial;
            tmp.color = Color.white;
            tmp.richText = true;
            tmp.enableAutoSizing = false;
            tmp.enableWordWrapping = false;
            tmp.margin = Vector4.zero;
            tmp.fontSize = fontSize;
            tmp.alignment = alignment;
            tmp.raycastTarget = false;
            tmp.text = string.Empty;
            if (width > 0f || height > 0f)
            {
                var le = go.AddComponent<LayoutElement>();
                if (width > 0f) le.minWidth = le.preferredWidth = width;
                if (height > 0f) le.preferredHeight = height;
            }
            return tmp;
        }

        /// <summary>
        /// 64 by 64 white disc with a one-pixel antialiased edge: alpha is the radius minus the
        /// pixel's distance from center, clamped to 0..1. Example: a pixel 31.6 from the center
        /// gets alpha 0.4.
        /// </summary>
        private static Sprite CircleSprite()
        {
            if (_circle != null) return _circle;
            const int s = 64;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color32[s * s];
            float r = s / 2f;
            // Pixel centers sit at integer coordinates, so the disc's center is at 31.5.
            float ctr = (s - 1) / 2f;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float d = Mathf.Sqrt((x - ctr) * (x - ctr) + (y - ctr) * (y - ctr));
                    float a = Mathf.Clamp01(r - d);
                    pixels[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            _circle = Sprite.Create(tex, new Rect(0f, 0f, s, s), new Vector2(0.5f, 0.5f), 100f);
            return _circle;
        }

        /// <summary>
        /// 32 by 32 ring, opaque between about 5.5 and 13 pixels from the center. It is white on
        /// the inner part and fades to dark gray beyond distance 9.5.
        /// </summary>
        private static Sprite PickerRingSprite()
        {
            if (_ring != null) return _ring;
            const int s = 32;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color32[s * s];
            float center = (s - 1) / 2f;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float d = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    // Two clamped ramps give soft inner and outer edges, and alpha takes the
                    // smaller of the two.
                    float alpha = Mathf.Min(Mathf.Clamp01(13f - d), Mathf.Clamp01(d - 5.5f));
                    // Example: d 7 gives 255, d 9 gives about 137, d 11 gives 20.
                    byte luminance = (byte)Mathf.Lerp(20f, 255f, Mathf.Clamp01(9.5f - d));
                    pixels[y * s + x] = new Color32(luminance, luminance, luminance, (byte)(alpha * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            _ring = Sprite.Create(tex, new Rect(0f, 0f, s, s), new Vector2(0.5f, 0.5f), 100f);
            return _ring;
        }

        /// <summary>
        /// 32 by 32 palette icon: a soft-edged ellipse (radii 13 by 11), a transparent hole of
        /// radius about 2 near the lower right, a dark rim along the edge and around the hole, and
        /// four colored dots blended over it.
        /// </summary>
        private static Sprite PaletteIconSprite()
        {
            if (_paletteIcon != null) return _paletteIcon;
            const int s = 32;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color32[s * s];
            Color wood = new Color(0.93f, 0.87f, 0.75f, 1f);
            Color edge = new Color(0.18f, 0.14f, 0.10f, 1f);
            var dots = new (float X, float Y, Color Color)[]
            {
                (9.5f, 19f, new Color(1f, 0.23f, 0.19f, 1f)),
                (15f, 22f, new Color(1f, 0.80f, 0f, 1f)),
                (21f, 19.5f, new Color(0.20f, 0.78f, 0.35f, 1f)),
                (10f, 12f, new Color(0f, 0.48f, 1f, 1f)),
            };
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float dx = (x - 15.5f) / 13f;
                    float dy = (y - 15.5f) / 11f;
                    float boardDistance = Mathf.Sqrt(dx * dx + dy * dy);
                    // Board alpha falls from 1 to 0 across the outermost eleventh of the
                    // normalized radius.
                    float board = Mathf.Clamp01((1f - boardDistance) * 11f);
                    float holeDistance = Mathf.Sqrt((x - 21.5f) * (x - 21.5f)
                        + (y - 10.5f) * (y - 10.5f));
                    float alpha = board * Mathf.Clamp01(holeDistance - 2f);
                    // paint blends toward the edge color near the rim (normalized distance past
                    // 0.84) and within 3.3 pixels of the hole center.
                    float paint = Mathf.Max(Mathf.Clamp01((boardDistance - 0.84f) * 12f),
                        Mathf.Clamp01(3.3f - holeDistance));
                    Color color = Color.Lerp(wood, edge, paint);
                    foreach (var dot in dots)
                    {
                        float distance = Mathf.Sqrt((x - dot.X) * (x - dot.X)
                            + (y - dot.Y) * (y - dot.Y));
                        // Each dot is a disc of radius about 2.6 with a one-pixel soft edge, drawn
                        // over the earlier layers in array order.
                        float overlap = Mathf.Clamp01(2.6f - distance);
                        if (overlap > 0f)
                        {
                            color = Color.Lerp(color, dot.Color, overlap);
                        }
                    }
                    color.a = alpha;
                    pixels[y * s + x] = color;
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            _paletteIcon = Sprite.Create(tex, new Rect(0f, 0f, s, s), new Vector2(0.5f, 0.5f), 100f);
            return _paletteIcon;
        }

        /// <summary>
        /// 32 by 32 eraser icon drawn from the signed distance to a rotated rounded rectangle, plus
        /// a short line below it.
        /// </summary>
        private static Sprite EraserIconSprite()
        {
            if (_eraserIcon != null) return _eraserIcon;
            const int s = 32;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color32[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float dx = x - 15.5f;
                    float dy = y - 16.5f;
                    // Rotation factors. Since 0.788² + 0.616² ≈ 1, u and v are distances along and
                    // across the eraser.
                    const float c = 0.788f, si = 0.616f;
                    float u = dx * c + dy * si;
                    float v = -dx * si + dy * c;
                    // Rounded-box distance with half-lengths 9.4 and 4.2 and corner radius 1.8; sd
                    // is negative inside.
                    float ex = Mathf.Max(Mathf.Abs(u) - 9.4f, 0f);
                    float ey = Mathf.Max(Mathf.Abs(v) - 4.2f, 0f);
                    float sd = Mathf.Sqrt(ex * ex + ey * ey) - 1.8f;
                    // Pixels up to 0.7 outside the shape are drawn, with alpha fading across that
                    // band. sd above -1.3 is the outline, a stripe around u 0 to 1.6 splits the
                    // body, the side with smaller u is pink and the other light, and each side is
                    // darker where v < -2.2.
                    if (sd <= 0.7f)
                    {
                        float fa = Mathf.Clamp01(0.7f - sd);
                        Color32 col;
                        if (sd > -1.3f) col = new Color32(45, 50, 70, 255);
                        else if (Mathf.Abs(u - 0.8f) < 0.8f) col = new Color32(55, 60, 82, 255);
                        else if (u < 0.8f) col = v < -2.2f ? new Color32(204, 88, 120, 255) : new Color32(244, 128, 158, 255);
                        else col = v < -2.2f ? new Color32(186, 196, 218, 255) : new Color32(236, 240, 248, 255);
                        col.a = (byte)Mathf.RoundToInt(fa * 255f);
                        pixels[y * s + x] = col;
                    }
                    else if (y >= 4 && y <= 5 && x >= 11 && x <= 27)
                    {
                        // Outside the shape, rows 4 to 5 from the bottom, columns 11 to 27, get a
                        // light line. Every other pixel keeps the default Color32, which is fully
                        // transparent.
                        pixels[y * s + x] = new Color32(200, 210, 232, 230);
                    }
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            _eraserIcon = Sprite.Create(tex, new Rect(0f, 0f, s, s), new Vector2(0.5f, 0.5f), 100f);
            return _eraserIcon;
        }
    }
}
