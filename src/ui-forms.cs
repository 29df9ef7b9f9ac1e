/*
 * Shared helpers for building the settings window and the update prompt out of absolutely
 * positioned WinForms controls with one colour palette and font. Ui.SetUp suspends layout on a
 * form, so each constructor that calls it must end with ResumeLayout(false) after adding its
 * controls. SettingsWindow reads the given Preferences, sends every change through
 * MailApplication, and replaces its own copy with the Preferences object each call returns. Both
 * windows expose SetUpdateStatus, which shows a message and switches between a download and an
 * install button placed on the same spot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal static class Ui
{
    public static readonly Color Ink = Color.FromArgb(25, 38, 48);
    public static readonly Color Secondary = Color.FromArgb(80, 97, 109);
    public static readonly Color Teal = Color.FromArgb(18, 102, 94);
    public static readonly Color Paper = Color.FromArgb(247, 249, 249);

    /// <summary>
    /// Builds a fixed-position label in the palette's ink colour. AutoEllipsis truncates text that
    /// does not fit, and UseMnemonic = false shows an ampersand as a literal character rather than
    /// an access-key marker.
    /// </summary>
    public static Label Label(string value, int x, int y, int width, int height, float size = 10f,
        FontStyle weight = FontStyle.Regular)
    {
        return new Label
        {
            Text = value, Location = new Point(x, y), Size = new Size(width, height),
            Font = new Font("Segoe UI", size, weight), ForeColor = Ink, AutoEllipsis = true,
            UseMnemonic = false
        };
    }

    /// <summary>
    /// Builds a flat button 32 pixels tall, filled teal with white text when primary and white with
    /// ink text otherwise. The click handler wraps the action, so any parameterless method can be
    /// passed.
    /// </summary>
    public static Button Button(string value, int x, int y, int width, Action action,
        bool primary = false)
    {
        var b = new Button
        {
            Text = value, Location = new Point(x, y), Size = new Size(width, 32),
            FlatStyle = FlatStyle.Flat, BackColor = primary ? Teal : Color.White,
            ForeColor = primary ? Color.White : Ink, Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderColor = primary ? Teal : Color.FromArgb(206, 217, 220);
        b.Click += (s, e) => action();
        return b;
    }

    public static void SetUp(Form form, string title, int width, int height, Icon icon)
    {
        // Layout stays suspended after this method returns; the caller resumes it once its
        // controls are in place.
        form.SuspendLayout();
        form.Text = title;
        form.Font = new Font("Segoe UI", 10f);
        // With font scaling, the form rescales its pixel layout relative to this 7×17 baseline
        // when the actual font metrics differ.
        form.AutoScaleDimensions = new SizeF(7f, 17f);
        form.AutoScaleMode = AutoScaleMode.Font;
        form.ClientSize = new Size(width, height);
        form.BackColor = Paper;
        form.ForeColor = Ink;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.FormBorderStyle = FormBorderStyle.FixedSingle;
        form.MaximizeBox = false;
        form.Icon = icon;
    }

    public static void Error(IWin32Window owner, Exception error)
    {
        // Only the exception's message is shown, under a fixed caption.
        MessageBox.Show(owner, error.Message, "MailPopup", MessageBoxButtons.OK,
            MessageBoxIcon.Asterisk);
    }
}

/// <summary>
/// Settings form for the account list, popup duration, startup, language and updates.
/// visibleAccounts holds the enabled accounts in the same order as the list box rows, so a row
/// index maps directly to an account.
/// </summary>
internal sealed class SettingsWindow : Form
{
    readonly MailApplication app;
    readonly ListBox accounts;
    readonly Label status;
    readonly ComboBox duration;
    readonly ComboBox language;
    readonly CheckBox startup;
    readonly Button edit;
    readonly Button remove;
    readonly Label feedback;
    readonly Label updateStatus;
    readonly Button checkUpdate;
    readonly Button downloadUpdate;
    readonly Button installUpdate;
    Preferences preferences;
    List<MailAccount> visibleAccounts = new List<MailAccount>();

    public SettingsWindow(MailApplication app, Preferences preferences, Icon icon)
    {
        this.app = app;
        this.preferences = preferences;
        Ui.SetUp(this, "MailPopup", 512, 564, icon);
        var title = Ui.Label("MailPopup", 24, 16, 450, 41, 24f, FontStyle.Bold);
        var subtitle = Ui.Label(L.T("SettingsSubtitle"), 26, 62, 460, 28);
        subtitle.ForeColor = Ui.Secondary;
        accounts = new ListBox
        {
            Location = new Point(26, 117), Size = new Size(460, 84), IntegralHeight = false,
            BorderStyle = BorderStyle.FixedSingle, AccessibleName = L.T("AccountList")
        };
        // Selecting a row refreshes the status line and the enabled state of Edit and Remove.
        accounts.SelectedIndexChanged += (s, e) => UpdateStatus();
        accounts.DoubleClick += (s, e) => { if (Selected != null) EditAccount(Selected); };
        status = Ui.Label("", 26, 208, 460, 25, 9f);
        status.ForeColor = Ui.Secondary;
        // Edit relies on UpdateStatus disabling this button while no row is selected.
        edit = Ui.Button(L.T("Edit"), 159, 236, 84, () => { EditAccount(Selected); });
        remove = Ui.Button(L.T("Remove"), 251, 236, 74, RemoveAccount);
        duration = new ComboBox
        {
            Location = new Point(146, 292), Size = new Size(101, 28),
            DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = L.T("PopupDuration")
        };
        duration.Items.AddRange(new object[] { L.T("ThreeSeconds"), L.T("FiveSeconds") });
        // A stored value of 3 selects the first entry; any other value, including 0, selects the
        // five-second entry.
        duration.SelectedIndex = preferences.Seconds == 3 ? 0 : 1;
        startup = new CheckBox
        {
            Text = L.T("AutoStart"), Location = new Point(26, 325), Size = new Size(238, 27),
            Checked = preferences.StartWithWindows
        };
        language = new ComboBox
        {
            Location = new Point(146, 365), Size = new Size(160, 28),
            DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = L.T("Language")
        };
        language.Items.AddRange(new object[]
        {
            L.T("WindowsLanguage"),
            "Dansk",
            "English"
        });
        // "da" maps to row 1 and "en" to row 2; any other stored value, such as "auto", falls back
        // to row 0.
        language.SelectedIndex = preferences.Language == "da" ? 1 : (preferences.Language == "en" ? 2 : 0);
        feedback = Ui.Label("", 26, 415, 294, 39, 9f);
        feedback.ForeColor = Ui.Teal;
        var save = Ui.Button(L.T("SaveSettings"), 331, 410, 155, SaveOptions, true);
        updateStatus = Ui.Label("", 26, 476, 460, 34, 9f);
        updateStatus.ForeColor = Ui.Secondary;
        checkUpdate = Ui.Button(L.T("UpdateCheck"), 26, 514, 169, app.CheckForUpdates);
        downloadUpdate = Ui.Button(L.T("UpdateDownload"), 304, 514, 182, app.DownloadUpdate, true);
        // Shares its position with the download button; SetUpdateStatus decides which of the two
        // is visible.
        installUpdate = Ui.Button(L.T("UpdateInstall"), 304, 514, 182,
                                  () => app.InstallUpdate(this), true);
        Controls.AddRange(new Control[]
        {
            title, subtitle,
            Ui.Label(L.T("Accounts"), 26, 94, 250, 22, 10f, FontStyle.Bold), accounts, status,
            Ui.Button(L.T("AddAccount"), 26, 236, 125, () => { EditAccount(null); }, true),
            edit, remove,
            new Panel { Location = new Point(26, 281), Size = new Size(460, 1), BackColor = Color.FromArgb(213, 222, 225) },
            Ui.Label(L.T("ShowPopupFor"), 26, 296, 116, 22),
            duration, startup,
            Ui.Label(L.T("Language"), 26, 369, 116, 22), language,
            feedback, save,
            Ui.Button(L.T("ShowDemo"), 331, 291, 155, () => app.Demo(Seconds)),
            Ui.Button(L.T("CustomizeMenu"), 331, 326, 155, () => app.EditPopup(this)),
            new Panel { Location = new Point(26, 462), Size = new Size(460, 1), BackColor = Color.FromArgb(213, 222, 225) },
            updateStatus, checkUpdate, downloadUpdate, installUpdate
        });
        // Changing any option clears the saved-confirmation text so a stale message does not
        // linger.
        duration.SelectedIndexChanged += (s, e) => feedback.Text = "";
        startup.CheckedChanged += (s, e) => feedback.Text = "";
        language.SelectedIndexChanged += (s, e) => feedback.Text = "";
        RefreshAccounts(null);
        ResumeLayout(false);
    }

    /// <summary>
    /// Reverses the mapping used when the duration box was filled: row 0 is 3 seconds, anything
    /// else is 5.
    /// </summary>
    int Seconds { get { return duration.SelectedIndex == 0 ? 3 : 5; } }

    public void SetUpdateStatus(string message, bool canDownload, bool canInstall, bool canAct)
    {
        updateStatus.Text = message;
        // The message is drawn in teal only while an update can be downloaded or installed.
        updateStatus.ForeColor = canDownload || canInstall ? Ui.Teal : Ui.Secondary;
        checkUpdate.Enabled = canAct;
        downloadUpdate.Visible = canDownload;
        installUpdate.Visible = canInstall;
        downloadUpdate.Enabled = installUpdate.Enabled = canAct;
    }

    MailAccount Selected
    {
        // Indexes visibleAccounts with the list box row, so it depends on RefreshAccounts keeping
        // both in step.
        get { return accounts.SelectedIndex < 0 ? null : visibleAccounts[accounts.SelectedIndex]; }
    }

    public void UpdateStatus()
    {
        var account = Selected;
        edit.Enabled = remove.Enabled = account != null;
        // With nothing selected, the status line shows one of two no-accounts messages, chosen by
        // MailAccount.BridgeEnabled.
        status.Text = account == null ? L.T(MailAccount.BridgeEnabled ? "NoAccountsWithBridge" : "NoAccounts") :
            app.Status(account);
    }

    void RefreshAccounts(string selectedId)
    {
        accounts.BeginUpdate();
        accounts.Items.Clear();
        // Disabled accounts are left out of both the list and visibleAccounts.
        visibleAccounts = preferences.Accounts.Where(account => account.IsEnabled).ToList();
        foreach (MailAccount account in visibleAccounts)
            accounts.Items.Add(account.Provider + "  ·  " + account.User);
        if (accounts.Items.Count > 0)
            accounts.SelectedIndex = Math.Max(0, visibleAccounts.FindIndex(a => a.Id == selectedId));
        accounts.EndUpdate();
        // Called even when the list is empty, so Edit and Remove are disabled and the no-accounts
        // message appears.
        UpdateStatus();
    }

    void SaveOptions()
    {
        try
        {
            // Inverts the language mapping from the constructor: row 1 is "da", row 2 is "en", row
            // 0 is "auto".
            string value = language.SelectedIndex == 1 ? "da" :
                (language.SelectedIndex == 2 ? "en" : "auto");
            preferences = app.SaveOptions(Seconds, startup.Checked, value);
            // If the saved language resolves, against the current UI culture, to L.ActiveLanguage,
            // the plain saved message is shown; otherwise the message from ApplyLanguage is shown.
            feedback.Text = L.Resolve(preferences.Language,
                System.Globalization.CultureInfo.CurrentUICulture) == L.ActiveLanguage
                ? L.T("SettingsSaved") : L.T("ApplyLanguage");
        }
        catch (Exception error)
        {
            Ui.Error(this, error);
        }
    }

    void EditAccount(MailAccount oldAccount)
    {
        // The callback stores the account through the application, keeps the returned preferences
        // and reselects that account by Id. The using block disposes the editor once the modal
        // dialog closes.
        using (var editor = new AccountWindow(oldAccount, Icon, account =>
        {
            preferences = app.PutAccount(account);
            RefreshAccounts(account.Id);
        }))
        {
            editor.ShowDialog(this);
        }
    }

    void RemoveAccount()
    {
        var account = Selected;
        if (account == null) return;
        // Any answer other than Yes leaves the account untouched.
        if (MessageBox.Show(this, L.T("RemovePrompt", account.User),
            L.T("RemoveAccount"), MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes) return;
        try
        {
            // If the removal throws, the error is shown and the list keeps its current rows.
            preferences = app.RemoveAccount(account);
            RefreshAccounts(null);
        }
        catch (Exception error)
        {
            Ui.Error(this, error);
        }
    }
}

/// <summary>
/// Small always-on-top update prompt that opens in the bottom-right corner of the primary screen
/// without taking focus.
/// </summary>
internal sealed class UpdateWindow : Form
{
    readonly Label details;
    readonly Button download;
    readonly Button install;

    public UpdateWindow(Version version, Icon icon, Action downloadUpdate,
        Action<IWin32Window> installUpdate)
    {
        Ui.SetUp(this, L.T("UpdateTitle"), 448, 169, icon);
        // Manual positioning overrides the CenterScreen setting from Ui.SetUp, so the location set
        // in OnLoad is kept.
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        MinimizeBox = false;
        details = Ui.Label(L.T("UpdateExplanation"), 22, 51, 404, 51);
        download = Ui.Button(L.T("UpdateDownload"), 250, 113, 176, downloadUpdate, true);
        install = Ui.Button(L.T("UpdateInstall"), 250, 113, 176,
                            () => installUpdate(this), true);
        Controls.AddRange(new Control[]
        {
            Ui.Label(L.T("UpdateVersion", UpdateFeed.Display(version)), 22, 17, 404, 32, 14f, FontStyle.Bold),
            details, download, install, Ui.Button(L.T("UpdateLater"), 137, 113, 101, Close)
        });
        ResumeLayout(false);
    }

    public void SetUpdateStatus(string message, bool canDownload, bool canInstall, bool canAct)
    {
        details.Text = message;
        download.Visible = canDownload;
        install.Visible = canInstall;
        download.Enabled = install.Enabled = canAct;
    }

    /// <summary>
    /// Lets the prompt appear without taking keyboard focus from the window the user is working in.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        // Keeps a 16-pixel margin from the bottom-right of the working area and clamps to its
        // top-left. For an area of 0,0 to 1920,1040 and a 464-pixel-wide window, X = max(0, 1920 −
        // 464 − 16) = 1440.
        Location = new Point(Math.Max(area.Left, area.Right - Width - 16),
            Math.Max(area.Top, area.Bottom - Height - 16));
    }
}
