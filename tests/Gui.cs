using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs test bodies on one thread that pumps Windows Forms messages, as the program's own UI
/// thread does, and finds the program's windows and controls the way a user sees them.
/// </summary>
static class Gui {
    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    static readonly List<MailApplication> started = new List<MailApplication>();

    static Gui() {
        Thread thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Runs the body on the UI thread. A message box that nothing answers within a few seconds is
    /// closed, and the test fails with its text.
    /// </summary>
    public static void Run(Action body) {
        Exception failure = null;
        using (ManualResetEventSlim done = new ManualResetEventSlim()) {
            work.Add(() => {
                HashSet<Form> seen = new HashSet<Form>();
                string unanswered = null;
                System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer { Interval = 3000 };
                watchdog.Tick += delegate {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form.Visible && IsMessageBox(form)).ToList()) {
                        if (seen.Add(box)) continue;
                        unanswered = Message(box);
                        box.DialogResult = DialogResult.Cancel;
                    }
                };
                watchdog.Start();
                try {
                    body();
                    if (unanswered != null) throw new InvalidOperationException("Unanswered message box: " + unanswered);
                } catch (Exception error) { failure = failure ?? error; }
                finally {
                    watchdog.Dispose();
                    foreach (MailApplication application in started) { application.ExitThread(); application.Dispose(); }
                    started.Clear();
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                    L.Select("auto");
                    done.Set();
                }
            });
            if (!done.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("The UI thread did not finish.");
        }
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Starts the program's application context; the test's end quits it.</summary>
    public static MailApplication Start(SettingsStore store, bool background = false) {
        MailApplication application = new MailApplication(store, background);
        started.Add(application);
        return application;
    }

    /// <summary>Pumps messages until the condition holds.</summary>
    public static void Until(Func<bool> condition, double seconds = 15) {
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition()) {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Condition not met in " + seconds + " s.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static T Open<T>() where T : Form {
        return Application.OpenForms.OfType<T>().FirstOrDefault(form => !form.IsDisposed);
    }

    static IEnumerable<Control> All(Control parent) {
        foreach (Control child in parent.Controls) {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }

    public static T Find<T>(Control parent, Func<T, bool> match) where T : Control {
        return All(parent).OfType<T>().First(match);
    }

    public static T Named<T>(Control parent, string key) where T : Control {
        return Find<T>(parent, control => control.AccessibleName == L.T(key));
    }

    public static void Click(Control parent, string key, params object[] arguments) {
        Find<Button>(parent, button => button.Text == L.T(key, arguments)).PerformClick();
    }

    public static bool Shows(Control parent, string key, params object[] arguments) {
        return All(parent).Any(control => control.Visible && control.Text == L.T(key, arguments));
    }

    /// <summary>
    /// Acts on the next visible window that match picks (IsMessageBox picks a message box), from
    /// inside its modal loop.
    /// </summary>
    public static void WhenShown(Func<Form, bool> match, Action<Form> act) {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate {
            Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(item => item.Visible && match(item));
            if (form == null) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    public static bool IsMessageBox(Form form) {
        return form.GetType().Name == "MessageBoxForm";
    }

    /// <summary>The text of a message box, as Mono's message box form keeps it.</summary>
    public static string Message(Form box) {
        return (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
    }

    /// <summary>The project's root, four levels above tests/bin/CONFIGURATION/net48.</summary>
    public static string Root {
        get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..")); }
    }

    public static string Folder() {
        string folder = Path.Combine(Path.GetTempPath(), "mailpopup-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
