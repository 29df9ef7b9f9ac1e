/*
 * Either runs the update helper and exits, or allows one instance per session through a named
 * mutex and runs MailApplication as the message loop, showing startup errors in a message box.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
  [STAThread]
  static void Main(string[] args) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // This path returns before the mutex is taken.
    if(args.Length!=0&&args[0]=="--apply-update"){
      try{UpdateInstaller.RunHelper(Application.ExecutablePath,args);}catch(Exception error){MessageBox.Show(L.T("UpdateInstallFailed")+" "+error.Message,"MailPopup");}
      return;
    }
    var background=args.Contains("--background");
    bool created;
    // The mutex stays owned until Application.Run returns, and a second launch with --background
    // exits without a message.
    using (new Mutex(true, "Local\\MailPopup.Instance", out created)) {
      if (!created) {
        if(!background)MessageBox.Show(L.T("AlreadyRunning"),"MailPopup",MessageBoxButtons.OK,MessageBoxIcon.Information);
        return;
      }
      try {
        var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MailPopup");
        using(var application=new MailApplication(new SettingsStore(root),background,null)){
          if(args.Length==2&&args[0]=="--updated")UpdateInstaller.Started(Application.ExecutablePath,args[1]);
          Application.Run(application);
        }
      } catch (Exception error) {
        MessageBox.Show(L.T("StartupFailed")+" "+error.Message,"MailPopup",MessageBoxButtons.OK,MessageBoxIcon.Error);
      }
    }
  }
}
