/*
 * Finds emulator VM instances on the machine and describes each one as an EmulatorInstanceInfo.
 * DiscoverInstances gathers candidate data folders from registry values, from the folders of
 * running player processes and from fixed folder names on every ready drive. It collects them in
 * one set through AddCandidateDirectory, then reads each folder's bluestacks.conf for display
 * names and turns the subfolders of its Engine folder into VM entries. CreateCustomInstance builds
 * a single descriptor from a folder or file the user picks, and uses ResolveDataDirFromExecutable
 * when that file is an executable. Both share ResolveHdPlayerExecutable and
 * CheckIfHdPlayerRunning, which read the process list again on every call. Registry, file and
 * process errors are caught and swallowed, so a failure shows up as an empty string or a missing
 * entry, never as an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using ARES.Core.Models;
using Microsoft.Win32;

namespace ARES.Core.Services
{
    /// <summary>
    /// Automatically discovers all installed MSI App Player / BlueStacks 5 VM instances
    /// by checking: Windows Registry, running process path, and known filesystem locations.
    /// </summary>
    public class EmulatorDiscoveryService
    {
        // Known Windows Registry locations where BlueStacks / MSI App Player installer writes its paths
        private static readonly string[] RegistryPaths =
        {
            @"SOFTWARE\BlueStacks_msi5",
            @"SOFTWARE\BlueStacks_nxt",
            @"SOFTWARE\BlueStacks",
            @"SOFTWARE\BlueStacksInstaller",
            @"SOFTWARE\WOW6432Node\BlueStacks_msi5",
            @"SOFTWARE\WOW6432Node\BlueStacks_nxt",
            @"SOFTWARE\WOW6432Node\BlueStacks"
        };

        // Registry keys that might contain the user data directory
        private static readonly string[] RegistryValueNames =
        {
            "UserDefinedDir",
            "DataDir",
            "InstallDir",
            "LogDir"
        };

        /// <summary>
        /// Discovers all available emulator instances across all fallback methods.
        /// </summary>
        public List<EmulatorInstanceInfo> DiscoverInstances()
        {
            // Entries are appended per VM folder below and sorted only at the end, after the
            // fallback entry has had its chance to be added.
            var instances = new List<EmulatorInstanceInfo>();
            // The case-insensitive comparer keeps a folder once when registry, process and drive
            // scans report it with different casing, so its VMs are not listed twice.
            var discoveredDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. Search Registry
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                // Both registry views are opened for each hive so keys redirected for 32-bit
                // software are found on 64-bit Windows. Together with the explicit WOW6432Node
                // paths, the same key can be read more than once, and the set absorbs the repeats.
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    foreach (var subKeyPath in RegistryPaths)
                    {
                        // The try sits inside the innermost loop so a denied or broken key skips
                        // only that one path and the remaining hives, views and paths are still
                        // read.
                        try
                        {
                            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                            using var subKey = baseKey.OpenSubKey(subKeyPath);
                            if (subKey != null)
                            {
                                foreach (var valName in RegistryValueNames)
                                {
                                    // GetValue returns null for a missing value. A value that is
                                    // not an existing folder, such as a log path that is gone, is
                                    // dropped by AddCandidateDirectory.
                                    var rawVal = subKey.GetValue(valName)?.ToString();
                                    if (!string.IsNullOrWhiteSpace(rawVal))
                                    {
                                        AddCandidateDirectory(discoveredDirs, rawVal);
                                    }
                                }
                            }
                        }
                        catch { /* Registry access denied or key invalid */ }
                    }
                }
            }

            // 2. Search Active Emulator Processes
            try
            {
                // Process names are given without the .exe extension. The second name is tried
                // only when no process with the first name is found.
                var hdProcesses = Process.GetProcessesByName("HD-Player");
                if (hdProcesses.Length == 0)
                {
                    foreach (var p in hdProcesses) p.Dispose();
                    hdProcesses = Process.GetProcessesByName("BlueStacks");
                }

                foreach (var proc in hdProcesses)
                {
                    try
                    {
                        // Reading MainModule can throw for a process the caller may not inspect,
                        // for example one of another bitness or one running elevated. The inner
                        // catch then skips that process only.
                        var path = proc.MainModule?.FileName;
                        if (!string.IsNullOrEmpty(path))
                        {
                            var exeDir = Path.GetDirectoryName(path);
                            if (!string.IsNullOrEmpty(exeDir))
                            {
                                AddCandidateDirectory(discoveredDirs, exeDir);
                                
                                // The executable's parent folder is added as well, because the
                                // executable can sit one level below the folder that holds
                                // bluestacks.conf. Only folders that exist are kept.
                                var parentDir = Directory.GetParent(exeDir)?.FullName;
                                if (parentDir != null)
                                {
                                    AddCandidateDirectory(discoveredDirs, parentDir);
                                }
                            }
                        }
                    }
                    catch { } // Permission errors when reading module paths
                    finally
                    {
                        // Each Process object is disposed whether or not its path could be read.
                        proc.Dispose();
                    }
                }
            }
            catch { }

            // 3. Fallback File System Scans (Drives)
            try
            {
                // IsReady skips drives without usable media, such as an empty card reader, where
                // reading the root would throw.
                var drives = DriveInfo.GetDrives();
                foreach (var drive in drives)
                {
                    if (drive.IsReady)
                    {
                        var root = drive.RootDirectory.FullName;
                        // Check standard default locations
                        var potentialPaths = new[]
                        {
                            Path.Combine(root, "ProgramData", "BlueStacks_msi5"),
                            Path.Combine(root, "ProgramData", "BlueStacks_nxt"),
                            Path.Combine(root, "ProgramData", "BlueStacks"),
                            Path.Combine(root, "BlueStacks_msi5"),
                            Path.Combine(root, "BlueStacks_nxt"),
                            Path.Combine(root, "BlueStacks"),
                            Path.Combine(root, "Program Files", "BlueStacks_msi5"),
                            Path.Combine(root, "Program Files", "BlueStacks_nxt"),
                            Path.Combine(root, "Program Files (x86)", "BlueStacks_msi5"),
                            Path.Combine(root, "Program Files (x86)", "BlueStacks_nxt"),
                            Path.Combine(root, "MSI App Player"),
                            Path.Combine(root, "Games", "BlueStacks_msi5"),
                            Path.Combine(root, "Games", "BlueStacks_nxt"),
                            Path.Combine(root, "Games", "MSI App Player")
                        };

                        // Only the default locations that exist on this drive become candidates,
                        // so a drive without any of them adds nothing.
                        foreach (var p in potentialPaths)
                        {
                            if (Directory.Exists(p))
                            {
                                AddCandidateDirectory(discoveredDirs, p);
                            }
                        }
                    }
                }
            }
            catch { }

            // Check if HD-Player is currently running to update instance status
            int runningPid = 0;
            // The process check runs once, and every instance gets the same flag and PID. These
            // come from the first HD-Player process found, whichever VM it is running.
            bool isRunning = CheckIfHdPlayerRunning(out runningPid);

            // Convert candidate directories to discrete EmulatorInstanceInfo entries
            foreach (var candidate in discoveredDirs)
            {
                // bluestacks.conf is expected directly in the candidate. When the candidate is an
                // Engine folder, the file is looked for in its parent instead.
                var confFile = Path.Combine(candidate, "bluestacks.conf");
                if (!File.Exists(confFile))
                {
                    // Check one level up if this is the Engine folder
                    var parentDir = Directory.GetParent(candidate)?.FullName;
                    // At a drive root the parent is null, and the empty string makes Path.Combine
                    // return the bare file name.
                    var parentConf = Path.Combine(parentDir ?? "", "bluestacks.conf");
                    if (File.Exists(parentConf))
                    {
                        confFile = parentConf;
                    }
                }

                // Trimming the separator keeps GetFileName from returning an empty name:
                // "D:\Data\Engine\" gives "Engine", not "".
                var folderName = Path.GetFileName(candidate.TrimEnd('\\', '/'));
                // Any folder name containing "msi", in any case, gets the first label. Every other
                // folder name gets the second.
                var flavorLabel = folderName.Contains("msi", StringComparison.OrdinalIgnoreCase) ? "MSI App Player 5" : "BlueStacks 5";

                // Parse display names from conf file
                var instanceNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(confFile))
                {
                    try
                    {
                        var lines = File.ReadAllLines(confFile);
                        foreach (var line in lines)
                        {
                            // For the line bst.instance.Pie64_5.display_name="Main", group 1 is
                            // Pie64_5 and group 2 is Main. A key with a dot, or an empty or
                            // unquoted name, does not match, and a later line for the same key
                            // overwrites an earlier one.
                            var match = Regex.Match(line, @"bst\.instance\.([^.]+)\.display_name=""([^""]+)""");
                            if (match.Success)
                            {
                                instanceNames[match.Groups[1].Value] = match.Groups[2].Value;
                            }
                        }
                    }
                    catch { }
                }

                // The Engine subfolder of a data folder holds one subfolder per VM.
                var engineDir = Path.Combine(candidate, "Engine");
                // When the candidate is itself an Engine folder, its own subfolders are treated as
                // the VM folders, unless its parent is a candidate too and lists them already.
                if (!Directory.Exists(engineDir) && folderName.Equals("Engine", StringComparison.OrdinalIgnoreCase) &&
                    !discoveredDirs.Contains(Directory.GetParent(candidate)?.FullName ?? ""))
                {
                    engineDir = candidate;
                }

                if (Directory.Exists(engineDir))
                {
                    // Every direct subfolder becomes a VM entry unless its name is one of the
                    // three skipped below.
                    var vms = Directory.GetDirectories(engineDir);
                    foreach (var vmPath in vms)
                    {
                        var vmKey = Path.GetFileName(vmPath);
                        if (vmKey.Equals("UserData", StringComparison.OrdinalIgnoreCase) || 
                            vmKey.Equals("Manager", StringComparison.OrdinalIgnoreCase) ||
                            vmKey.Equals("Logs", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // The expected disk descriptor is named after its VM folder. Otherwise the
                        // first .bstk file GetFiles returns is used, and if there is none the
                        // expected, missing path is kept.
                        var vmBstk = Path.Combine(vmPath, vmKey + ".bstk");
                        if (!File.Exists(vmBstk))
                        {
                            try
                            {
                                var files = Directory.GetFiles(vmPath, "*.bstk");
                                if (files.Length > 0) vmBstk = files[0];
                            }
                            catch { }
                        }

                        // displayName stays null when the conf file had no name for this VM key.
                        instanceNames.TryGetValue(vmKey, out var displayName);
                        
                        // GetPathRoot("D:\ProgramData\X") is "D:\", which the trim turns into
                        // "D:". "C:" is used only when no root can be taken.
                        var driveRoot = Path.GetPathRoot(candidate)?.TrimEnd('\\') ?? "C:";
                        string finalDisplayName;
                        if (!string.IsNullOrWhiteSpace(displayName))
                        {
                            // With the label L, VM key Pie64_5, conf name Main and root D:, this
                            // gives "L - Pie64_5 (Main) [D:]".
                            finalDisplayName = $"{flavorLabel} - {vmKey} ({displayName}) [{driveRoot}]";
                        }
                        else
                        {
                            finalDisplayName = $"{flavorLabel} - {vmKey} [{driveRoot}]";
                        }

                        // Try to resolve the associated executable
                        var exePath = ResolveHdPlayerExecutable(folderName);

                        // A VM is listed once even when its data folder and its Engine folder are
                        // both candidates, under the data folder's flavor.
                        instances.Add(new EmulatorInstanceInfo
                        {
                            InstanceKey = vmKey,
                            DisplayName = finalDisplayName,
                            Flavor = folderName,
                            UserDataDir = candidate,
                            BstkFilePath = vmBstk,
                            ConfFilePath = confFile,
                            ExecutablePath = exePath,
                            IsRunning = isRunning,
                            ProcessId = runningPid,
                            IsDetected = File.Exists(confFile) || File.Exists(vmBstk)
                        });
                    }
                }
            }

            // If nothing found, inject the default Pie64_5 baseline as a fallback candidate
            if (instances.Count == 0)
            {
                // This placeholder points at fixed default paths that were not checked, and
                // IsDetected is false so callers can tell it was not actually found.
                instances.Add(new EmulatorInstanceInfo
                {
                    InstanceKey = "Pie64_5",
                    DisplayName = "MSI App Player 5 - Pie64_5 (Auto-Detect Default)",
                    Flavor = "BlueStacks_msi5",
                    UserDataDir = @"C:\ProgramData\BlueStacks_msi5",
                    BstkFilePath = @"C:\ProgramData\BlueStacks_msi5\Engine\Pie64_5\Pie64_5.bstk",
                    ConfFilePath = @"C:\ProgramData\BlueStacks_msi5\bluestacks.conf",
                    ExecutablePath = ResolveHdPlayerExecutable("BlueStacks_msi5"),
                    IsRunning = isRunning,
                    ProcessId = runningPid,
                    IsDetected = false
                });
            }

            // Sort: Pie64_5 first, then alphabetical by display name
            instances.Sort((a, b) => {
                // An entry keyed Pie64_5 sorts ahead of any other key. Two Pie64_5 entries fall
                // through to the display-name comparison.
                if (a.InstanceKey.Equals("Pie64_5", StringComparison.OrdinalIgnoreCase) && !b.InstanceKey.Equals("Pie64_5", StringComparison.OrdinalIgnoreCase)) return -1;
                if (b.InstanceKey.Equals("Pie64_5", StringComparison.OrdinalIgnoreCase) && !a.InstanceKey.Equals("Pie64_5", StringComparison.OrdinalIgnoreCase)) return 1;
                // Ordinal ignore-case comparison orders "a - x" and "A - y" by their later
                // characters, not by case.
                return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            });

            // The list is never empty, because the placeholder entry is added when nothing was
            // found.
            return instances;
        }

        /// <summary>
        /// Adds a path to the candidate set only if it names an existing folder, after stripping
        /// the quotes and whitespace that registry values often carry. For example, "\"D:\Data\" "
        /// becomes D:\Data.
        /// </summary>
        private static void AddCandidateDirectory(HashSet<string> dirSet, string path)
        {
            // Null and blank values return at once, before any trimming or disk access.
            if (string.IsNullOrWhiteSpace(path)) return;
            // Trim removes only leading and trailing characters, so quotes or spaces inside the
            // path are kept.
            var trimmed = path.Trim('"', ' ', '\t', '\r', '\n');
            if (Directory.Exists(trimmed))
            {
                // HashSet.Add ignores a folder that is already present, so repeated reports cost
                // nothing.
                dirSet.Add(trimmed);
                
                // Also if it's the "Engine" folder, add its parent
                if (trimmed.EndsWith("Engine", StringComparison.OrdinalIgnoreCase))
                {
                    // Any path whose text ends in Engine also adds its parent, so the data folder
                    // holding bluestacks.conf becomes a candidate too.
                    var parent = Directory.GetParent(trimmed)?.FullName;
                    if (parent != null && Directory.Exists(parent))
                    {
                        dirSet.Add(parent);
                    }
                }
            }
        }

        /// <summary>
        /// Scans an emulator executable path to find its associated Android data directory automatically.
        /// </summary>
        public static string ResolveDataDirFromExecutable(string exePath)
        {
            // Tries four ways in order and returns the first folder found: the executable's
            // folder, its parent, a matching registry entry and a drive scan. An empty string
            // means no data folder was found or an error occurred.
            try
            {
                // GetDirectoryName returns null for a drive root or an empty path, and both end
                // here as "".
                var exeDir = Path.GetDirectoryName(exePath) ?? "";
                if (string.IsNullOrWhiteSpace(exeDir)) return "";

                // Case 1: Executable is in standard Engine folder root
                var confInExeDir = Path.Combine(exeDir, "bluestacks.conf");
                // A bluestacks.conf next to the executable makes the executable's own folder the
                // answer.
                if (File.Exists(confInExeDir)) return exeDir;

                // Case 2: Executable is nested inside Engine subfolder
                var parentDir = Directory.GetParent(exeDir)?.FullName;
                // This also finds the data folder when the executable sits one level below it.
                if (parentDir != null && File.Exists(Path.Combine(parentDir, "bluestacks.conf")))
                {
                    return parentDir;
                }

                // Case 3: Interrogate Windows Registry for installation paths matching exe location
                foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                {
                    foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    {
                        foreach (var subKeyPath in RegistryPaths)
                        {
                            try
                            {
                                // Each subkey is opened inside its own try, so a single failing
                                // key does not stop the registry search.
                                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                                using var subKey = baseKey.OpenSubKey(subKeyPath);
                                if (subKey != null)
                                {
                                    // Only InstallDir is compared with the executable's location.
                                    // DataDir or UserDefinedDir is then returned from the same
                                    // key.
                                    var installDir = subKey.GetValue("InstallDir")?.ToString();
                                    if (!string.IsNullOrEmpty(installDir))
                                    {
                                        // The install folder matches when it is equal to the
                                        // executable folder or is one of its parent folders, so a
                                        // sibling such as "BlueStacks_msi5x" does not match
                                        // "BlueStacks_msi5".
                                        if (string.Equals(installDir.TrimEnd('\\', '/'), exeDir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) ||
                                            exeDir.StartsWith(installDir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // DataDir takes precedence, and UserDefinedDir is read
                                            // only when DataDir is absent. The folder must exist
                                            // before it is returned.
                                            var userDir = subKey.GetValue("DataDir")?.ToString() ?? subKey.GetValue("UserDefinedDir")?.ToString();
                                            if (!string.IsNullOrEmpty(userDir) && Directory.Exists(userDir))
                                            {
                                                return userDir;
                                            }
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }

                // Case 4: Fallback scan standard filesystem partitions
                var folderName = Path.GetFileName(exeDir);
                // An executable directly in a drive root or directly in Program Files gives no
                // useful folder name, so the default folder name is searched instead.
                if (string.IsNullOrWhiteSpace(folderName) || folderName.Equals("Program Files", StringComparison.OrdinalIgnoreCase))
                {
                    folderName = "BlueStacks_msi5";
                }

                var drives = DriveInfo.GetDrives();
                foreach (var drive in drives)
                {
                    if (drive.IsReady)
                    {
                        var root = drive.RootDirectory.FullName;
                        // For D:\Apps\Player\x.exe the folder name is Player, so each ready drive
                        // is checked for X:\ProgramData\Player and then X:\Player, and each needs
                        // a bluestacks.conf.
                        var programDataPath = Path.Combine(root, "ProgramData", folderName);
                        if (Directory.Exists(programDataPath) && File.Exists(Path.Combine(programDataPath, "bluestacks.conf")))
                        {
                            return programDataPath;
                        }

                        var rootPath = Path.Combine(root, folderName);
                        if (Directory.Exists(rootPath) && File.Exists(Path.Combine(rootPath, "bluestacks.conf")))
                        {
                            return rootPath;
                        }
                    }
                }
            }
            catch { }

            // Reached when every case fails or an exception is caught above.
            return "";
        }

        /// <summary>
        /// Creates a custom instance descriptor pointing to a user-provided path.
        /// </summary>
        public EmulatorInstanceInfo CreateCustomInstance(string filePath)
        {
            // A folder is used as it is, and a file is replaced by its folder. The default path is
            // used only when GetDirectoryName returns null, such as for a drive root.
            var candidateDir = Directory.Exists(filePath) ? filePath : (Path.GetDirectoryName(filePath) ?? @"C:\ProgramData\BlueStacks_msi5");
            // The VM key stays at this default unless a .bstk file is given or found.
            var candidateVmKey = "Pie64_5";
            var candidateBstk = "";
            var candidateConf = "";
            var candidateExe = "";

            try
            {
                // A path that is not an existing file, such as a folder, skips the extension
                // handling and goes straight to the searches below.
                if (File.Exists(filePath))
                {
                    // The extension is lowercased, so ".EXE" and ".Conf" select the same branches
                    // as lowercase ones.
                    var ext = Path.GetExtension(filePath).ToLowerInvariant();
                    if (ext == ".exe")
                    {
                        candidateExe = filePath;
                        
                        // Resolve the data directory from the executable's location
                        var resolvedDataDir = ResolveDataDirFromExecutable(filePath);
                        if (!string.IsNullOrEmpty(resolvedDataDir) && Directory.Exists(resolvedDataDir))
                        {
                            candidateDir = resolvedDataDir;
                        }

                        // This conf path may not exist. The resolution step below checks it and
                        // searches again if needed.
                        candidateConf = Path.Combine(candidateDir, "bluestacks.conf");
                    }
                    else if (ext == ".conf")
                    {
                        candidateConf = filePath;
                        candidateDir = Path.GetDirectoryName(filePath) ?? candidateDir;
                    }
                    else if (ext == ".bstk")
                    {
                        candidateBstk = filePath;
                        candidateVmKey = Path.GetFileNameWithoutExtension(filePath);
                        // Three parents lead from C:\Data\Engine\VM1\VM1.bstk to VM1, then Engine,
                        // then C:\Data. That folder is used only if it holds a bluestacks.conf.
                        var dataDir = Directory.GetParent(Directory.GetParent(Directory.GetParent(filePath)?.FullName ?? "")?.FullName ?? "")?.FullName;
                        if (!string.IsNullOrEmpty(dataDir) && File.Exists(Path.Combine(dataDir, "bluestacks.conf")))
                        {
                            candidateConf = Path.Combine(dataDir, "bluestacks.conf");
                            candidateDir = dataDir;
                        }
                    }
                }

                // Resolve bluestacks.conf
                if (string.IsNullOrEmpty(candidateConf) || !File.Exists(candidateConf))
                {
                    var standardConf = Path.Combine(candidateDir, "bluestacks.conf");
                    if (File.Exists(standardConf))
                    {
                        candidateConf = standardConf;
                    }
                    else
                    {
                        // This search covers every subfolder and takes the first bluestacks.conf.
                        // A subfolder it cannot read ends this search only.
                        string[] findConfs;
                        // Errors other than access denial, such as a missing folder, go to the
                        // outer catch. That skips every remaining step and returns the values
                        // filled so far.
                        try { findConfs = Directory.GetFiles(candidateDir, "bluestacks.conf", SearchOption.AllDirectories); }
                        catch (UnauthorizedAccessException) { findConfs = new string[0]; }
                        if (findConfs.Length > 0)
                        {
                            candidateConf = findConfs[0];
                        }
                        else
                        {
                            var parentDir = Directory.GetParent(candidateDir)?.FullName;
                            if (parentDir != null)
                            {
                                var parentConf = Path.Combine(parentDir, "bluestacks.conf");
                                if (File.Exists(parentConf))
                                {
                                    candidateConf = parentConf;
                                }
                            }
                        }
                    }
                }

                // Resolve bstk
                if (string.IsNullOrEmpty(candidateBstk) || !File.Exists(candidateBstk))
                {
                    var engineDir = Path.Combine(candidateDir, "Engine");
                    // Searching Engine first keeps the match among VM folders when the data folder
                    // also holds other content. The first match sets the VM key.
                    var searchBase = Directory.Exists(engineDir) ? engineDir : candidateDir;
                    string[] findBstks;
                    try { findBstks = Directory.GetFiles(searchBase, "*.bstk", SearchOption.AllDirectories); }
                    catch (UnauthorizedAccessException) { findBstks = new string[0]; }
                    if (findBstks.Length > 0)
                    {
                        candidateBstk = findBstks[0];
                        candidateVmKey = Path.GetFileNameWithoutExtension(candidateBstk);
                    }
                }

                // A given executable is kept as it is. Otherwise one is looked up using the data
                // folder's name.
                if (string.IsNullOrEmpty(candidateExe))
                {
                    candidateExe = ResolveHdPlayerExecutable(Path.GetFileName(candidateDir));
                }
            }
            catch { }

            // A descriptor is returned even when every lookup failed. IsDetected is then false,
            // because neither the conf nor the .bstk path exists.
            return new EmulatorInstanceInfo
            {
                InstanceKey = candidateVmKey,
                DisplayName = $"Custom Location - {candidateVmKey} ({Path.GetFileName(candidateDir)})",
                Flavor = "Custom",
                UserDataDir = candidateDir,
                BstkFilePath = candidateBstk,
                ConfFilePath = candidateConf,
                ExecutablePath = candidateExe,
                IsRunning = CheckIfHdPlayerRunning(out var pid),
                ProcessId = pid,
                IsDetected = File.Exists(candidateConf) || File.Exists(candidateBstk)
            };
        }

        /// <summary>
        /// Finds HD-Player.exe path via process, registry, and filesystem scanning.
        /// </summary>
        public static string ResolveHdPlayerExecutable(string flavor)
        {
            // 1. Check process path directly
            try
            {
                // The first existing path wins, checked in this order: the running player's module
                // path, the registry InstallDir values, then fixed paths on each ready drive. An
                // empty string means nothing was found.
                var procs = Process.GetProcessesByName("HD-Player");
                try
                {
                    if (procs.Length > 0)
                    {
                        // Only the first process is examined. If its path cannot be read or no
                        // longer exists, the search moves on to the registry.
                        if (!string.IsNullOrEmpty(procs[0].MainModule?.FileName))
                        {
                            var p = procs[0].MainModule!.FileName;
                            if (File.Exists(p)) return p;
                        }
                    }
                }
                finally
                {
                    // The finally block disposes every Process object, including when the early
                    // return above is taken.
                    foreach (var p in procs) p.Dispose();
                }
            }
            catch { }

            // 2. Query all registry keys for "InstallDir"
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    foreach (var subKeyPath in RegistryPaths)
                    {
                        try
                        {
                            // The base key and subkey are disposed at the end of each iteration,
                            // which includes the early return.
                            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                            using var subKey = baseKey.OpenSubKey(subKeyPath);
                            if (subKey != null)
                            {
                                var installDir = subKey.GetValue("InstallDir")?.ToString();
                                if (!string.IsNullOrWhiteSpace(installDir))
                                {
                                    // Path.Combine handles an InstallDir with or without a
                                    // trailing separator.
                                    var p = Path.Combine(installDir, "HD-Player.exe");
                                    if (File.Exists(p)) return p;
                                }
                            }
                        }
                        catch { }
                    }
                }
            }

            // 3. Fallback search across drives
            try
            {
                var drives = DriveInfo.GetDrives();
                // These paths are relative, so each is joined to every ready drive's root in the
                // order listed.
                string[] commonPaths = {
                    @"Program Files\BlueStacks_msi5\HD-Player.exe",
                    @"Program Files\BlueStacks_nxt\HD-Player.exe",
                    @"Program Files (x86)\BlueStacks_msi5\HD-Player.exe",
                    @"Program Files (x86)\BlueStacks_nxt\HD-Player.exe",
                    @"BlueStacks_msi5\HD-Player.exe",
                    @"BlueStacks_nxt\HD-Player.exe",
                    @"BlueStacks\HD-Player.exe",
                    @"Program Files\BlueStacks\HD-Player.exe",
                    @"Program Files (x86)\BlueStacks\HD-Player.exe"
                };

                foreach (var drive in drives)
                {
                    if (drive.IsReady)
                    {
                        foreach (var cp in commonPaths)
                        {
                            // Each probe has its own try, so a failing path does not end the scan
                            // of the others.
                            try
                            {
                                var full = Path.Combine(drive.RootDirectory.FullName, cp);
                                if (File.Exists(full)) return full;
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            // Callers store this empty string as the executable path when nothing was found.
            return "";
        }

        /// <summary>
        /// Reports whether any HD-Player process exists, and sets pid to the first one's Id. pid
        /// stays 0 when there is none or when listing processes fails.
        /// </summary>
        private static bool CheckIfHdPlayerRunning(out int pid)
        {
            pid = 0;
            try
            {
                var procs = Process.GetProcessesByName("HD-Player");
                try
                {
                    if (procs.Length > 0)
                    {
                        pid = procs[0].Id;
                        return true;
                    }
                }
                finally
                {
                    // Every returned Process object is disposed here, after the Id has been read.
                    foreach (var p in procs) p.Dispose();
                }
            }
            catch { }
            // False is returned both when no process matches and when the process query throws.
            return false;
        }
    }
}
