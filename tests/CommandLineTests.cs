/*
 * Runs ARES.exe with each command-line switch through Support.Run or Support.Start and checks its
 * printed output and the files it leaves under Support.DataHome. Keys printed by --keygen are
 * validated again by LicensingService in this process. That means the executable and the library
 * must agree on the key format and on how a key is bound to a user name.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using ARES.Core.Services;
using Xunit;

namespace ARES.Tests
{
    /// <summary>
    /// The command-line uses of ARES.exe, run through stubs/ares as a user runs them.
    /// </summary>
    public class CommandLineTests
    {
        [Fact]
        public void Hwid_PrintsTheMachineHwid()
        {
            // Trim drops the trailing line ending, so the output is compared with the bare HWID
            // string.
            string output = Support.Run("--hwid").Trim();
            Assert.Equal(LicensingService.Instance.GetMachineHwid(), output);
        }

        [Fact]
        public void Keygen_PrintsBannerWithKeySignedForTierAndUser()
        {
            string output = Support.Run("--keygen", "pro1", "alice");
            Assert.Contains("OFFICIAL CRYPTOGRAPHIC LICENSE GENERATOR", output);
            Assert.Contains("License Tier: PRO1", output);
            Assert.Contains("365 DAYS (ANNUAL)", output);
            // The key is the first run of non-whitespace after "Hardware Key: ". If there is no
            // match the value is empty, and the validation below fails.
            string key = Regex.Match(output, @"Hardware Key: (\S+)").Groups[1].Value;
            Assert.True(LicensingService.Instance.ValidateKeyFormat(key, "alice", out string tier));
            Assert.Equal("PRO1", tier);
        }

        [Fact]
        public void Keygen_UnknownTierGivesLifetimeKey()
        {
            // GOLD is not a tier the generator knows, and the output shows it falls back to LIFE.
            string output = Support.Run("--keygen", "GOLD");
            Assert.Contains("License Tier: LIFE", output);
            Assert.Contains("PERMANENT LIFETIME", output);
            Assert.Matches(@"Hardware Key: ARES-LIFE-", output);
        }

        [Fact]
        public void Activate_WrongKeyFailsWithReasonAndWritesNoVault()
        {
            string output = Support.Run("--activate", "ARES-LIFE-0000-1111-2222-ABCD", "bob");
            Assert.Contains("ACTIVATION_FAILED: Invalid License Key format or cryptographic signature checksum mismatch.", output);
            // A failed activation must leave no license.vault file under the data folder.
            Assert.False(File.Exists(Path.Combine(Support.DataHome, "ARES", "license.vault")));
        }

        [Fact]
        public void ScreenshotActivation_SavesWholeDialogAndListsControls()
        {
            string png = Path.Combine(Support.DataHome, "activation.png");
            string output = Support.Run("--screenshot-activation", png);
            Assert.Contains("SCREENSHOT_SAVED:" + png, output);
            Assert.Contains("CONTROL: Panel", output);
            using var bmp = new Bitmap(png);
            // 620x440 is the dialog's full size, so the capture holds the whole form.
            Assert.Equal(new Size(620, 440), bmp.Size);
            // The HWID box paints its text in mint green; the form alone paints no such pixel.
            int green = 0;
            for (int x = 0; x < bmp.Width; x++)
                for (int y = 0; y < bmp.Height; y++)
                {
                    var c = bmp.GetPixel(x, y);
                    // A pixel counts as green when G is above 150, R is under 60 and B is under
                    // 120. More than 50 such pixels are required, so a handful of matches is not
                    // enough.
                    if (c.G > 150 && c.R < 60 && c.B < 120) green++;
                }
            Assert.True(green > 50, $"only {green} green pixels");
        }

        [Fact]
        public void UnhandledException_IsWrittenToCrashLog()
        {
            string log = Path.Combine(Support.DataHome, "ARES", "logs", "ares_crash.log");
            using Process p = Support.Start("--screenshot-activation", "/no/such/folder/shot.png");
            try
            {
                // Polls every 100 ms for up to 300 tries, about 30 seconds, until the crash log
                // appears.
                for (int i = 0; i < 300 && !File.Exists(log); i++) Thread.Sleep(100);
                Assert.True(File.Exists(log), "no crash log");
                // The file can exist before its text is fully written, so a short wait comes
                // before the read.
                Thread.Sleep(200);
                Assert.Contains("FATAL CRASH", File.ReadAllText(log));
            }
            finally
            {
                // Kills the process if it is still running, so it does not outlive the test.
                if (!p.HasExited) p.Kill();
            }
        }
    }
}
