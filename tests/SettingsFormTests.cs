/*
 * Opens the real settings dialog on an AppSettings, reaches its controls by private field name or
 * button text, and counts change and preview callbacks. xUnit builds a fresh instance for each
 * test, and with parallelization disabled only one form is open at a time. The modal tests make
 * their edits in the Shown handler, because ShowDialog returns only after the form closes.
 */
using System.Reflection;
using KeystrokeVisualizer.Config;
using KeystrokeVisualizer.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeystrokeVisualizer.Tests;

/// <summary>Drives the real dialog on a real AppSettings, counting the callbacks as a caller would.</summary>
public sealed class SettingsFormTests : IDisposable
{
    private readonly AppSettings _settings = new();
    private int _changed;
    private int _previews;
    private SettingsForm _form;

    /// <summary>
    /// Tests that never open a form leave _form null.
    /// </summary>
    public void Dispose() => _form?.Dispose();

    private void Open()
    {
        _form = new SettingsForm(_settings, () => _changed++, () => _previews++);
        _form.Show();
    }

    /// <summary>
    /// GetField returns null for a renamed field, so the lookup then throws NullReferenceException
    /// instead of returning a default.
    /// </summary>
    private T Control<T>(string field) =>
        (T)typeof(SettingsForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);

    private Button Button(string text) => Descendants(_form).OfType<Button>().Single(b => b.Text == text);

    /// <summary>
    /// Walks the control tree depth first, each child before its own descendants, so buttons inside
    /// panels are found too.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));

    /// <summary>
    /// Snapshots the writable settings in GetProperties order, so two snapshots compare setting by
    /// setting.
    /// </summary>
    private static object[] Values(AppSettings settings) =>
        typeof(AppSettings).GetProperties().Where(p => p.CanWrite).Select(p => p.GetValue(settings)).ToArray();

    [Fact]
    public void OpeningShowsTheSettingsClampedWithoutNotifying()
    {
        _settings.MaxKeysShown = 20;
        _settings.Anchor = OverlayAnchor.TopRight;
        _settings.GroupRepeats = false;
        Open();

        // The spin box shows 20 capped at 12 while the setting stays 20, and loading the values
        // fires no change callback.
        Assert.Equal(12, Control<NumericUpDown>("_maxKeys").Value);
        Assert.Equal(20, _settings.MaxKeysShown);
        Assert.Equal(2, Control<ComboBox>("_anchor").SelectedIndex);
        Assert.False(Control<CheckBox>("_groupRepeats").Checked);
        Assert.Equal(0, _changed);
    }

    [Fact]
    public void AnEditChangesItsSettingAndNotifiesOnce()
    {
        Open();
        var mode = Control<ComboBox>("_mode");
        var special = Control<CheckBox>("_specialInComboMode");

        // Index 1 is ModifierCombosOnly, and the special-keys check box is enabled in that mode
        // but not in EveryKey.
        mode.SelectedIndex = 1;
        Assert.Equal(CaptureMode.ModifierCombosOnly, _settings.Mode);
        Assert.Equal(1, _changed);
        Assert.True(special.Enabled);

        mode.SelectedIndex = 0;
        Assert.False(special.Enabled);
    }

    [Fact]
    public void OpacityAndOutlineWriteAlphaAndTheSwatchIsOpaque()
    {
        Open();
        var before = _settings.BackgroundColorValue;

        // The value 64 becomes the background's alpha with its RGB kept, while the swatch shows
        // the same RGB at alpha 255.
        Control<TrackBar>("_opacity").Value = 64;
        Assert.Equal(64, _settings.BackgroundColorValue.A);
        Assert.Equal(Color.FromArgb(64, before).ToArgb(), _settings.BackgroundColorValue.ToArgb());
        Assert.Equal(Color.FromArgb(255, before).ToArgb(), Control<Button>("_backColor").BackColor.ToArgb());

        var border = Control<CheckBox>("_border");
        // Unchecking the outline sets the border alpha to 0, and checking it again gives a visible
        // alpha.
        border.Checked = false;
        Assert.Equal(0, _settings.BorderColorValue.A);
        border.Checked = true;
        Assert.True(_settings.BorderColorValue.A > 0);
    }

    [Fact]
    public void ExcludedKeysAreSortedByNameAndRemoveTakesOutTheSelected()
    {
        _settings.SetExcludedKeys(new[] { Keys.Tab, Keys.D1, Keys.Return });
        Open();
        var list = Control<ListBox>("_excludedKeys");
        // Items are ordered by their KeyNames text, so Return, shown as Enter, sorts between 1 and
        // Tab.
        Assert.Equal(new[] { "1", "Enter", "Tab" }, list.Items.Cast<object>().Select(i => i.ToString()));

        list.SetSelected(0, true);
        list.SetSelected(2, true);
        // Removing the two selected keys leaves Return and raises one change notification, not one
        // per key.
        Control<Button>("_removeExclusion").PerformClick();

        Assert.Equal(new[] { Keys.Return }, _settings.ExcludedKeyValues.ToArray());
        Assert.Equal(1, _changed);
    }

    [Fact]
    public void KeyCaptureDialogTakesTheKeyPressedAndClosesWithOk()
    {
        using var dialog = new KeyCaptureDialog();
        var processCmdKey = typeof(KeyCaptureDialog).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance);
        dialog.Shown += (_, _) =>
        {
            // keyData carries Shift, and masking with Keys.KeyCode leaves Escape; here Escape
            // closes the dialog with OK instead of cancelling it.
            processCmdKey.Invoke(dialog, new object[] { Message.Create(dialog.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero), Keys.Escape | Keys.Shift });
            // Ends the dialog should the key not have closed it, so the test fails rather than waits.
            dialog.Close();
        };

        Assert.Equal(DialogResult.OK, dialog.ShowDialog());
        Assert.Equal(Keys.Escape, dialog.CapturedKey);
    }

    [Fact]
    public void PreviewCallsBackAndChangesNothing()
    {
        Open();
        var before = Values(_settings);

        Button("Preview").PerformClick();

        Assert.Equal(1, _previews);
        Assert.Equal(0, _changed);
        Assert.Equal(before, Values(_settings));
    }

    [Fact]
    public void RestoreDefaultsKeepsCaptureEnabledAndNotifiesOnce()
    {
        _settings.MaxKeysShown = 3;
        _settings.CaptureEnabled = false;
        _settings.SetExcludedKeys(new[] { Keys.Tab });
        Open();

        Button("Restore defaults").PerformClick();

        // Defaults come back except CaptureEnabled, which keeps its false, with one change
        // callback and one preview callback.
        Assert.Equal(Values(new AppSettings { CaptureEnabled = false }), Values(_settings));
        Assert.Equal(new AppSettings().MaxKeysShown, Control<NumericUpDown>("_maxKeys").Value);
        Assert.Equal(1, _changed);
        Assert.Equal(1, _previews);
    }

    /// <summary>Opens the dialog modally, changes a number and removes the one excluded key, then closes with the button.</summary>
    private DialogResult EditThenClose(string button)
    {
        _settings.SetExcludedKeys(new[] { Keys.Tab });
        _form = new SettingsForm(_settings, () => _changed++, () => _previews++);
        _form.Shown += (_, _) =>
        {
            Control<NumericUpDown>("_maxKeys").Value = 9;
            Control<ListBox>("_excludedKeys").SetSelected(0, true);
            Control<Button>("_removeExclusion").PerformClick();
            Button(button).PerformClick();
        };
        return _form.ShowDialog();
    }

    [Fact]
    public void CancelPutsBackTheSettingsItOpenedWith()
    {
        // Matches what EditThenClose sets before opening: the defaults with Tab excluded.
        var opened = Values(new AppSettings { ExcludedKeys = { "Tab" } });

        Assert.Equal(DialogResult.Cancel, EditThenClose("Cancel"));
        Assert.Equal(opened, Values(_settings));
        // Two callbacks come from the edit and the removal, and a third from Cancel putting back
        // the settings the dialog opened with.
        Assert.Equal(3, _changed);
    }

    [Fact]
    public void OkKeepsTheChanges()
    {
        Assert.Equal(DialogResult.OK, EditThenClose("OK"));
        Assert.Equal(9, _settings.MaxKeysShown);
        Assert.Empty(_settings.ExcludedKeys);
        // One callback for the number and one for the removal.
        Assert.Equal(2, _changed);
    }
}
