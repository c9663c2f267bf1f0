/*
 * Shows a borderless activation dialog. It displays the machine hardware ID obtained from
 * LicensingService, collects a license key and an optional name, and passes both to
 * LicensingService.Instance.ActivateMachine when the activate button is clicked. The outcome
 * reaches the caller through DialogResult: OK is set shortly after a successful activation, and
 * Cancel is set by the close and cancel buttons. All feedback goes through one status label, which
 * SetStatus recolors. Rows are placed by hand using a running y offset inside the body panel.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ARES.WinForms.Controls;
using ARES.Core.Services;

namespace ARES.WinForms
{
    public sealed class ActivationForm : Form
    {
        /// <summary>
        /// Sent together with HTCAPTION, this message makes Windows treat a mouse press as a press
        /// on the title bar, so the captionless window can be dragged.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private static readonly IntPtr HTCAPTION = new IntPtr(0x2);

        /// <summary>
        /// The control under the cursor holds mouse capture after MouseDown. Releasing it first
        /// lets the window manager take over the move that the following SendMessage starts.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private readonly TextBox _txtHwid;
        private readonly TextBox _txtKey;
        private readonly TextBox _txtName;
        /// <summary>
        /// This is the only feedback surface. The constructor gives it the neutral amber state, and
        /// after that only SetStatus changes its text and colors.
        /// </summary>
        private readonly Label _lblStatus;
        private readonly Button _btnCopyHwid;
        /// <summary>
        /// Disabled while activation runs. It is re-enabled only on failure, so after a success it
        /// stays disabled until the form closes.
        /// </summary>
        private readonly Button _btnActivate;
        private readonly Button _btnCancel;

        public ActivationForm()
        {
            // With no border there is no system caption. The title panel below therefore supplies
            // dragging and a close button, and the Paint handler draws the outline.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(620, 440);
            BackColor = ThemeHelper.AppBackground;
            ForeColor = ThemeHelper.TextPrimary;
            ShowInTaskbar = true;
            DoubleBuffered = true;

            // Draws to Width - 1 and Height - 1 because a 1-pixel pen rectangle covers width + 1
            // pixels. For the 620x440 form the outline spans x 0..619 and y 0..439.
            Paint += (s, e) =>
            {
                using (var pen = new Pen(ThemeHelper.BorderSubtle, 1f))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };

            // --- TITLE BAR ---
            var pnlTitle = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = Color.FromArgb(20, 20, 20),
                Padding = new Padding(12, 0, 8, 0)
            };
            // Only left presses start a drag. The same handler is also attached to the title
            // label, which covers most of the panel and would otherwise swallow those presses.
            pnlTitle.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
                }
            };
            // Draws a one-pixel separator on the panel's last row (y = 43 for the 44-pixel height)
            // to divide the title from the body.
            pnlTitle.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(36, 36, 36), 1f))
                    e.Graphics.DrawLine(pen, 0, pnlTitle.Height - 1, pnlTitle.Width, pnlTitle.Height - 1);
            };

            var lblTitle = new Label
            {
                Text = "ARES // LICENSE ACTIVATION & HARDWARE BINDING",
                UseMnemonic = false,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = ThemeHelper.TextPrimary,
                AutoSize = false,
                Dock = DockStyle.Left,
                Width = 460,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Repeats the panel's drag handler so that pressing on the title text also moves the
            // window.
            lblTitle.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
                }
            };

            var btnClose = new Button
            {
                Text = "\u2715",
                Dock = DockStyle.Right,
                Width = 36,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(160, 160, 160),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(180, 40, 40);
            // Sets Cancel before closing, matching the cancel button, so the caller sees the same
            // result from either.
            btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            pnlTitle.Controls.Add(lblTitle);
            pnlTitle.Controls.Add(btnClose);

            // --- CONTENT AREA ---
            var pnlBody = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 12, 24, 16),
                BackColor = Color.Transparent
            };

            // y is the top of the next row in pnlBody coordinates. Each block adds its height plus
            // a gap: description 8, HWID heading 36, HWID box 56, key heading 94, key box 114,
            // name heading 154, name box 174, status 212, buttons 254, footer 300. The x position
            // is fixed at 24 because Padding does not move absolutely located controls.
            int y = 8;
            var lblDesc = new Label
            {
                Text = "Ring-0 Latency Engine Cryptographic Hardware Verification",
                Font = new Font("Segoe UI", 8.2F, FontStyle.Regular),
                ForeColor = Color.FromArgb(130, 130, 130),
                Location = new Point(24, y),
                Size = new Size(572, 18)
            };
            pnlBody.Controls.Add(lblDesc);
            y += 28;

            var lblHwidHead = new Label
            {
                Text = "MACHINE HWID (TIED TO YOUR MOTHERBOARD & CPU):",
                UseMnemonic = false,
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(160, 160, 160),
                Location = new Point(24, y),
                Size = new Size(572, 16)
            };
            pnlBody.Controls.Add(lblHwidHead);
            y += 20;

            // Read once at construction. The copy handler captures this local string, so it copies
            // the value fetched here rather than reading the text box.
            string hwid = LicensingService.Instance.GetMachineHwid();
            _txtHwid = new TextBox
            {
                Text = hwid,
                ReadOnly = true,
                Font = new Font("Consolas", 9.5F, FontStyle.Bold),
                BackColor = ThemeHelper.CardSurface,
                ForeColor = ThemeHelper.AccentMint,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(24, y),
                Size = new Size(450, 26)
            };
            pnlBody.Controls.Add(_txtHwid);

            // Placed at y - 1 with height 28 so it sits centered against the 26-pixel HWID box
            // next to it.
            _btnCopyHwid = new Button
            {
                Text = "[COPY HWID]",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Location = new Point(482, y - 1),
                Size = new Size(114, 28)
            };
            ThemeHelper.StyleButton(_btnCopyHwid, false, false);
            _btnCopyHwid.Click += (s, e) =>
            {
                try
                {
                    // Clipboard.SetText can throw if another process holds the clipboard. The
                    // empty catch leaves the button text unchanged in that case.
                    Clipboard.SetText(hwid);
                    _btnCopyHwid.Text = "[COPIED!]";
                    // A WinForms Timer ticks on the UI thread, so it can safely reset the button
                    // text. It stops and disposes itself on the first tick, which makes it a
                    // one-shot 2-second revert. Each click starts its own timer.
                    var timer = new Timer { Interval = 2000 };
                    timer.Tick += (ts, te) => {
                        _btnCopyHwid.Text = "[COPY HWID]";
                        timer.Stop();
                        timer.Dispose();
                    };
                    timer.Start();
                }
                catch { }
            };
            pnlBody.Controls.Add(_btnCopyHwid);
            y += 38;

            var lblKeyHead = new Label
            {
                Text = "ENTER YOUR LICENSE KEY:",
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(160, 160, 160),
                Location = new Point(24, y),
                Size = new Size(572, 16)
            };
            pnlBody.Controls.Add(lblKeyHead);
            y += 20;

            _txtKey = new TextBox
            {
                Font = new Font("Consolas", 10.5F, FontStyle.Bold),
                BackColor = Color.FromArgb(24, 24, 24),
                ForeColor = ThemeHelper.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(24, y),
                Size = new Size(572, 28)
            };
            pnlBody.Controls.Add(_txtKey);
            y += 40;

            var lblNameHead = new Label
            {
                Text = "OPERATOR / DISCORD HANDLE (OPTIONAL):",
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(160, 160, 160),
                Location = new Point(24, y),
                Size = new Size(572, 16)
            };
            pnlBody.Controls.Add(lblNameHead);
            y += 20;

            // Prefilled with the Windows user name. The field is optional: PerformActivation
            // passes whatever remains after trimming, including an empty string.
            _txtName = new TextBox
            {
                Text = Environment.UserName,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                BackColor = Color.FromArgb(24, 24, 24),
                ForeColor = ThemeHelper.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(24, y),
                Size = new Size(572, 26)
            };
            pnlBody.Controls.Add(_txtName);
            y += 38;

            // The initial colors are the same as SetStatus's neutral branch, so restyling with
            // neither flag returns the label to this look.
            _lblStatus = new Label
            {
                Text = "[ LOCK: HARDWARE ACTIVATION REQUIRED ]",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                BackColor = Color.FromArgb(28, 24, 18),
                ForeColor = Color.FromArgb(255, 179, 0),
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(24, y),
                Size = new Size(572, 30)
            };
            pnlBody.Controls.Add(_lblStatus);
            y += 42;

            _btnActivate = new Button
            {
                Text = "[ACTIVATE MACHINE & LAUNCH]",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Location = new Point(24, y),
                Size = new Size(380, 36),
                UseMnemonic = false
            };
            ThemeHelper.StyleButton(_btnActivate, isAccent: true, isDanger: false);
            _btnActivate.Click += (s, e) => PerformActivation();
            pnlBody.Controls.Add(_btnActivate);

            _btnCancel = new Button
            {
                Text = "[CANCEL / EXIT]",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Location = new Point(416, y),
                Size = new Size(180, 36),
                UseMnemonic = false
            };
            ThemeHelper.StyleButton(_btnCancel, isAccent: false, isDanger: false);
            _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            pnlBody.Controls.Add(_btnCancel);
            y += 46;

            var lblFoot = new Label
            {
                Text = "Single-Device Node Lock: Every key is cryptographically signed and permanently bound to this motherboard profile.",
                Font = new Font("Segoe UI", 7.5F, FontStyle.Regular),
                ForeColor = Color.FromArgb(110, 110, 110),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(24, y),
                Size = new Size(572, 18)
            };
            pnlBody.Controls.Add(lblFoot);

            // Dock layout runs from the back of the z-order to the front. Bringing pnlBody to the
            // front lets the title take its top 44 pixels first, and the Fill body then takes only
            // the remaining space. Without this step the body would fill the whole form under the
            // title.
            Controls.Add(pnlTitle);
            Controls.Add(pnlBody);
            pnlBody.BringToFront();
        }

        /// <summary>
        /// Runs entirely on the UI thread. The form does not process input until ActivateMachine
        /// returns.
        /// </summary>
        private void PerformActivation()
        {
            string key = _txtKey.Text.Trim();
            string name = _txtName.Text.Trim();

            // The key is already trimmed, so an empty or whitespace-only key is rejected here
            // before the service is called, and focus returns to the key box.
            if (string.IsNullOrWhiteSpace(key))
            {
                SetStatus("Please paste your ARES license key first.", isError: true);
                _txtKey.Focus();
                return;
            }

            _btnActivate.Enabled = false;
            _btnActivate.Text = "VERIFYING CRYPTOGRAPHIC SIGNATURE...";

            // The service returns a success flag and a message. The message is shown in both
            // branches, wrapped in the SUCCESS or ERROR bracket text.
            var (success, msg) = LicensingService.Instance.ActivateMachine(key, name);

            if (success)
            {
                SetStatus($"[ SUCCESS: {msg} ]", isSuccess: true);
                _btnActivate.Text = "[\u2713 ACTIVATED]";
                // Waits 800 ms so the success status is visible before the form closes with OK.
                // The timer disposes itself, and the activate button stays disabled meanwhile,
                // which prevents a second activation.
                var timer = new Timer { Interval = 800 };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    timer.Dispose();
                    DialogResult = DialogResult.OK;
                    Close();
                };
                timer.Start();
            }
            else
            {
                // On failure the button text and enabled state are restored and focus goes back to
                // the key box, so the user can correct the key and retry.
                SetStatus($"[ ERROR: {msg} ]", isError: true);
                _btnActivate.Enabled = true;
                _btnActivate.Text = "[ACTIVATE MACHINE & LAUNCH]";
                _txtKey.Focus();
            }
        }

        /// <summary>
        /// When both flags are true, isSuccess wins because it is checked first. With neither flag
        /// the label returns to the neutral amber look used at construction.
        /// </summary>
        private void SetStatus(string text, bool isError = false, bool isSuccess = false)
        {
            _lblStatus.Text = text;
            if (isSuccess)
            {
                _lblStatus.BackColor = Color.FromArgb(20, 38, 24);
                _lblStatus.ForeColor = ThemeHelper.AccentMint;
            }
            else if (isError)
            {
                _lblStatus.BackColor = Color.FromArgb(42, 20, 20);
                _lblStatus.ForeColor = Color.FromArgb(255, 75, 75);
            }
            else
            {
                _lblStatus.BackColor = Color.FromArgb(28, 24, 18);
                _lblStatus.ForeColor = Color.FromArgb(255, 179, 0);
            }
        }
    }
}
