/*
 * Exercises emulator discovery, per-rule and whole-file tuning of bluestacks.conf and the .bstk VM
 * files, closing and relaunching the player, and raising process priority. Each test works on its
 * own copy of the stubs/emulator data folder. The constructor copies that tree into a fresh
 * GUID-named folder under Support.DataHome, so rules that rewrite files never touch the repository
 * copy or another test's copy. Players started through StartPlayer are tracked and killed in
 * Dispose. Conf values are read back through a simple key=value parser so states before and after
 * a change can be compared as dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ARES.Core.Models;
using ARES.Core.Services;
using Microsoft.Win32;
using Xunit;

namespace ARES.Tests
{
    /// <summary>
    /// The BlueStacks VM tab's jobs, through the services as MainForm calls them, on a copy of
    /// the emulator stand-in's data folder and with its player stand-in.
    /// </summary>
    public class EmulatorTests : IDisposable
    {
        private readonly string _dataDir;
        /// <summary>
        /// xUnit builds a new instance of the test class for each test, so this service is never
        /// shared between tests.
        /// </summary>
        private readonly InputVaultService _vault = new InputVaultService();
        /// <summary>
        /// Every player this test starts, so Dispose can kill any still running even when an
        /// assertion failed.
        /// </summary>
        private readonly List<Process> _players = new List<Process>();

        public EmulatorTests()
        {
            Support.Init();
            // The GUID keeps each test's folder distinct, while the last segment keeps the
            // BlueStacks_msi5 name of the source tree.
            _dataDir = Path.Combine(Support.DataHome, "emu-" + Guid.NewGuid().ToString("N"), "BlueStacks_msi5");
            CopyTree(Path.Combine(Support.RepoRoot, "stubs", "emulator", "BlueStacks_msi5"), _dataDir);
        }

        public void Dispose()
        {
            // HasExited is checked first so Kill is called only on players still running, such as
            // one a test has not stopped. Every handle is disposed either way.
            foreach (var p in _players) { if (!p.HasExited) p.Kill(); p.Dispose(); }
        }

        /// <summary>
        /// Copies the files of a folder first, then recurses into each subfolder. File.Copy throws
        /// if a target file already exists, which the freshly named folder rules out.
        /// </summary>
        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from)) CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
        }

        private string Conf => Path.Combine(_dataDir, "bluestacks.conf");
        /// <summary>
        /// A VM file sits at Engine/&lt;key&gt;/&lt;key&gt;.bstk; for example, Bstk("Pie64_5") is
        /// &lt;data&gt;/Engine/Pie64_5/Pie64_5.bstk.
        /// </summary>
        private string Bstk(string key) => Path.Combine(_dataDir, "Engine", key, key + ".bstk");

        private EmulatorInstanceInfo Pie64() => new EmulatorDiscoveryService().CreateCustomInstance(Bstk("Pie64_5"));

        private Process StartPlayer(string instance)
        {
            // Output is redirected so the player's first line can be read. ReadLine blocks until
            // that line arrives, so this method returns only after the player has written it.
            var p = Process.Start(new ProcessStartInfo(PlayerStandIn, "--instance " + instance) { UseShellExecute = false, RedirectStandardOutput = true })!;
            _players.Add(p);
            p.StandardOutput.ReadLine();
            return p;
        }

        private Dictionary<string, string> ConfValues() => ConfValuesFrom(File.ReadAllText(Conf));

        /// <summary>
        /// Splits on '\n', keeps lines holding '=', splits each at its first '=' and strips double
        /// quotes from both ends of the value. For example, bst.instance.Pie64_5.max_fps="60"
        /// becomes the key bst.instance.Pie64_5.max_fps with the value 60. A repeated key makes
        /// ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string> ConfValuesFrom(string text) =>
            text.Split('\n').Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1).Trim('"'));

        private static string PlayerStandIn => Path.Combine(Support.RepoRoot, "stubs", "build", "HD-Player.exe");

        private string CopyPlayerIntoDataDir()
        {
            string exe = Path.Combine(_dataDir, "HD-Player.exe");
            // Puts the player next to bluestacks.conf, so CreateCustomInstance can be given an
            // executable path inside the data folder.
            File.Copy(PlayerStandIn, exe);
            return exe;
        }

        [Fact]
        public void Discovery_ListsInstancesWithDisplayNamesFromRegistryDataDir()
        {
            // Points discovery at this test's copy through the current user's registry. The
            // finally block deletes the key, so no other test sees it.
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\BlueStacks_msi5"))
            {
                key.SetValue("DataDir", _dataDir);
                key.SetValue("UserDefinedDir", Path.Combine(_dataDir, "Engine"));
            }
            try
            {
                // The data folder and its Engine folder are both candidates: each VM is listed once.
                var found = new EmulatorDiscoveryService().DiscoverInstances().Where(i => i.BstkFilePath.StartsWith(_dataDir)).ToList();
                // Exactly two VMs are listed, Pie64_5 then Nougat32. Filtering by path prefix
                // drops instances found in any other data folder on the machine.
                Assert.Equal(2, found.Count);
                Assert.All(found, i => Assert.Equal("BlueStacks_msi5", i.Flavor));
                Assert.Equal("Pie64_5", found[0].InstanceKey);
                Assert.Equal("MSI App Player 5 - Pie64_5 (Pie 64-bit) [/]", found[0].DisplayName);
                Assert.Equal("MSI App Player 5 - Nougat32 (Nougat 32-bit) [/]", found[1].ToString());
                Assert.Equal(Bstk("Nougat32"), found[1].BstkFilePath);
                Assert.Equal(Conf, found[1].ConfFilePath);
                Assert.True(found[1].IsDetected);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\BlueStacks_msi5");
            }
        }

        [Fact]
        public void CustomInstance_FromConfBstkOrPlayerResolvesPaths()
        {
            var discovery = new EmulatorDiscoveryService();

            // A .bstk, the .conf or the player exe each resolve to the same conf file and data
            // folder.
            var fromBstk = discovery.CreateCustomInstance(Bstk("Nougat32"));
            Assert.Equal("Nougat32", fromBstk.InstanceKey);
            Assert.Equal(Conf, fromBstk.ConfFilePath);
            Assert.Equal(_dataDir, fromBstk.UserDataDir);
            Assert.Equal("Custom Location - Nougat32 (BlueStacks_msi5)", fromBstk.DisplayName);

            var fromConf = discovery.CreateCustomInstance(Conf);
            Assert.Equal(Conf, fromConf.ConfFilePath);
            // When only the conf is given, discovery picks the instance key and the .bstk path
            // follows from it; the test accepts whichever key is picked.
            Assert.Equal(Bstk(fromConf.InstanceKey), fromConf.BstkFilePath);

            string exe = CopyPlayerIntoDataDir();
            var fromExe = discovery.CreateCustomInstance(exe);
            Assert.Equal(exe, fromExe.ExecutablePath);
            Assert.Equal(Conf, fromExe.ConfFilePath);
            Assert.True(fromExe.IsDetected);

            // A path in a folder that does not exist still yields an instance, marked as not
            // detected, rather than throwing.
            var nothing = discovery.CreateCustomInstance(Path.Combine(Support.DataHome, "missing", "x.conf"));
            Assert.False(nothing.IsDetected);
        }

        /// <summary>
        /// Each row holds the rule id, the conf key, the value expected after applying and the
        /// value expected after restoring. The RAM, CPU and framebuffer rows come from the same
        /// static InputVaultService methods the rules use, so the table fits any host.
        /// </summary>
        public static IEnumerable<object[]> Rules()
        {
            var fb = InputVaultService.GetDynamicFramebufferResolution();
            string i = "bst.instance.Pie64_5.";
            return new[]
            {
                new object[] { "EMU_02", i + "astc_decoding_mode", "disabled", "aga" },
                new object[] { "EMU_03", "bst.qt_renderer", "Software", "OpenGL" },
                new object[] { "EMU_04", i + "device_profile_code", "rogt", "" },
                new object[] { "EMU_05", i + "enable_high_fps", "1", "0" },
                new object[] { "EMU_06", i + "max_fps", "240", "60" },
                new object[] { "EMU_07", i + "enable_vsync", "0", "1" },
                new object[] { "EMU_08", "bst.enable_gamepad_detection", "0", "1" },
                new object[] { "EMU_09", "bst.enable_gamepad_vibration", "0", "1" },
                new object[] { "EMU_10", "bst.enable_native_gamepad", "2", "1" },
                new object[] { "EMU_11", i + "graphics_renderer", "gl", "gl" },
                new object[] { "EMU_12", i + "ram", InputVaultService.GetDynamicVmRamMb().ToString(), "4096" },
                new object[] { "EMU_13", i + "cpus", InputVaultService.GetDynamicVmCpuCores().ToString(), "4" },
                new object[] { "EMU_14", i + "fb_width", fb.Width.ToString(), "1920" },
                new object[] { "EMU_15", i + "fb_height", fb.Height.ToString(), "1080" },
                new object[] { "EMU_16", i + "dpi", "240", "240" },
            };
        }

        [Fact]
        public void EachConfRule_AppliesAndRestoresOnlyItsOwnKey()
        {
            var target = Pie64();
            foreach (object[] rule in Rules())
            {
                string id = (string)rule[0], key = (string)rule[1];
                var before = ConfValues();
                // The id is lowercased and padded with a space, so applying must match ids
                // regardless of case and surrounding whitespace.
                Assert.True(_vault.ApplyIndividualVmRule(target, id.ToLowerInvariant() + " "));
                var applied = ConfValues();
                Assert.Equal(rule[2], applied[key]);
                // A key counts as changed if it is new in the applied file or its value differs
                // from before.
                var changed = applied.Keys.Where(k => !before.TryGetValue(k, out var v) || v != applied[k]).ToList();
                // EMU_02 keeps an existing feature-level astc key in step with the instance one.
                Assert.All(changed, k => Assert.True(k == key || (id == "EMU_02" && k == "bst.feature.astc_decoding_mode"), id + " changed " + k));
                // Together with the check above, equal counts mean the rule added no key and
                // removed none.
                Assert.Equal(before.Count, applied.Count);

                Assert.True(_vault.RestoreIndividualVmRule(target, id));
                // Only the rule's own key is checked after restoring, against the value in the
                // table's fourth column.
                Assert.Equal(rule[3], ConfValues()[key]);
            }
            // None of the conf rules may touch the Pie64_5 VM file, so it must still match the
            // repository copy exactly.
            Assert.Equal(File.ReadAllText(Path.Combine(Support.RepoRoot, "stubs", "emulator", "BlueStacks_msi5", "Engine", "Pie64_5", "Pie64_5.bstk")), File.ReadAllText(Bstk("Pie64_5")));
        }

        [Fact]
        public void SpecCtrlRule_RewritesOrInsertsBstkElementsAndRestores()
        {
            var pie = Pie64();
            Assert.False(_vault.IsSpecCtrlDisabled(pie));
            // EMU_01 edits the VM file rather than the conf: it turns SpecCtrl off, sets the KVM
            // paravirt provider and sets VRAMSize to 128.
            Assert.True(_vault.ApplyIndividualVmRule(pie, "EMU_01"));
            string xml = File.ReadAllText(Bstk("Pie64_5"));
            Assert.Contains("<SpecCtrl enabled=\"false\"/>", xml);
            Assert.Contains("<Paravirt provider=\"KVM\"/>", xml);
            Assert.Contains("<Display VRAMSize=\"128\"/>", xml);
            Assert.True(_vault.IsSpecCtrlDisabled(pie));
            // Restoring with the id ARES-EMU-94 puts back SpecCtrl enabled, the Default provider
            // and a VRAMSize of 32.
            Assert.True(_vault.RestoreIndividualVmRule(pie, "ARES-EMU-94"));
            xml = File.ReadAllText(Bstk("Pie64_5"));
            Assert.Contains("<SpecCtrl enabled=\"true\"/>", xml);
            Assert.Contains("<Paravirt provider=\"Default\"/>", xml);
            Assert.Contains("VRAMSize=\"32\"", xml);

            // The Nougat32 VM file has none of the three: the tuned state inserts them.
            var nougat = new EmulatorDiscoveryService().CreateCustomInstance(Bstk("Nougat32"));
            Assert.True(_vault.PatchSpecCtrl(nougat, false));
            xml = File.ReadAllText(Bstk("Nougat32"));
            // Inserted elements must land inside their parents: SpecCtrl just before </CPU> and
            // Paravirt right after <Hardware>.
            Assert.Matches(@"<SpecCtrl enabled=""false""/>\s*</CPU>", xml);
            Assert.Matches(@"<Hardware>\s*<Paravirt provider=""KVM""/>", xml);
            Assert.Contains("<Display VRAMSize=\"128\"/>", xml);
            Assert.True(_vault.IsSpecCtrlDisabled(nougat));

            // A Paravirt element written with its own closing tag is replaced whole.
            File.WriteAllText(Bstk("Nougat32"), xml.Replace("<Paravirt provider=\"KVM\"/>", "<Paravirt provider=\"Default\"></Paravirt>"));
            Assert.True(_vault.PatchSpecCtrl(nougat, false));
            xml = File.ReadAllText(Bstk("Nougat32"));
            // LoadXml throws on malformed XML, so this fails if the replacement left a stray
            // </Paravirt> behind.
            new System.Xml.XmlDocument().LoadXml(xml);
            Assert.Contains("<Paravirt provider=\"KVM\"/>", xml);
        }

        [Fact]
        public void ApplyAll_RefusedWhilePlayerRuns_ThenClosesItAndRewrites_RestoreAllWritesDefaults()
        {
            var target = Pie64();
            string original = File.ReadAllText(Conf);
            var player = StartPlayer("Pie64_5");

            // While the player runs, the whole-file overclock is refused and the conf stays
            // byte-identical.
            Assert.True(_vault.IsBlueStacksRunning(out string name));
            Assert.Equal("HD-Player.exe", name);
            Assert.False(_vault.ApplyCompleteConfOverclock(target));
            Assert.Equal(original, File.ReadAllText(Conf));

            // APPLY ALL (16) as the VM tab runs it.
            _vault.CloseBlueStacksProcesses();
            Assert.True(player.HasExited);
            Assert.True(_vault.PatchSpecCtrl(target, false));
            Assert.True(_vault.ApplyCompleteConfOverclock(target));
            var tuned = ConfValues();
            Assert.Equal("disabled", tuned["bst.feature.astc_decoding_mode"]);
            Assert.Equal("240", tuned["bst.instance.Pie64_5.max_fps"]);
            Assert.Equal("rogt", tuned["bst.instance.Pie64_5.device_profile_code"]);
            // Only the target instance's keys change. Nougat32 keys in the same conf keep their
            // values, so its max_fps stays 60.
            Assert.Equal("60", tuned["bst.instance.Nougat32.max_fps"]);
            Assert.True(_vault.IsSpecCtrlDisabled(target));

            Assert.True(_vault.RestoreCompleteConfOverclock(target));
            var restored = ConfValues();
            Assert.Equal("aga", restored["bst.feature.astc_decoding_mode"]);
            // Restoring everything brings every conf key back to its value in the copied original,
            // including the feature-level astc key back to aga.
            Assert.Equal(ConfValuesFrom(original), restored);
            Assert.False(_vault.IsSpecCtrlDisabled(target));
        }

        [Fact]
        public void Launch_StartsPlayerWithInstanceArgument()
        {
            string exe = CopyPlayerIntoDataDir();
            var target = new EmulatorDiscoveryService().CreateCustomInstance(Bstk("Nougat32"));
            target.ExecutablePath = exe;
            try
            {
                Assert.True(_vault.RelaunchBlueStacks(target));
                Process[] running = Array.Empty<Process>();
                // Polls up to 50 times at 100 ms intervals, about 5 seconds, until an HD-Player
                // process appears.
                for (int i = 0; i < 50 && running.Length == 0; i++) { System.Threading.Thread.Sleep(100); running = Process.GetProcessesByName("HD-Player"); }
                Assert.Single(running);
                // /proc/<pid>/cmdline separates arguments with NUL bytes. This checks that the
                // player got --instance and Nougat32 as two separate arguments after its own path.
                Assert.EndsWith("/HD-Player.exe\0--instance\0Nougat32\0", File.ReadAllText($"/proc/{running[0].Id}/cmdline"));
            }
            finally
            {
                // Closing in finally stops the launched player even when an assertion above fails;
                // the check after it confirms none is left.
                _vault.CloseBlueStacksProcesses();
            }
            Assert.False(_vault.IsBlueStacksRunning());
        }

        [Fact]
        public void Governor_HooksRunningPlayerAndRaisesPriority()
        {
            var player = StartPlayer("Pie64_5");
            var detector = new UniversalProcessDetector();

            // The detector finds the running player on its own, without being given the PID.
            var hooked = detector.GetActiveHookedTarget();
            Assert.True(hooked.IsHooked);
            Assert.Equal("HD-Player.exe", hooked.ProcessName);
            Assert.Equal(player.Id, hooked.ProcessId);
            Assert.Equal("Normal (MMCSS)", hooked.PriorityClass);

            Assert.True(detector.ApplyTargetOptimization(hooked.ProcessId, out string details));
            // With two or fewer logical processors the affinity is left alone, and the details say so.
            string affinity = Environment.ProcessorCount > 2 ? UniversalProcessDetector.FormatAffinityMask(detector.CalculatePerformanceCoreMask()) : "Unchanged";
            Assert.Equal($"Governor Locked: HD-Player (PID {player.Id}) -> Priority: High, Affinity: {affinity}", details);
            player.Refresh();
            Assert.Equal(ProcessPriorityClass.High, player.PriorityClass);
            Assert.Equal("High (MMCSS)", detector.GetActiveHookedTarget().PriorityClass);

            player.Kill();
            player.WaitForExit();
            // Once the player has exited, nothing is reported as hooked, and optimizing its old
            // PID returns false.
            Assert.False(detector.GetActiveHookedTarget().IsHooked);
            Assert.False(detector.ApplyTargetOptimization(new DetectedEsportsTarget { ProcessId = player.Id }, out _));
        }
    }
}
