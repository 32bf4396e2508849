/*
 * Shows a fixed dialog whose controls edit a shared AppSettings object in place: each control's
 * change handler goes through Apply, which mutates the settings, refreshes the colour swatches and
 * calls the onChanged callback. A clone of the settings is taken at construction, and closing with
 * a Cancel result copies that clone back, which undoes every live change. The _loading flag keeps
 * the handlers from writing back while LoadValues pushes setting values into the controls, so the
 * constructor must build the layout, load the values and only then clear the flag. Excluded keys
 * bypass Apply: they are captured in a separate dialog and committed as a whole list through
 * SetExcludedKeys.
 */
using KeystrokeVisualizer.Config;
using KeystrokeVisualizer.Input;

namespace KeystrokeVisualizer.UI;

/// <summary>Settings window. Every change applies live; Cancel restores the snapshot.</summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// The caller's own settings instance; every edit changes it directly, which is how changes
    /// apply live.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Taken before any control exists, so it holds the state as it was when the window opened, for
    /// Cancel to restore.
    /// </summary>
    private readonly AppSettings _snapshot;
    private readonly Action _onChanged;
    private readonly Action _onPreview;
    /// <summary>
    /// Starts true so that the change events raised by BuildLayout and the first LoadValues are
    /// ignored by Apply and CommitExclusions.
    /// </summary>
    private bool _loading = true;

    private readonly ComboBox _mode = new();
    private readonly CheckBox _specialInComboMode = new();
    private readonly CheckBox _loneModifiers = new();
    private readonly CheckBox _groupRepeats = new();
    private readonly NumericUpDown _maxKeys = new();
    private readonly NumericUpDown _fadeDelay = new();
    private readonly NumericUpDown _fadeDuration = new();
    private readonly ListBox _excludedKeys = new();
    private readonly Button _addExclusion = new();
    private readonly Button _removeExclusion = new();
    private readonly CheckBox _keepExcludedInCombos = new();
    private readonly ComboBox _fontFamily = new();
    private readonly NumericUpDown _fontSize = new();
    private readonly CheckBox _bold = new();
    private readonly Button _textColor = new();
    private readonly Button _backColor = new();
    private readonly TrackBar _opacity = new();
    private readonly CheckBox _border = new();
    private readonly NumericUpDown _cornerRadius = new();
    private readonly ComboBox _display = new();
    private readonly ComboBox _anchor = new();
    private readonly NumericUpDown _offsetX = new();
    private readonly NumericUpDown _offsetY = new();
    private readonly CheckBox _ignoreInjected = new();
    private readonly CheckBox _toggleHotkey = new();
    private readonly CheckBox _startWithWindows = new();

    public SettingsForm(AppSettings settings, Action onChanged, Action onPreview)
    {
        _settings = settings;
        _snapshot = settings.Clone();
        _onChanged = onChanged;
        _onPreview = onPreview;

        Text = "Keystroke Visualizer - Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        Padding = new Padding(14);

        // BuildLayout must run first because LoadValues selects items in lists that BuildLayout
        // fills, such as fonts and displays; the flag is cleared only afterwards so that loading
        // does not trigger onChanged.
        BuildLayout();
        LoadValues();
        _loading = false;
    }

    // ------------------------------------------------------------------ layout

    private void BuildLayout()
    {
        var table = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows,
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        AddSection(table, "What to show");

        _mode.DropDownStyle = ComboBoxStyle.DropDownList;
        _mode.Width = 220;
        _mode.Items.AddRange(new object[] { "Every key pressed", "Only modifier combos (Ctrl / Alt / Win)" });
        _mode.SelectedIndexChanged += (_, _) =>
        {
            // Index 1 means ModifierCombosOnly and any other index means EveryKey, so the order of
            // the two items above matters.
            Apply(s => s.Mode = _mode.SelectedIndex == 1 ? CaptureMode.ModifierCombosOnly : CaptureMode.EveryKey);
            // Runs even while loading, because only the Apply call returns early, so the
            // combo-only checkbox is enabled only in combo mode.
            _specialInComboMode.Enabled = _mode.SelectedIndex == 1;
        };
        AddRow(table, "Mode", _mode);

        _specialInComboMode.Text = "In combo mode, also show Esc / Tab / F-keys / arrows";
        _specialInComboMode.AutoSize = true;
        _specialInComboMode.CheckedChanged += (_, _) => Apply(s => s.IncludeSpecialKeysInComboMode = _specialInComboMode.Checked);
        AddRow(table, string.Empty, _specialInComboMode);

        _loneModifiers.Text = "Show a modifier tapped on its own";
        _loneModifiers.AutoSize = true;
        _loneModifiers.CheckedChanged += (_, _) => Apply(s => s.ShowLoneModifiers = _loneModifiers.Checked);
        AddRow(table, string.Empty, _loneModifiers);

        _groupRepeats.Text = "Collapse repeats into one chip with a counter";
        _groupRepeats.AutoSize = true;
        _groupRepeats.CheckedChanged += (_, _) => Apply(s => s.GroupRepeats = _groupRepeats.Checked);
        AddRow(table, string.Empty, _groupRepeats);

        // Whole numbers from 1 to 12.
        ConfigureNumeric(_maxKeys, 1, 12, 0, 1);
        _maxKeys.ValueChanged += (_, _) => Apply(s => s.MaxKeysShown = (int)_maxKeys.Value);
        AddRow(table, "Keys visible at once", _maxKeys);

        // From 0 to 60 seconds in half-second steps with one decimal place; the decimal value is
        // cast to double for the setting.
        ConfigureNumeric(_fadeDelay, 0.0m, 60, 1, 0.5m);
        _fadeDelay.ValueChanged += (_, _) => Apply(s => s.FadeDelaySeconds = (double)_fadeDelay.Value);
        AddRow(table, "Hold before fading (s)", _fadeDelay);

        // The minimum of 0.1 means this control can never set a fade length of zero.
        ConfigureNumeric(_fadeDuration, 0.1m, 10, 1, 0.1m);
        _fadeDuration.ValueChanged += (_, _) => Apply(s => s.FadeDurationSeconds = (double)_fadeDuration.Value);
        AddRow(table, "Fade-out length (s)", _fadeDuration);

        AddSection(table, "Excluded keys (advanced)");

        _excludedKeys.Width = 220;
        _excludedKeys.Height = 92;
        _excludedKeys.SelectionMode = SelectionMode.MultiExtended;
        _excludedKeys.IntegralHeight = false;
        // Remove is enabled only while at least one entry is selected.
        _excludedKeys.SelectedIndexChanged += (_, _) => _removeExclusion.Enabled = _excludedKeys.SelectedItems.Count > 0;
        AddRow(table, "Never show these keys", _excludedKeys);

        _addExclusion.Text = "Add key...";
        _addExclusion.Width = 106;
        _addExclusion.Height = 26;
        _addExclusion.FlatStyle = FlatStyle.System;
        _addExclusion.Click += (_, _) => AddExclusion();
        _removeExclusion.Text = "Remove";
        _removeExclusion.Width = 106;
        _removeExclusion.Height = 26;
        _removeExclusion.FlatStyle = FlatStyle.System;
        _removeExclusion.Enabled = false;
        _removeExclusion.Click += (_, _) => RemoveSelectedExclusions();
        var exclusionButtons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0),
        };
        exclusionButtons.Controls.Add(_addExclusion);
        exclusionButtons.Controls.Add(_removeExclusion);
        AddRow(table, string.Empty, exclusionButtons);

        _keepExcludedInCombos.Text = "Still show them in Ctrl / Alt / Win combos";
        _keepExcludedInCombos.AutoSize = true;
        _keepExcludedInCombos.CheckedChanged += (_, _) => Apply(s => s.KeepExcludedKeysInCombos = _keepExcludedInCombos.Checked);
        AddRow(table, string.Empty, _keepExcludedInCombos);

        AddSection(table, "Appearance");

        _fontFamily.DropDownStyle = ComboBoxStyle.DropDownList;
        _fontFamily.Width = 220;
        // Only the family names are kept as strings, so the collection can be disposed as soon as
        // the loop ends.
        using (var fonts = new System.Drawing.Text.InstalledFontCollection())
            foreach (var family in fonts.Families)
                _fontFamily.Items.Add(family.Name);
        _fontFamily.SelectedIndexChanged += (_, _) =>
            Apply(s => s.FontFamily = _fontFamily.SelectedItem as string ?? s.FontFamily);
        AddRow(table, "Font", _fontFamily);

        // From 10 to 160 in steps of 2, with no decimals.
        ConfigureNumeric(_fontSize, 10, 160, 0, 2);
        _fontSize.ValueChanged += (_, _) => Apply(s => s.FontSize = (float)_fontSize.Value);
        AddRow(table, "Font size (px at 100%)", _fontSize);

        _bold.Text = "Bold";
        _bold.AutoSize = true;
        _bold.CheckedChanged += (_, _) => Apply(s => s.FontBold = _bold.Checked);
        AddRow(table, string.Empty, _bold);

        StyleSwatchButton(_textColor);
        // The text colour is always stored fully opaque, whatever alpha the dialog returns.
        _textColor.Click += (_, _) => PickColor(_settings.TextColorValue, c => Apply(s => s.TextColor = AppSettings.ToHex(Color.FromArgb(255, c))));
        AddRow(table, "Text colour", _textColor);

        StyleSwatchButton(_backColor);
        // Only the RGB part comes from the dialog; the current background alpha is carried over,
        // so a colour chosen while opacity is 128 is stored with alpha 128. The opacity slider is
        // the only control that changes alpha.
        _backColor.Click += (_, _) => PickColor(_settings.BackgroundColorValue, c => Apply(s => s.BackgroundColor = AppSettings.ToHex(Color.FromArgb(_settings.BackgroundColorValue.A, c))));
        AddRow(table, "Background colour", _backColor);

        _opacity.Minimum = 0;
        _opacity.Maximum = 255;
        _opacity.TickFrequency = 32;
        _opacity.Width = 220;
        _opacity.Height = 30;
        _opacity.AutoSize = false;
        // Replaces only the alpha and keeps the stored RGB, which is the opposite split from the
        // background colour picker.
        _opacity.ValueChanged += (_, _) => Apply(s =>
        {
            var current = s.BackgroundColorValue;
            s.BackgroundColor = AppSettings.ToHex(Color.FromArgb(_opacity.Value, current.R, current.G, current.B));
        });
        AddRow(table, "Background opacity", _opacity);

        _border.Text = "Draw a subtle outline";
        _border.AutoSize = true;
        // LoadValues treats the outline as on when the stored border colour has an alpha above
        // zero, so the two values written here must keep that test true for on and false for off.
        _border.CheckedChanged += (_, _) => Apply(s => s.BorderColor = _border.Checked ? "#40FFFFFF" : "#00000000");
        AddRow(table, string.Empty, _border);

        ConfigureNumeric(_cornerRadius, 0, 40, 0, 1);
        _cornerRadius.ValueChanged += (_, _) => Apply(s => s.CornerRadius = (int)_cornerRadius.Value);
        AddRow(table, "Corner radius", _cornerRadius);

        AddSection(table, "Placement");

        _display.DropDownStyle = ComboBoxStyle.DropDownList;
        _display.Width = 220;
        _display.Items.Add("Primary display");
        // Item 0 stands for the primary display, and screen i sits at item i + 1.
        for (var i = 0; i < Screen.AllScreens.Length; i++)
        {
            var screen = Screen.AllScreens[i];
            _display.Items.Add($"Display {i + 1} ({screen.Bounds.Width}x{screen.Bounds.Height})"
                + (screen.Primary ? " - primary" : string.Empty));
        }
        // Subtracts one to undo that shift, so "Primary display" stores -1 and "Display 1" stores
        // 0.
        _display.SelectedIndexChanged += (_, _) => Apply(s => s.DisplayIndex = _display.SelectedIndex - 1);
        AddRow(table, "Display", _display);

        _anchor.DropDownStyle = ComboBoxStyle.DropDownList;
        _anchor.Width = 220;
        _anchor.Items.AddRange(new object[] { "Top left", "Top centre", "Top right", "Middle left", "Centre", "Middle right", "Bottom left", "Bottom centre", "Bottom right" });
        // The item index is cast straight to OverlayAnchor, and LoadValues casts back the same
        // way, so the item order must follow the enum order.
        _anchor.SelectedIndexChanged += (_, _) => Apply(s => s.Anchor = (OverlayAnchor)_anchor.SelectedIndex);
        AddRow(table, "Position", _anchor);

        // From -4000 to 4000 in steps of 4 pixels; the vertical margin uses the same range.
        ConfigureNumeric(_offsetX, -4000, 4000, 0, 4);
        _offsetX.ValueChanged += (_, _) => Apply(s => s.OffsetX = (int)_offsetX.Value);
        AddRow(table, "Horizontal margin (px)", _offsetX);

        ConfigureNumeric(_offsetY, -4000, 4000, 0, 4);
        _offsetY.ValueChanged += (_, _) => Apply(s => s.OffsetY = (int)_offsetY.Value);
        AddRow(table, "Vertical margin (px)", _offsetY);

        AddSection(table, "Behaviour");

        _ignoreInjected.Text = "Ignore synthetic keys (macros, remote desktop)";
        _ignoreInjected.AutoSize = true;
        _ignoreInjected.CheckedChanged += (_, _) => Apply(s => s.IgnoreInjectedKeys = _ignoreInjected.Checked);
        AddRow(table, string.Empty, _ignoreInjected);

        _toggleHotkey.Text = "Pause / resume with Ctrl+Alt+K";
        _toggleHotkey.AutoSize = true;
        _toggleHotkey.CheckedChanged += (_, _) => Apply(s => s.EnableToggleHotkey = _toggleHotkey.Checked);
        AddRow(table, string.Empty, _toggleHotkey);

        _startWithWindows.Text = "Start with Windows";
        _startWithWindows.AutoSize = true;
        _startWithWindows.CheckedChanged += (_, _) => Apply(s => s.StartWithWindows = _startWithWindows.Checked);
        AddRow(table, string.Empty, _startWithWindows);

        // --- Buttons ---------------------------------------------------------

        var preview = new Button { Text = "Preview", Width = 90, Height = 28, FlatStyle = FlatStyle.System };
        // Preview only calls back; it changes no setting.
        preview.Click += (_, _) => _onPreview();

        var restore = new Button { Text = "Restore defaults", Width = 130, Height = 28, FlatStyle = FlatStyle.System };
        restore.Click += (_, _) =>
        {
            // Reset the live settings object so the matrix/chips/timing all pick up the defaults, keep the capture toggle state.
            _settings.CopyFrom(new AppSettings { CaptureEnabled = _settings.CaptureEnabled });
            // Suppressing handlers avoids one onChanged call per control, and a single
            // notification and preview follow after all controls show the defaults.
            _loading = true;
            LoadValues();
            _loading = false;
            _onChanged();
            _onPreview();
        };

        var ok = new Button { Text = "OK", Width = 90, Height = 28, DialogResult = DialogResult.OK, FlatStyle = FlatStyle.System };
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 28, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.System };
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 10, 0, 0),
        };
        // With right-to-left flow, OK, added first, sits at the far right, followed leftward by
        // Cancel, Restore defaults and Preview.
        buttons.Controls.AddRange(new Control[] { ok, cancel, restore, preview });

        // The option list can be taller than a small screen. Host it in a scrolling panel and size the
        // window to at most the display's working area, so the Preview/OK/Cancel row stays reachable on
        // every resolution.
        table.Dock = DockStyle.None;
        table.Location = Point.Empty;
        var scroller = new Panel { AutoScroll = true, Dock = DockStyle.Fill };
        scroller.Controls.Add(table);

        // Windows Forms docks later-added controls first, so the bottom button row claims its
        // height before the fill panel takes the space that remains.
        Controls.Add(scroller);
        Controls.Add(buttons);
        // Enter triggers OK and Esc triggers Cancel, and Cancel goes through the rollback in
        // FormClosing.
        AcceptButton = ok;
        CancelButton = cancel;

        var preferred = table.PreferredSize;
        // The limit is taken from the working area of the screen under the mouse pointer, which is
        // where the centred dialog is expected to appear.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        var buttonsHeight = buttons.PreferredSize.Height;
        var chrome = SystemInformation.CaptionHeight + SystemInformation.FixedFrameBorderSize.Height * 2 + Padding.Vertical;
        // For example, with a working area 1040 px high, 38 px of buttons and 57 px of chrome, the
        // table gets at most 945 px. On very short screens the floor of 320 px still applies.
        var maxContent = Math.Max(320, area.Height - buttonsHeight - chrome);
        var contentHeight = Math.Min(preferred.Height, maxContent);
        // A 1100 px table with a 945 px cap needs scrolling, so the width below makes room for the
        // vertical scrollbar.
        var needsScroll = contentHeight < preferred.Height;
        ClientSize = new Size(
            preferred.Width + Padding.Horizontal + (needsScroll ? SystemInformation.VerticalScrollBarWidth : 0),
            contentHeight + buttonsHeight + Padding.Vertical);

        // Cancel rolls back everything changed since the window opened.
        FormClosing += (_, _) =>
        {
            // Any close that ends with a Cancel result copies the snapshot into the live object
            // and notifies, so the overlay returns to its state at opening. OK keeps the changes,
            // since they are already applied.
            if (DialogResult == DialogResult.Cancel)
            {
                _settings.CopyFrom(_snapshot);
                _onChanged();
            }
        };
    }

    /// <summary>Colour swatch styling; the real colour is parked on the button's BackColor.</summary>
    private static void StyleSwatchButton(Button button)
    {
        // The background colour is set later by UpdateSwatches; turning off
        // UseVisualStyleBackColor lets that colour show on the flat button.
        button.Text = "Choose...";
        button.Width = 220;
        button.Height = 26;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = SystemColors.ControlDark;
        button.UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// Every numeric field gets the same 220 px width as the other inputs, so the second column
    /// lines up.
    /// </summary>
    private static void ConfigureNumeric(NumericUpDown box, decimal min, decimal max, int decimals, decimal step)
    {
        box.Minimum = min;
        box.Maximum = max;
        box.DecimalPlaces = decimals;
        box.Increment = step;
        box.Width = 220;
    }

    private void AddSection(TableLayoutPanel table, string title)
    {
        var label = new Label
        {
            Text = title,
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(0, table.RowCount == 0 ? 0 : 14, 0, 4),
        };
        // Sections and rows append at the current RowCount and then increment it, so the table
        // rows follow the order of the calls.
        table.Controls.Add(label, 0, table.RowCount);
        table.SetColumnSpan(label, 2);
        table.RowCount++;
    }

    private void AddRow(TableLayoutPanel table, string label, Control control)
    {
        var caption = new Label
        {
            Text = label,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 6, 12, 6),
        };
        // Both cells are anchored left, so the caption and control align across all rows.
        control.Margin = new Padding(0, 3, 0, 3);
        control.Anchor = AnchorStyles.Left;
        table.Controls.Add(caption, 0, table.RowCount);
        table.Controls.Add(control, 1, table.RowCount);
        table.RowCount++;
    }

    // ------------------------------------------------------------------ values

    private void LoadValues()
    {
        _mode.SelectedIndex = _settings.Mode == CaptureMode.ModifierCombosOnly ? 1 : 0;
        _specialInComboMode.Checked = _settings.IncludeSpecialKeysInComboMode;
        _specialInComboMode.Enabled = _mode.SelectedIndex == 1;
        _loneModifiers.Checked = _settings.ShowLoneModifiers;
        _groupRepeats.Checked = _settings.GroupRepeats;
        // NumericUpDown rejects values outside its range, so values are clamped first. A stored
        // MaxKeysShown of 20 shows as 12, but the setting stays 20 until the user edits this
        // field.
        _maxKeys.Value = Math.Clamp(_settings.MaxKeysShown, (int)_maxKeys.Minimum, (int)_maxKeys.Maximum);
        _fadeDelay.Value = ClampDecimal((decimal)_settings.FadeDelaySeconds, _fadeDelay);
        _fadeDuration.Value = ClampDecimal((decimal)_settings.FadeDurationSeconds, _fadeDuration);

        var fontIndex = _fontFamily.Items.IndexOf(_settings.FontFamily);
        // An unknown family falls back to Segoe UI, or to the first installed font if Segoe UI is
        // missing, because IndexOf returns -1 and Math.Max turns that into 0. Because _loading is
        // set, this fallback is not written back to the settings.
        _fontFamily.SelectedIndex = fontIndex >= 0 ? fontIndex : Math.Max(0, _fontFamily.Items.IndexOf("Segoe UI"));
        _fontSize.Value = ClampDecimal((decimal)_settings.FontSize, _fontSize);
        _bold.Checked = _settings.FontBold;
        // The stored background alpha, from 0 to 255, matches the slider range exactly.
        _opacity.Value = _settings.BackgroundColorValue.A;
        // The outline checkbox reflects only whether the stored border colour has any alpha, not
        // its exact value.
        _border.Checked = _settings.BorderColorValue.A > 0;
        _cornerRadius.Value = ClampDecimal(_settings.CornerRadius, _cornerRadius);

        // Shifts by one to match the list and clamps it, so a stored DisplayIndex of 3 with two
        // screens gives 4, which is clamped to item 2, "Display 2".
        _display.SelectedIndex = Math.Clamp(_settings.DisplayIndex + 1, 0, _display.Items.Count - 1);
        _anchor.SelectedIndex = (int)_settings.Anchor;
        _offsetX.Value = ClampDecimal(_settings.OffsetX, _offsetX);
        _offsetY.Value = ClampDecimal(_settings.OffsetY, _offsetY);

        _keepExcludedInCombos.Checked = _settings.KeepExcludedKeysInCombos;
        ReloadExclusions();
        _ignoreInjected.Checked = _settings.IgnoreInjectedKeys;
        _toggleHotkey.Checked = _settings.EnableToggleHotkey;
        _startWithWindows.Checked = _settings.StartWithWindows;

        // Colours have no input control of their own; only the swatch buttons show them.
        UpdateSwatches();
    }

    /// <summary>
    /// Keeps a loaded value inside the given box's own Minimum and Maximum.
    /// </summary>
    private static decimal ClampDecimal(decimal value, NumericUpDown box) =>
        Math.Clamp(value, box.Minimum, box.Maximum);

    // ------------------------------------------------------------------ excluded keys

    /// <summary>One entry in the excluded keys list.</summary>
    private sealed record ExcludedKey(Keys Key)
    {
        /// <summary>
        /// The list box displays entries through ToString, so each row shows the key's description
        /// while the record keeps the raw key for removal.
        /// </summary>
        public override string ToString() => KeyNames.Describe(Key);
    }

    /// <summary>Rebuilds the excluded keys list from the settings, sorted for readability.</summary>
    private void ReloadExclusions()
    {
        _excludedKeys.BeginUpdate();
        _excludedKeys.Items.Clear();
        // Sorted by description, ignoring case in the current culture, so list positions do not
        // match the stored order; removal therefore works by key, not by index.
        foreach (var key in _settings.ExcludedKeyValues.OrderBy(KeyNames.Describe, StringComparer.CurrentCultureIgnoreCase))
            _excludedKeys.Items.Add(new ExcludedKey(key));
        _excludedKeys.EndUpdate();

        // The rebuilt list starts with no selection, and this keeps Remove in step with it.
        _removeExclusion.Enabled = _excludedKeys.SelectedItems.Count > 0;
    }

    /// <summary>Records a keystroke as excluded, then reflects the change in the list and the overlay.</summary>
    private void AddExclusion()
    {
        // Nothing changes unless the capture dialog returns OK.
        using var capture = new KeyCaptureDialog();
        if (capture.ShowDialog(this) != DialogResult.OK)
            return;

        // Builds a new list from the current keys plus the captured one and hands it to
        // SetExcludedKeys; this code does not check for a key that is already listed.
        var keys = _settings.ExcludedKeyValues.ToList();
        keys.Add(capture.CapturedKey);
        CommitExclusions(keys);
    }

    /// <summary>Removes every selected key from the exclusion list.</summary>
    private void RemoveSelectedExclusions()
    {
        // Several entries can be selected at once, so all their keys are gathered into a set; an
        // empty selection returns without committing.
        var doomed = _excludedKeys.SelectedItems.Cast<ExcludedKey>().Select(e => e.Key).ToHashSet();
        if (doomed.Count == 0)
            return;

        // Keeps every stored key that is not selected and commits the rest as the new list.
        CommitExclusions(_settings.ExcludedKeyValues.Where(k => !doomed.Contains(k)));
    }

    private void CommitExclusions(IEnumerable<Keys> keys)
    {
        // This path bypasses Apply, so it checks _loading itself before notifying. It skips the
        // swatch refresh because no colour changes.
        _settings.SetExcludedKeys(keys);
        ReloadExclusions();
        if (!_loading)
            _onChanged();
    }

    /// <summary>
    /// The single path for control edits: it does nothing while loading, then changes the settings,
    /// updates the swatches and notifies, in that order.
    /// </summary>
    private void Apply(Action<AppSettings> mutate)
    {
        if (_loading)
            return;
        mutate(_settings);
        UpdateSwatches();
        _onChanged();
    }

    private void UpdateSwatches()
    {
        // Swatches are always shown opaque, so a translucent background still shows its true hue
        // on the button.
        _textColor.BackColor = Color.FromArgb(255, _settings.TextColorValue);
        _textColor.ForeColor = Contrast(_textColor.BackColor);
        _backColor.BackColor = Color.FromArgb(255, _settings.BackgroundColorValue);
        _backColor.ForeColor = Contrast(_backColor.BackColor);
    }

    /// <summary>
    /// Weighted brightness decides the label colour: white gives 255, which is above 150, so the
    /// label is black; pure blue gives about 29, so the label is white.
    /// </summary>
    private static Color Contrast(Color c) =>
        c.R * 0.299 + c.G * 0.587 + c.B * 0.114 > 150 ? Color.Black : Color.White;

    private void PickColor(Color current, Action<Color> assign)
    {
        // The dialog opens on an opaque copy of the current colour, and any alpha is handled by
        // the caller's assign action.
        using var dialog = new ColorDialog
        {
            Color = Color.FromArgb(255, current),
            FullOpen = true,
            AnyColor = true,
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // The assign actions go through Apply, which already notifies onChanged, so only the
            // preview is added here, and only when the user confirms.
            assign(dialog.Color);
            _onPreview();
        }
    }
}
