/*
 * Checks the main window's tab screenshots through ARES.exe, and the first-launch guide in
 * process. The guide test deletes the onboarded flag, then dismisses the guide twice. The first
 * time the do-not-show box is cleared, which must keep the first-launch state. The second time the
 * box is left as it opens, which must end the first-launch state.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ARES.WinForms;
using Xunit;

namespace ARES.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void Screenshot_SavesEachTab()
        {
            var seen = new System.Collections.Generic.HashSet<string>();
            // Tabs 0 to 4, five in all, each saved at the full 1180x820 window size.
            for (int tab = 0; tab <= 4; tab++)
            {
                string png = Path.Combine(Support.DataHome, $"tab{tab}.png");
                Assert.Contains("SCREENSHOT_SAVED:" + png, Support.Run("--screenshot", png, tab.ToString()));
                using var bmp = new Bitmap(png);
                Assert.Equal(new Size(1180, 820), bmp.Size);
                // Each tab paints its own cards, so the images differ.
                Assert.True(seen.Add(System.Convert.ToBase64String(File.ReadAllBytes(png))), "tab " + tab + " looks like another");
            }
        }

        [Fact]
        public void QuickGuide_ShowsUntilDismissedWithDoNotShowAgain()
        {
            Support.Init();
            string flag = Path.Combine(Support.DataHome, "ARES_Esports", "onboarded.flag");
            if (File.Exists(flag)) File.Delete(flag);
            Assert.True(QuickGuideForm.IsFirstLaunch());

            using (var guide = Show(out var check, out var start))
            {
                check.Checked = false;
                start.PerformClick();
                Assert.False(guide.Visible);
            }
            Assert.True(QuickGuideForm.IsFirstLaunch());

            using (var guide = Show(out _, out var start))
                start.PerformClick();
            Assert.False(QuickGuideForm.IsFirstLaunch());
        }

        private static QuickGuideForm Show(out CheckBox check, out Button start)
        {
            var guide = new QuickGuideForm();
            guide.Show();
            Application.DoEvents();
            check = (CheckBox)typeof(QuickGuideForm).GetField("_chkDoNotShowAgain", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(guide)!;
            start = null!;
            // The start button is found by its caption prefix among the first control's children;
            // start stays null if no caption matches.
            foreach (Control c in guide.Controls[0].Controls)
                if (c is Button b && b.Text.StartsWith("Let's Calibrate")) start = b;
            return guide;
        }
    }
}
