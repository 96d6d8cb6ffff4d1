using System.Diagnostics;
using System.IO;
using System.Management;
using BackupPanel.Models;

namespace BackupPanel.Services;

/// <summary>
/// Montiranje VHDX slike iz verzije backupa samo za čitanje (MSFT_DiskImage u
/// root\Microsoft\Windows\Storage). Slike koje je montirala aplikacija pamte se u postavkama,
/// pa se nakon ponovnog pokretanja opet pronalaze dok su još priključene.
/// </summary>
public static class RestoreService
{
    private const string StorageScope = @"\\.\root\Microsoft\Windows\Storage";
    private const string Section = "Restore";
    private const string MountsKey = "Mounts";

    public static List<MountedBackupVolume> GetManagedMounts()
    {
        var result = new List<MountedBackupVolume>();
        foreach (var path in RememberedMounts())
        {
            try
            {
                using var image = DiskImage(path);
                if (image["Attached"] is true)
                {
                    var mount = Describe(path, image);
                    mount.ManagedByApp = true;
                    result.Add(mount);
                }
                else Forget(path);
            }
            catch (Exception ex) { AppLogger.Log("Restore", "GetManagedMounts: " + ex.Message); }
        }
        return result;
    }

    public static bool MountVolume(BackupVersionInfo version, BackupVolumeInfo volume,
        out MountedBackupVolume? mounted, out string message)
    {
        mounted = null;
        message = "";
        var path = Path.Combine(version.FolderPath, volume.VhdxName ?? "");
        try
        {
            using var image = DiskImage(path);
            if (image["Attached"] is true)
            {
                // Već priključena slika (netko drugi): prikazuje se, ali je aplikacija ne odspaja.
                mounted = Describe(path, image);
                return true;
            }
            using var args = image.GetMethodParameters("Mount");
            args["Access"] = (ushort)3;      // ReadOnly
            args["NoDriveLetter"] = false;
            using var result = image.InvokeMethod("Mount", args, null);
            var rc = Convert.ToUInt32(result["ReturnValue"]);
            if (rc != 0)
            {
                message = $"MSFT_DiskImage.Mount: {rc}";
                AppLogger.Log("Restore", $"Mount {path} → {rc}");
                return false;
            }
            Remember(path);
            image.Get();
            mounted = Describe(path, image);
            // Slova se dodjeljuju malo nakon priključenja.
            for (int i = 0; i < 10 && mounted.MountPoints.Count == 0; i++)
            {
                Thread.Sleep(500);
                mounted = Describe(path, image);
            }
            mounted.ManagedByApp = true;
            AppLogger.Log("Restore", $"Mounted {path} → {mounted.MountPointsText}");
            return true;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            AppLogger.Log("Restore", "Mount: " + ex.Message);
            return false;
        }
    }

    public static bool DismountVolume(MountedBackupVolume mount, out string message)
    {
        message = "";
        try
        {
            using var image = DiskImage(mount.ImagePath);
            using var result = image.InvokeMethod("Dismount", null, null);
            var rc = Convert.ToUInt32(result["ReturnValue"]);
            if (rc != 0)
            {
                message = $"MSFT_DiskImage.Dismount: {rc}";
                AppLogger.Log("Restore", $"Dismount {mount.ImagePath} → {rc}");
                return false;
            }
            Forget(mount.ImagePath);
            AppLogger.Log("Restore", "Dismounted " + mount.ImagePath);
            return true;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            AppLogger.Log("Restore", "Dismount: " + ex.Message);
            return false;
        }
    }

    public static void OpenPath(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>Slika po ključu (ImagePath, StorageType) kao parametar putanje objekta.</summary>
    private static ManagementObject DiskImage(string imagePath)
    {
        int storageType = imagePath.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase) ? 3 : 2;
        var key = imagePath.Replace(@"\", @"\\").Replace("\"", "\\\"");
        var image = new ManagementObject(new ManagementScope(StorageScope),
            new ManagementPath($"MSFT_DiskImage.ImagePath=\"{key}\",StorageType={storageType}"), null);
        image.Get();
        return image;
    }

    private static MountedBackupVolume Describe(string path, ManagementObject image)
    {
        var mount = new MountedBackupVolume { ImagePath = path };
        if (image["Number"] is uint number)
        {
            mount.DiskNumber = (int)number;
            using var search = new ManagementObjectSearcher(StorageScope,
                "SELECT DiskNumber, AccessPaths FROM MSFT_Partition");
            foreach (ManagementBaseObject p in search.Get())
            {
                if (Convert.ToInt64(p["DiskNumber"]) != number) continue;
                mount.PartitionCount++;
                mount.MountPoints.AddRange(((p["AccessPaths"] as string[]) ?? [])
                    .Where(a => !a.StartsWith(@"\\?\", StringComparison.Ordinal)));
            }
        }
        return mount;
    }

    private static List<string> RememberedMounts() =>
        AppSettings.GetValue(Section, MountsKey, "").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();

    private static void Remember(string path)
    {
        var list = RememberedMounts();
        if (!list.Contains(path, StringComparer.OrdinalIgnoreCase)) list.Add(path);
        AppSettings.SetValue(Section, MountsKey, string.Join("|", list));
    }

    private static void Forget(string path) =>
        AppSettings.SetValue(Section, MountsKey, string.Join("|",
            RememberedMounts().Where(p => !p.Equals(path, StringComparison.OrdinalIgnoreCase))));
}
