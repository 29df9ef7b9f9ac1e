/*
 * Holds the XML-serialized user settings, the mail account list and the popup appearance, and
 * keeps them in one directory along with per-account checkpoint files. SettingsStore.Load reads
 * settings.xml and clamps the popup style into range. Save and WriteCheckpoint write a .tmp file
 * first and then swap it into place through Commit. Passwords are encrypted with DPAPI for the
 * current Windows user and stored as Base64, and SetStartup adds or removes a per-user Run
 * registry entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Win32;

/// <summary>Persisted setup. Passwords are encrypted, and ToastStyle holds bubble size, text size, corner radius, and colors.</summary>
public sealed class MailAccount {
    /// <summary>
    /// This is false, so IsEnabled is false for every Proton account and true for every other
    /// account.
    /// </summary>
    internal static readonly bool BridgeEnabled = false;
    /// <summary>
    /// A fresh 32-digit hex GUID is made per instance; XmlSerializer replaces it with the stored
    /// value when settings.xml has one. CheckpointPath accepts only this "N" format.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N");
    public bool Proton;
    public string User;
    public string Secret;
    public int Port = 1143;
    public bool ImplicitTls;
    public string CertificatePin;

    /// <summary>
    /// XmlIgnore keeps this derived value out of settings.xml.
    /// </summary>
    [XmlIgnore] public string Provider { get { return Proton ? "Proton Mail" : "Gmail"; } }
    internal bool IsEnabled { get { return !Proton || BridgeEnabled; } }
}
public sealed class Preferences {
    public int Seconds = 5;
    public string Language = "auto";
    public List<MailAccount> Accounts = new List<MailAccount>();
    public bool StartWithWindows;
    public ToastStyle Popup = new ToastStyle();
}
public sealed class ToastStyle {
    public int Width = 396, Height = 116, TextPercent = 100, Radius = 14;
    public int Background = unchecked((int)0xFF1B2932), Accent = unchecked((int)0xFF87DFCC);
    internal const int MinWidth = 300, MaxWidth = 640, MinHeight = 108, MaxHeight = 210;
    internal const int MinText = 85, MaxText = 145, MaxRadius = 30;
    /// <summary>
    /// Returns a clamped copy and leaves this instance unchanged. For example, Width 1000 becomes
    /// 640 and Radius -5 becomes 0, and both colors get their top byte forced to 0xFF.
    /// </summary>
    internal ToastStyle Normalized() {
        return new ToastStyle {
            Width = Limit(Width, MinWidth, MaxWidth),
            Height = Limit(Height, MinHeight, MaxHeight),
            TextPercent = Limit(TextPercent, MinText, MaxText),
            Radius = Limit(Radius, 0, MaxRadius),
            Background = Background | unchecked((int)0xFF000000),
            Accent = Accent | unchecked((int)0xFF000000)
        };
    }
    /// <summary>
    /// Clamps value into [min, max]; this relies on min not exceeding max.
    /// </summary>
    static int Limit(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
}
internal sealed class SettingsStore {
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", RunName = "MailPopup";
    readonly string directory;
    /// <summary>
    /// The directory is created up front so later Save and checkpoint writes do not fail on a
    /// missing folder.
    /// </summary>
    public SettingsStore(string directory) { this.directory = directory; Directory.CreateDirectory(directory); }
    public Preferences Load() {
        string file = Path.Combine(directory, "settings.xml");
        // With no saved file, defaults are returned.
        if (!File.Exists(file)) return new Preferences();
        // A null Popup is replaced before clamping, so callers always get a usable, in-range
        // style.
        using (FileStream input = File.OpenRead(file))
            { Preferences loaded = (Preferences)new XmlSerializer(typeof(Preferences)).Deserialize(input); loaded.Popup = (loaded.Popup ?? new ToastStyle()).Normalized(); loaded.Language = L.Normalize(loaded.Language); return loaded; }
    }
    public void Save(Preferences preferences) {
        // Serializing into a .tmp file leaves the existing settings.xml intact if writing fails
        // partway.
        string file = Path.Combine(directory, "settings.xml"), pending = file + ".tmp";
        using (FileStream output = File.Create(pending))
            new XmlSerializer(typeof(Preferences)).Serialize(output, preferences);
        Commit(pending, file);
    }
    public string ReadCheckpoint(string id) {
        string file = CheckpointPath(id);
        // An empty string means no checkpoint exists for this account.
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }
    public void WriteCheckpoint(string id, uint validity, uint next) {
        string file = CheckpointPath(id), pending = file + ".tmp";
        // Stored as "validity:next"; for example, 7 and 120 become "7:120".
        File.WriteAllText(pending, validity + ":" + next);
        Commit(pending, file);
    }
    public void ForgetCheckpoint(string id) { File.Delete(CheckpointPath(id)); }
    /// <summary>
    /// ParseExact throws FormatException unless id is 32 hex digits, so an id can never add path
    /// separators.
    /// </summary>
    string CheckpointPath(string id) { return Path.Combine(directory, Guid.ParseExact(id, "N").ToString("N") + ".uid"); }
    static void Commit(string pending, string target) {
        // File.Replace needs an existing target, so the first write uses File.Move instead.
        if (File.Exists(target)) File.Replace(pending, target, null);
        else File.Move(pending, target);
    }
    public static string Protect(string password) {
        // No extra entropy is used, and CurrentUser scope means only the same Windows user can
        // decrypt.
        byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }
    /// <summary>
    /// Throws FormatException on bad Base64 and CryptographicException when the data came from
    /// another user or is damaged.
    /// </summary>
    public static string Unprotect(string secret) {
        byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(secret), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(data);
    }
    public static void SetStartup(bool enabled, string executable) {
        // The Run key is opened writable; a null result becomes an IOException.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true)) {
            if (key == null) throw new IOException(L.T("StartupUnavailable"));
            // The path is quoted so spaces survive. DeleteValue with false does not throw when the
            // entry is already gone.
            if (enabled) key.SetValue(RunName, "\"" + executable + "\" --background");
            else key.DeleteValue(RunName, false);
        }
    }
}
