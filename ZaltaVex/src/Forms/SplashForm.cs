/*
 * Shows a borderless, centred splash window with a stretched background picture, title text and a
 * marquee progress bar. It closes itself about 1.4 seconds after it is first shown.
 */
using ZaltaVex.Services;
namespace ZaltaVex.Forms;
/// <summary>
/// The form loaded the background image itself in its constructor, so it disposes of it here along
/// with the form.
/// </summary>
public sealed class SplashForm:Form{protected override void Dispose(bool disposing){if(disposing)BackgroundImage?.Dispose();base.Dispose(disposing);}
 public SplashForm(){Ui.Theme(this);FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.CenterScreen;ClientSize=new(720,460);BackColor=Ui.Navy;
 BackgroundImage=Ui.LoadPhoto(Path.Combine(AppContext.BaseDirectory,"Assets","property-hero.png"));BackgroundImageLayout=ImageLayout.Stretch;
 Controls.Add(new Label{Text="⌂  ZaltaVex",BackColor=Color.Transparent,ForeColor=Color.White,Font=new("Segoe UI",34,FontStyle.Bold),AutoSize=true,Location=new(50,55)});
 Controls.Add(new Label{Text="Property Condition Reports Made Easy",BackColor=Color.Transparent,ForeColor=Color.White,Font=Ui.H2,AutoSize=true,Location=new(55,125)});
 Controls.Add(new Label{Text="✓  Protect Your Property\n\n✓  Clear Evidence\n\n✓  Peace of Mind",BackColor=Color.Transparent,ForeColor=Color.White,Font=Ui.Body,AutoSize=true,Location=new(58,185)});
 Controls.Add(new ProgressBar{Location=new(55,380),Size=new(530,8),Style=ProgressBarStyle.Marquee});
 Controls.Add(new Label{Text="Version "+Publisher.Version+"  ·  Built for Australian rentals",BackColor=Color.Transparent,ForeColor=Color.LightSteelBlue,AutoSize=true,Location=new(55,404)});Controls.Add(new Label{Text="Made by Northwind Apps  ·  info@northwindapps.example",BackColor=Color.Transparent,ForeColor=Color.White,Font=new("Segoe UI",9,FontStyle.Bold),AutoSize=true,Location=new(55,428)});
 // The delay starts at Shown rather than at construction, so the window stays visible for the full
 // delay. After the await, Close runs back on the UI thread.
 Shown+=async(_,_)=>{await Task.Delay(1400);Close();};}}
