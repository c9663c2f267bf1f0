/*
 * Detects, stops and relaunches BlueStacks processes, and edits one emulator instance's settings
 * in two files. One is the .bstk XML file, which holds the SpecCtrl, Paravirt and VRAMSize
 * settings; the other is the key="value" conf file. Both files are read in full, changed with
 * regular expressions and written back whole. Each setting is rewritten where its pattern matches
 * and appended or inserted where it does not. RAM, CPU and framebuffer values are derived from the
 * host at call time. Rule ids map to single edits, and the bulk apply method refuses to run while
 * any BlueStacks process is alive.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;
using ARES.Core.Common;
using ARES.Core.Models;
using Microsoft.Win32;

namespace ARES.Core.Services
{
    public class InputVaultService
    {
        /// <summary>
        /// Checks the four process names in a fixed order and reports the first one found, with
        /// ".exe" appended. For example, if only HD-Adb is running, the result is true with
        /// "HD-Adb.exe". A failure looking up one name is swallowed and the next name is tried.
        /// </summary>
        public bool IsBlueStacksRunning(out string runningProcessName)
        {
            string[] processNames = { "HD-Player", "BlueStacks", "BlueStacksServices", "HD-Adb" };
            foreach (var name in processNames)
            {
                try
                {
                    var processes = Process.GetProcessesByName(name);
                    if (processes != null && processes.Length > 0)
                    {
                        runningProcessName = name + ".exe";
                        return true;
                    }
                }
                catch { }
            }
            // The out value must be assigned on every path, so an empty string stands for "nothing
            // found".
            runningProcessName = string.Empty;
            return false;
        }

        /// <summary>
        /// Convenience overload for callers that only need the yes/no answer.
        /// </summary>
        public bool IsBlueStacksRunning()
        {
            return IsBlueStacksRunning(out _);
        }

        /// <summary>
        /// Stops every process under the same four names, one after another. Each process first
        /// gets a close-window request and up to 3.5 s to exit, and is then killed with another 1 s
        /// wait. That adds up to about 4.5 s at worst per stubborn process.
        /// </summary>
        public void CloseBlueStacksProcesses()
        {
            string[] processNames = { "HD-Player", "BlueStacks", "BlueStacksServices", "HD-Adb" };
            foreach (var name in processNames)
            {
                try
                {
                    var processes = Process.GetProcessesByName(name);
                    foreach (var p in processes)
                    {
                        // The using block releases each Process handle whether closing it
                        // succeeded or threw.
                        using (p)
                        {
                            try
                            {
                                // Skips processes that ended between enumeration and this check.
                                if (!p.HasExited)
                                {
                                    p.CloseMainWindow();
                                    if (!p.WaitForExit(3500))
                                    {
                                        p.Kill();
                                        p.WaitForExit(1000);
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Prefers the target's own executable path. If that is blank or missing, the path is
        /// resolved from the target's flavor, and "BlueStacks_msi5" is used when the target or its
        /// flavor is null. Returns true only if Process.Start handed back a process object; it does
        /// not wait for the emulator to be ready.
        /// </summary>
        public bool RelaunchBlueStacks(EmulatorInstanceInfo? target)
        {
            try
            {
                var exePath = target?.ExecutablePath ?? "";
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                {
                    exePath = EmulatorDiscoveryService.ResolveHdPlayerExecutable(target?.Flavor ?? "BlueStacks_msi5");
                }

                if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
                {
                    // An instance key of "Pie64_5" gives the argument "--instance Pie64_5";
                    // without a key the player starts with no arguments.
                    var instanceArg = !string.IsNullOrWhiteSpace(target?.InstanceKey) ? $"--instance {target.InstanceKey}" : "";
                    var psi = new ProcessStartInfo(exePath, instanceArg)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(exePath) ?? ""
                    };
                    // Disposing the Process object only drops this handle; the launched emulator
                    // keeps running.
                    using (var started = Process.Start(psi))
                    {
                        return started != null;
                    }
                }
            }
            catch { }
            // Reached when no executable exists even after the fallback, or when starting the
            // process threw.
            return false;
        }

        /// <summary>
        /// Toggles three .bstk settings together. enable=false writes SpecCtrl enabled="false",
        /// Paravirt provider "KVM" and VRAMSize 128. enable=true writes SpecCtrl "true", Paravirt
        /// "Default" and VRAMSize 32. Returns false when the file is missing or any read, regex or
        /// write step throws; since the write comes last, the file is then left unchanged.
        /// </summary>
        public bool PatchSpecCtrl(EmulatorInstanceInfo target, bool enable = false)
        {
            if (target == null || string.IsNullOrWhiteSpace(target.BstkFilePath) || !File.Exists(target.BstkFilePath))
                return false;

            try
            {
                string xmlContent = File.ReadAllText(target.BstkFilePath);
                string boolStr = enable ? "true" : "false";
                string targetTag = $"<SpecCtrl enabled=\"{boolStr}\"/>";

                // Matches both the self-closing form and the empty paired form, with either quote
                // style and in any case.
                var specRegex = new Regex(@"<SpecCtrl\s+enabled=[""'](true|false)[""']\s*(\/>|>\s*<\/SpecCtrl>)", RegexOptions.IgnoreCase);
                if (specRegex.IsMatch(xmlContent))
                {
                    // The first match becomes the target tag and every later match is replaced
                    // with nothing. For example, two SpecCtrl elements end up as one.
                    bool first = true;
                    xmlContent = specRegex.Replace(xmlContent, m =>
                    {
                        if (first) { first = false; return targetTag; }
                        return string.Empty;
                    });
                }
                else
                {
                    // With no SpecCtrl present, the tag goes in just before the first </CPU>, and
                    // $1 writes the closing tag back after it.
                    var cpuClosingRegex = new Regex(@"(<\/CPU>)", RegexOptions.IgnoreCase);
                    if (cpuClosingRegex.IsMatch(xmlContent))
                    {
                        xmlContent = cpuClosingRegex.Replace(xmlContent, "  " + targetTag + "\n      $1", 1);
                    }
                    else
                    {
                        // With no </CPU> either, a new CPU element with count 4 holding the tag is
                        // placed before the first </Hardware>. If that tag is also absent, no
                        // SpecCtrl is written, yet the other edits still run and the method
                        // returns true.
                        var hwClosingRegex = new Regex(@"(<\/Hardware>)", RegexOptions.IgnoreCase);
                        if (hwClosingRegex.IsMatch(xmlContent))
                        {
                            xmlContent = hwClosingRegex.Replace(xmlContent, "    <CPU count=\"4\">\n        " + targetTag + "\n      </CPU>\n    $1", 1);
                        }
                    }
                }

                // Paravirt provider toggle
                string paravirtVal = enable ? "Default" : "KVM";
                // Matches any provider value, but the replace count of 1 rewrites only the first
                // Paravirt element.
                var paraRegex = new Regex(@"<Paravirt\s+provider=[""'][^""']*[""']\s*(\/>|>\s*<\/Paravirt>)", RegexOptions.IgnoreCase);
                if (paraRegex.IsMatch(xmlContent))
                {
                    xmlContent = paraRegex.Replace(xmlContent, "<Paravirt provider=\"" + paravirtVal + "\"/>", 1);
                }
                else if (!enable)
                {
                    // Add KVM paravirtualization if not present under Hardware
                    var hwRegex = new Regex(@"(<Hardware[^>]*>)", RegexOptions.IgnoreCase);
                    // Only the disabling direction inserts a Paravirt element, right after the
                    // first Hardware opening tag; enabling with no Paravirt element leaves none.
                    if (hwRegex.IsMatch(xmlContent))
                    {
                        xmlContent = hwRegex.Replace(xmlContent, "$1\n      <Paravirt provider=\"KVM\"/>", 1);
                    }
                }

                // VRAM size toggle
                string vramVal = enable ? "32" : "128";
                // Unlike the two edits above, every VRAMSize attribute in the file is rewritten,
                // not just the first.
                var vramRegex = new Regex(@"VRAMSize=[""']\d+[""']", RegexOptions.IgnoreCase);
                if (vramRegex.IsMatch(xmlContent))
                {
                    xmlContent = vramRegex.Replace(xmlContent, "VRAMSize=\"" + vramVal + "\"");
                }
                else if (!enable)
                {
                    // The lazy first group stops before the closing "/>" or ">", so the attribute
                    // goes inside the tag. For example, <Display a="1"/> becomes <Display a="1"
                    // VRAMSize="128"/>.
                    var displayRegex = new Regex(@"(<Display\b[^>]*?)(\/?>)", RegexOptions.IgnoreCase);
                    if (displayRegex.IsMatch(xmlContent))
                    {
                        xmlContent = displayRegex.Replace(xmlContent, "$1 VRAMSize=\"128\"$2", 1);
                    }
                }

                // UTF8Encoding(false) writes the file without a byte-order mark, replacing it
                // whole.
                File.WriteAllText(target.BstkFilePath, xmlContent, new UTF8Encoding(false));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a SpecCtrl element with enabled="false" exists. A missing file, a
        /// missing element and a read error all give false, so false does not prove the setting is
        /// enabled.
        /// </summary>
        public bool IsSpecCtrlDisabled(EmulatorInstanceInfo target)
        {
            if (target == null || string.IsNullOrWhiteSpace(target.BstkFilePath) || !File.Exists(target.BstkFilePath))
                return false;

            try
            {
                string xmlContent = File.ReadAllText(target.BstkFilePath);
                return Regex.IsMatch(xmlContent, @"<SpecCtrl\s+enabled=[""']false[""']\s*(\/>|>\s*<\/SpecCtrl>)", RegexOptions.IgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Thresholds are in GiB and inclusive. A 4 GiB host gets 2560 MB, an 8 GiB or exactly 10
        /// GiB host gets 5120, a 12 GiB host gets 6144, and a 16 GiB host gets 8192.
        /// </summary>
        public static int GetDynamicVmRamMb()
        {
            double totalPhysicalGb = DiagnosticEngine.GetTotalPhysicalMemoryBytes() / (1024.0 * 1024 * 1024);
            if (totalPhysicalGb <= 5) return 2560;
            if (totalPhysicalGb <= 10) return 5120;
            if (totalPhysicalGb <= 14) return 6144;
            return 8192;
        }

        /// <summary>
        /// Counts logical processors, so an 8-thread CPU gives 4 and a 4-thread CPU gives 2.
        /// </summary>
        public static int GetDynamicVmCpuCores()
        {
            int logicalProcessors = Environment.ProcessorCount;
            if (logicalProcessors <= 4) return 2;
            return 4;
        }

        /// <summary>
        /// GetSystemMetrics 0 and 1 give the primary screen's width and height. A screen at most
        /// 1400 wide or at most 800 high gets 1280x720; for example, 1366x768 qualifies on both
        /// counts. Any other size, a non-positive metric or a thrown call gives 1920x1080.
        /// </summary>
        public static (int Width, int Height) GetDynamicFramebufferResolution()
        {
            try
            {
                var screenWidth = NativeMethods.GetSystemMetrics(0);
                var screenHeight = NativeMethods.GetSystemMetrics(1);
                if (screenWidth > 0 && screenHeight > 0)
                {
                    if (screenWidth <= 1400 || screenHeight <= 800)
                        return (1280, 720);
                }
            }
            catch { }
            return (1920, 1080);
        }

        /// <summary>
        /// Refuses when the conf file is missing or any BlueStacks process is running. The file is
        /// read once, and each setting either replaces an existing value or appends a new line,
        /// with one write at the end. An exception before that write leaves the file untouched and
        /// returns false.
        /// </summary>
        public bool ApplyCompleteConfOverclock(EmulatorInstanceInfo target)
        {
            if (target == null || string.IsNullOrWhiteSpace(target.ConfFilePath) || !File.Exists(target.ConfFilePath))
                return false;

            if (IsBlueStacksRunning(out _))
                return false;

            try
            {
                string content = File.ReadAllText(target.ConfFilePath);
                // "Pie64_5" is used as the instance key when the target has none, and the key is
                // placed into the patterns as is.
                string instanceKey = string.IsNullOrWhiteSpace(target.InstanceKey) ? "Pie64_5" : target.InstanceKey;

                int dynamicRam = GetDynamicVmRamMb();
                int dynamicCpu = GetDynamicVmCpuCores();
                var (dynamicWidth, dynamicHeight) = GetDynamicFramebufferResolution();

                // These global patterns are not anchored, so the replace rewrites every line
                // containing the key suffix, including instance-specific lines with the same name.
                // The appended line uses a fixed prefix and is added only when no line matched.
                // The leading \n keeps it on its own line even if the file lacks a trailing
                // newline.
                if (Regex.IsMatch(content, "astc_decoding_mode=\"[^\"]*\""))
                    content = Regex.Replace(content, "astc_decoding_mode=\"[^\"]*\"", "astc_decoding_mode=\"disabled\"");
                else
                    content += "\nbst.feature.astc_decoding_mode=\"disabled\"";

                if (Regex.IsMatch(content, "qt_renderer=\"[^\"]*\""))
                    content = Regex.Replace(content, "qt_renderer=\"[^\"]*\"", "qt_renderer=\"Software\"");
                else
                    content += "\nbst.feature.qt_renderer=\"Software\"";

                // The three gamepad settings are appended under plain "bst." rather than
                // "bst.feature.".
                if (Regex.IsMatch(content, "enable_gamepad_detection=\"[^\"]*\""))
                    content = Regex.Replace(content, "enable_gamepad_detection=\"[^\"]*\"", "enable_gamepad_detection=\"0\"");
                else
                    content += "\nbst.enable_gamepad_detection=\"0\"";

                if (Regex.IsMatch(content, "enable_gamepad_vibration=\"[^\"]*\""))
                    content = Regex.Replace(content, "enable_gamepad_vibration=\"[^\"]*\"", "enable_gamepad_vibration=\"0\"");
                else
                    content += "\nbst.enable_gamepad_vibration=\"0\"";

                if (Regex.IsMatch(content, "enable_native_gamepad=\"[^\"]*\""))
                    content = Regex.Replace(content, "enable_native_gamepad=\"[^\"]*\"", "enable_native_gamepad=\"2\"");
                else
                    content += "\nbst.enable_native_gamepad=\"2\"";

                // Group $1 keeps the "bst.instance.<key>.max_fps=" prefix, so only the quoted
                // value changes.
                if (Regex.IsMatch(content, $"(bst\\.instance\\.{instanceKey}\\.max_fps=)\"[^\"]*\""))
                    content = Regex.Replace(content, $"(bst\\.instance\\.{instanceKey}\\.max_fps=)\"[^\"]*\"", "$1\"240\"");
                else
                    content += $"\nbst.instance.{instanceKey}.max_fps=\"240\"";

                if (Regex.IsMatch(content, $"(bst\\.instance\\.{instanceKey}\\.enable_high_fps=)\"[^\"]*\""))
                    content = Regex.Replace(content, $"(bst\\.instance\\.{instanceKey}\\.enable_high_fps=)\"[^\"]*\"", "$1\"1\"");
                else
                    content += $"\nbst.instance.{instanceKey}.enable_high_fps=\"1\"";

                if (Regex.IsMatch(content, $"(bst\\.instance\\.{instanceKey}\\.device_profile_code=)\"[^\"]*\""))
                    content = Regex.Replace(content, $"(bst\\.instance\\.{instanceKey}\\.device_profile_code=)\"[^\"]*\"", "$1\"rogt\"");
                else
                    content += $"\nbst.instance.{instanceKey}.device_profile_code=\"rogt\"";

                if (Regex.IsMatch(content, $"(bst\\.instance\\.{instanceKey}\\.graphics_renderer=)\"[^\"]*\""))
                    content = Regex.Replace(content, $"(bst\\.instance\\.{instanceKey}\\.graphics_renderer=)\"[^\"]*\"", "$1\"gl\"");
                else
                    content += $"\nbst.instance.{instanceKey}.graphics_renderer=\"gl\"";

                if (Regex.IsMatch(content, $"(bst\\.instance\\.{instanceKey}\\.enable_vsync=)\"[^\"]*\""))
                    content = Regex.Replace(content, $"(bst\\.instance\\.{instanceKey}\\.enable_vsync=)\"[^\"]*\"", "$1\"0\"");
                else
                    content += $"\nbst.instance.{instanceKey}.enable_vsync=\"0\"";

                // RAM, CPU and framebuffer values come from the helpers evaluated once at the top,
                // so all lines of one run agree.
                if (Regex.IsMatch(content, $"(bst\\.instance\\.{instanceKey}\\.ram=)\"[^\"]*\""))
                    content = Regex.Replace(content, $"(bst\\.instance\\.{instanceKey}\\.ram=)\"[^\"]*\"", $"$1\"{dynamicRam}\"");
                else
                    content += $"\nbst.instance.{instanceKey}.ram=\"{dynamicRam}\"";

                if (Regex.IsMatch(content, $"(bst\\.instance\\.{instanceKey}\\.cpus=)\"[^\"]*\""))
                    content = Regex.Replace(content, $"(bst\\.instance\\.{instanceKey}\\.cpus=)\"[^\"]*\"", $"$1\"{dynamicCpu}\"");
                else
                    content += $"\nbst.instance.{instanceKey}.cpus=\"{dynamicCpu}\"";

                if (Regex.IsMatch(content, $"(bst\\.instance\\.{instanceKey}\\.fb_width=)\"[^\"]*\""))
                    content = Regex.Replace(content, $"(bst\\.instance\\.{instanceKey}\\.fb_width=)\"[^\"]*\"", $"$1\"{dynamicWidth}\"");
                else
                    content += $"\nbst.instance.{instanceKey}.fb_width=\"{dynamicWidth}\"";

                if (Regex.IsMatch(content, $"(bst\\.instance\\.{instanceKey}\\.fb_height=)\"[^\"]*\""))
                    content = Regex.Replace(content, $"(bst\\.instance\\.{instanceKey}\\.fb_height=)\"[^\"]*\"", $"$1\"{dynamicHeight}\"");
                else
                    content += $"\nbst.instance.{instanceKey}.fb_height=\"{dynamicHeight}\"";

                if (Regex.IsMatch(content, $"(bst\\.instance\\.{instanceKey}\\.dpi=)\"[^\"]*\""))
                    content = Regex.Replace(content, $"(bst\\.instance\\.{instanceKey}\\.dpi=)\"[^\"]*\"", "$1\"240\"");
                else
                    content += $"\nbst.instance.{instanceKey}.dpi=\"240\"";

                File.WriteAllText(target.ConfFilePath, content, new UTF8Encoding(false));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets one key in the conf file. The key name and the flag decide between the form
        /// "bst.instance.&lt;key&gt;.&lt;name&gt;" and a global form. Patterns match only at the
        /// file start or after a newline, allow spaces around "=", and keep the key and separator
        /// while swapping the quoted value on every matching line. A value not found is appended.
        /// </summary>
        public bool SetConfValue(EmulatorInstanceInfo target, string keyName, string value, bool isInstanceSpecific = false)
        {
            if (target == null || string.IsNullOrWhiteSpace(target.ConfFilePath) || !File.Exists(target.ConfFilePath))
                return false;

            try
            {
                string content = File.ReadAllText(target.ConfFilePath);
                string instanceKey = string.IsNullOrWhiteSpace(target.InstanceKey) ? "Pie64_5" : target.InstanceKey;

                // Any name in this list is treated as instance-specific even when the caller
                // passes false.
                bool isSpec = isInstanceSpecific || keyName is "max_fps" or "enable_high_fps" or "device_profile_code" or "graphics_renderer" or "enable_vsync" or "ram" or "dpi" or "cpus" or "fb_width" or "fb_height" or "astc_decoding_mode";

                if (isSpec)
                {
                    string key = $"bst.instance.{instanceKey}.{keyName}";
                    // For example, with key "bst.instance.Pie64_5.max_fps", the line
                    // bst.instance.Pie64_5.max_fps = "60" becomes bst.instance.Pie64_5.max_fps =
                    // "240", keeping its spacing.
                    string regExpr = $@"(^|\n)({Regex.Escape(key)}\s*=\s*)""[^""]*""";
                    if (Regex.IsMatch(content, regExpr))
                        content = Regex.Replace(content, regExpr, $"$1$2\"{value}\"");
                    else
                        content += $"\n{key}=\"{value}\"";
                    // The bst.feature form of this key is also updated when present, but it is
                    // never appended.
                    if (keyName == "astc_decoding_mode")
                    {
                        string featKey = "bst.feature.astc_decoding_mode";
                        string featRegExpr = $@"(^|\n)({Regex.Escape(featKey)}\s*=\s*)""[^""]*""";
                        if (Regex.IsMatch(content, featRegExpr))
                            content = Regex.Replace(content, featRegExpr, $"$1$2\"{value}\"");
                    }
                }
                else
                {
                    // Any name starting with "qt" maps to bst.qt_renderer; the bst.feature form is
                    // tried only when the bst. form is absent. For example, a file holding only
                    // bst.feature.qt_renderer gets that line changed. When neither form exists,
                    // the bst. form is appended.
                    string key = keyName.StartsWith("qt") ? "bst.qt_renderer" : $"bst.{keyName}";
                    string regExpr = $@"(^|\n)({Regex.Escape(key)}\s*=\s*)""[^""]*""";
                    if (Regex.IsMatch(content, regExpr))
                        content = Regex.Replace(content, regExpr, $"$1$2\"{value}\"");
                    else
                    {
                        string featKey = $"bst.feature.{keyName}";
                        string featRegExpr = $@"(^|\n)({Regex.Escape(featKey)}\s*=\s*)""[^""]*""";
                        if (Regex.IsMatch(content, featRegExpr))
                            content = Regex.Replace(content, featRegExpr, $"$1$2\"{value}\"");
                        else
                            content += $"\n{key}=\"{value}\"";
                    }
                }

                File.WriteAllText(target.ConfFilePath, content, new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Maps each rule id, accepted under two aliases, to a single edit. EMU_01 changes the
        /// .bstk file through PatchSpecCtrl; every other id changes one conf key through
        /// SetConfValue. Unknown ids return true without touching anything.
        /// </summary>
        public bool ApplyIndividualVmRule(EmulatorInstanceInfo target, string ruleId)
        {
            if (target == null) return false;
            // Normalizing lets " emu_03 " match "EMU_03".
            switch (ruleId.ToUpperInvariant().Trim())
            {
                case "EMU_01":
                case "ARES-EMU-94":
                    return PatchSpecCtrl(target, false);
                case "EMU_02":
                case "ARES-EMU-95":
                    return SetConfValue(target, "astc_decoding_mode", "disabled", true);
                case "EMU_03":
                case "ARES-EMU-96":
                    return SetConfValue(target, "qt_renderer", "Software");
                case "EMU_04":
                case "ARES-EMU-97":
                    return SetConfValue(target, "device_profile_code", "rogt", true);
                case "EMU_05":
                case "ARES-EMU-98":
                    return SetConfValue(target, "enable_high_fps", "1", true);
                case "EMU_06":
                case "ARES-EMU-99":
                    return SetConfValue(target, "max_fps", "240", true);
                case "EMU_07":
                case "ARES-EMU-100":
                    return SetConfValue(target, "enable_vsync", "0", true);
                case "EMU_08":
                case "ARES-EMU-101":
                    return SetConfValue(target, "enable_gamepad_detection", "0");
                case "EMU_09":
                case "ARES-EMU-102":
                    return SetConfValue(target, "enable_gamepad_vibration", "0");
                case "EMU_10":
                case "ARES-EMU-103":
                    return SetConfValue(target, "enable_native_gamepad", "2");
                case "EMU_11":
                case "ARES-EMU-104":
                    return SetConfValue(target, "graphics_renderer", "gl", true);
                case "EMU_12":
                case "ARES-EMU-105":
                    // Host-derived values are computed when the rule is applied, so they follow
                    // the current machine.
                    return SetConfValue(target, "ram", GetDynamicVmRamMb().ToString(), true);
                case "EMU_13":
                case "ARES-EMU-106":
                    return SetConfValue(target, "cpus", GetDynamicVmCpuCores().ToString(), true);
                case "EMU_14":
                case "ARES-EMU-107":
                    return SetConfValue(target, "fb_width", GetDynamicFramebufferResolution().Width.ToString(), true);
                case "EMU_15":
                case "ARES-EMU-108":
                    return SetConfValue(target, "fb_height", GetDynamicFramebufferResolution().Height.ToString(), true);
                case "EMU_16":
                case "ARES-EMU-109":
                    return SetConfValue(target, "dpi", "240", true);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Reverses the same rule ids with fixed values. The graphics_renderer and dpi rules write
        /// the same values as applying them, so those rules are unchanged by a restore. EMU_04
        /// writes an empty quoted value instead of removing the key.
        /// </summary>
        public bool RestoreIndividualVmRule(EmulatorInstanceInfo target, string ruleId)
        {
            if (target == null) return false;
            switch (ruleId.ToUpperInvariant().Trim())
            {
                case "EMU_01":
                case "ARES-EMU-94":
                    return PatchSpecCtrl(target, true);
                case "EMU_02":
                case "ARES-EMU-95":
                    return SetConfValue(target, "astc_decoding_mode", "aga", true);
                case "EMU_03":
                case "ARES-EMU-96":
                    return SetConfValue(target, "qt_renderer", "OpenGL");
                case "EMU_04":
                case "ARES-EMU-97":
                    return SetConfValue(target, "device_profile_code", "", true);
                case "EMU_05":
                case "ARES-EMU-98":
                    return SetConfValue(target, "enable_high_fps", "0", true);
                case "EMU_06":
                case "ARES-EMU-99":
                    return SetConfValue(target, "max_fps", "60", true);
                case "EMU_07":
                case "ARES-EMU-100":
                    return SetConfValue(target, "enable_vsync", "1", true);
                case "EMU_08":
                case "ARES-EMU-101":
                    return SetConfValue(target, "enable_gamepad_detection", "1");
                case "EMU_09":
                case "ARES-EMU-102":
                    return SetConfValue(target, "enable_gamepad_vibration", "1");
                case "EMU_10":
                case "ARES-EMU-103":
                    return SetConfValue(target, "enable_native_gamepad", "1");
                case "EMU_11":
                case "ARES-EMU-104":
                    return SetConfValue(target, "graphics_renderer", "gl", true);
                case "EMU_12":
                case "ARES-EMU-105":
                    // Restore values are fixed rather than host-derived, so a restore can differ
                    // from the value the conf held before the rule was applied.
                    return SetConfValue(target, "ram", "4096", true);
                case "EMU_13":
                case "ARES-EMU-106":
                    return SetConfValue(target, "cpus", "4", true);
                case "EMU_14":
                case "ARES-EMU-107":
                    return SetConfValue(target, "fb_width", "1920", true);
                case "EMU_15":
                case "ARES-EMU-108":
                    return SetConfValue(target, "fb_height", "1080", true);
                case "EMU_16":
                case "ARES-EMU-109":
                    return SetConfValue(target, "dpi", "240", true);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Calls PatchSpecCtrl and then SetConfValue once per key, so the conf file is read and
        /// written again on each call. The individual results are ignored, and the method returns
        /// true even if some edits failed. It returns false only when the conf file is missing or
        /// an exception escapes.
        /// </summary>
        public bool RestoreCompleteConfOverclock(EmulatorInstanceInfo target)
        {
            if (target == null || string.IsNullOrWhiteSpace(target.ConfFilePath) || !File.Exists(target.ConfFilePath))
                return false;

            try
            {
                PatchSpecCtrl(target, enable: true);
                SetConfValue(target, "astc_decoding_mode", "aga", true);
                SetConfValue(target, "qt_renderer", "OpenGL");
                SetConfValue(target, "device_profile_code", "", true);
                SetConfValue(target, "enable_high_fps", "0", true);
                SetConfValue(target, "max_fps", "60", true);
                SetConfValue(target, "enable_vsync", "1", true);
                SetConfValue(target, "enable_gamepad_detection", "1");
                SetConfValue(target, "enable_gamepad_vibration", "1");
                SetConfValue(target, "enable_native_gamepad", "1");
                SetConfValue(target, "graphics_renderer", "gl", true);
                SetConfValue(target, "ram", "4096", true);
                SetConfValue(target, "cpus", "4", true);
                SetConfValue(target, "fb_width", "1920", true);
                SetConfValue(target, "fb_height", "1080", true);
                SetConfValue(target, "dpi", "240", true);
                return true;
            }
            catch { return false; }
        }
    }
}
