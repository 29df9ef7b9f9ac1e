/*
 * A borderless topmost popup that shows one ToastCard without taking focus. It scales the card to
 * screen DPI, sits bottom-right of the working area and closes on a timer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class ToastWindow:Form {
  readonly Timer timer;readonly ToastStyle style;readonly ToastCard card;bool activated;
  public ToastWindow(string provider,MailNotice message,int seconds,string openLabel,Action openInbox,ToastStyle style=null){
    this.style=(style??new ToastStyle()).Normalized();
    AutoScaleMode=AutoScaleMode.None;
    FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.Manual;ShowInTaskbar=false;TopMost=true;
    BackColor=Color.FromArgb(this.style.Background);
    // The activated flag runs openInbox at most once, after closing the window.
    card=new ToastCard(provider,message,openLabel,()=>{if(activated||IsDisposed||Disposing)return;activated=true;Close();openInbox();},Close);
    Controls.Add(card);
    // Only 3 gives three seconds, so 10 gives 5000 ms.
    timer=new Timer{Interval=seconds==3?3000:5000};timer.Tick+=(s,e)=>Close();
  }
  protected override bool ShowWithoutActivation{get{return true;}}
  protected override CreateParams CreateParams{
    get{
      var parameters=base.CreateParams;
      parameters.ExStyle|=0x8000000|0x80;
      return parameters;
    }
  }
  protected override void OnLoad(EventArgs e){
    var screen=Screen.PrimaryScreen??Screen.FromPoint(Cursor.Position);var work=screen.WorkingArea;
    float dpi;using(var graphics=CreateGraphics())dpi=graphics.DpiX/96f;
    var margin=Math.Min((int)Math.Round(16f*dpi),Math.Min(work.Width,work.Height)/8);
    // At 144 DPI the scale is 1.5, unless the style needs less to fit the working area minus
    // margins.
    var scale=Math.Min(dpi,Math.Min((float)(work.Width-margin*2)/style.Width,(float)(work.Height-margin*2)/style.Height));
    card.Apply(style,scale);
    ClientSize=card.Size;Region=card.Region==null?null:card.Region.Clone();
    Location=new Point(work.Right-Width-margin,work.Bottom-Height-margin);
    base.OnLoad(e);
  }
  /// <summary>
  /// The lifetime counts from when the popup appears.
  /// </summary>
  protected override void OnShown(EventArgs e){timer.Start();base.OnShown(e);}
  protected override void OnFormClosed(FormClosedEventArgs e){timer.Stop();base.OnFormClosed(e);}
  protected override void Dispose(bool disposing){if(disposing)timer.Dispose();base.Dispose(disposing);}
}
