/*
 * Entry point that first installs crash handlers, then routes the first command-line argument to
 * one of several console or capture modes, each of which finishes and returns before any
 * single-instance check. With no recognised switch, it takes a machine-wide named mutex and hands
 * focus to an existing copy if one already holds it. It then requires Administrator rights by
 * offering a UAC relaunch, requires licence activation through ActivationForm, and only then runs
 * MainForm with the quick guide enabled. Licence work goes through the LicensingService singleton,
 * and both screenshot modes share RenderControlRecursive to paint a form and its children into a
 * PNG.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using ARES.Core.Common;
using ARES.Core.Services;

namespace ARES.WinForms
{
    internal static class Program
    {
        /// <summary>
        /// The "Global\" prefix puts the mutex in the global kernel namespace, so copies started in
        /// other sessions see it too.
        /// </summary>
        private const string AppMutexName = "Global\\ARES_Esports_Governor_Mutex";

        /// <summary>
        /// Passing -1 attaches to the parent process's console, so command-line output appears in
        /// the launching terminal; it returns false when there is none.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// Fallback that opens a new console window when no parent console can be attached.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        [STAThread]
        static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            
            // GLOBAL EXCEPTION CRASH TRAP: Prevents silent exits
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // SetUnhandledExceptionMode only takes effect before the first control exists, which
            // is why these hooks come before any switch creates a form; UI-thread exceptions
            // arrive here, and others reach the AppDomain handler, whose object becomes null
            // through the as-cast when it is not an Exception.
            Application.ThreadException += (s, e) => LogCrashAndAlert(e.Exception, "UI Thread");
            AppDomain.CurrentDomain.UnhandledException += (s, e) => LogCrashAndAlert(e.ExceptionObject as Exception, "AppDomain");

            // HEADLESS CRYPTOGRAPHIC KEYGEN (USED TO GENERATE OFFLINE KEYS FOR TEAM)
            if (args.Length > 0 && args[0].Equals("--keygen", StringComparison.OrdinalIgnoreCase))
            {
                // A WinForms executable starts without a console, so the console modes attach to
                // the launching terminal or open their own.
                if (!AttachConsole(-1)) AllocConsole();
                // Missing arguments default to tier LIFE and user OPERATOR; for example "--keygen
                // PRO1 TeamA" signs a PRO1 key for TeamA.
                string tier = args.Length > 1 ? args[1] : "LIFE";
                string user = args.Length > 2 ? args[2] : "OPERATOR";
                string key = LicensingService.Instance.GenerateLicenseKey(tier, user);
                tier = key.Split('-')[1]; // the tier the key was signed for: an unknown one became LIFE
                Console.WriteLine();
                Console.WriteLine("==================================================================");
                Console.WriteLine("        ARES // OFFICIAL CRYPTOGRAPHIC LICENSE GENERATOR          ");
                Console.WriteLine("==================================================================");
                Console.WriteLine($"  Client Name:  {user}");
                Console.WriteLine($"  License Tier: {tier}");
                Console.WriteLine($"  Hardware Key: {key}");
                // The validity text is matched case-insensitively: LIFE is permanent, PRO1 is
                // annual, and any other tier prints the 7-day trial wording.
                Console.WriteLine($"  Validity:     {(tier.ToUpperInvariant() == "LIFE" ? "PERMANENT LIFETIME" : (tier.ToUpperInvariant() == "PRO1" ? "365 DAYS (ANNUAL)" : "7 DAYS (TRIAL)"))}");
                Console.WriteLine("==================================================================");
                Console.WriteLine();
                // Returning here, before the mutex is created, lets key generation run while a
                // normal instance is open.
                return;
            }

            // READ MACHINE HWID
            if (args.Length > 0 && args[0].Equals("--hwid", StringComparison.OrdinalIgnoreCase))
            {
                if (!AttachConsole(-1)) AllocConsole();
                // Prints only the hardware ID, with no banner, so the value can be piped or copied
                // directly.
                Console.WriteLine(LicensingService.Instance.GetMachineHwid());
                return;
            }

            // SILENT CLI ACTIVATION
            if (args.Length > 1 && args[0].Equals("--activate", StringComparison.OrdinalIgnoreCase))
            {
                if (!AttachConsole(-1)) AllocConsole();
                // This branch needs at least two arguments: args[1] is the key and args[2] is an
                // optional user name; the ACTIVATION_SUCCESS or ACTIVATION_FAILED prefix lets
                // scripts parse the outcome.
                string key = args[1];
                string user = args.Length > 2 ? args[2] : "OPERATOR";
                var result = LicensingService.Instance.ActivateMachine(key, user);
                Console.WriteLine(result.Success ? "ACTIVATION_SUCCESS: " + result.Message : "ACTIVATION_FAILED: " + result.Message);
                return;
            }

            // SCREENSHOT ACTIVATION DIALOG
            if (args.Length > 0 && args[0].Equals("--screenshot-activation", StringComparison.OrdinalIgnoreCase))
            {
                // Shows ActivationForm non-modally at a fixed position, skipping the mutex,
                // elevation and licence checks entirely.
                using (var form = new ActivationForm())
                {
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new System.Drawing.Point(100, 100);
                    form.Show();

                    // No message loop runs yet, so messages are pumped by hand for about 600 ms
                    // (20 × 30 ms) to let layout and painting settle before capture.
                    for (int i = 0; i < 20; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(30);
                    }

                    // Dumps each top-level control's type, bounds and visibility to stdout, so the
                    // layout can be checked without opening the image.
                    foreach (Control c in form.Controls)
                    {
                        Console.WriteLine($"CONTROL: {c.GetType().Name}, Bounds: {c.Bounds}, Visible: {c.Visible}");
                    }

                    // The bitmap spans the whole form size and is filled by RenderControlRecursive
                    // starting at the origin.
                    using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp)) RenderControlRecursive(form, g, System.Drawing.Point.Empty);
                        // args[1] optionally overrides the output path; otherwise
                        // ares_activation.png is written beside the executable.
                        string outPath = args.Length > 1 ? args[1] : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ares_activation.png");
                        bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                        Console.WriteLine("SCREENSHOT_SAVED:" + outPath);
                    }
                    form.Close();
                    return;
                }
            }

            // OFFLINE OPERATIONAL SCREENSHOT CAPTURE
            if (args.Length > 0 && args[0] == "--screenshot")
            {
                // Unlike the other switches, "--screenshot" is matched case-sensitively; it
                // captures MainForm placed at (50,50).
                using (var form = new MainForm())
                {
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new System.Drawing.Point(50, 50);
                    form.Show();

                    int targetTab = 0;
                    // args[2] selects the tab, and a missing or non-numeric value leaves tab 0;
                    // for example "--screenshot out.png 2" switches to tab 2 before capture.
                    if (args.Length > 2 && int.TryParse(args[2], out int tabIdx)) targetTab = tabIdx;
                    form.SwitchTab(targetTab);

                    // The main form gets a longer settle time of about 1 s (25 × 40 ms) before
                    // capture.
                    for (int i = 0; i < 25; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(40);
                    }

                    using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp)) RenderControlRecursive(form, g, System.Drawing.Point.Empty);
                        
                        string outPath = args.Length > 1 ? args[1] : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ares_screen.png");
                        bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                        Console.WriteLine("SCREENSHOT_SAVED:" + outPath);
                    }
                    form.Close();
                    return;
                }
            }

            // The mutex is requested as initially owned; isNewInstance is false when another
            // process already created it, and in that case this process does not own it.
            using var mutex = new Mutex(true, AppMutexName, out bool isNewInstance);

            try
            {
                if (!isNewInstance)
                {
                    // The running copy's main window is looked up first by its exact title.
                    IntPtr hwnd = NativeMethods.FindWindow(null, "ARES // ESPORTS LATENCY GOVERNOR & HARDWARE CALIBRATOR");
                    if (hwnd == IntPtr.Zero)
                    {
                        // When the title lookup fails, processes named ARES or ARES.App are
                        // scanned, skipping this one, and the first with a main window is taken;
                        // every Process object is disposed in the finally, matched or not.
                        var allProcs = new System.Collections.Generic.List<Process>();
                        try
                        {
                            allProcs.AddRange(Process.GetProcessesByName("ARES"));
                            allProcs.AddRange(Process.GetProcessesByName("ARES.App"));

                            foreach (var p in allProcs)
                            {
                                if (p.Id != Environment.ProcessId && p.MainWindowHandle != IntPtr.Zero)
                                {
                                    hwnd = p.MainWindowHandle;
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            foreach (var p in allProcs) { p.Dispose(); }
                        }
                    }
                    
                    if (hwnd != IntPtr.Zero)
                    {
                        NativeMethods.ShowWindow(hwnd, 9); // SW_RESTORE
                        // The second copy exits after this branch whether or not a window was
                        // found to bring forward.
                        NativeMethods.SetForegroundWindow(hwnd);
                    }
                    return;
                }

                // ADMINISTRATOR ELEVATION
                if (!IsRunningAsAdministrator())
                {
                    // Elevation is checked after the single-instance test, so a non-elevated
                    // second launch just focuses the running copy.
                    DialogResult result = MessageBox.Show(
                        "ARES requires Administrator privileges to lock 0.500ms platform timers, tune MMCSS scheduler, and manage BlueStacks VM hypervisor.\n\n" +
                        "Would you like to relaunch ARES as Administrator now?",
                        "ARES Administrator Shield",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    if (result == DialogResult.Yes)
                    {
                        try
                        {
                            // The "runas" verb with UseShellExecute makes Windows show the UAC
                            // prompt; the relaunch passes no arguments, and ExecutablePath is used
                            // when ProcessPath is null.
                            var startInfo = new ProcessStartInfo
                            {
                                FileName = Environment.ProcessPath ?? Application.ExecutablePath,
                                UseShellExecute = true,
                                Verb = "runas"
                            };
                            // A declined UAC prompt makes Process.Start throw, which lands in the
                            // catch below.
                            Process.Start(startInfo);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Failed to elevate process: {ex.Message}\nARES will now exit.", "ARES Elevation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                            "ARES cannot operate without elevated permissions because low-level kernel timer resolution, registry optimizations, and MMCSS scheduling require Administrator privileges.\n\nThe application will now close.",
                            "Elevation Required",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    // The non-elevated process exits here whatever the user chose; only an
                    // elevated copy continues past this point.
                    return;
                }

                // ACTIVATION GUARD: Show activation dialog if license is not active
                if (!LicensingService.Instance.IsActivated())
                {
                    // Any dialog result other than OK ends the application without opening
                    // MainForm.
                    using (var activationForm = new ActivationForm())
                    {
                        if (activationForm.ShowDialog() != DialogResult.OK)
                        {
                            return; // Close if serial validation is cancelled/failed
                        }
                    }
                }

                // Application.Run blocks until MainForm closes, and the finally then releases the
                // mutex.
                Application.Run(new MainForm(showQuickGuide: true));
            }
            finally
            {
                mutex?.Dispose();
            }
        }

        /// <summary>
        /// Any failure while querying the current identity counts as not-administrator, which leads
        /// to the elevation prompt.
        /// </summary>
        private static bool IsRunningAsAdministrator()
        {
            try
            {
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        private static void LogCrashAndAlert(Exception? ex, string source)
        {
            // A null exception, such as a non-Exception object from the AppDomain handler, is
            // neither logged nor shown.
            if (ex == null) return;
            try
            {
                // Each crash appends a local-time stamp, the source label and the full
                // ex.ToString() (including the stack) to %LOCALAPPDATA%\ARES\logs\ares_crash.log,
                // creating the folder on demand.
                string logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ARES", "logs");
                System.IO.Directory.CreateDirectory(logPath);
                string logFile = System.IO.Path.Combine(logPath, "ares_crash.log");
                string log = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] FATAL CRASH ({source}):\n{ex}\n\n";
                System.IO.File.AppendAllText(logFile, log);
            }
            catch { }

            // Logging errors are swallowed above, so they cannot stop this alert from appearing.
            MessageBox.Show(
                $"ARES encountered an unhandled exception ({source}):\n\n{ex.Message}\n\nA crash log has been saved to your local app data folder.",
                "ARES Fatal Error Trap",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        private static void RenderControlRecursive(Control ctrl, System.Drawing.Graphics g, System.Drawing.Point parentLocation)
        {
            // Returning here skips the control's whole subtree; it also avoids creating a
            // zero-size Bitmap, which would throw.
            if (!ctrl.Visible || ctrl.Width <= 0 || ctrl.Height <= 0) return;

            // The form is drawn at the origin, and each child lands at its Left/Top added to its
            // parent's absolute position; for example, a button at (10,20) in a panel at (24,108)
            // is drawn at (34,128).
            var absoluteLoc = (ctrl is Form) ? System.Drawing.Point.Empty : new System.Drawing.Point(parentLocation.X + ctrl.Left, parentLocation.Y + ctrl.Top);

            try
            {
                // Each control renders into its own bitmap before compositing; if one control
                // fails to draw, it is skipped but its children are still visited.
                using var ctrlBmp = new System.Drawing.Bitmap(ctrl.Width, ctrl.Height);
                ctrl.DrawToBitmap(ctrlBmp, new System.Drawing.Rectangle(0, 0, ctrl.Width, ctrl.Height));
                g.DrawImage(ctrlBmp, absoluteLoc);
            }
            catch { }

            // Draw children in reverse Z-order so highest Z-order child is drawn last
            for (int i = ctrl.Controls.Count - 1; i >= 0; i--)
            {
                RenderControlRecursive(ctrl.Controls[i], g, absoluteLoc);
            }
        }
    }
}
