/*
 * Runs a tray application that watches each enabled mail account on a background task, queues
 * new-mail notices and shows them one at a time as popups, and checks for, downloads and installs
 * program updates. Background work hands its results back through the captured UI synchronization
 * context, so the shared dictionaries, queue and window fields are only touched on the UI thread.
 * Update checking, downloading and installing exclude each other through the checking, downloading
 * and installing flags, and RefreshUpdate pushes the derived status to whichever update views are
 * open. Setting exiting makes every pending callback and continuation return without touching
 * windows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Application context that owns the tray icon, the per-account watches, the notice queue and the
/// update state for the life of the process.
/// </summary>
sealed class MailApplication : ApplicationContext {
    /// <summary>
    /// One account's background loop and the token source that cancels it; Stop disposes the source
    /// once the loop task ends.
    /// </summary>
    sealed class RunningWatch {
        public Task Work;
        public readonly CancellationTokenSource Stop = new CancellationTokenSource();
    }
    /// <summary>
    /// A notice waiting for the popup, tagged with its account so it can be dropped if that account
    /// is removed before it is shown.
    /// </summary>
    sealed class PendingNotice {
        public string AccountId;
        public bool Proton;
        public MailNotice Message;
    }

    readonly SettingsStore store;
    readonly NotifyIcon tray;
    readonly Icon icon;
    readonly ContextMenuStrip menu;
    readonly Dictionary<string, RunningWatch> watches = new Dictionary<string, RunningWatch>();
    readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
    readonly Queue<PendingNotice> notices = new Queue<PendingNotice>();
    readonly SynchronizationContext ui;
    readonly Action<string> openBrowser;
    readonly UpdateFeed updateFeed;
    readonly System.Windows.Forms.Timer updateTimer;
    readonly CancellationTokenSource stopUpdates = new CancellationTokenSource();
    Preferences preferences;
    SettingsWindow settings;
    PopupDesigner designer;
    ToastWindow toast;
    string toastAccount;
    UpdateWindow updateWindow;
    Release latest;
    StagedMailUpdate stagedUpdate;
    Version announced;
    DateTime nextCheck;
    bool checking, downloading, installing, exiting;
    string updateMessage;

    public MailApplication(SettingsStore store, bool background, Action<string> openBrowser = null) {
        this.store = store;
        this.openBrowser = openBrowser ?? OpenDefaultBrowser;
        preferences = store.Load();
        L.Select(preferences.Language);
        // Posts from background tasks go through this context, so it falls back to a new Windows
        // Forms context when the constructor runs before one is installed.
        ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        menu = new ContextMenuStrip();
        menu.Items.Add(L.T("AccountsAndSettings"), null, delegate {
            OpenSettings();
        });
        menu.Items.Add(L.T("ShowDemo"), null, delegate {
            Demo(preferences.Seconds);
        });
        menu.Items.Add(L.T("CustomizeMenu"), null, delegate {
            EditPopup();
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(L.T("Quit"), null, delegate {
            ExitThread();
        });
        // Inserted at index 3, after the three action items and before the separator, so the check
        // sits above Quit.
        menu.Items.Insert(3, new ToolStripMenuItem(L.T("UpdateCheck"), null, delegate {
            OpenSettings();
            CheckUpdates(true);
        }));

        tray = new NotifyIcon {
            Text = "MailPopup",
            Icon = icon,
            ContextMenuStrip = menu,
            Visible = true
        };
        tray.MouseDoubleClick += delegate(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) OpenSettings();
        };
        // Accounts that are not enabled are skipped inside Watch and get no status entry.
        foreach (MailAccount account in preferences.Accounts) Watch(account);

        updateFeed = UpdateFeed.Configured();
        stagedUpdate = UpdateInstaller.FindStaged(Application.ExecutablePath, updateFeed);
        // With no feed configured the message says so; otherwise it reports the installed version,
        // or the staged version when an update is already downloaded.
        updateMessage = updateFeed == null ? L.T("UpdateNotConfigured")
            : stagedUpdate == null ? L.T("UpdateInstalled", UpdateFeed.Display(UpdateFeed.Installed))
            : ReadyMessage();
        // In background mode the program starts with only the tray icon.
        if (!background) OpenSettings();

        if (updateFeed != null) {
            // The timer ticks every minute, but CheckUpdates ignores automatic ticks until
            // nextCheck has passed, so the real interval comes from UpdateFeed.
            updateTimer = new System.Windows.Forms.Timer { Interval = 60 * 1000 };
            updateTimer.Tick += delegate { CheckUpdates(false); };
            updateTimer.Start();
            CheckUpdates(false);
        }
    }

    /// <summary>
    /// Reuses the open settings window, restoring it if minimized, rather than opening a second
    /// one.
    /// </summary>
    void OpenSettings() {
        if (settings != null) {
            if (settings.WindowState == FormWindowState.Minimized) settings.WindowState = FormWindowState.Normal;
            settings.Activate();
            return;
        }
        settings = new SettingsWindow(this, preferences, icon);
        settings.FormClosed += delegate { settings = null; };
        RefreshUpdate();
        settings.Show();
    }

    /// <summary>
    /// Derives which update actions are offered: install when a staged update exists and either no
    /// newer release is known or the staged one matches it, download when a release is known but
    /// cannot be installed. The settings check button also needs a feed.
    /// </summary>
    void RefreshUpdate() {
        bool busy = checking || downloading || installing;
        bool installAvailable = stagedUpdate != null && (latest == null || stagedUpdate.Release.Matches(latest));
        bool downloadAvailable = latest != null && !installAvailable;
        if (settings != null) settings.SetUpdateStatus(updateMessage, downloadAvailable, installAvailable, !busy && updateFeed != null);
        if (updateWindow != null) updateWindow.SetUpdateStatus(updateMessage, downloadAvailable, installAvailable, !busy);
    }

    public void CheckForUpdates() {
        CheckUpdates(true);
    }

    async void CheckUpdates(bool manual) {
        // A manual request bypasses the nextCheck wait; nextCheck starts at its default minimum,
        // so the first automatic check runs at once.
        if (exiting || checking || downloading || installing || !manual && DateTime.UtcNow < nextCheck) return;
        if (updateFeed == null) {
            RefreshUpdate();
            return;
        }
        DateTime started = DateTime.UtcNow;
        checking = true;
        updateMessage = L.T("UpdateChecking");
        RefreshUpdate();
        try {
            // The feed lookup runs off the UI thread and is cancelled on exit; the code after the
            // await resumes on the UI thread.
            Release release = await Task.Run<Release>(delegate { return updateFeed.Find(stopUpdates.Token); });
            if (exiting) return;
            UseLatest(release);
            // The next check is timed from when this one began, and a failure uses the shorter
            // retry spacing instead.
            nextCheck = started + UpdateFeed.Interval;
            updateMessage = latest == null ? L.T("UpdateCurrent", UpdateFeed.Display(UpdateFeed.Installed))
                : stagedUpdate == null ? L.T("UpdateVersion", UpdateFeed.Display(latest.Version)) : ReadyMessage();
        } catch (Exception) {
            if (exiting) return;
            nextCheck = started + UpdateFeed.Retry;
            updateMessage = stagedUpdate != null ? ReadyMessage()
                : latest == null ? L.T("UpdateCheckFailed")
                : L.T("UpdatePreviousCheck", UpdateFeed.Display(latest.Version));
        } finally {
            checking = false;
            if (!exiting) {
                RefreshUpdate();
                // Each version is announced only once; a later check finding the same version
                // leaves the update window alone.
                if (latest != null && latest.Version != announced) AnnounceUpdate();
            }
        }
    }

    void AnnounceUpdate() {
        announced = latest.Version;
        // Closing first lets the old window's FormClosed handler clear the field before the new
        // window is stored.
        if (updateWindow != null) updateWindow.Close();
        updateWindow = new UpdateWindow(latest.Version, icon, DownloadUpdate, InstallUpdate);
        updateWindow.FormClosed += delegate { updateWindow = null; };
        RefreshUpdate();
        updateWindow.Show();
    }

    /// <summary>
    /// A staged download that no longer matches the feed's release is discarded, including when the
    /// feed reports none.
    /// </summary>
    void UseLatest(Release release) {
        if (stagedUpdate != null && !stagedUpdate.Release.Matches(release)) {
            UpdateInstaller.CancelStage(Application.ExecutablePath, stagedUpdate.Id);
            stagedUpdate = null;
        }
        latest = release;
        // An open update window is closed once it no longer shows the current latest version.
        if ((latest == null || latest.Version != announced) && updateWindow != null) updateWindow.Close();
    }

    string ReadyMessage() {
        return L.T("UpdateReady", UpdateFeed.Display(stagedUpdate.Release.Version));
    }

    public async void DownloadUpdate() {
        if (latest == null || stagedUpdate != null || downloading || installing || checking || exiting) return;
        Release release = latest;
        downloading = true;
        updateMessage = L.T("UpdateDownloading");
        RefreshUpdate();
        try {
            StagedMailUpdate staged = await Task.Run<StagedMailUpdate>(
                delegate { return UpdateInstaller.Stage(release, Application.ExecutablePath, stopUpdates.Token); });
            // The staged result is kept even if the program is exiting, but no message is set
            // then.
            stagedUpdate = staged;
            if (exiting) return;
            updateMessage = ReadyMessage();
        } catch (Exception) {
            if (!exiting) updateMessage = L.T("UpdateDownloadFailed");
        } finally {
            downloading = false;
            if (!exiting) RefreshUpdate();
        }
    }

    public async void InstallUpdate(IWin32Window owner) {
        // The staged update is captured here so the helper is started with the one the user
        // confirmed, even if the field changes during the awaits.
        StagedMailUpdate staged = stagedUpdate;
        if (staged == null || updateFeed == null || checking || downloading || installing || exiting) return;
        string version = UpdateFeed.Display(staged.Release.Version);
        string executable = Application.ExecutablePath;
        installing = true;
        updateMessage = L.T("UpdateRechecking", version);
        RefreshUpdate();
        try {
            Release current = await Task.Run<Release>(delegate { return updateFeed.Find(stopUpdates.Token); });
            if (exiting) return;
            // Rechecking first means a release published after staging cancels the stale stage
            // instead of installing it.
            UseLatest(current);
            if (stagedUpdate == null) {
                updateMessage = latest == null ? L.T("UpdateCurrent", UpdateFeed.Display(UpdateFeed.Installed))
                    : L.T("UpdateNewer", UpdateFeed.Display(latest.Version));
                if (latest != null && latest.Version != announced) AnnounceUpdate();
                return;
            }
            // No is the default button, and exiting is rechecked because the app may have begun
            // closing while the dialog was modal.
            if (MessageBox.Show(owner, L.T("UpdateConfirm", version), L.T("UpdateInstall"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes || exiting) {
                if (!exiting) updateMessage = ReadyMessage();
                return;
            }
            updateMessage = L.T("UpdatePreparing");
            RefreshUpdate();
            await Task.Run(delegate { UpdateInstaller.StartHelper(executable, staged, updateFeed); });
            // Once the helper process has started, this instance exits.
            if (!exiting) ExitThread();
        } catch (Exception) {
            if (!exiting) {
                // After a failure the staged update is looked up again from disk so the offered
                // actions reflect what is still staged.
                stagedUpdate = UpdateInstaller.FindStaged(executable, updateFeed);
                updateMessage = L.T("UpdateInstallFailed");
            }
        } finally {
            installing = false;
            if (!exiting) RefreshUpdate();
        }
    }

    public string Status(MailAccount account) {
        string value;
        // An account with no reported state yet reads as connecting.
        return statuses.TryGetValue(account.Id, out value) ? value : L.T("Connecting");
    }

    /// <summary>
    /// The startup setting is applied first and rolled back if saving fails, so preferences change
    /// only after a successful save and the exception still reaches the caller.
    /// </summary>
    public Preferences SaveOptions(int seconds, bool startup, string language) {
        Preferences updated = new Preferences {
            Seconds = seconds,
            StartWithWindows = startup,
            Language = L.Normalize(language),
            Accounts = preferences.Accounts,
            Popup = preferences.Popup
        };
        SettingsStore.SetStartup(startup, Application.ExecutablePath);
        try {
            store.Save(updated);
        } catch {
            SettingsStore.SetStartup(preferences.StartWithWindows, Application.ExecutablePath);
            throw;
        }
        preferences = updated;
        return updated;
    }

    public Preferences PutAccount(MailAccount account) {
        if (!account.IsEnabled) throw new InvalidOperationException(L.T("ProviderUnavailable"));
        // Two accounts clash when they have different Ids but the same provider flag and a user
        // name that matches ignoring case.
        bool duplicate = preferences.Accounts.Any(delegate(MailAccount item) {
            return item.Id != account.Id && item.Proton == account.Proton &&
                   item.User.Equals(account.User, StringComparison.OrdinalIgnoreCase);
        });
        if (duplicate) throw new InvalidOperationException(L.T("DuplicateAccount"));

        List<MailAccount> updated = preferences.Accounts.ToList();
        int index = updated.FindIndex(delegate(MailAccount item) { return item.Id == account.Id; });
        // An existing Id is replaced in place, keeping its position; a new one is appended.
        if (index >= 0) updated[index] = account; else updated.Add(account);
        SaveAccounts(updated);
        // The old watch must be removed from the dictionary before Watch adds the Id again, and
        // the new loop waits for the old task to finish.
        Task previous = Stop(account.Id);
        Watch(account, previous);
        return preferences;
    }

    public Preferences RemoveAccount(MailAccount account) {
        SaveAccounts(preferences.Accounts.Where(delegate(MailAccount item) {
            return item.Id != account.Id;
        }).ToList());
        // The checkpoint is forgotten only after the stopped watch task has ended, on a pool
        // thread.
        Stop(account.Id).ContinueWith(delegate {
            // A failed checkpoint write must never interrupt account removal.
            try {
                store.ForgetCheckpoint(account.Id);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }, TaskScheduler.Default);
        // A popup already showing for the removed account is closed; queued notices for it are
        // dropped by HasAccount.
        if (toast != null && toastAccount == account.Id) toast.Close();
        return preferences;
    }

    void SaveAccounts(List<MailAccount> accounts) {
        Preferences updated = new Preferences {
            Seconds = preferences.Seconds,
            StartWithWindows = preferences.StartWithWindows,
            Language = preferences.Language,
            Accounts = accounts,
            Popup = preferences.Popup
        };
        store.Save(updated);
        preferences = updated;
    }

    public void EditPopup(IWin32Window owner = null) {
        if (designer != null) {
            designer.Activate();
            return;
        }
        // The dialog is modal; the field is set while it is open so a second request only
        // activates it, and it is cleared and disposed when the dialog returns.
        using (designer = new PopupDesigner(preferences.Popup, icon, SavePopup)) {
            try {
                // Without an explicit owner the settings window is used when open, otherwise the
                // dialog has no owner.
                owner = owner ?? settings;
                if (owner == null) designer.ShowDialog();
                else designer.ShowDialog(owner);
            } finally {
                designer = null;
            }
        }
    }

    void SavePopup(ToastStyle style) {
        Preferences updated = new Preferences {
            Seconds = preferences.Seconds,
            StartWithWindows = preferences.StartWithWindows,
            Language = preferences.Language,
            Accounts = preferences.Accounts,
            Popup = style.Normalized()
        };
        store.Save(updated);
        preferences = updated;
    }

    void Watch(MailAccount account, Task previous = null) {
        if (!account.IsEnabled) return;
        RunningWatch running = new RunningWatch();
        CancellationToken token = running.Stop.Token;
        // Dictionary.Add throws if the Id is already watched, which is why PutAccount stops the
        // old watch first.
        watches.Add(account.Id, running);
        statuses[account.Id] = L.T("Connecting");
        InboxWatch watcher = new InboxWatch(store, account);
        async Task Loop() {
            // Serialize account changes so an old socket cannot remove a new identity.
            if (previous != null) await previous.ConfigureAwait(false);
            await watcher.Run(delegate(string state) {
                ui.Post(delegate {
                    // A cancelled token marks a replaced or removed watch, so its late posts
                    // cannot overwrite the status of a newer watch for the same Id.
                    if (exiting || token.IsCancellationRequested) return;
                    statuses[account.Id] = state;
                    if (settings != null) settings.UpdateStatus();
                }, null);
            }, delegate(MailNotice message) {
                ui.Post(delegate {
                    // Notices are not filtered by token here; Enqueue and ShowNext drop those
                    // whose account is no longer enabled.
                    if (!exiting) Enqueue(account.Id, account.Proton, message);
                }, null);
            }, token).ConfigureAwait(false);
        }
        running.Work = Task.Run(Loop);
    }

    Task Stop(string id) {
        statuses.Remove(id);
        RunningWatch running;
        // A completed task is returned when nothing is running, so callers can chain on the result
        // either way.
        if (!watches.TryGetValue(id, out running)) return Task.FromResult(false);
        watches.Remove(id);
        running.Stop.Cancel();
        // The token source is disposed only after the loop ends, since the loop still reads its
        // token until then.
        return running.Work.ContinueWith(delegate { running.Stop.Dispose(); }, TaskScheduler.Default);
    }

    bool HasAccount(string id) {
        return preferences.Accounts.Any(delegate(MailAccount account) {
            return account.Id == id && account.IsEnabled;
        });
    }

    void Enqueue(string accountId, bool proton, MailNotice message) {
        // A notice arriving for a removed or disabled account is discarded.
        if (!HasAccount(accountId)) return;
        notices.Enqueue(new PendingNotice { AccountId = accountId, Proton = proton, Message = message });
        ShowNext();
    }

    /// <summary>
    /// Only one popup is shown at a time; notices are shown in arrival order, and those whose
    /// account has gone are skipped.
    /// </summary>
    void ShowNext() {
        while (!exiting && toast == null && notices.Count > 0) {
            PendingNotice pending = notices.Dequeue();
            if (HasAccount(pending.AccountId)) ShowToast(pending.Proton, pending.Message, preferences.Seconds, false, pending.AccountId);
        }
    }

    public void Demo(int seconds) {
        // The demo is refused while any popup is open and does not wait in the queue.
        if (toast != null || exiting) return;
        ShowToast(false, new MailNotice { From = "Sofie Hansen", Subject = L.T("DemoSubject") }, seconds, true, null);
    }

    void ShowToast(bool proton, MailNotice message, int seconds, bool demo = false, string accountId = null) {
        string provider = proton ? "Proton Mail" : "Gmail";
        string inbox = proton ? "https://mail.proton.me/" : "https://mail.google.com/";
        toast = new ToastWindow(demo ? L.T("DemoPopup") : provider, message, seconds,
            L.T("OpenProvider", provider), delegate { OpenInbox(inbox); }, preferences.Popup);
        toastAccount = accountId;
        // Closing a popup clears the slot and immediately shows the next queued notice.
        toast.FormClosed += delegate {
            toast = null;
            toastAccount = null;
            ShowNext();
        };
        toast.Show();
    }

    /// <summary>
    /// A launch failure reported as Win32Exception is shown to the user; other exceptions
    /// propagate.
    /// </summary>
    void OpenInbox(string inbox) {
        try {
            openBrowser(inbox);
        } catch (Win32Exception ex) {
            MessageBox.Show(L.T("BrowserFailed") + " " + ex.Message, "MailPopup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // UseShellExecute avoids command-line parsing for a URI and respects Windows associations.
    static void OpenDefaultBrowser(string inbox) {
        ProcessStartInfo info = new ProcessStartInfo(inbox) { UseShellExecute = true };
        using (System.Diagnostics.Process.Start(info)) { }
    }

    protected override void ExitThreadCore() {
        // Set first so awaits resuming after this point and posted callbacks skip any further
        // window work.
        exiting = true;
        if (updateTimer != null) updateTimer.Stop();
        stopUpdates.Cancel();
        tray.Visible = false;
        // The keys are copied because Stop removes entries from the dictionary.
        foreach (string id in watches.Keys.ToArray()) Stop(id);
        if (toast != null) toast.Close();
        if (designer != null) designer.Close();
        if (updateWindow != null) updateWindow.Close();
        if (settings != null) settings.Close();
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            if (updateTimer != null) updateTimer.Dispose();
            tray.Visible = false;
            tray.Dispose();
            menu.Dispose();
            icon.Dispose();
        }
        base.Dispose(disposing);
    }
}
