/*
 * Lists the wbadmin backup versions stored under WindowsImageBackup on the configured target, and
 * deletes them by running wbadmin. LoadVersions turns the target into a path and builds a
 * volume-GUID map from two WMI queries. It then parses every correctly named version folder under
 * every machine folder into a BackupVersionInfo with its time, total VHD size and one row per
 * backed-up volume. Volume rows come from BackupSpecs.xml first and are then completed from the
 * VHD files in the folder. Lookup and parse failures are logged through AppLogger and leave
 * partial results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BackupPanel.Models;

namespace BackupPanel.Services;

// Čitanje i brisanje verzija postojećeg wbadmin backupa (D:\WindowsImageBackup).
// Verzije se čitaju direktno s diska, a brišu preko "wbadmin delete backup".
public static class VersionService
{
    /// <summary>
    /// Matches names made of "Backup", a date with dashes, a space and six time digits without
    /// separators; the six groups are reassembled for ParseExact.
    /// </summary>
    private static readonly Regex VerDirName = new(
        @"^Backup (\d{4})-(\d{2})-(\d{2}) (\d{2})(\d{2})(\d{2})$",
        RegexOptions.Compiled);

    public static List<BackupVersionInfo> LoadVersions(string backupTarget)
    {
        var result = new List<BackupVersionInfo>();
        var root = ResolveTargetPath(backupTarget);
        // An unresolvable target or a missing WindowsImageBackup folder yields an empty list, not
        // an error.
        if (root == null) return result;
        var wb = Path.Combine(root, @"WindowsImageBackup");
        if (!Directory.Exists(wb)) return result;

        var volMap = LoadVolumeMap();                 // volume GUID → slovo, label, uloga, opis
        foreach (var machine in Directory.EnumerateDirectories(wb))
        {
            var machineName = Path.GetFileName(machine);
            // Subfolders whose names don't match VerDirName are skipped, because ParseVersionDir
            // returns null for them.
            foreach (var dir in Directory.EnumerateDirectories(machine))
            {
                var v = ParseVersionDir(dir, machineName, volMap);
                if (v != null) result.Add(v);
            }
        }
        result.Sort((a, b) => b.Time.CompareTo(a.Time));
        return result;
    }

    // Win32_Volume daje samo putanje (GUID → slovo/label). Tipove vidi MSFT_Partition,
    // pa se uloga veže preko GUID-a volumena.
    private static Dictionary<string, (string Letter, string Label, string Role, string RoleDesc)>
        LoadVolumeMap()
    {
        // Only partitions with one of the three GPT types known to PartitionRole end up here,
        // keyed by volume GUID without braces and compared case-insensitively.
        var roleByGuid = new Dictionary<string, (string Role, string Desc)>(
            StringComparer.OrdinalIgnoreCase);
        try
        {
            using var ps = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage",
                "SELECT GptType, AccessPaths FROM MSFT_Partition");
            foreach (ManagementObject p in ps.Get())
            {
                // Braces are trimmed so the value matches the bare GUID strings in PartitionRole.
                var gpt = (p["GptType"]?.ToString() ?? "").Trim('{', '}');
                var role = PartitionRole(gpt);
                if (role == null) continue;

                foreach (var ap in (p["AccessPaths"] as string[]) ?? Array.Empty<string>())
                {
                    // "\\?\Volume{GUID}\"
                    var m = Regex.Match(ap, @"Volume\{([0-9a-fA-F-]{36})\}");
                    if (m.Success) roleByGuid[m.Groups[1].Value] = role.Value;
                }
            }
        }
        catch (Exception e) { AppLogger.Log("Verzije", "WMI partitions: " + e.Message); }

        var map = new Dictionary<string, (string, string, string, string)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT DeviceID, DriveLetter, Label FROM Win32_Volume");
            foreach (ManagementObject o in s.Get())
            {
                var guid = Regex.Match(o["DeviceID"]?.ToString() ?? "", @"Volume\{([0-9a-fA-F-]{36})\}");
                // Volumes whose DeviceID has no GUID cannot be matched to BackupSpecs names, so
                // they are left out.
                if (!guid.Success) continue;
                var key = guid.Groups[1].Value;
                // When the GUID has no role, the default tuple holds nulls, which the ?? fallbacks
                // turn into empty strings.
                roleByGuid.TryGetValue(key, out var role);
                map[key] = (
                    o["DriveLetter"]?.ToString() ?? "",
                    o["Label"]?.ToString() ?? "",
                    role.Role ?? "",
                    role.Desc ?? "");
            }
        }
        catch (Exception e) { AppLogger.Log("Verzije", "WMI volumes: " + e.Message); }
        return map;
    }

    /// <summary>
    /// Input is lower-cased first, so GUIDs from WMI match regardless of case; any other type
    /// returns null and the partition is skipped.
    /// </summary>
    private static (string Role, string Desc)? PartitionRole(string gptType) =>
        gptType.ToLowerInvariant() switch
        {
            "c12a7328-f81f-11d2-ba4b-00a0c93ec93b" => (Localization.Instance["Ver_VolEsp"], Localization.Instance["Ver_TipEsp"]),
            "de94bba4-06d1-4d40-a16a-bfd50179d6ac" => (Localization.Instance["Ver_VolRecovery"], Localization.Instance["Ver_TipRecovery"]),
            "e3c9e316-0b5c-4db8-817d-f92df00215ae" => (Localization.Instance["Ver_VolMsr"], Localization.Instance["Ver_TipMsr"]),
            _ => null,
        };

    // Pretvara konfiguriranu metu u stazu na kojoj leže verzije
    // (\\?\Volume{...}\ → D:\ preko WMI-a; D:\ ostaje takav).
    private static string? ResolveTargetPath(string backupTarget)
    {
        if (string.IsNullOrEmpty(backupTarget)) return null;
        // This check must come before the UNC one below, since a volume GUID path also starts with
        // two backslashes; it gives null when no drive letter is found.
        if (backupTarget.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase))
        {
            var letter = OverviewService.ResolveVolumeGuid(backupTarget);
            return letter is null ? null : letter + @"\";
        }
        // Drive forms are normalised to one trailing backslash, so "D:" and "D:\" both become
        // "D:\".
        if (backupTarget.Length >= 2 && backupTarget[1] == ':')
            return backupTarget.TrimEnd('\\') + @"\";
        if (backupTarget.StartsWith(@"\\"))
            return backupTarget.TrimEnd('\\') + @"\";
        return null;
    }

    private static BackupVersionInfo? ParseVersionDir(string dir, string machine,
        Dictionary<string, (string Letter, string Label, string Role, string RoleDesc)> volMap)
    {
        var m = VerDirName.Match(Path.GetFileName(dir));
        if (!m.Success) return null;
        var v = new BackupVersionInfo
        {
            Machine = machine,
            FolderPath = dir,
            Time = DateTime.ParseExact(
                $"{m.Groups[1].Value}-{m.Groups[2].Value}-{m.Groups[3].Value} {m.Groups[4].Value}:{m.Groups[5].Value}:{m.Groups[6].Value}",
                "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        };

        // VHDX-ovi u verziji (GUID-prefiksirani)
        var vhdsByGuid = new Dictionary<string, (string Name, long Bytes)>(StringComparer.OrdinalIgnoreCase);
        // The pattern catches both .vhd and .vhdx files. Every file adds to TotalBytes. A file is
        // keyed by its leading 36-character GUID if it has one, and by its full name otherwise,
        // such as a name starting with "Esp.vhd"; when two files share a key, only the later one
        // is kept.
        foreach (var file in Directory.EnumerateFiles(dir, "*.vhd*"))
        {
            var name = Path.GetFileName(file);
            var len = new FileInfo(file).Length;
            v.TotalBytes += len;
            var g = Regex.Match(name, @"^([0-9a-fA-F-]{36})");
            var key = g.Success ? g.Groups[1].Value : name;
            vhdsByGuid[key] = (name, len);
        }

        // BackupSpecs.xml kaže što je bilo u verziji
        var specs = Path.Combine(dir, "BackupSpecs.xml");
        if (File.Exists(specs))
        {
            try
            {
                // NUL characters are stripped because the XML parser rejects them. A read or parse
                // failure is caught below and logged, and any volume rows already added are kept.
                var root = XDocument.Parse(File.ReadAllText(specs).Replace("\0", "")).Root;
                if (root != null)
                {
                    // Only the exact attribute value "true" counts; a missing element or attribute
                    // gives false.
                    v.AllCritical = root.Element("AllCritical")?.Attribute("IsPresent")?.Value == "true";
                    v.SystemState = root.Element("SystemState")?.Attribute("IsPresent")?.Value == "true";
                    foreach (var vol in root.Element("FileSpecs")?.Elements("Volume") ?? Enumerable.Empty<XElement>())
                    {
                        var accessPath = vol.Attribute("AccessPath")?.Value ?? "";
                        var name = vol.Attribute("Name")?.Value ?? "";
                        var label = vol.Attribute("Label")?.Value ?? "";
                        var guidMatch = Regex.Match(name, @"\{([0-9a-fA-F-]{36})\}");

                        var info = new BackupVolumeInfo { RawName = name };
                        // Naming priority: an AccessPath marks an ordinary data volume; otherwise
                        // a GUID in Name found in the WMI map gives a friendly name and role
                        // description; then the Label is used; and as a last resort a name is
                        // built from the device path and marked unknown.
                        if (!string.IsNullOrEmpty(accessPath))
                        {
                            info.Path = accessPath;                       // normalni volume
                            info.Description = Localization.Instance["Ver_TipData"];
                        }
                        else if (guidMatch.Success && volMap.TryGetValue(guidMatch.Groups[1].Value, out var vi))
                        {
                            info.Path = FriendlyVolumeName(vi.Letter, vi.Label, vi.Role, guidMatch.Groups[1].Value);
                            info.Description = vi.RoleDesc is not null and not ""
                                ? vi.RoleDesc : Localization.Instance["Ver_TipData"];
                        }
                        else if (!string.IsNullOrEmpty(label))
                        {
                            info.Path = label;
                            info.Description = Localization.Instance["Ver_TipData"];
                        }
                        else
                        {
                            info.Path = DescribeDeviceVolume(name);
                            info.Description = Localization.Instance["Ver_TipUnknown"];
                        }

                        // The VHD is attached by the GUID in Name, whichever naming branch was
                        // taken above.
                        if (guidMatch.Success && vhdsByGuid.TryGetValue(guidMatch.Groups[1].Value, out var d))
                        {
                            info.VhdxBytes = d.Bytes;
                            info.VhdxName = d.Name;
                        }
                        v.Volumes.Add(info);
                    }
                }
            }
            catch (Exception e) { AppLogger.Log("Verzije", $"BackupSpecs {dir}: {e.Message}"); }
        }

        // Volumeni koje specs ne navodi: ESP i svi ostali VHDX-ovi iz dira.
        var noted = new HashSet<string>(
            v.Volumes.Where(x => x.VhdxName != null).Select(x => x.VhdxName!), StringComparer.OrdinalIgnoreCase);
        // When no ESP file exists, FirstOrDefault returns a default tuple whose Name is null,
        // which the next check relies on.
        var esp = vhdsByGuid.Values.FirstOrDefault(x => x.Name.StartsWith("Esp.vhd", StringComparison.OrdinalIgnoreCase));
        if (esp.Name != null && !noted.Contains(esp.Name))
        {
            // The ESP image goes to the first specs row without a VHD whose raw name contains
            // HarddiskVolume, and that row is relabelled as ESP; with no such row, the image falls
            // through to the loop below.
            var row = v.Volumes.FirstOrDefault(x => x.VhdxName == null && x.RawName.Contains("HarddiskVolume", StringComparison.OrdinalIgnoreCase));
            if (row != null)
            {
                row.VhdxName = esp.Name;
                row.VhdxBytes = esp.Bytes;
                row.Path = Localization.Instance["Ver_VolEsp"];
                row.Description = Localization.Instance["Ver_TipEsp"];
                noted.Add(esp.Name);
            }
        }
        // Every VHD not yet attached to a row gets a row of its own marked unknown, so no image
        // size goes unlisted.
        foreach (var (k, d) in vhdsByGuid)
        {
            if (noted.Contains(d.Name)) continue;
            v.Volumes.Add(new BackupVolumeInfo
            {
                Path = DescribeDeviceVolume(d.Name),
                Description = Localization.Instance["Ver_TipUnknown"],
                VhdxBytes = d.Bytes,
                VhdxName = d.Name,
            });
        }
        return v;
    }

    // Normalni volume → ime + slovo; bez slova label, uloga ili skraćeni GUID.
    private static string FriendlyVolumeName(string letter, string label, string role, string guid)
    {
        // Letter "D:" with label "Data" gives "Data (D:)", and the letter alone gives "D:";
        // without a letter, the label, then the role, then the first eight characters of the GUID
        // are used.
        if (!string.IsNullOrEmpty(letter))
            return string.IsNullOrEmpty(label) ? letter : $"{label} ({letter})";
        if (!string.IsNullOrEmpty(label)) return label;
        if (!string.IsNullOrEmpty(role)) return role;
        return Localization.Instance.GetFormat("Ver_Vol", guid.Substring(0, 8));
    }

    private static string DescribeDeviceVolume(string name)
    {
        // Checked in order: "HarddiskVolume3" gives the system-volume text with "3", a Volume{...}
        // name gives its first eight hex digits, an "Esp.vhd" file name gives the ESP text, and
        // anything else is returned unchanged.
        var hd = Regex.Match(name, @"HarddiskVolume(\d+)");
        if (hd.Success) return Localization.Instance.GetFormat("Ver_VolSystem", hd.Groups[1].Value);
        var guid = Regex.Match(name, @"Volume\{([0-9a-fA-F]{8})");
        if (guid.Success) return Localization.Instance.GetFormat("Ver_Vol", guid.Groups[1].Value);
        if (name.StartsWith("Esp.vhd", StringComparison.OrdinalIgnoreCase)) return Localization.Instance["Ver_VolEsp"];
        return name;
    }

    // ===== Delete-a =====

    public static bool DeleteVersion(BackupVersionInfo v, string backupTarget, out string error)
        => RunDelete($@"-backupTarget:{WbTarget(backupTarget)} -machine:{v.Machine} -version:{v.WbadminVersionId} -quiet",
                      out error);

    /// <summary>
    /// The delete methods differ only in their wbadmin arguments: one version of one machine, the
    /// oldest version, or all but the newest n versions; -quiet skips wbadmin's confirmation
    /// prompt.
    /// </summary>
    public static bool DeleteOldest(string backupTarget, out string error)
        => RunDelete($@"-backupTarget:{WbTarget(backupTarget)} -deleteOldest -quiet", out error);

    public static bool KeepVersions(int n, string backupTarget, out string error)
        => RunDelete($@"-backupTarget:{WbTarget(backupTarget)} -keepVersions:{n} -quiet", out error);

    /// <summary>
    /// Unlike ResolveTargetPath, this uses the resolved letter without appending a backslash, and
    /// when the GUID cannot be resolved it passes the original target on to wbadmin.
    /// </summary>
    private static string WbTarget(string backupTarget)
    {
        // \\?\Volume{...}\ → slovo ako se može razriješiti; inače meta ostaje kakva jest.
        if (backupTarget.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase))
        {
            var letter = OverviewService.ResolveVolumeGuid(backupTarget);
            if (letter is not null) return letter;
        }
        return backupTarget;
    }

    /// <summary>
    /// Returns true only for exit code 0. On a start failure, a timeout, a non-zero exit or an
    /// exception it returns false with a short message in error; error stays empty on success.
    /// </summary>
    private static bool RunDelete(string args, out string error)
    {
        error = "";
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(
                "wbadmin", "delete backup " + args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) { error = "wbadmin se nije pokrenuo"; return false; }
            // Izlaz se čita dok radi, inače pun pipe zaustavi wbadmin.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // 120000 ms is two minutes; on timeout the whole process tree is killed.
            if (!p.WaitForExit(120_000))
            {
                p.Kill(true);
                error = "wbadmin nije završio u 2 minute";
                AppLogger.Log("Verzije", $"delete {args} → timeout");
                return false;
            }
            if (p.ExitCode != 0)
            {
                error = $"wbadmin exit code {p.ExitCode}";
                AppLogger.Log("Verzije", $"delete {args} → {p.ExitCode}");
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            error = e.Message;
            AppLogger.Log("Verzije", "delete " + args + ": " + e.Message);
            return false;
        }
    }
}
