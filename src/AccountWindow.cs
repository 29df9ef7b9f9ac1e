/*
 * Shows a dialog for adding or editing one mail account. It offers two providers, and the second,
 * bridge-based one is listed only when MailAccount.BridgeEnabled is set. The constructor builds
 * every control, then UpdateProvider reshapes the window, labels and bridge panel for the selected
 * provider, and it runs again on each provider change. ChooseCertificate reads a file into the pin
 * field, which Save later copies into the account. Save validates the input, builds a MailAccount
 * and tests it by opening the inbox on a worker thread; only on success does it pass the account
 * to accept and close.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class AccountWindow : Form {
    private readonly ComboBox provider;
    private readonly TextBox user;
    private readonly TextBox password;
    private readonly Label passwordLabel;
    private readonly LinkLabel help;
    private readonly Panel bridge;
    private readonly NumericUpDown port;
    private readonly ComboBox tls;
    private readonly Label certificate;
    private readonly Button save;
    private readonly Label feedback;
    private readonly MailAccount old;
    private readonly Action<MailAccount> accept;
    /// <summary>
    /// Certificate pin for the bridge provider. It starts from the edited account and is replaced
    /// only by ChooseCertificate, never cleared here.
    /// </summary>
    private string pin;
    /// <summary>
    /// True while a connection test runs, so Save ignores repeated clicks or Enter presses until
    /// the finally block resets it.
    /// </summary>
    private bool busy;

    public AccountWindow(MailAccount old, Icon icon, Action<MailAccount> accept) {
        // Editing a disabled account is refused before any control is built.
        if (old != null && !old.IsEnabled)
            throw new InvalidOperationException(L.T("ProviderUnavailable"));
        this.old = old;
        this.accept = accept;
        pin = old == null ? null : old.CertificatePin;
        Ui.SetUp(this, old == null ? L.T("AddAccount") : L.T("EditAccount"), 476, 405, icon);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        provider = new ComboBox { Location = new Point(24, 56), Size = new Size(422, 28), DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = L.T("Provider") };
        provider.Items.Add("Gmail");
        if (MailAccount.BridgeEnabled) provider.Items.Add(L.T("ProtonPreview"));
        user = new TextBox { Location = new Point(24, 115), Size = new Size(422, 26), Text = old == null ? "" : old.User, AccessibleName = L.T("ImapUser") };
        // The user name is fixed when editing, and Save also carries the old Id over, so the same
        // account is updated.
        if (old != null) user.ReadOnly = true;
        passwordLabel = Ui.Label("", 24, 151, 420, 22, 10F, FontStyle.Regular);
        password = new TextBox { Location = new Point(24, 175), Size = new Size(422, 26), UseSystemPasswordChar = true, AccessibleName = L.T("AppPassword") };
        help = new LinkLabel { Location = new Point(24, 210), Size = new Size(420, 25), LinkColor = Ui.Teal };
        help.LinkClicked += (s, e) => { try { Process.Start(Proton ? "https://proton.me/support/comprehensive-guide-to-bridge-settings" : "https://myaccount.google.com/apppasswords"); } catch (Exception ex) { Ui.Error(this, ex); } };
        // New accounts default to port 1143. Save reads port and connection mode even for the
        // first provider, although the panel holding them is hidden then.
        port = new NumericUpDown { Location = new Point(0, 25), Minimum = 1, Maximum = 65535, Value = old == null ? 1143 : old.Port, Width = 94, AccessibleName = L.T("BridgePort") };
        tls = new ComboBox { Location = new Point(119, 25), Width = 143, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = L.T("BridgeMode") };
        tls.Items.AddRange(new object[] { "STARTTLS", "SSL/TLS" }); tls.SelectedIndex = old != null && old.ImplicitTls ? 1 : 0;
        certificate = Ui.Label("", 147, 63, 275, 27, 9F, FontStyle.Regular);
        bridge = new Panel { Location = new Point(24, 244), Size = new Size(426, 97) };
        bridge.Controls.AddRange(new Control[] {
            Ui.Label(L.T("ImapPort"), 0, 0, 110, 22, 10F, FontStyle.Regular), port,
            Ui.Label(L.T("ConnectionMode"), 119, 0, 230, 22, 10F, FontStyle.Regular), tls,
            Ui.Button(L.T("ChooseCertificate"), 0, 59, 135, ChooseCertificate), certificate
        });
        feedback = Ui.Label("", 24, 346, 269, 58, 9F, FontStyle.Regular);
        feedback.ForeColor = Ui.Secondary;
        save = Ui.Button(L.T("TestAndSave"), 308, 357, 138, Save, true);
        AcceptButton = save;
        // This is set before the change handler is attached, so UpdateProvider runs once,
        // explicitly, at the end of the constructor.
        provider.SelectedIndex = old != null && old.Proton ? 1 : 0;
        // The provider can be chosen only for a new account, and only when a second entry exists.
        provider.Enabled = old == null && provider.Items.Count > 1;
        provider.SelectedIndexChanged += (s, e) => UpdateProvider();
        Controls.AddRange(new Control[] {
            Ui.Label(L.T("Provider"), 24, 32, 400, 22, 10F, FontStyle.Regular), provider,
            Ui.Label(L.T("EmailOrUser"), 24, 91, 422, 22, 10F, FontStyle.Regular), user, passwordLabel, password, help, bridge, feedback,
            save
        });
        UpdateProvider();
        ResumeLayout(false);
    }

    /// <summary>
    /// Index 1 is the bridge entry, because the list holds at most two items.
    /// </summary>
    private bool Proton { get { return provider.SelectedIndex == 1; } }

    private void UpdateProvider() {
        bridge.Visible = Proton;
        passwordLabel.Text = (Proton ? L.T("BridgePassword") : L.T("GooglePassword")) + (old != null ? L.T("KeepPassword") : "");
        help.Text = Proton ? L.T("BridgeInstructions") : L.T("CreateGooglePassword");
        certificate.Text = String.IsNullOrEmpty(pin) ? L.T("BridgeCertificateRequired") : L.T("CertificateSelected");
        // Without the bridge panel the window shrinks from 405 to 311 pixels high, and feedback
        // and save move up by 103 and 107 pixels so they stay at the bottom.
        ClientSize = new Size(ClientSize.Width, Proton ? 405 : 311);
        feedback.Top = Proton ? 346 : 243; save.Top = Proton ? 357 : 250;
        feedback.Text = Proton ? "" : L.T("GoogleTwoStep");
    }

    private void ChooseCertificate() {
        using (OpenFileDialog dialog = new OpenFileDialog { Filter = L.T("CertificateFilter") }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try {
                // If reading fails, the previous pin and label stay unchanged.
                pin = Imap.ReadCertificate(dialog.FileName);
                certificate.Text = L.T("CertificateSelected");
            } catch (Exception ex) {
                Ui.Error(this, ex);
            }
        }
    }

    private async void Save() {
        if (busy) return;
        string candidate = user.Text.Trim();
        // For the first provider every whitespace character is removed, so "abcd efgh ijkl mnop"
        // counts as 16 characters. The bridge password is only trimmed at its ends.
        string newPassword = Proton
            ? password.Text.Trim()
            : new string(password.Text.Where(c => !Char.IsWhiteSpace(c)).ToArray());
        if (candidate.Length == 0) { feedback.Text = L.T("EnterUsername"); return; }
        // An empty password is allowed only when editing, and it means "keep the stored secret";
        // otherwise exactly 16 characters are required. A six-digit entry gets its own hint.
        if (!Proton && (newPassword.Length > 0 || old == null) && newPassword.Length != 16) {
            feedback.Text = newPassword.Length == 6 && newPassword.All(Char.IsDigit)
                ? L.T("AuthenticatorCode")
                : L.T("GooglePasswordLength");
            return;
        }
        // A bridge account always needs a pin, and a new one also needs a password.
        if (Proton && ((old == null && newPassword.Length == 0) || String.IsNullOrEmpty(pin))) { feedback.Text = L.T("EnterBridgeSettings"); return; }
        MailAccount account = new MailAccount {
            Proton = Proton, User = candidate, Secret = newPassword.Length == 0 ? old.Secret : SettingsStore.Protect(newPassword),
            Port = (int)port.Value, ImplicitTls = tls.SelectedIndex == 1, CertificatePin = pin
        };
        if (old != null) account.Id = old.Id;
        busy = true; save.Enabled = false; feedback.Text = L.T("TestingConnection");
        // The inputs are locked during the test so the values being checked cannot change
        // underneath it.
        Control[] controls = { provider, user, password, bridge, help };
        foreach (Control control in controls) control.Enabled = false;
        try {
            // The test runs off the UI thread, and await rethrows any failure back on the UI
            // thread into the catch block.
            await Task.Run(() => { using (Imap test = new Imap(account)) test.Inbox(); });
            // If the window was closed while the test ran, the result is dropped and accept is not
            // called.
            if (!IsDisposed && Visible) { accept(account); Close(); }
        } catch (Exception ex) {
            if (!IsDisposed) { feedback.Text = L.T("ConnectionNotSaved"); Ui.Error(this, ex); }
        } finally {
            // This is skipped once the form is disposed, so no disposed control is touched.
            if (!IsDisposed) {
                busy = false;
                save.Enabled = true;
                provider.Enabled = old == null;
                user.Enabled = password.Enabled = bridge.Enabled = help.Enabled = true;
            }
        }
    }
}
