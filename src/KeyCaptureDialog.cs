namespace KeystrokeVisualizer.UI;

/// <summary>Takes the next key pressed, without modifiers, and closes with OK; Cancel takes nothing.</summary>
public sealed class KeyCaptureDialog : Form
{
    public Keys CapturedKey { get; private set; }

    public KeyCaptureDialog()
    {
        Text = "Add key";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(300, 100);

        var prompt = new Label
        {
            Text = "Press the key to exclude...",
            AutoSize = true,
            Location = new Point(14, 14),
        };
        // Keys pressed never reach the button, so it closes only when clicked.
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 28, Location = new Point(196, 60), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.System };
        Controls.Add(prompt);
        Controls.Add(cancel);
    }

    /// <summary>
    /// Sees every key before the dialog does, so Esc, Tab, Enter and the arrows are taken as keys
    /// rather than closing the dialog or moving the focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        CapturedKey = keyData & Keys.KeyCode;
        DialogResult = DialogResult.OK;
        return true;
    }
}
