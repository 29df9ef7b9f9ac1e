/*
 * Exercises Imap, InboxWatch and the account dialog against a running IMAP server, giving every
 * test a fresh random user so mailboxes never share messages. Messages arrive through a shell
 * script. Tests either call the watcher's Check directly and inspect the stored checkpoint, or
 * wait for the running application to raise a toast.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>Jobs 3 to 5 against the IMAP stand-in that stubs/setup.sh starts.</summary>
public class ImapTests {
    const string Password = "mailpopupstandin";

    static MailAccount NewAccount() {
        // A 32-digit Guid makes each user new, so its mailbox starts with nothing delivered.
        return new MailAccount { User = Guid.NewGuid().ToString("N") + "@gmail.com", Secret = SettingsStore.Protect(Password) };
    }

    /// <summary>Delivers a message the way the README says: stubs/newmail.sh.</summary>
    static void Deliver(string user, string from, string subject) {
        ProcessStartInfo start = new ProcessStartInfo("bash") { UseShellExecute = false, WorkingDirectory = Gui.Root };
        // Each argument is wrapped in single quotes so that spaces and angle brackets reach the
        // script as one word.
        start.Arguments = "stubs/newmail.sh " + string.Join(" ", new[] { user, from, subject }.Select(value => "'" + value + "'"));
        using (Process process = Process.Start(start)) { process.WaitForExit(); Assert.Equal(0, process.ExitCode); }
        Thread.Sleep(1100);
    }

    [Fact]
    public void GmailLoginExaminesInboxOrRefusesAWrongPassword() {
        MailAccount account = NewAccount();
        using (Imap imap = new Imap(account)) {
            // Going by the test's own naming, Item1 is the validity value and Item2 the next UID,
            // which is 1 for a mailbox with nothing delivered.
            Tuple<uint, uint> inbox = imap.Inbox();
            Assert.True(inbox.Item1 > 0);
            Assert.Equal(1u, inbox.Item2);
        }
        // Sixteen letters satisfies the length rule, so the failure comes from the login itself,
        // and the constructor throws with the GmailLogin text.
        account.Secret = SettingsStore.Protect("abcdefghijklmnop");
        IOException refused = Assert.Throws<IOException>(() => new Imap(account));
        Assert.Equal(L.T("GmailLogin"), refused.Message);
    }

    [Fact]
    public void CheckNotifiesOnlyMessagesAfterTheCheckpoint() {
        MailAccount account = NewAccount();
        SettingsStore store = new SettingsStore(Gui.Folder());
        InboxWatch watch = new InboxWatch(store, account);
        List<MailNotice> notices = new List<MailNotice>();
        using (Imap imap = new Imap(account)) {
            // The first Check only sets a baseline: the message delivered before it is not
            // notified, and the checkpoint becomes validity:2 because the next UID after one
            // message is 2.
            Deliver(account.User, "Old <old@example.com>", "Before");
            watch.Check(imap, notices.Add, CancellationToken.None);
            uint validity = imap.Inbox().Item1;
            Assert.Empty(notices);
            Assert.Equal(validity + ":2", store.ReadCheckpoint(account.Id));
            // Encoded words in From and Subject must come out decoded, and the display name is
            // shown instead of the address when one exists.
            Deliver(account.User, "=?UTF-8?B?U8O4cmVu?= <soren@example.com>", "=?UTF-8?Q?M=C3=B8de?=");
            Deliver(account.User, "bob@example.com", "Second");
            watch.Check(imap, notices.Add, CancellationToken.None);
            // The two new messages take UIDs 2 and 3 and are notified in delivery order, and the
            // checkpoint moves to validity:4.
            Assert.Equal(new[] { "Søren: Møde", "bob@example.com: Second" }, notices.Select(notice => notice.From + ": " + notice.Subject));
            Assert.Equal(validity + ":4", store.ReadCheckpoint(account.Id));
            // Storing validity + 1 makes the checkpoint disagree with the mailbox. Check then
            // takes the current next UID (5) as its new baseline without notifying Third, so the
            // count stays at 2.
            store.WriteCheckpoint(account.Id, validity + 1, 2);
            Deliver(account.User, "Carl <carl@example.com>", "Third");
            watch.Check(imap, notices.Add, CancellationToken.None);
            Assert.Equal(2, notices.Count);
            Assert.Equal(validity + ":5", store.ReadCheckpoint(account.Id));
        }
    }

    [Fact]
    public void Job3And4_AddAccountThroughDialogThenEditKeepingPassword() {
        Gui.Run(() => {
            string folder = Gui.Folder();
            MailApplication application = Gui.Start(new SettingsStore(folder));
            SettingsWindow window = Gui.Open<SettingsWindow>();
            string user = NewAccount().User;
            // The handler is registered before the click because the dialog appears during the
            // click, and the settings file is read right after Click returns.
            Gui.WhenShown(form => form is AccountWindow, dialog => {
                Gui.Named<TextBox>(dialog, "ImapUser").Text = user;
                // The password is typed with spaces, yet the saved secret unprotects to Password,
                // so the spaces are dropped before saving.
                Gui.Named<TextBox>(dialog, "AppPassword").Text = "mail popu psta ndin";
                Gui.Click(dialog, "TestAndSave");
            });
            Gui.Click(window, "AddAccount");
            MailAccount saved = new SettingsStore(folder).Load().Accounts.Single();
            Assert.Equal(user, saved.User);
            Assert.Equal(Password, SettingsStore.Unprotect(saved.Secret));
            Gui.Until(() => Gui.Shows(window, "Connected"));
            // Pressing TestAndSave with the password box left as shown must keep both the stored
            // secret and the account Id.
            Gui.WhenShown(form => form is AccountWindow, dialog => Gui.Click(dialog, "TestAndSave"));
            Gui.Click(window, "Edit");
            MailAccount edited = new SettingsStore(folder).Load().Accounts.Single();
            Assert.Equal(saved.Secret, edited.Secret);
            Assert.Equal(saved.Id, edited.Id);
        });
    }

    [Fact]
    public void Job5And6_NewMessagePopsUpWithinAPoll() {
        Gui.Run(() => {
            string folder = Gui.Folder();
            MailAccount account = NewAccount();
            // The account is saved before start with a three-second popup, so the application
            // watches it from launch.
            new SettingsStore(folder).Save(new Preferences { Seconds = 3, Accounts = { account } });
            MailApplication application = Gui.Start(new SettingsStore(folder));
            Gui.Until(() => application.Status(account) == L.T("Connected"));
            Deliver(account.User, "Ann Lee <ann@example.com>", "Lunch?");
            // Waits for a poll to pick up the message and open a toast, then checks provider,
            // sender name and subject labels, and finally waits for the toast to close by itself.
            Gui.Until(() => Gui.Open<ToastWindow>() != null, 30);
            ToastWindow toast = Gui.Open<ToastWindow>();
            Assert.True(new[] { "Gmail", "Ann Lee", "Lunch?" }.All(text => Gui.Find<Label>(toast, label => label.Text == text) != null));
            Gui.Until(() => toast.IsDisposed, 5);
        });
    }
}
