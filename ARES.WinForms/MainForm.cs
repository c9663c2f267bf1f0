using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ARES.Core.Models;
using ARES.Core.Services;
using ARES.WinForms.Controls;
using ARES.WinForms.Services;

namespace ARES.WinForms
{
    /// <summary>
    /// The main window: five tabs over a shared event console. Each action logs its outcome to
    /// ActionLogService, and the console shows what is logged.
    /// </summary>
    public sealed class MainForm : Form
    {
        private readonly LiveTelemetryService _telemetry = new LiveTelemetryService();
        private readonly KernelDaemonService _daemon = new KernelDaemonService();
        private readonly EmulatorDiscoveryService _discovery = new EmulatorDiscoveryService();
        private readonly InputVaultService _vault = new InputVaultService();
        private readonly UniversalProcessDetector _detector = new UniversalProcessDetector();
        private readonly RawInputReceiver _rawInput = new RawInputReceiver();
        private readonly (string Cpu, string Gpu, int Hz, string Resolution) _hardware;

        private readonly TabControl _tabs;
        private readonly ListBox _console;
        private readonly Timer _uiTimer = new Timer { Interval = 500 };
        private readonly Timer _governorTimer = new Timer { Interval = 1000 };

        private readonly Label _lblKernel;
        private readonly Label _lblMouse;
        private readonly Label _lblTimerState;
        private readonly ListBox _lstInstances;
        private readonly Label _lblInstance;
        private readonly ListBox _lstRules;
        private readonly ProgressBar _benchProgress;
        private readonly Label _lblBenchReport;
        private readonly TextBox _txtScorecard;
        private readonly Button _btnRunBench;
        private readonly Label _lblGovernor;
        private readonly bool _showQuickGuide;
        private int _lastHookedPid;

        /// <summary>
        /// showQuickGuide is set by the plain start only; the screenshot commands leave it off so
        /// they finish without input.
        /// </summary>
        public MainForm(bool showQuickGuide = false)
        {
            _showQuickGuide = showQuickGuide;
            Text = "ARES // ESPORTS LATENCY GOVERNOR & HARDWARE CALIBRATOR";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1180, 820);
            MinimumSize = new Size(1000, 700);
            BackColor = ThemeHelper.AppBackground;
            ForeColor = ThemeHelper.TextPrimary;
            DoubleBuffered = true;

            _hardware = _telemetry.GetHardwareInfo();

            // --- HEADER ---
            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = ThemeHelper.PanelHeader };
            pnlHeader.Controls.Add(new Label
            {
                Text = "ARES // ESPORTS LATENCY GOVERNOR && HARDWARE CALIBRATOR",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = ThemeHelper.TextPrimary,
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft
            });

            // --- EVENT CONSOLE (under the tabs, on every tab) ---
            var pnlConsole = new Panel { Dock = DockStyle.Bottom, Height = 190 };
            ThemeHelper.StyleCard(pnlConsole);
            var pnlConsoleHead = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Color.Transparent };
            pnlConsoleHead.Controls.Add(new Label
            {
                Text = "KERNEL TELEMETRY CONSOLE",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                ForeColor = ThemeHelper.TextMuted,
                Location = new Point(0, 6),
                AutoSize = true
            });
            var btnClear = new Button { Text = "[CLEAR]", Dock = DockStyle.Right, Width = 90 };
            ThemeHelper.StyleButton(btnClear);
            btnClear.Click += (s, e) => { ActionLogService.Instance.Clear(); _console!.Items.Clear(); };
            pnlConsoleHead.Controls.Add(btnClear);
            _console = new ListBox
            {
                Dock = DockStyle.Fill,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 16,
                BackColor = ThemeHelper.CardSurface,
                ForeColor = ThemeHelper.TextPrimary,
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 8.5F)
            };
            _console.DrawItem += DrawLogItem;
            pnlConsole.Controls.Add(_console);
            pnlConsole.Controls.Add(pnlConsoleHead);

            // --- TABS ---
            _tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            var tabMission = AddTab("Mission Control");
            var tabPipeline = AddTab("PC OS Pipeline");
            var tabVm = AddTab("BlueStacks VM");
            var tabBench = AddTab("Benchmark");
            var tabGovernor = AddTab("Esports Governor");

            // 0. Mission Control
            Card(tabMission, "HARDWARE", 16, 16, 540, 150, out var lblHardware);
            lblHardware.Text = $"CPU:         {_hardware.Cpu}\nGPU:         {_hardware.Gpu}\nREFRESH:     {_hardware.Hz} Hz\nRESOLUTION:  {_hardware.Resolution}";
            Card(tabMission, "LICENSE", 572, 16, 560, 150, out var lblLicense);
            var license = LicensingService.Instance.GetActiveLicense();
            string expiry = license.ExpirationDate == DateTime.MaxValue ? "NEVER (LIFETIME)"
                : license.ExpirationDate == DateTime.MinValue ? "-" : license.ExpirationDate.ToString("yyyy-MM-dd");
            lblLicense.Text = $"TIER:       {license.LicenseTier}\nISSUED TO:  {license.IssuedTo}\nSTATUS:     {license.LicenseStatus}\nEXPIRES:    {expiry}\nHWID:       {license.MachineHwid}";
            Card(tabMission, "KERNEL TIMER", 16, 182, 540, 150, out _lblKernel);
            Card(tabMission, "MOUSE INPUT SENSOR", 572, 182, 560, 150, out _lblMouse);

            // 1. PC OS Pipeline
            var cardTimer = Card(tabPipeline, "PLATFORM TIMER (0.500 ms LOCK)", 16, 16, 540, 170, out _lblTimerState);
            _lblTimerState.Dock = DockStyle.None;
            _lblTimerState.SetBounds(10, 30, 520, 80);
            Btn(cardTimer, "[LOCK 0.5 ms TIMER]", 10, 120, 250, (s, e) => LockTimer(), accent: true);
            Btn(cardTimer, "[RELEASE TIMER]", 270, 120, 250, (s, e) => ReleaseTimer());
            var cardMemory = Card(tabPipeline, "STANDBY MEMORY", 572, 16, 560, 170, out var lblMemory);
            lblMemory.Dock = DockStyle.None;
            lblMemory.SetBounds(10, 30, 540, 80);
            lblMemory.Text = "Purges the standby page list and trims this process's working set.";
            Btn(cardMemory, "[PURGE STANDBY MEMORY]", 10, 120, 260, (s, e) => PurgeMemory());
            _daemon.TimerResolutionChanged += OnTimerResolutionChanged;

            // 2. BlueStacks VM
            var cardInstances = Card(tabVm, "EMULATOR INSTANCES", 16, 16, 560, 380, out _lblInstance);
            _lstInstances = new ListBox
            {
                Location = new Point(10, 30),
                Size = new Size(540, 100),
                BackColor = ThemeHelper.AppBackground,
                ForeColor = ThemeHelper.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle
            };
            _lstInstances.SelectedIndexChanged += (s, e) => ShowInstance();
            cardInstances.Controls.Add(_lstInstances);
            _lblInstance.Dock = DockStyle.None;
            _lblInstance.SetBounds(10, 136, 540, 190);
            _lblInstance.Font = new Font("Consolas", 8F);
            Btn(cardInstances, "[RESCAN]", 10, 340, 130, (s, e) => ScanInstances());
            Btn(cardInstances, "[BROWSE...]", 150, 340, 130, (s, e) => BrowseInstance());
            Btn(cardInstances, "[LAUNCH]", 290, 340, 130, (s, e) => LaunchEmulator());
            var cardRules = Card(tabVm, "VM RULES (EMU_01 - EMU_16)", 592, 16, 540, 380, out var lblRulesHint);
            lblRulesHint.Visible = false;
            _lstRules = new ListBox
            {
                Location = new Point(10, 30),
                Size = new Size(520, 262),
                BackColor = ThemeHelper.AppBackground,
                ForeColor = ThemeHelper.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 8.5F)
            };
            var fb = InputVaultService.GetDynamicFramebufferResolution();
            _lstRules.Items.AddRange(new object[]
            {
                "EMU_01  SpecCtrl off, Paravirt KVM, VRAM 128 (.bstk)",
                "EMU_02  astc_decoding_mode = disabled",
                "EMU_03  qt_renderer = Software",
                "EMU_04  device_profile_code = rogt",
                "EMU_05  enable_high_fps = 1",
                "EMU_06  max_fps = 240",
                "EMU_07  enable_vsync = 0",
                "EMU_08  enable_gamepad_detection = 0",
                "EMU_09  enable_gamepad_vibration = 0",
                "EMU_10  enable_native_gamepad = 2",
                "EMU_11  graphics_renderer = gl",
                $"EMU_12  ram = {InputVaultService.GetDynamicVmRamMb()}",
                $"EMU_13  cpus = {InputVaultService.GetDynamicVmCpuCores()}",
                $"EMU_14  fb_width = {fb.Width}",
                $"EMU_15  fb_height = {fb.Height}",
                "EMU_16  dpi = 240"
            });
            _lstRules.SelectedIndex = 0;
            cardRules.Controls.Add(_lstRules);
            Btn(cardRules, "[APPLY RULE]", 10, 300, 160, (s, e) => RunRule(apply: true));
            Btn(cardRules, "[RESTORE RULE]", 180, 300, 160, (s, e) => RunRule(apply: false));
            Btn(cardRules, "[APPLY ALL (16)]", 10, 340, 160, async (s, e) => await ApplyAllRules(), accent: true);
            Btn(cardRules, "[RESTORE ALL]", 180, 340, 160, (s, e) => RestoreAllRules(), danger: true);

            // 3. Benchmark
            var cardBench = Card(tabBench, "QPC SCHEDULER MICRO-BENCHMARK", 16, 16, 540, 330, out _lblBenchReport);
            _lblBenchReport.Dock = DockStyle.None;
            _lblBenchReport.SetBounds(10, 76, 520, 240);
            _lblBenchReport.Text = $"RIG: {_hardware.Cpu} | {_hardware.Gpu} | {_hardware.Hz} Hz\n\nNo benchmark run yet.";
            _btnRunBench = Btn(cardBench, "[RUN BENCHMARK]", 10, 30, 200, async (s, e) => await RunBenchmark(), accent: true);
            _benchProgress = new ProgressBar { Location = new Point(220, 34), Size = new Size(310, 24) };
            cardBench.Controls.Add(_benchProgress);
            var cardScore = Card(tabBench, "DISCORD SCORECARD", 572, 16, 560, 330, out var lblScoreHint);
            lblScoreHint.Visible = false;
            _txtScorecard = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(10, 30),
                Size = new Size(540, 250),
                BackColor = ThemeHelper.AppBackground,
                ForeColor = ThemeHelper.TextPrimary,
                Font = new Font("Consolas", 7.5F)
            };
            cardScore.Controls.Add(_txtScorecard);
            Btn(cardScore, "[COPY SCORECARD]", 10, 290, 200, (s, e) => CopyScorecard());

            // 4. Esports Governor
            var cardGovernor = Card(tabGovernor, "ESPORTS PROCESS GOVERNOR", 16, 16, 760, 230, out _lblGovernor);
            _lblGovernor.Dock = DockStyle.None;
            _lblGovernor.SetBounds(10, 30, 740, 140);
            Btn(cardGovernor, "[ENGAGE GOVERNOR]", 10, 180, 220, (s, e) => SetGovernor(true), accent: true);
            Btn(cardGovernor, "[DISENGAGE]", 240, 180, 220, (s, e) => SetGovernor(false), danger: true);
            _governorTimer.Tick += (s, e) => RefreshGovernor();

            Controls.Add(_tabs);
            Controls.Add(pnlConsole);
            Controls.Add(pnlHeader);
            _tabs.BringToFront();

            HookMouseMoves(this);
            foreach (var entry in ActionLogService.Instance.RecentLogs) AddLogItem(entry);
            ActionLogService.Instance.LogEmitted += OnLogEmitted;

            ScanInstances();
            RefreshGovernor();
            RefreshLiveValues();
            _uiTimer.Tick += (s, e) => RefreshLiveValues();
            _uiTimer.Start();
        }

        /// <summary>
        /// Selects a tab by index: 0 Mission Control, 1 PC OS Pipeline, 2 BlueStacks VM,
        /// 3 Benchmark, 4 Esports Governor. Other values are ignored.
        /// </summary>
        public void SwitchTab(int index)
        {
            if (index >= 0 && index < _tabs.TabCount) _tabs.SelectedIndex = index;
        }

        // ── layout helpers ──

        private TabPage AddTab(string title)
        {
            var page = new TabPage(title) { BackColor = ThemeHelper.AppBackground, ForeColor = ThemeHelper.TextPrimary };
            _tabs.TabPages.Add(page);
            return page;
        }

        private static Panel Card(Control parent, string title, int x, int y, int width, int height, out Label body)
        {
            var card = new Panel { Location = new Point(x, y), Size = new Size(width, height) };
            ThemeHelper.StyleCard(card);
            body = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9F),
                ForeColor = ThemeHelper.TextPrimary,
                BackColor = Color.Transparent
            };
            card.Controls.Add(body);
            card.Controls.Add(new Label
            {
                Text = title,
                Dock = DockStyle.Top,
                Height = 20,
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = ThemeHelper.TextMuted,
                BackColor = Color.Transparent
            });
            parent.Controls.Add(card);
            return card;
        }

        private static Button Btn(Control parent, string text, int x, int y, int width, EventHandler click, bool accent = false, bool danger = false)
        {
            var btn = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 32), UseMnemonic = false };
            ThemeHelper.StyleButton(btn, isAccent: accent, isDanger: danger);
            btn.Click += click;
            parent.Controls.Add(btn);
            btn.BringToFront();
            return btn;
        }

        private void HookMouseMoves(Control control)
        {
            control.MouseMove += (s, e) => _telemetry.RegisterMouseMovement();
            foreach (Control child in control.Controls) HookMouseMoves(child);
        }

        // ── event console ──

        private void OnLogEmitted(ActionLogEntry entry)
        {
            if (!InvokeRequired) AddLogItem(entry);
            else if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => AddLogItem(entry)));
        }

        private void AddLogItem(ActionLogEntry entry)
        {
            if (_console.IsDisposed) return;
            _console.Items.Insert(0, entry);
            while (_console.Items.Count > 500) _console.Items.RemoveAt(_console.Items.Count - 1);
        }

        private void DrawLogItem(object? sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            var entry = (ActionLogEntry)_console.Items[e.Index];
            e.DrawBackground();
            using var brush = new SolidBrush(ColorTranslator.FromHtml(entry.StatusColorHex));
            e.Graphics.DrawString($"{entry.FormattedTime}  {entry.Source,-8}  {entry.Status,-7}  {entry.Message}", e.Font!, brush, e.Bounds.Location);
        }

        private static void Log(string source, string message, string status) => ActionLogService.Instance.Log(source, message, status);

        // ── Mission Control ──

        private void RefreshLiveValues()
        {
            double jitter = _telemetry.MeasureRealKernelJitter();
            _lblKernel.Text = $"TIMER RESOLUTION:  {_daemon.CurrentResolutionMs:F3} ms\nDAEMON:            {(_daemon.IsDaemonActive ? "LOCKED (ACTIVE)" : "IDLE")}\nKERNEL JITTER:     {jitter:F3} ms";
            ShowTimerState();

            _rawInput.CheckIdleStatus();
            _lblMouse.Text =
                $"RAW INPUT:  {(_rawInput.IsSensorActive ? "ACTIVE" : "IDLE")}   PACKETS: {_rawInput.TotalPacketsCaptured}\n" +
                $"LIVE:       {_rawInput.LiveHz:F0} Hz   AVG: {_rawInput.RollingAvgHz:F0} Hz   PEAK: {_rawInput.PeakHz:F0} Hz\n" +
                $"INTERVAL:   {_rawInput.LiveIntervalMs:F3} ms   JITTER: {_rawInput.JitterMs:F3} ms\n" +
                $"STABILITY:  {_rawInput.StabilityPct:F1} %   BASELINE: {_rawInput.DetectedHardwareBaselineHz:F0} Hz\n" +
                $"WINDOW MOUSE POLLING: {_telemetry.GetCurrentMousePollingHz()} Hz";
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_rawInput.Register(Handle))
                Log("CORE", "Raw input mouse sensor registered on the main window", "SUCCESS");
            else
                Log("CORE", "Raw input mouse sensor could not be registered", "WARN");
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == RawInputReceiver.WM_INPUT) _rawInput.ProcessMessage(m.LParam);
            base.WndProc(ref m);
        }

        // ── PC OS Pipeline ──

        private void LockTimer()
        {
            _daemon.StartKernelDaemon();
            Log("KERNEL", "Kernel timer daemon started: requesting 0.500 ms platform timer resolution", "SUCCESS");
        }

        private void ReleaseTimer()
        {
            if (!_daemon.IsDaemonActive)
            {
                Log("KERNEL", "Kernel timer daemon is not running", "INFO");
                return;
            }
            _daemon.StopKernelDaemon();
            Log("KERNEL", "Kernel timer daemon stopped: timer resolution released", "SUCCESS");
            ShowTimerState();
        }

        private void OnTimerResolutionChanged(double resolutionMs)
        {
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(ShowTimerState));
        }

        private void ShowTimerState()
        {
            _lblTimerState.Text = $"CURRENT RESOLUTION:  {_daemon.CurrentResolutionMs:F3} ms\nDAEMON:              {(_daemon.IsDaemonActive ? "LOCKED (ACTIVE)" : "IDLE")}";
        }

        private void PurgeMemory()
        {
            bool ok = _telemetry.PurgeStandbyMemoryNative(out string message);
            Log("KERNEL", message, ok ? "SUCCESS" : "WARN");
        }

        // ── BlueStacks VM ──

        private EmulatorInstanceInfo? SelectedInstance => _lstInstances.SelectedItem as EmulatorInstanceInfo;

        private void ScanInstances()
        {
            List<EmulatorInstanceInfo> found = _discovery.DiscoverInstances();
            _lstInstances.Items.Clear();
            foreach (var instance in found) _lstInstances.Items.Add(instance);
            if (_lstInstances.Items.Count > 0) _lstInstances.SelectedIndex = 0;
            int detected = found.FindAll(i => i.IsDetected).Count;
            Log("CORE", $"Emulator scan: {detected} instance(s) detected", detected > 0 ? "SUCCESS" : "WARN");
        }

        private void BrowseInstance()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Select HD-Player.exe, bluestacks.conf or a .bstk file",
                Filter = "Emulator files (*.exe;*.conf;*.bstk)|*.exe;*.conf;*.bstk|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            AddCustomInstance(dialog.FileName);
        }

        private void AddCustomInstance(string path)
        {
            var instance = _discovery.CreateCustomInstance(path);
            _lstInstances.Items.Add(instance);
            _lstInstances.SelectedItem = instance;
            Log("CORE", $"Custom instance added: {instance.DisplayName}", instance.IsDetected ? "SUCCESS" : "WARN");
        }

        private void ShowInstance()
        {
            var t = SelectedInstance;
            if (t == null)
            {
                _lblInstance.Text = "No instance selected.";
                return;
            }
            bool running = _vault.IsBlueStacksRunning(out string processName);
            _lblInstance.Text =
                $"KEY:       {t.InstanceKey}   ({t.Flavor})\n" +
                $"DATA DIR:  {t.UserDataDir}\n" +
                $"CONF:      {t.ConfFilePath}\n" +
                $"BSTK:      {t.BstkFilePath}\n" +
                $"PLAYER:    {(string.IsNullOrEmpty(t.ExecutablePath) ? "(not found)" : t.ExecutablePath)}\n" +
                $"DETECTED:  {(t.IsDetected ? "YES" : "NO")}\n" +
                $"RUNNING:   {(running ? "YES (" + processName + ")" : "NO")}\n" +
                $"SPECCTRL:  {(_vault.IsSpecCtrlDisabled(t) ? "DISABLED" : "ENABLED / NOT SET")}";
        }

        private void RunRule(bool apply)
        {
            var t = SelectedInstance;
            if (t == null || _lstRules.SelectedItem == null)
            {
                Log("CORE", "Select an instance and a rule first", "WARN");
                return;
            }
            string ruleId = _lstRules.SelectedItem.ToString()!.Substring(0, 6);
            bool ok = apply ? _vault.ApplyIndividualVmRule(t, ruleId) : _vault.RestoreIndividualVmRule(t, ruleId);
            Log("CORE", $"{ruleId} {(apply ? "applied to" : "restored on")} {t.InstanceKey}: {(ok ? "done" : "failed (file missing or unreadable)")}", ok ? "SUCCESS" : "ERROR");
            ShowInstance();
        }

        private async Task ApplyAllRules()
        {
            var t = SelectedInstance;
            if (t == null)
            {
                Log("CORE", "Select an instance first", "WARN");
                return;
            }
            // The conf rewrite refuses while the emulator runs, since it would overwrite the edits on exit.
            if (_vault.IsBlueStacksRunning(out string processName))
            {
                Log("SAFETY", $"{processName} is running: closing the emulator before patching", "WARN");
                await Task.Run(() => _vault.CloseBlueStacksProcesses());
            }
            bool bstk = _vault.PatchSpecCtrl(t, false);
            bool conf = _vault.ApplyCompleteConfOverclock(t);
            Log("CORE", $"APPLY ALL (16) on {t.InstanceKey}: .bstk {(bstk ? "patched" : "not patched")}, conf {(conf ? "rewritten" : "not rewritten")}", bstk && conf ? "SUCCESS" : "ERROR");
            ShowInstance();
        }

        private void RestoreAllRules()
        {
            var t = SelectedInstance;
            bool ok = t != null && _vault.RestoreCompleteConfOverclock(t);
            Log("CORE", ok ? $"RESTORE ALL on {t!.InstanceKey}: defaults written back" : "RESTORE ALL failed: no instance or conf file", ok ? "SUCCESS" : "ERROR");
            ShowInstance();
        }

        private void LaunchEmulator()
        {
            var t = SelectedInstance;
            bool ok = _vault.RelaunchBlueStacks(t);
            Log("CORE", ok ? $"Emulator launched: {t?.InstanceKey}" : "Emulator launch failed: HD-Player.exe not found", ok ? "SUCCESS" : "ERROR");
            ShowInstance();
        }

        // ── Benchmark ──

        private async Task RunBenchmark()
        {
            _btnRunBench.Enabled = false;
            _benchProgress.Value = 0;
            try
            {
                var report = await _telemetry.RunMicroBenchmarkAsync(new Progress<int>(p => _benchProgress.Value = Math.Min(p, 100)));
                _lblBenchReport.Text =
                    $"RIG: {_hardware.Cpu} | {_hardware.Gpu} | {_hardware.Hz} Hz\n\n" +
                    "                 STOCK        TUNED\n" +
                    $"KERNEL TIMER:    {report.StockTimerMs,7:F3} ms   {report.TunedTimerMs,7:F3} ms\n" +
                    $"JITTER:          {report.StockJitterMs,7:F3} ms   {report.TunedJitterMs,7:F3} ms\n" +
                    $"DPC QUEUE:       {report.StockDpcQueueUs,7} us   {report.TunedDpcQueueUs,7} us\n" +
                    $"SCORE:           {report.StockScore,7:F1}      {report.TunedScore,7:F1}\n\n" +
                    $"LATENCY REDUCTION: {report.LatencyReductionPercent:F1} %\n{report.CertificationGrade}";
                _txtScorecard.Text = report.GenerateDiscordScorecard(_hardware.Cpu, _hardware.Gpu, _hardware.Hz).Replace("\n", Environment.NewLine);
                Log("CORE", $"Benchmark done: jitter {report.TunedJitterMs:F3} ms, {report.CertificationGrade}", "SUCCESS");
            }
            finally
            {
                _btnRunBench.Enabled = true;
            }
        }

        private void CopyScorecard()
        {
            if (_txtScorecard.Text.Length == 0)
            {
                Log("CORE", "Run the benchmark first: there is no scorecard to copy", "WARN");
                return;
            }
            try
            {
                Clipboard.SetText(_txtScorecard.Text);
                Log("CORE", "Scorecard copied to the clipboard", "SUCCESS");
            }
            catch (Exception ex)
            {
                Log("CORE", "Clipboard unavailable: " + ex.Message, "ERROR");
            }
        }

        // ── Esports Governor ──

        private void SetGovernor(bool engage)
        {
            if (engage == _governorTimer.Enabled) return;
            _lastHookedPid = 0;
            if (engage) _governorTimer.Start(); else _governorTimer.Stop();
            Log("HOOK", engage ? "Esports governor engaged: watching for game processes" : "Esports governor disengaged", "INFO");
            RefreshGovernor();
        }

        private void RefreshGovernor()
        {
            var target = _detector.GetActiveHookedTarget();
            if (_governorTimer.Enabled && target.IsHooked && target.ProcessId != _lastHookedPid)
            {
                _lastHookedPid = target.ProcessId;
                bool ok = _detector.ApplyTargetOptimization(target.ProcessId, out string details);
                Log("HOOK", details, ok ? "SUCCESS" : "ERROR");
                target = _detector.GetActiveHookedTarget();
            }
            _lblGovernor.Text =
                $"GOVERNOR:      {(_governorTimer.Enabled ? "ENGAGED" : "DISENGAGED")}\n" +
                $"PROCESS:       {target.ProcessName}{(target.IsHooked ? "" : " (not running)")}\n" +
                $"PID:           {target.ProcessId}\n" +
                $"PRIORITY:      {target.PriorityClass}\n" +
                $"AFFINITY:      {target.AffinityMask}\n" +
                $"PLANNED MASK:  {UniversalProcessDetector.FormatAffinityMask(_detector.CalculatePerformanceCoreMask())}";
        }

        // ── start and close ──

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_showQuickGuide && QuickGuideForm.IsFirstLaunch())
            {
                BeginInvoke(new Action(() =>
                {
                    using var guide = new QuickGuideForm();
                    guide.ShowDialog(this);
                }));
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            ActionLogService.Instance.LogEmitted -= OnLogEmitted;
            _daemon.TimerResolutionChanged -= OnTimerResolutionChanged;
            _uiTimer.Stop();
            _governorTimer.Stop();
            _daemon.Dispose();
            _rawInput.Dispose();
            base.OnFormClosed(e);
        }
    }
}
