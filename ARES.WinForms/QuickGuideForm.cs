/*
 * Borderless onboarding dialog that stacks four numbered step cards and records that the user has
 * been onboarded through a flag file under local application data. The constructor builds every
 * control by hand, placing cards with CreateStepCard, which advances a shared vertical offset.
 * IsFirstLaunch and SetOnboarded are static, so callers can read or set the flag without creating
 * the form. Only the flag file's existence is tested; its timestamp content is not read here.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ARES.WinForms
{
    public sealed class QuickGuideForm : Form
    {
        /// <summary>
        /// Resolves to %LOCALAPPDATA%\ARES_Esports\onboarded.flag, and only the file's presence
        /// matters.
        /// </summary>
        private static readonly string FlagFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ARES_Esports",
            "onboarded.flag");

        /// <summary>
        /// Kept as a field because the Get Started click handler reads it when the dialog closes.
        /// </summary>
        private readonly CheckBox _chkDoNotShowAgain;

        public QuickGuideForm()
        {
            Text = "ARES // Quick-Start Calibration Guide";
            // Without a border, the form supplies its own ✕ button; CenterParent centres it over
            // the owner when it is shown modally.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(680, 580);
            BackColor = Color.FromArgb(12, 12, 14);
            ShowInTaskbar = false;
            // Double buffering reduces flicker when the dark panels repaint.
            DoubleBuffered = true;

            // This fill panel hosts every control, and all children are positioned with absolute
            // Locations.
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                BackColor = Color.FromArgb(14, 14, 18)
            };
            Controls.Add(panel);

            // Header
            var lblSubtitle = new Label
            {
                Text = "ARES ESPORTS LATENCY GOVERNOR",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 230, 118),
                AutoSize = true,
                Location = new Point(24, 20)
            };
            panel.Controls.Add(lblSubtitle);

            var lblTitle = new Label
            {
                Text = "Quick-Start Calibration Sequence",
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(24, 40)
            };
            panel.Controls.Add(lblTitle);

            var lblIntro = new Label
            {
                Text = "Follow these 4 simple steps to calibrate your PC and BlueStacks 5 for instant hit registration.",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(158, 158, 166),
                AutoSize = true,
                Location = new Point(24, 72)
            };
            panel.Controls.Add(lblIntro);

            // Steps Panel
            var stepsPanel = new Panel
            {
                Location = new Point(24, 108),
                Size = new Size(632, 380),
                BackColor = Color.Transparent
            };
            // The steps panel holds four cards at y = 0, 90, 180 and 270, so the last one ends at
            // 352, inside its 380-pixel height.
            panel.Controls.Add(stepsPanel);

            // Passed by ref so each CreateStepCard call places its card at the current value and
            // then advances it.
            int yPos = 0;

            // Step 1
            stepsPanel.Controls.Add(CreateStepCard("1",
                "Inspect Critical System Latency Radar",
                "Mission Control me radar check karo. Ye aapke PC me chal rahe 8 latency culprits (15.6ms clock, VBS virtualization drag, CPU Core parking) ko live identify karta hai.",
                ref yPos));

            // Step 2
            stepsPanel.Controls.Add(CreateStepCard("2",
                "Calibrate Phase 1: PC OS Pipeline",
                "Tab 2 (PC OS Pipeline) me jao aur [APPLY ALL (93)] click karo. Ye Windows kernel scheduling aur platform timer ko 0.500ms par calibrate karega. Iske baad PC restart karo.",
                ref yPos));

            // Step 3
            stepsPanel.Controls.Add(CreateStepCard("3",
                "Optimize Phase 2: BlueStacks 5 Engine",
                "Tab 3 (BlueStacks VM) me apna target instance (Pie 64-bit) select karke [APPLY ALL (16)] daba do. Hardware ASTC GPU decompression aur 240 FPS engine lock ho jayega.",
                ref yPos));

            // Step 4
            stepsPanel.Controls.Add(CreateStepCard("4",
                "Launch Free Fire & Let Esports Governor Dominate",
                "Free Fire start karo. Tab 5 (Esports Governor) game process (HD-Player.exe) ko automatically detect karke Golden P-Core Affinity aur Real-Time Priority lock kar dega.",
                ref yPos));

            // Footer: Don't show again
            _chkDoNotShowAgain = new CheckBox
            {
                Text = "Don't show this guide on startup again",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(160, 160, 170),
                AutoSize = true,
                Location = new Point(28, 514),
                Checked = true
            };
            // Starts checked, so Get Started writes the flag unless the user unticks the box.
            panel.Controls.Add(_chkDoNotShowAgain);

            var btnGetStarted = new Button
            {
                Text = "Let's Calibrate Now →",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.Black,
                BackColor = Color.FromArgb(0, 230, 118),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(180, 40),
                Location = new Point(476, 504),
                Cursor = Cursors.Hand
            };
            btnGetStarted.FlatAppearance.BorderSize = 0;
            // Only this button can write the flag; closing any other way leaves the flag absent.
            btnGetStarted.Click += (s, e) =>
            {
                if (_chkDoNotShowAgain.Checked)
                {
                    SetOnboarded();
                }
                Close();
            };
            panel.Controls.Add(btnGetStarted);

            var btnClose = new Button
            {
                Text = "✕",
                Font = new Font("Segoe UI", 10f, FontStyle.Regular),
                ForeColor = Color.FromArgb(136, 136, 144),
                BackColor = Color.Transparent,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(32, 32),
                Location = new Point(624, 18),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            // Closes without writing the flag, even when the checkbox is ticked.
            btnClose.Click += (s, e) => Close();
            panel.Controls.Add(btnClose);
        }

        /// <summary>
        /// Builds a 632×82 card at (0, yPos) with a 28×28 number badge, a bold title and a fixed
        /// 560×42 description label that wraps its text, then adds 90 to yPos, leaving an 8-pixel
        /// gap below the card.
        /// </summary>
        private Control CreateStepCard(string stepNum, string title, string description, ref int yPos)
        {
            var card = new Panel
            {
                Location = new Point(0, yPos),
                Size = new Size(632, 82),
                BackColor = Color.FromArgb(19, 19, 24),
                Padding = new Padding(12)
            };

            var lblNum = new Label
            {
                Text = stepNum,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.Black,
                BackColor = Color.FromArgb(0, 230, 118),
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(28, 28),
                Location = new Point(14, 14)
            };
            card.Controls.Add(lblNum);

            var lblTitle = new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(54, 12)
            };
            card.Controls.Add(lblTitle);

            var lblDesc = new Label
            {
                Text = description,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(160, 160, 170),
                Size = new Size(560, 42),
                Location = new Point(54, 34)
            };
            card.Controls.Add(lblDesc);

            yPos += 90;
            return card;
        }

        /// <summary>
        /// An exception while checking returns false, so an unreadable location is treated as
        /// already onboarded.
        /// </summary>
        public static bool IsFirstLaunch()
        {
            try
            {
                return !File.Exists(FlagFilePath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the folder if needed and writes the current UTC time in round-trip "O" format;
        /// any I/O error is swallowed, and then IsFirstLaunch keeps returning true.
        /// </summary>
        public static void SetOnboarded()
        {
            try
            {
                var dir = Path.GetDirectoryName(FlagFilePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir!);
                }
                File.WriteAllText(FlagFilePath, DateTime.UtcNow.ToString("O"));
            }
            catch
            {
                // ignore
            }
        }
    }
}
