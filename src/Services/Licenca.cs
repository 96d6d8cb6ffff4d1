using Microsoft.Win32;

namespace BackupPanel.Services;

/// <summary>Aktivacijska šifra aplikacije — sprema se u registar (HKLM, 64-bitni pogled)
/// i u postavke aplikacije; aktivacija vrijedi kad se oba zapisa slažu.</summary>
public static class Licenca
{
    private const string RegPath = @"SOFTWARE\BackupPanel";
    private const string RegValue = "Sifra";
    private const string IniSection = "Licenca";
    private const string IniKey = "Sifra";
    private const string IniUpdateKey = "UpdateSifra";

    /// <summary>
    /// Strips dashes and spaces and upper-cases, so "ab-12 cd" becomes "AB12CD". Every stored and
    /// compared code uses this form.
    /// </summary>
    private static string Normalize(string? s) =>
        (s ?? "").Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();

    private static string? RegMarker()
    {
        try
        {
            using RegistryKey? r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(RegPath);
            string v = Normalize(r?.GetValue(RegValue) as string);
            return v.Length > 0 ? v : null;
        }
        catch { return null; }
    }

    private static string? IniMarker()
    {
        string v = Normalize(AppSettings.GetValue(IniSection, IniKey, ""));
        return v.Length > 0 ? v : null;
    }

    /// <summary>Stanje aktivacije: nema šifre, šifra u registru i postavkama se razlikuje,
    /// ili je aktivirano. Ako postoji samo šifra u registru, prepisuje se u postavke.</summary>
    public static ActivationState CheckActivation()
    {
        string? marker = RegMarker();
        string? sifra = IniMarker();
        if (marker == null && sifra == null)
            return ActivationState.Missing;
        // Only the registry holds a code: it is copied into the settings. A failed copy is ignored
        // and still counts as activated.
        if (sifra == null)
        {
            try { AppSettings.SetValue(IniSection, IniKey, marker!); } catch { }
            return ActivationState.Activated;
        }
        // This also returns Mismatch when only the settings hold a code, since marker is then
        // null.
        if (marker != sifra)
            return ActivationState.Mismatch;
        return ActivationState.Activated;
    }

    public static bool Provjeri(string kljuc, string payload)
    {
        string k = Normalize(kljuc);
        // Checks only the even positions 0, 2, 4 and so on. For payload "X1234", k must have at
        // least 9 characters, and k[0], k[2], k[4], k[6], k[8] must be X, 1, 2, 3, 4. Odd
        // positions are free.
        if (k.Length < payload.Length * 2 - 1) return false;
        for (int i = 0; i < payload.Length; i++)
        {
            if (k[i * 2] != char.ToUpperInvariant(payload[i])) return false;
        }
        return true;
    }

    /// <summary>Aktivacijska šifra: na parnim pozicijama nosi 'X' i prva četiri znaka
    /// broja tekuće izrade.</summary>
    public static bool ValidateActivationCode(string kljuc)
    {
        string k = Normalize(kljuc);
        if (k.Length < 10) return false;
        string v = BuildInfo.GetBuildNumber();
        // When the build number is shorter than four characters, it is used whole and fewer
        // positions are checked.
        string major = v.Length >= 4 ? v.Substring(0, 4) : v;
        return Provjeri(kljuc, "X" + major);
    }

    /// <summary>Ključ instalacije/migracije: prvi znak je slovo osim 'X', a na pozicijama
    /// 2, 4, 6 i 8 stoje prva četiri znaka ciljne verzije.</summary>
    public static bool ValidateInstallCode(string kljuc, string ciljnaVerzija)
    {
        string k = Normalize(kljuc);
        string major = ciljnaVerzija.Length >= 4 ? ciljnaVerzija.Substring(0, 4) : ciljnaVerzija;
        if (k.Length < 10 || major.Length < 4) return false;
        char m = k[0];
        // A leading 'X' would be an activation code, so it is rejected here.
        if (m < 'A' || m > 'Z' || m == 'X') return false;
        for (int i = 0; i < 4; i++)
            if (k[2 + i * 2] != major[i]) return false;
        return true;
    }

    public static bool Activate(string kljuc)
    {
        if (!ValidateActivationCode(kljuc)) return false;
        string sifra = Normalize(kljuc);
        try
        {
            using RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .CreateSubKey(RegPath, true);
            // The registry is written first. If that fails, false is returned and the settings
            // stay unchanged.
            r.SetValue("Sifra", sifra, RegistryValueKind.String);
        }
        catch { return false; }

        AppSettings.SetValue(IniSection, IniKey, sifra);
        return true;
    }

    public static void Deactivate()
    {
        try
        {
            using RegistryKey? r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(RegPath, true);
            // A missing value is not an error here. The settings entry is removed even if the
            // registry step fails.
            r?.DeleteValue("Sifra", false);
        }
        catch { }
        AppSettings.DeleteValue(IniSection, IniKey);
    }

    /// <summary>Zadnja spremljena šifra za ažuriranje, ili null.</summary>
    public static string? LastUpdateCode()
    {
        string v = Normalize(AppSettings.GetValue(IniSection, IniUpdateKey, ""));
        return v.Length == 0 ? null : v;
    }

    public static void SaveUpdateCode(string sifra) =>
        AppSettings.SetValue(IniSection, IniUpdateKey, Normalize(sifra));

    public enum ActivationState
    {
        Activated,
        Missing,
        Mismatch
    }
}
