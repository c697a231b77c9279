/*
 * Runs a dialog for editing one memo's text. The constructor builds a header (save button, title,
 * a row of edit buttons) above a multiline editor, then hooks the form events. Each edit button
 * rewrites editorBox.Text directly and resets the caret. Save closes with DialogResult.OK so the
 * caller can read EditedText. Window bounds are restored once on Load from stored state and saved
 * again after moves, resize ends and closing. On the first activation a short timer clicks the
 * voice button, which moves the caret to the end and sends a Windows+H key press.
 */
using System.Runtime.InteropServices;

namespace RenriRa;

internal sealed class MemoEditForm : Form
{
    private static readonly Color HeaderColor = Color.White;
    private static readonly Color HeaderBorderColor = ColorTranslator.FromHtml("#D9DEE7");
    private static readonly Color ButtonColor = Color.White;
    private static readonly Color ButtonBorderColor = ColorTranslator.FromHtml("#C9D1DB");
    private static readonly Color ButtonHoverColor = ColorTranslator.FromHtml("#F4F6F9");
    private static readonly Color ButtonDownColor = ColorTranslator.FromHtml("#E9EDF3");
    private static readonly Color SaveTextColor = ColorTranslator.FromHtml("#2E6BFF");
    private static readonly Color BodyBorderColor = ColorTranslator.FromHtml("#D7DCE5");
    /// <summary>
    /// The buttons that may be hidden when the header is too narrow. They are listed in display
    /// order and hidden from the end (copy first, mic last).
    /// </summary>
    private readonly Button[] shrinkingButtons;
    /// <summary>
    /// Once-only guard, because Load must apply saved bounds a single time.
    /// </summary>
    private bool hasAppliedWindowState;
    /// <summary>
    /// Once-only guard, because Activated fires on every activation but voice typing should start
    /// automatically only on the first.
    /// </summary>
    private bool hasAutoStartedVoiceTyping;
    private const byte VkLwin = 0x5B;
    private const byte VkH = 0x48;
    private const uint KeyeventfKeyup = 0x0002;
    /// <summary>
    /// Injects synthetic key events into the input stream. TriggerWindowsVoiceTyping uses it to
    /// press and release Windows+H while the editor has focus.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

    public MemoEditForm(int itemIndex, string text, bool isNewItem, string windowTitle = "Memo Edit", string headerTitle = "")
    {
        ItemIndex = itemIndex;
        IsNewItem = isNewItem;

        Text = string.IsNullOrWhiteSpace(windowTitle) ? "Memo Edit" : windowTitle;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        ShowIcon = false;
        MinimizeBox = false;
        MaximizeBox = false;
        MinimumSize = Size.Empty;
        ClientSize = new Size(560, 360);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        // Field initializers run before the constructor body, so this array holds the same button
        // instances that BuildLayout configures and adds to the header.
        shrinkingButtons = [micButton, trashButton, backspaceButton, periodButton, pasteButton, copyButton];

        // A null memo text becomes an empty string, so the editor and EditedText never see null.
        BuildLayout(itemIndex, text ?? string.Empty, isNewItem, headerTitle);
        WireEvents();

        // Bounds are applied on Load rather than in the constructor so that Owner is known when
        // centering. StartPosition is Manual so Windows does not override them.
        Load += (_, _) => ApplyWindowState();
        Shown += (_, _) => PlaceCaretAtEnd();
        Activated += (_, _) => BeginAutoStartVoiceTyping();
        Move += (_, _) => SaveWindowState();
        ResizeEnd += (_, _) => SaveWindowState();
        SizeChanged += (_, _) => UpdateHeaderButtonsVisibility();
        FormClosing += (_, _) => SaveWindowState();
        // The editor is multiline with AcceptsReturn, so Enter typed in it inserts a line break
        // instead of triggering this button.
        AcceptButton = saveButton;
    }

    public int ItemIndex { get; }
    public bool IsNewItem { get; }
    /// <summary>
    /// Read by the caller after the dialog closes. It is only meaningful as a result when Save
    /// produced DialogResult.OK.
    /// </summary>
    public string EditedText => editorBox.Text ?? string.Empty;

    private readonly ToolTip buttonToolTip = new();
    private readonly Panel headerPanel = new();
    private readonly Label titleLabel = new();
    private readonly FlowLayoutPanel headerActions = new();
    private readonly Button saveButton = new();
    private readonly Button micButton = new();
    private readonly Button trashButton = new();
    private readonly Button backspaceButton = new();
    private readonly Button periodButton = new();
    private readonly Button pasteButton = new();
    private readonly Button copyButton = new();
    private readonly TextBox editorBox = new();
    /// <summary>
    /// Holds the editor text as it was just before the most recent Clear all.
    /// </summary>
    private string lastClearedText = string.Empty;

    private void BuildLayout(int itemIndex, string text, bool isNewItem, string headerTitle)
    {
        SuspendLayout();

        headerPanel.Dock = DockStyle.Top;
        headerPanel.Height = 48;
        headerPanel.Padding = new Padding(14, 8, 14, 8);
        headerPanel.BackColor = HeaderColor;
        // Draws a one-pixel separator along the bottom edge of the header, at Height - 1 so it
        // stays inside the panel.
        headerPanel.Paint += (_, e) =>
        {
            using var pen = new Pen(HeaderBorderColor);
            e.Graphics.DrawLine(pen, 0, headerPanel.Height - 1, headerPanel.Width, headerPanel.Height - 1);
        };

        ConfigureSaveButton(saveButton, "Save", 78);
        saveButton.Dock = DockStyle.Left;
        saveButton.Margin = new Padding(0);

        titleLabel.Dock = DockStyle.Fill;
        titleLabel.ForeColor = Color.Black;
        titleLabel.TextAlign = ContentAlignment.MiddleLeft;
        titleLabel.AutoEllipsis = true;
        titleLabel.Padding = new Padding(0);
        titleLabel.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point);
        titleLabel.Text = headerTitle ?? string.Empty;

        headerActions.Dock = DockStyle.Right;
        headerActions.AutoSize = true;
        headerActions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        headerActions.WrapContents = false;
        headerActions.FlowDirection = FlowDirection.LeftToRight;
        headerActions.Margin = new Padding(0);
        headerActions.Padding = new Padding(0);
        headerActions.BackColor = Color.Transparent;

        ConfigureIconButton(micButton, "🎤", 38, "Voice");
        ConfigureIconButton(trashButton, "🗑", 38, "Clear all");
        ConfigureIconButton(backspaceButton, "⌫", 38, "Backspace");
        ConfigureIconButton(periodButton, "。", 38, "Period");
        ConfigureTextButton(pasteButton, "Paste", 64);
        ConfigureTextButton(copyButton, "Copy", 60);

        headerActions.Controls.Add(micButton);
        headerActions.Controls.Add(trashButton);
        headerActions.Controls.Add(backspaceButton);
        headerActions.Controls.Add(periodButton);
        headerActions.Controls.Add(pasteButton);
        headerActions.Controls.Add(copyButton);

        // WinForms docks controls in reverse order of addition. The save button (Left) and the
        // action row (Right) are therefore placed first, and the Fill title takes only the space
        // left between them.
        headerPanel.Controls.Add(titleLabel);
        headerPanel.Controls.Add(headerActions);
        headerPanel.Controls.Add(saveButton);

        var bodyPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(14),
            BackColor = Color.White
        };

        // Its one-pixel padding, coloured BodyBorderColor, shows through as a thin frame around
        // the white textPanel.
        var borderPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(1),
            BackColor = BodyBorderColor
        };

        var textPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            BackColor = Color.White
        };

        editorBox.Dock = DockStyle.Fill;
        editorBox.Multiline = true;
        editorBox.AcceptsReturn = true;
        editorBox.AcceptsTab = true;
        editorBox.ScrollBars = ScrollBars.Both;
        // Lines are not wrapped, so long lines scroll horizontally with the scroll bars enabled
        // above.
        editorBox.WordWrap = false;
        editorBox.BorderStyle = BorderStyle.None;
        editorBox.BackColor = Color.White;
        editorBox.ForeColor = Color.Black;
        editorBox.Font = new Font("Yu Gothic UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
        editorBox.Margin = new Padding(0);
        editorBox.Text = text;
        textPanel.Controls.Add(editorBox);
        borderPanel.Controls.Add(textPanel);
        bodyPanel.Controls.Add(borderPanel);

        Controls.Add(bodyPanel);
        // Added after bodyPanel so the Top header docks first and the Fill body takes the
        // remaining height.
        Controls.Add(headerPanel);

        ResumeLayout();
        // Does nothing until the window handle exists. Later SizeChanged events run it again with
        // real widths.
        UpdateHeaderButtonsVisibility();
    }

    private void WireEvents()
    {
        // Save only sets the result and closes. FormClosing then stores the window bounds.
        saveButton.Click += (_, _) =>
        {
            DialogResult = DialogResult.OK;
            Close();
        };

        // Replaces the selection with clipboard text, or inserts it at the caret. For example,
        // "hello" with "ell" selected and "XY" pasted becomes "hXYo" with the caret at 3.
        // Clipboard errors are swallowed and the text stays as it was.
        pasteButton.Click += (_, _) =>
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    var inserted = Clipboard.GetText();
                    var selectionStart = editorBox.SelectionStart;
                    var selectionLength = editorBox.SelectionLength;
                    var currentText = editorBox.Text;
                    editorBox.Text = currentText.Remove(selectionStart, selectionLength).Insert(selectionStart, inserted);
                    editorBox.SelectionStart = selectionStart + inserted.Length;
                    editorBox.SelectionLength = 0;
                    editorBox.Focus();
                }
            }
            catch
            {
            }
        };

        copyButton.Click += (_, _) =>
        {
            try
            {
                // Copies the whole editor text, not just the selection. A failure to reach the
                // clipboard is ignored.
                Clipboard.SetText(editorBox.Text ?? string.Empty);
            }
            catch
            {
            }
        };

        trashButton.Click += (_, _) =>
        {
            // The old text is saved before clearing; focus returns to the editor so typing can
            // continue.
            lastClearedText = editorBox.Text;
            editorBox.Clear();
            editorBox.Focus();
        };

        backspaceButton.Click += (_, _) =>
        {
            var selectionStart = editorBox.SelectionStart;
            var selectionLength = editorBox.SelectionLength;
            // A selection is deleted as a whole. Otherwise one character before the caret is
            // removed, or a whole CRLF line break. With the caret at position 0 and no selection,
            // nothing changes.
            if (selectionLength > 0)
            {
                editorBox.Text = editorBox.Text.Remove(selectionStart, selectionLength);
                editorBox.SelectionStart = selectionStart;
            }
            else if (selectionStart > 0)
            {
                // Example: in "ab\r\nc" with the caret at 4, the two characters before it are
                // "\r\n". Both are removed and the caret moves to 2, so a line break disappears in
                // one press instead of leaving a lone "\r".
                var length = selectionStart > 1 && editorBox.Text.Substring(selectionStart - 2, 2) == "\r\n" ? 2 : 1;
                editorBox.Text = editorBox.Text.Remove(selectionStart - length, length);
                editorBox.SelectionStart = selectionStart - length;
            }

            editorBox.SelectionLength = 0;
            editorBox.Focus();
        };

        periodButton.Click += (_, _) =>
        {
            var selectionStart = editorBox.SelectionStart;
            var selectionLength = editorBox.SelectionLength;
            var currentText = editorBox.Text;
            // Inserts the ideographic full stop in place of any selection. The caret moves one
            // past it because the inserted string is a single character.
            editorBox.Text = currentText.Remove(selectionStart, selectionLength).Insert(selectionStart, "。");
            editorBox.SelectionStart = selectionStart + 1;
            editorBox.SelectionLength = 0;
            editorBox.Focus();
        };

        micButton.Click += (_, _) =>
        {
            // Deferred with BeginInvoke so the key events are sent after the click has been fully
            // processed. Before sending, the caret is moved to the end and the form is activated
            // so dictated text lands at the end of the editor.
            BeginInvoke(new Action(() =>
            {
                try
                {
                    editorBox.Focus();
                    editorBox.SelectionLength = 0;
                    editorBox.SelectionStart = editorBox.TextLength;
                    Activate();
                    TriggerWindowsVoiceTyping();
                }
                catch
                {
                }
            }));
        };
    }

    private void ApplyWindowState()
    {
        if (hasAppliedWindowState)
        {
            return;
        }

        hasAppliedWindowState = true;
        // With no stored state file, the dialog is centered using its current size instead of
        // loading saved bounds.
        if (!File.Exists(AppPaths.MemoEditWindowFile))
        {
            CenterToOwnerWithCurrentSize();
            return;
        }

        var state = AppStorage.LoadMemoEditWindowState();
        // Saved bounds are passed through EnsureVisible so a window last placed on a now-missing
        // monitor is brought back on screen.
        Bounds = EnsureVisible(new Rectangle(state.X, state.Y, state.Width, state.Height));
    }

    private void CenterToOwnerWithCurrentSize()
    {
        var screen = Owner != null
            ? Screen.FromControl(Owner).WorkingArea
            : Screen.FromControl(this).WorkingArea;
        var width = Width;
        var height = Height;
        // Math.Max keeps the left and top edges inside the working area when the window is larger
        // than it. Example: a 1920×1040 area at 0,0 and a 576×399 window give x = 672 and y = 320.
        var x = screen.Left + Math.Max(0, (screen.Width - width) / 2);
        var y = screen.Top + Math.Max(0, (screen.Height - height) / 2);
        Bounds = new Rectangle(x, y, width, height);
    }

    private Rectangle EnsureVisible(Rectangle bounds)
    {
        // Any overlap with any screen's working area is enough to keep the bounds unchanged.
        foreach (var screen in Screen.AllScreens)
        {
            if (screen.WorkingArea.IntersectsWith(bounds))
            {
                return bounds;
            }
        }

        var workingArea = Owner != null
            ? Screen.FromControl(Owner).WorkingArea
            : Screen.FromControl(this).WorkingArea;
        // The size is capped at the working area, which is treated as at least 240×180, and then
        // centered. Example: saved 800×600 with a 1920×1040 area gives 800×600 at (560, 220).
        var width = Math.Min(bounds.Width, Math.Max(240, workingArea.Width));
        var height = Math.Min(bounds.Height, Math.Max(180, workingArea.Height));
        var x = workingArea.Left + Math.Max(0, (workingArea.Width - width) / 2);
        var y = workingArea.Top + Math.Max(0, (workingArea.Height - height) / 2);
        return new Rectangle(x, y, width, height);
    }

    private void SaveWindowState()
    {
        // Skips saving before the handle exists and while minimized, so a minimized position is
        // never stored.
        if (!IsHandleCreated || WindowState == FormWindowState.Minimized)
        {
            return;
        }

        // When maximized, RestoreBounds is saved so the next open uses the normal size rather than
        // the full screen.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        AppStorage.SaveMemoEditWindowState(new FloatingWindowState
        {
            X = bounds.X,
            Y = bounds.Y,
            Width = bounds.Width,
            Height = bounds.Height
        });
    }

    private void UpdateHeaderButtonsVisibility()
    {
        if (!IsHandleCreated)
        {
            return;
        }

        // Every button is shown first, then trimmed, so a window that grows again gets its hidden
        // buttons back.
        foreach (var button in shrinkingButtons)
        {
            button.Visible = true;
        }

        // Reserved space is the header padding (14 + 14), the 78-pixel save button and 16 spare
        // pixels, giving 122 in all. The six buttons need 324 including their 8-pixel right
        // margins.
        var reservedWidth = headerPanel.Padding.Left + headerPanel.Padding.Right + saveButton.Width + 16;
        var availableWidth = Math.Max(0, headerPanel.ClientSize.Width - reservedWidth);
        var requiredWidth = 0;
        foreach (var button in shrinkingButtons)
        {
            requiredWidth += button.Width + button.Margin.Right;
        }

        // Hides buttons from the end until the rest fit. Example: a 400-pixel header leaves 278
        // available; hiding Copy (60 + 8) drops the need to 256, so only Copy is hidden.
        for (var i = shrinkingButtons.Length - 1; i >= 0 && requiredWidth > availableWidth; i--)
        {
            var button = shrinkingButtons[i];
            requiredWidth -= button.Width + button.Margin.Right;
            button.Visible = false;
        }
    }

    private void ConfigureSaveButton(Button button, string text, int width)
    {
        ConfigureBaseButton(button, width);
        button.Text = text;
        button.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold, GraphicsUnit.Point);
        button.ForeColor = SaveTextColor;
    }

    private void ConfigureTextButton(Button button, string text, int width)
    {
        ConfigureBaseButton(button, width);
        button.Text = text;
        button.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point);
    }

    private void ConfigureIconButton(Button button, string text, int width, string toolTipText)
    {
        ConfigureBaseButton(button, width);
        button.Text = text;
        button.Font = new Font("Segoe UI Emoji", 10F, FontStyle.Regular, GraphicsUnit.Point);
        buttonToolTip.SetToolTip(button, toolTipText);
    }

    /// <summary>
    /// Shared look for every header button: 30 pixels high and flat with a thin border. The 8-pixel
    /// right margin is also counted in the width checks in UpdateHeaderButtonsVisibility.
    /// </summary>
    private static void ConfigureBaseButton(Button button, int width)
    {
        button.Width = width;
        button.Height = 30;
        button.Margin = new Padding(0, 0, 8, 0);
        button.Padding = new Padding(0);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = ButtonBorderColor;
        button.FlatAppearance.MouseDownBackColor = ButtonDownColor;
        button.FlatAppearance.MouseOverBackColor = ButtonHoverColor;
        button.BackColor = ButtonColor;
        button.ForeColor = Color.Black;
        // Buttons are left out of the tab order, so Tab stays with the editor, which accepts tabs
        // itself.
        button.TabStop = false;
        button.UseVisualStyleBackColor = false;
        button.TextAlign = ContentAlignment.MiddleCenter;
    }

    private static void TriggerWindowsVoiceTyping()
    {
        // Presses Windows, presses and releases H, then releases Windows, in that order so the
        // system sees the Windows+H chord.
        keybd_event(VkLwin, 0, 0, 0);
        keybd_event(VkH, 0, 0, 0);
        keybd_event(VkH, 0, KeyeventfKeyup, 0);
        keybd_event(VkLwin, 0, KeyeventfKeyup, 0);
    }

    private void BeginAutoStartVoiceTyping()
    {
        if (hasAutoStartedVoiceTyping)
        {
            return;
        }

        hasAutoStartedVoiceTyping = true;
        // A one-shot delay of 120 ms. The timer stops and disposes itself on its first tick, so it
        // fires only once.
        var autoStartTimer = new System.Windows.Forms.Timer { Interval = 120 };
        autoStartTimer.Tick += (_, _) =>
        {
            autoStartTimer.Stop();
            autoStartTimer.Dispose();
            try
            {
                // The form may have been closed or hidden during the delay. In that case nothing
                // is done, and any exception from the click is swallowed.
                if (!IsDisposed && IsHandleCreated && Visible && micButton.Enabled)
                {
                    Activate();
                    editorBox.Focus();
                    editorBox.SelectionLength = 0;
                    editorBox.SelectionStart = editorBox.TextLength;
                    micButton.PerformClick();
                }
            }
            catch
            {
            }
        };
        autoStartTimer.Start();
    }

    private void PlaceCaretAtEnd()
    {
        // Runs on Shown so the editor opens focused with the caret after the last character and
        // scrolled into view.
        editorBox.Focus();
        editorBox.SelectionStart = editorBox.TextLength;
        editorBox.SelectionLength = 0;
        editorBox.ScrollToCaret();
    }
}
