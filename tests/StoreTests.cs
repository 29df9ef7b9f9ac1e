/*
 * Tests SettingsStore against files in a fresh folder: defaults and clamping on load, whole-file
 * replacement on save, checkpoint files, and rolling back the Run value when a save fails.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class StoreTests {
    [Fact]
    public void LoadClampsStyleNormalizesLanguageAndDefaultsWithoutFile() {
        string folder = Gui.Folder();
        // With no settings.xml, Load gives defaults, including 5 seconds for the popup.
        Assert.Equal(5, new SettingsStore(folder).Load().Seconds);
        File.WriteAllText(Path.Combine(folder, "settings.xml"),
            "<Preferences><Seconds>3</Seconds><Language>DA</Language><Popup><Width>1000</Width><Height>50</Height><TextPercent>200</TextPercent><Radius>-3</Radius><Background>255</Background></Popup></Preferences>");
        Preferences loaded = new SettingsStore(folder).Load();
        Assert.Equal(3, loaded.Seconds);
        Assert.Equal("auto", loaded.Language);
        Assert.Equal(new[] { 640, 108, 145, 0 }, new[] { loaded.Popup.Width, loaded.Popup.Height, loaded.Popup.TextPercent, loaded.Popup.Radius });
        Assert.Equal(unchecked((int)0xFF0000FF), loaded.Popup.Background);
        File.WriteAllText(Path.Combine(folder, "settings.xml"), "<Preferences><Language>en</Language></Preferences>");
        // A file with no Popup element still gets the default width of 396.
        Assert.Equal(396, new SettingsStore(folder).Load().Popup.Width);
    }

    [Fact]
    public void SaveReplacesSettingsAndNormalizedLeavesTheOriginal() {
        string folder = Gui.Folder();
        SettingsStore store = new SettingsStore(folder);
        store.Save(new Preferences { Seconds = 3 });
        store.Save(new Preferences { Language = "da", Accounts = { new MailAccount { User = "ann@gmail.com" } } });
        Preferences loaded = store.Load();
        // The second Save replaces the whole file, so Seconds is back at its default of 5 instead
        // of 3.
        Assert.Equal(5, loaded.Seconds);
        Assert.Equal("da", loaded.Language);
        Assert.Equal("ann@gmail.com", loaded.Accounts[0].User);
        // Save leaves no temporary file behind.
        Assert.False(File.Exists(Path.Combine(folder, "settings.xml.tmp")));
        ToastStyle style = new ToastStyle { Width = 200, Radius = 31, Accent = 0x123456 };
        // Normalized returns a clamped copy: width 200 rises to 300, radius 31 falls to 30, and
        // the accent gains full alpha, while the original keeps 200.
        ToastStyle clamped = style.Normalized();
        Assert.Equal(300, clamped.Width);
        Assert.Equal(30, clamped.Radius);
        Assert.Equal(unchecked((int)0xFF123456), clamped.Accent);
        Assert.Equal(200, style.Width);
    }

    [Fact]
    public void CheckpointsRoundTripAndRefuseMalformedIds() {
        SettingsStore store = new SettingsStore(Gui.Folder());
        string id = Guid.NewGuid().ToString("N");
        // A checkpoint that was never written reads as an empty string, and so does one that has
        // been forgotten.
        Assert.Equal("", store.ReadCheckpoint(id));
        store.WriteCheckpoint(id, 5, 120);
        store.WriteCheckpoint(id, 5, 121);
        Assert.Equal("5:121", store.ReadCheckpoint(id));
        store.ForgetCheckpoint(id);
        Assert.Equal("", store.ReadCheckpoint(id));
        // An id holding a relative path, or one in capitals with an extra digit, is refused with
        // FormatException.
        Assert.Throws<FormatException>(() => store.WriteCheckpoint("../settings", 1, 1));
        Assert.Throws<FormatException>(() => store.ReadCheckpoint(id.ToUpperInvariant() + "0"));
    }

    [Fact]
    public void FailedSavePutsTheRunValueBack() {
        Gui.Run(() => {
            string folder = Gui.Folder();
            MailApplication application = Gui.Start(new SettingsStore(folder), true);
            // A directory at the temporary file's path makes saving throw; although startup was
            // requested, the Run value must end up absent and no settings.xml must exist.
            Directory.CreateDirectory(Path.Combine(folder, "settings.xml.tmp"));
            Assert.ThrowsAny<Exception>(() => application.SaveOptions(3, true, "en"));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(key.GetValue("MailPopup"));
            Assert.False(File.Exists(Path.Combine(folder, "settings.xml")));
        });
    }
}
