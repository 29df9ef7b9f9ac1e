/*
 * Drives the account dialog and the application's PutAccount directly to check that bad input and
 * repeated addresses are refused. Gui helpers run the code on a UI thread, find controls by name
 * and click them.
 */
using System;
using System.Windows.Forms;
using Xunit;

public class AccountTests {
    [Fact]
    public void DialogChecksFieldsBeforeAnyConnection() {
        Gui.Run(() => {
            MailAccount accepted = null;
            // accepted is set only if the dialog hands back an account, so staying null at the end
            // shows that every rejected entry stopped before anything was accepted.
            AccountWindow dialog = new AccountWindow(null, null, account => accepted = account);
            dialog.Show();
            TextBox user = Gui.Named<TextBox>(dialog, "ImapUser"), password = Gui.Named<TextBox>(dialog, "AppPassword");
            Action<string, string> check = (name, secret) => {
                user.Text = name;
                password.Text = secret;
                Gui.Click(dialog, "TestAndSave");
            };
            // Each case breaks one rule: a user made only of spaces, an app password of 15 letters
            // once spaces are ignored (abcd efgh ijkl mno), and a six-digit value answered with
            // the AuthenticatorCode message.
            check("  ", "abcd efgh ijkl mnop");
            Assert.True(Gui.Shows(dialog, "EnterUsername"));
            check("ann@gmail.com", "abcd efgh ijkl mno");
            Assert.True(Gui.Shows(dialog, "GooglePasswordLength"));
            check("ann@gmail.com", "123 456");
            Assert.True(Gui.Shows(dialog, "AuthenticatorCode"));
            Assert.Null(accepted);
        });
    }

    [Fact]
    public void PutAccountRefusesTheSameAddressTwice() {
        Gui.Run(() => {
            string folder = Gui.Folder();
            MailApplication application = Gui.Start(new SettingsStore(folder), true);
            MailAccount first = new MailAccount { User = "ann@gmail.com", Secret = SettingsStore.Protect("x") };
            application.PutAccount(first);
            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() =>
                application.PutAccount(new MailAccount { User = "ANN@gmail.com", Secret = first.Secret }));
            Assert.Equal(L.T("DuplicateAccount"), refused.Message);
            // The same Id replaces the stored account instead of adding one, so the address match
            // here is not a duplicate and one account stays saved.
            application.PutAccount(new MailAccount { Id = first.Id, User = "ann@gmail.com", Secret = SettingsStore.Protect("y") });
            Assert.Single(new SettingsStore(folder).Load().Accounts);
            // A Proton account with no secret is refused as well; its message is not checked.
            Assert.Throws<InvalidOperationException>(() => application.PutAccount(new MailAccount { Proton = true, User = "bob" }));
        });
    }
}
