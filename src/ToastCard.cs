/*
 * A popup card: the constructor builds the labels and close button, and Apply sizes, colors and
 * lays them out from a ToastStyle times a scale. Colors are picked by contrast ratio, and fonts
 * are replaced only when their size changes. A rounded path serves both as the Region and as the
 * painted outline with a left accent strip.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class ToastCard:UserControl {
  readonly Label source,sender,subject,link;
  readonly Button close;
  Font smallFont,headingFont,subjectFont,closeFont;
  int cornerRadius,accentWidth;
  Color accentColor;
  public ToastCard(string provider,MailNotice message,string openLabel,Action openInbox,Action dismiss){
    AutoScaleMode=AutoScaleMode.None;DoubleBuffered=true;
    source=CardLabel(provider);sender=CardLabel(message.From);subject=CardLabel(message.Subject);link=CardLabel(openLabel+" ↗");
    // A null dismiss leaves the close button inert, as in the designer preview, which passes null
    // for both callbacks.
    link.TextAlign=ContentAlignment.MiddleRight;close=Ui.Button("×",0,0,32,()=>{if(dismiss!=null)dismiss();},false);
    close.FlatAppearance.BorderSize=0;close.TabStop=false;close.Cursor=dismiss==null?Cursors.Default:Cursors.Hand;close.AccessibleName=L.T("DismissPopup");
    Controls.AddRange(new Control[]{source,sender,subject,link,close});
    // Without openInbox nothing is clickable. Otherwise only left clicks open the inbox.
    if(openInbox==null)return;
    foreach(Control control in new Control[]{this,source,sender,subject,link}){
      control.Cursor=Cursors.Hand;
      control.MouseClick+=(s,e)=>{if(e.Button==MouseButtons.Left)openInbox();};
    }
  }
  static Label CardLabel(string value){return new Label{Text=value,UseMnemonic=false,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft,BackColor=Color.Transparent};}
  public void Apply(ToastStyle style,float scale){
    SuspendLayout();
    Size=new Size(Px(style.Width,scale),Px(style.Height,scale));BackColor=Color.FromArgb(style.Background);
    var primary=TextColor(BackColor);var accent=Color.FromArgb(style.Accent);
    // The accent colors source and link text only if its contrast against the background reaches
    // 4.5. Otherwise they use the primary black or white.
    var accentText=Contrast(accent,BackColor)>=4.5?accent:primary;accentColor=accent;
    source.ForeColor=link.ForeColor=accentText;sender.ForeColor=primary;
    // Moves 82% of the way toward primary: on white with black primary each channel is
    // 255-255*.82=45.9, truncated to 45.
    var mutedText=Blend(BackColor,primary,.82);
    subject.ForeColor=Contrast(mutedText,BackColor)>=4.5?mutedText:primary;
    close.BackColor=BackColor;close.ForeColor=primary;
    close.FlatAppearance.MouseOverBackColor=Blend(BackColor,primary,.15);
    close.FlatAppearance.MouseDownBackColor=Blend(BackColor,primary,.25);
    var textScale=style.TextPercent/100f;
    SetFont(ref smallFont,Math.Max(6,12*scale*textScale),FontStyle.Bold,source,link);
    SetFont(ref headingFont,Math.Max(7,17*scale*textScale),FontStyle.Bold,sender);
    SetFont(ref subjectFont,Math.Max(6,14*scale*textScale),FontStyle.Regular,subject);
    SetFont(ref closeFont,Math.Max(7,17*scale),FontStyle.Regular,close);
    // Padding tracks the corner radius with a floor of 17. At scale 1, width 360, radius 12:
    // padding 17, right 322, link width min(150,152)=150.
    var padding=Px(Math.Max(17,style.Radius-5),scale);var top=Px(11,scale);var closeSize=Px(30,scale);var right=Width-closeSize-Px(8,scale);
    var rowHeight=Math.Max(smallFont.Height+Px(2,scale),Px(20,scale));
    var openWidth=Math.Min(Px(150,scale),(right-padding)/2);
    var headingY=top+rowHeight+Px(5,scale);accentWidth=Px(5,scale);
    source.SetBounds(padding,top,right-padding-openWidth-Px(10,scale),rowHeight);
    link.SetBounds(right-openWidth-Px(4,scale),top,openWidth,rowHeight);
    close.SetBounds(right,Px(6,scale),closeSize,Px(31,scale));
    sender.SetBounds(padding,headingY,Width-padding*2,headingFont.Height+Px(4,scale));
    var subjectY=sender.Bottom+Px(4,scale);
    subject.SetBounds(padding,subjectY,Width-padding*2,Math.Max(1,Height-subjectY-Px(10,scale)));
    cornerRadius=Px(style.Radius,scale);
    using(var path=RoundedPath(Size,cornerRadius))Region=path==null?null:new Region(path);
    Invalidate();ResumeLayout(false);
  }
  static void SetFont(ref Font current,float pixels,FontStyle style,Control first,Control second=null){
    // Source and link share one Font, and the old one is disposed only after both hold its
    // replacement.
    if(current!=null&&current.Size==pixels)return;
    var old=current;var replacement=new Font("Segoe UI",pixels,style,GraphicsUnit.Pixel);
    if(old!=null&&old.Equals(replacement)){replacement.Dispose();return;}
    first.Font=replacement;if(second!=null)second.Font=replacement;current=replacement;if(old!=null)old.Dispose();
  }
  protected override void OnPaintBackground(PaintEventArgs e){
    using(var path=RoundedPath(Size,cornerRadius))using(var accent=new SolidBrush(accentColor)){
      if(path==null){base.OnPaintBackground(e);e.Graphics.FillRectangle(accent,0,0,accentWidth,Height);}
      else{
        // Filling outside the path with the parent's color hides stale corners, and the clip makes
        // the accent strip follow the left curves.
        if(Parent!=null)e.Graphics.Clear(Parent.BackColor);
        var state=e.Graphics.Save();e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
        using(var fill=new SolidBrush(BackColor))e.Graphics.FillPath(fill,path);
        e.Graphics.SetClip(path,CombineMode.Intersect);e.Graphics.FillRectangle(accent,0,0,accentWidth,Height);
        e.Graphics.Restore(state);
      }
    }
  }
  static GraphicsPath RoundedPath(Size size,int radius){
    // For 360x100 with radius 80 the diameter is 100. A result of null means a plain rectangle
    // with no Region.
    var diameter=Math.Min(Math.Min(size.Width,size.Height),radius*2);if(diameter<=0)return null;
    var path=new GraphicsPath();path.AddArc(0,0,diameter,diameter,180,90);
    path.AddArc(size.Width-diameter,0,diameter,diameter,270,90);
    path.AddArc(size.Width-diameter,size.Height-diameter,diameter,diameter,0,90);
    path.AddArc(0,size.Height-diameter,diameter,diameter,90,90);
    path.CloseFigure();return path;
  }
  internal static Color TextColor(Color background){
    // Ties go to white. White versus black gives (1+.05)/(0+.05) = 21.
    return Contrast(Color.White,background)>=Contrast(Color.Black,background)?Color.White:Color.Black;
  }
  static Color Blend(Color from,Color to,double part){
    return Color.FromArgb((int)(from.R+(to.R-from.R)*part),(int)(from.G+(to.G-from.G)*part),(int)(from.B+(to.B-from.B)*part));
  }
  static double Contrast(Color a,Color b){
    var first=Luminance(a);var second=Luminance(b);return(Math.Max(first,second)+.05)/(Math.Min(first,second)+.05);
  }
  static double Luminance(Color color){
    return .2126*Channel(color.R)+.7152*Channel(color.G)+.0722*Channel(color.B);
  }
  static double Channel(byte component){
    var value=component/255d;return value<=.04045?value/12.92:Math.Pow((value+.055)/1.055,2.4);
  }
  /// <summary>
  /// Math.Round rounds halves to even, so Px(11,1.5f) is 16.
  /// </summary>
  static int Px(int units,float scale){return (int)Math.Round(units*scale);}
  protected override void Dispose(bool disposing){
    base.Dispose(disposing);
    if(disposing){
      // These fonts are owned by the card, not by the labels using them.
      if(smallFont!=null)smallFont.Dispose();if(headingFont!=null)headingFont.Dispose();if(subjectFont!=null)subjectFont.Dispose();if(closeFont!=null)closeFont.Dispose();
    }
  }
}
