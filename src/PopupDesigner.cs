/*
 * Edits a ToastStyle through four NumericUpDown fields and two color buttons, and every change
 * rebuilds a style from those controls and applies it to a sample ToastCard in the preview canvas.
 * SetValues loads a style into all six controls under the loading flag. The save callback receives
 * the current values, and the dialog closes with OK only if that call returns. Reset reloads a
 * default ToastStyle the same way.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class PopupDesigner:Form {
  readonly NumericUpDown width,height,text,radius;
  readonly Button background,accent;
  readonly Panel canvas;
  readonly ToastCard sample;
  readonly Action<ToastStyle> save;
  /// <summary>
  /// Each Value write in SetValues raises ValueChanged, so without this flag the preview would be
  /// rebuilt from a mix of old and new values.
  /// </summary>
  bool loading;
  public PopupDesigner(ToastStyle current,Icon icon,Action<ToastStyle> save){
    this.save=save;
    Ui.SetUp(this,L.T("Customize"),864,408,icon);StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;AutoScroll=true;
    var title=Ui.Label(L.T("Customize"),24,17,350,42,23,FontStyle.Bold);
    width=Number(L.T("Width"),"px",78,ToastStyle.MinWidth,ToastStyle.MaxWidth,8);height=Number(L.T("Height"),"px",119,ToastStyle.MinHeight,ToastStyle.MaxHeight,4);
    text=Number(L.T("TextSize"),"%",160,ToastStyle.MinText,ToastStyle.MaxText,5);radius=Number(L.T("Radius"),"px",201,0,ToastStyle.MaxRadius,1);
    // Current reads Background and Accent back from these buttons' BackColor, so the colors shown
    // on them are what gets saved.
    background=Ui.Button("",149,249,121,()=>ChooseColor(background),false);accent=Ui.Button("",149,290,121,()=>ChooseColor(accent),false);
    background.AccessibleName=L.T("BackgroundColor");accent.AccessibleName=L.T("AccentColor");
    canvas=new Panel{Location=new Point(313,78),Size=new Size(527,246),BackColor=Color.FromArgb(224,232,233),AccessibleName=L.T("PopupPreview")};
    sample=new ToastCard("Gmail",new MailNotice{From="Jordan Lee",Subject=L.T("DemoSubject")},L.T("OpenProvider","Gmail"),null,null);
    canvas.Controls.Add(sample);
    canvas.Resize+=(s,e)=>UpdatePreview();
    var saveButton=Ui.Button(L.T("SaveDesign"),708,352,132,SaveStyle,true);
    var cancel=Ui.Button(L.T("Cancel"),599,352,98,Close,false);cancel.DialogResult=DialogResult.Cancel;
    AcceptButton=saveButton;CancelButton=cancel;
    Controls.AddRange(new Control[]{title,canvas,background,accent,Ui.Label(L.T("Preview"),313,52,420,23,10,FontStyle.Bold),
      Ui.Label(L.T("Background"),25,255,121,24,10,FontStyle.Regular),Ui.Label(L.T("Accent"),25,296,121,24,10,FontStyle.Regular),
      Ui.Button(L.T("ResetDesign"),25,352,151,()=>SetValues(new ToastStyle()),false),cancel,saveButton});
    SetValues(current.Normalized());ResumeLayout(false);
  }
  NumericUpDown Number(string name,string unit,int y,int min,int max,int step){
    var control=new NumericUpDown{Location=new Point(149,y),Size=new Size(84,27),Minimum=min,Maximum=max,Increment=step,AccessibleName=name};
    control.ValueChanged+=(s,e)=>UpdatePreview();
    Controls.Add(Ui.Label(name,25,y+3,119,23,10,FontStyle.Regular));Controls.Add(control);Controls.Add(Ui.Label(unit,242,y+3,35,23,10,FontStyle.Regular));
    return control;
  }
  ToastStyle Current(){return new ToastStyle{Width=(int)width.Value,Height=(int)height.Value,TextPercent=(int)text.Value,Radius=(int)radius.Value,Background=background.BackColor.ToArgb(),Accent=accent.BackColor.ToArgb()};}
  void SetValues(ToastStyle style){
    // NumericUpDown throws if Value falls outside its Minimum..Maximum, so the incoming style must
    // fit the ranges given to Number.
    loading=true;width.Value=style.Width;height.Value=style.Height;text.Value=style.TextPercent;radius.Value=style.Radius;
    SetColor(background,Color.FromArgb(style.Background));SetColor(accent,Color.FromArgb(style.Accent));loading=false;UpdatePreview();
  }
  void ChooseColor(Button button){
    using(var dialog=new ColorDialog{Color=button.BackColor,FullOpen=true}){
      if(dialog.ShowDialog(this)!=DialogResult.OK)return;
      SetColor(button,dialog.Color);UpdatePreview();
    }
  }
  /// <summary>
  /// The text shows #RRGGBB without alpha, so red 255, green 128, blue 0 gives #FF8000.
  /// </summary>
  static void SetColor(Button button,Color color){button.BackColor=color;button.ForeColor=ToastCard.TextColor(color);button.Text="#"+color.R.ToString("X2")+color.G.ToString("X2")+color.B.ToString("X2");}
  void UpdatePreview(){
    // The ValueChanged handlers attached in Number exist before sample is assigned, hence the null
    // check.
    if(loading||sample==null)return;
    var style=Current();var margin=Math.Max(12f,canvas.ClientSize.Width*.045f);
    // Fits the card inside the canvas minus margins, never above canvas width over 527. A 527x246
    // canvas has margin 23.7, and a 400x120 style gives min(1, 479.6/400, 198.6/120) = 1.
    var scale=Math.Min(canvas.ClientSize.Width/527f,Math.Min((canvas.ClientSize.Width-margin*2)/style.Width,(canvas.ClientSize.Height-margin*2)/style.Height));
    if(scale<=0)return;
    sample.Apply(style,scale);
    sample.Location=new Point(canvas.ClientSize.Width-sample.Width-(int)margin,canvas.ClientSize.Height-sample.Height-(int)margin);
  }
  /// <summary>
  /// If save throws, the error is shown and the dialog stays open with its edits.
  /// </summary>
  void SaveStyle(){try{save(Current());DialogResult=DialogResult.OK;Close();}catch(Exception error){Ui.Error(this,error);}}
  protected override void OnLoad(EventArgs e){
    base.OnLoad(e);
    var work=Screen.FromControl(this).WorkingArea;Size=new Size(Math.Min(Width,work.Width),Math.Min(Height,work.Height));
    UpdatePreview();
  }
}
