/*
 * Runs each job end to end through the application's windows and its entry point. Gui helpers
 * start the application against a fresh settings folder, find controls by name or text, and answer
 * message boxes as they appear. Tests that touch startup read the current user's Run registry key
 * directly, so they change real per-user state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>One test a job of shared/JOBS.md, through the program's own classes.</summary>
public class JobTests {
    /// <summary>
    /// The sixteen-letter password passes the length rule; these tests only need a stored account,
    /// not a working login.
    /// </summary>
    static MailAccount Account(string user) {
        return new MailAccount { User = user, Secret = SettingsStore.Protect("wrongwrongwrongw") };
    }

    /// <summary>
    /// GetValue gives null when the entry is absent, which the tests use to confirm that turning
    /// startup off removes it.
    /// </summary>
    static object RunValue() {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            return key.GetValue("MailPopup");
    }

    [Fact]
    public void Job1_StartLoadsSavedPreferencesAndOpensSettings() {
        Gui.Run(() => {
            string folder = Gui.Folder();
            new SettingsStore(folder).Save(new Preferences { Seconds = 3, StartWithWindows = true, Accounts = { Account("ann@gmail.com") } });
            // Passing true starts without a settings window, as the next assertion shows; the
            // plain start after it opens one.
            Gui.Start(new SettingsStore(folder), true);
            Assert.Null(Gui.Open<SettingsWindow>());
            Gui.Start(new SettingsStore(folder));
            SettingsWindow window = Gui.Open<SettingsWindow>();
            // The saved 3 is shown as the ThreeSeconds text, and the account line joins provider
            // and address with a dot that has two spaces on each side.
            Assert.Equal(L.T("ThreeSeconds"), Gui.Named<ComboBox>(window, "PopupDuration").Text);
            Assert.True(Gui.Find<CheckBox>(window, box => box.Text == L.T("AutoStart")).Checked);
            Assert.Equal("Gmail  ·  ann@gmail.com", Gui.Named<ListBox>(window, "AccountList").Items[0]);
        });
    }

    [Fact]
    public void Job1_SecondStartSaysAlreadyRunning() {
        Gui.Run(() => {
            bool created;
            // Holding this named mutex first makes each call of the entry point behave as a second
            // start.
            using (new Mutex(true, "Local\\MailPopup.Instance", out created)) {
                string message = null;
                // The box is answered with OK so the entry point can return instead of blocking
                // the test.
                Gui.WhenShown(Gui.IsMessageBox, box => { message = Gui.Message(box); box.DialogResult = DialogResult.OK; });
                typeof(MailApplication).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
                Assert.Equal(L.T("AlreadyRunning"), message);
                // A second start with --background opens no settings window.
                typeof(MailApplication).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--background" } });
                Assert.Null(Gui.Open<SettingsWindow>());
            }
        });
    }

    [Fact]
    public void Job2_SaveOptionsWritesSettingsAndRunValue() {
        Gui.Run(() => {
            string folder = Gui.Folder();
            Gui.Start(new SettingsStore(folder));
            SettingsWindow window = Gui.Open<SettingsWindow>();
            CheckBox startup = Gui.Find<CheckBox>(window, box => box.Text == L.T("AutoStart"));
            // The assertions below show that index 0 of PopupDuration stands for 3 seconds and
            // index 2 of Language for en.
            Gui.Named<ComboBox>(window, "PopupDuration").SelectedIndex = 0;
            Gui.Named<ComboBox>(window, "Language").SelectedIndex = 2;
            startup.Checked = true;
            Gui.Click(window, "SaveSettings");
            Assert.True(Gui.Shows(window, "SettingsSaved"));
            Preferences saved = new SettingsStore(folder).Load();
            Assert.Equal(3, saved.Seconds);
            Assert.True(saved.StartWithWindows);
            Assert.Equal("en", saved.Language);
            // The Run value quotes the executable path so a path with spaces stays one argument,
            // and adds --background so a start at logon opens no window.
            Assert.Equal("\"" + Application.ExecutablePath + "\" --background", RunValue());
            // Turning startup off must delete the Run value and also save the flag as false.
            startup.Checked = false;
            Gui.Click(window, "SaveSettings");
            Assert.Null(RunValue());
            Assert.False(new SettingsStore(folder).Load().StartWithWindows);
        });
    }

    [Fact]
    public void Job4_RemoveAccountAsksThenDropsItAndItsCheckpoint() {
        Gui.Run(() => {
            string folder = Gui.Folder();
            SettingsStore store = new SettingsStore(folder);
            MailAccount account = Account("ann@gmail.com");
            store.Save(new Preferences { Accounts = { account } });
            // A checkpoint file is written first so the test can see that removal deletes it too.
            store.WriteCheckpoint(account.Id, 5, 120);
            Gui.Start(store);
            SettingsWindow window = Gui.Open<SettingsWindow>();
            string caption = null;
            // Answering No must leave the account saved; the caption shows the question was the
            // RemoveAccount one.
            Gui.WhenShown(Gui.IsMessageBox, box => { caption = box.Text; box.DialogResult = DialogResult.No; });
            Gui.Click(window, "Remove");
            Assert.Equal(L.T("RemoveAccount"), caption);
            Assert.Single(new SettingsStore(folder).Load().Accounts);
            Gui.WhenShown(Gui.IsMessageBox, box => box.DialogResult = DialogResult.Yes);
            Gui.Click(window, "Remove");
            Assert.Empty(new SettingsStore(folder).Load().Accounts);
            Assert.Empty(Gui.Named<ListBox>(window, "AccountList").Items);
            // The checkpoint file, named after the Id with .uid, may disappear only after the
            // click returns, so the test waits for it.
            Gui.Until(() => !File.Exists(Path.Combine(folder, account.Id + ".uid")));
        });
    }

    [Fact]
    public void Job6_PopupShowsSavedStyleAndClosesAfterThreeSeconds() {
        Gui.Run(() => {
            string folder = Gui.Folder();
            // Background is ARGB with full alpha, and the toast must use exactly this value as its
            // BackColor.
            new SettingsStore(folder).Save(new Preferences { Popup = new ToastStyle { Width = 500, Height = 150, Background = unchecked((int)0xFF402020) } });
            ToastStyle style = new SettingsStore(folder).Load().Popup;
            int opened = 0;
            // The toast is given the provider, the notice, 3 seconds to stay open, the link text,
            // a callback that counts opens, and the loaded style.
            ToastWindow toast = new ToastWindow("Gmail", new MailNotice { From = "Ann", Subject = "Hello" }, 3, L.T("OpenProvider", "Gmail"), () => opened++, style);
            Stopwatch clock = Stopwatch.StartNew();
            toast.Show();
            Assert.Equal(500, toast.ClientSize.Width);
            Assert.Equal(150, toast.ClientSize.Height);
            Assert.Equal(unchecked((int)0xFF402020), toast.BackColor.ToArgb());
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // The toast must lie inside the bottom-right corner of the working area, with its
            // right edge less than 40 pixels from the area's edge.
            Assert.True(toast.Right < work.Right && toast.Bottom < work.Bottom && toast.Right > work.Right - 40);
            Gui.Until(() => toast.IsDisposed, 8);
            // A 3-second toast must close between 2.5 and 5 seconds after Show, and closing on its
            // own must not call the open callback.
            Assert.InRange(clock.Elapsed.TotalSeconds, 2.5, 5);
            Assert.Equal(0, opened);
        });
    }

    [Fact]
    public void Job6_ClickOpensInboxOnceAndCrossOnlyCloses() {
        Gui.Run(() => {
            int opened = 0;
            ToastWindow toast = new ToastWindow("Gmail", new MailNotice { From = "Ann", Subject = "Hello" }, 5, L.T("OpenProvider", "Gmail"), () => opened++);
            toast.Show();
            ToastCard card = Gui.Find<ToastCard>(toast, control => true);
            Label sender = Gui.Find<Label>(card, label => label.Text == "Ann");
            MouseEventArgs left = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
            // OnMouseClick is protected, so reflection calls it to raise a click without real
            // mouse input.
            System.Reflection.MethodInfo click = typeof(Control).GetMethod("OnMouseClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            click.Invoke(sender, new object[] { left });
            // A click on the sender label and then one on the card must open the inbox only once,
            // and the toast is disposed after them.
            click.Invoke(card, new object[] { left });
            Assert.Equal(1, opened);
            Assert.True(toast.IsDisposed);
            toast = new ToastWindow("Gmail", new MailNotice { From = "Ann", Subject = "Hello" }, 5, "Open", () => opened++);
            toast.Show();
            // The close button is found by its × text; it must dispose the toast without calling
            // the open callback.
            Gui.Find<Button>(toast, button => button.Text == "×").PerformClick();
            Assert.True(toast.IsDisposed);
            Assert.Equal(1, opened);
        });
    }

    [Fact]
    public void Job7_SamplePopupFromSettingsWindow() {
        Gui.Run(() => {
            Gui.Start(new SettingsStore(Gui.Folder()));
            SettingsWindow window = Gui.Open<SettingsWindow>();
            Gui.Click(window, "ShowDemo");
            ToastWindow toast = Gui.Open<ToastWindow>();
            Assert.True(Gui.Shows(toast, "DemoPopup"));
            Assert.True(Gui.Shows(toast, "DemoSubject"));
            // A second ShowDemo must not add another toast, so exactly one stays open.
            Gui.Click(window, "ShowDemo");
            Assert.Single(Application.OpenForms.OfType<ToastWindow>());
        });
    }

    [Fact]
    public void Job8_DesignerSavesStyleThatLaterPopupsUse() {
        Gui.Run(() => {
            string folder = Gui.Folder();
            MailApplication application = Gui.Start(new SettingsStore(folder), true);
            // The handler is registered before EditPopup because the designer opens inside that
            // call and its fields are set there.
            Gui.WhenShown(form => form is PopupDesigner, designer => {
                Gui.Named<NumericUpDown>(designer, "Width").Value = 640;
                Gui.Named<NumericUpDown>(designer, "Radius").Value = 30;
                Gui.Click(designer, "SaveDesign");
            });
            application.EditPopup();
            ToastStyle saved = new SettingsStore(folder).Load().Popup;
            Assert.Equal(640, saved.Width);
            Assert.Equal(30, saved.Radius);
            // A demo shown after saving must take the new width of 640.
            application.Demo(3);
            Assert.Equal(640, Gui.Open<ToastWindow>().ClientSize.Width);
        });
    }

    [Fact]
    public void Job9_DanishTextsAndRestartNotice() {
        Gui.Run(() => {
            string folder = Gui.Folder();
            new SettingsStore(folder).Save(new Preferences { Language = "da" });
            Gui.Start(new SettingsStore(folder));
            SettingsWindow window = Gui.Open<SettingsWindow>();
            // Starting with da shows Danish texts at once; saving another language shows the
            // restart notice still in Danish, so the new choice is not applied until a restart.
            Assert.Contains("Gem indstillinger", window.Controls.Cast<Control>().Select(control => control.Text));
            Gui.Named<ComboBox>(window, "Language").SelectedIndex = 2;
            Gui.Click(window, "SaveSettings");
            Assert.Contains("Genstart MailPopup for at anvende det valgte sprog.", window.Controls.Cast<Control>().Select(control => control.Text));
        });
    }

    [Fact]
    public void Job11_QuitClosesEveryWindow() {
        Gui.Run(() => {
            MailApplication application = Gui.Start(new SettingsStore(Gui.Folder()));
            application.Demo(5);
            bool ended = false;
            // ThreadExit shows that ExitThread ended the application context, and the wait checks
            // that both the settings window and the open demo toast close.
            application.ThreadExit += delegate { ended = true; };
            Assert.NotNull(Gui.Open<SettingsWindow>());
            application.ExitThread();
            Gui.Until(() => Gui.Open<SettingsWindow>() == null && Gui.Open<ToastWindow>() == null);
            Assert.True(ended);
        });
    }
}
