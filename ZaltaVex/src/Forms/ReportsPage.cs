/*
 * Lets the user pick a property and some of its inspections, then preview, print, or save as PDF
 * or HTML a report built by ReportService from that selection. Changing the property reloads the
 * date list and discards any print document already built, so a preview never shows an earlier
 * property. BuildPreview makes a fresh PrintDocument that both the preview control and Print use.
 * The PDF and HTML exports copy the checked inspections and option flags first, then run on a
 * worker thread while the owning form is disabled. The path of the last PDF saved is kept for Open
 * PDF.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using ZaltaVex.Data;
using ZaltaVex.Models;
using ZaltaVex.Services;
namespace ZaltaVex.Forms;

/// <summary>
/// The date list holds Inspection objects, and every use of CheckedItems casts them back to
/// Inspection.
/// </summary>
public sealed class ReportsPage:UserControl{readonly ModernComboBox property=new(){DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="Report property"};readonly CheckedListBox dates=new(){Dock=DockStyle.Fill,CheckOnClick=true,BorderStyle=BorderStyle.None,AccessibleName="Inspection dates",IntegralHeight=false,Font=Ui.Body};
 /// <summary>
 /// The page owns document: BuildPreview replaces it, and LoadDates and Dispose free it after
 /// detaching it from the preview. lastPdf stays null until a PDF export succeeds.
 /// </summary>
 readonly PrintPreviewControl preview=new(){Dock=DockStyle.Fill,AutoZoom=true};readonly Action<string> notify;PrintDocument? document;string? lastPdf;Label? previewHint;
readonly CheckBox photos=new(){Text="Room photos",Checked=true,AutoSize=true},hashes=new(){Text="SHA-256 fingerprints",Checked=true,AutoSize=true};
 /// <summary>
 /// The first property is selected if there is one, then the requested property by Id. If its Id is
 /// not in the list, FirstOrDefault yields null. The change handler is not attached yet, so neither
 /// assignment loads dates.
 /// </summary>
 public ReportsPage(Property? p,Inspection? i,Action<string> notify){this.notify=notify;Padding=new(32,26,32,24);BackColor=Ui.Pale;Font=Ui.Body;var properties=new PropertyService().GetAll();property.Items.AddRange(properties.ToArray());property.SelectedIndex=properties.Count>0?0:-1;if(p!=null)property.SelectedItem=properties.FirstOrDefault(x=>x.Id==p.Id);
var header=new Panel{Dock=DockStyle.Top,Height=84,BackColor=Ui.Pale};header.Controls.Add(new Label{Text="Reports",Font=Ui.H1,ForeColor=Ui.Text,AutoSize=true,Location=new(0,0)});header.Controls.Add(new Label{Text="Select one or more inspection dates, preview every page, then save as PDF or print.",Font=Ui.Body,ForeColor=Ui.Muted,AutoSize=true,Location=new(2,42)});
 var panel=new RoundedPanel{Dock=DockStyle.Right,Width=300,Padding=new(18,14,18,16)};
 var options=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=170,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Color.White,Padding=new(0,12,0,0)};
 photos.Font=hashes.Font=Ui.Body;
 options.Controls.AddRange([new Label{Text="Include in report",Font=Ui.H3,AutoSize=true,Margin=new(0,0,0,8)},photos,hashes,new Label{Text="Property details, inspection details, saved comparison notes and room observations are always included.",AutoSize=true,MaximumSize=new(256,0),ForeColor=Ui.Muted,Font=Ui.Small,Margin=new(0,8,0,0)}]);
 // Docking is laid out from the last control added, so the header takes the top edge first, then
 // the picker frame, then the spacer. Options takes the bottom, and the date list, added first,
 // fills what remains.
 panel.Controls.Add(dates);panel.Controls.Add(options);panel.Controls.Add(new Panel{Dock=DockStyle.Top,Height=8,BackColor=Color.White});panel.Controls.Add(new InputFrame(property){Dock=DockStyle.Top});panel.Controls.Add(Ui.Header("Report contents","Property and inspection dates"));
 var bar=new FlowLayoutPanel{Dock=DockStyle.Top,Height=56,WrapContents=false,BackColor=Ui.Pale};
 // Each button gets the same height and right margin and is appended to the bar, so buttons appear
 // left to right in call order.
 void Add(string text,EventHandler action,ButtonVariant variant,string glyph){var b=Ui.Button(text,variant,glyph);b.Height=40;b.Margin=new(0,0,10,0);b.Click+=action;bar.Controls.Add(b);}
 Add("Preview",(_,_)=>BuildPreview(),ButtonVariant.Secondary,Glyph.View);
 // ExportPdf catches its own failures, so the async handler does not let an exception escape.
 Add("Save as PDF",async(_,_)=>await ExportPdf(),ButtonVariant.Primary,Glyph.Pdf);
 // Mono's preview swaps in its own print controller when it renders and keeps it, so Print puts the
 // document's own controller back first.
 Add("Print",(_,_)=>{if(!BuildPreview()||document is null)return;var printer=document.PrintController;using var d=new PrintDialog{Document=document,UseEXDialog=true};if(d.ShowDialog(FindForm())==DialogResult.OK){document.PrintController=printer;document.Print();}},ButtonVariant.Secondary,Glyph.Print);
 // The selection is copied before the await, and the form is disabled so it cannot change while
 // the file is built on a worker thread; a failure is logged and reported instead of escaping.
 Add("Save HTML",async(_,_)=>{if(property.SelectedItem is not Property selected||dates.CheckedItems.Count==0){notify("Select an inspection first.");return;}var chosen=dates.CheckedItems.Cast<Inspection>().ToList();Form? owner=FindForm();if(owner is not null)owner.Enabled=false;try{var path=await Task.Run(()=>new ReportService().CreateHistory(selected,chosen));notify($"Report saved: {Path.GetFileName(path)}");}catch(Exception ex){AppLog.Error("Save HTML report",ex);notify("The report could not be saved. "+ex.Message);}finally{if(owner is not null)owner.Enabled=true;}},ButtonVariant.Secondary,Glyph.Document);
 // This only opens a PDF saved while this page exists, and the File.Exists check covers a file
 // moved or deleted since.
 Add("Open PDF",(_,_)=>{if(lastPdf!=null&&File.Exists(lastPdf))Process.Start(new ProcessStartInfo(lastPdf){UseShellExecute=true});else notify("Generate a PDF first, or use Reports folder to find an existing file.");},ButtonVariant.Ghost,Glyph.OpenExternal);
 Add("Reports folder",(_,_)=>Process.Start(new ProcessStartInfo(Database.ReportsRoot){UseShellExecute=true}),ButtonVariant.Ghost,Glyph.Folder);
 var previewFrame=new RoundedPanel{Dock=DockStyle.Fill,Padding=new(12),Margin=new(0,0,16,0)};
 preview.BackColor=Color.FromArgb(241,245,249);
 var previewNav=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=50,BackColor=Color.White,Padding=new(0,8,0,0)};
 ModernButton prev=Ui.Button("Previous page",ButtonVariant.Secondary,Glyph.Back),next=Ui.Button("Next page",ButtonVariant.Secondary,Glyph.Forward);
 // Previous clamps at zero, so the start page never goes negative.
 prev.Click+=(_,_)=>preview.StartPage=Math.Max(0,preview.StartPage-1);next.Click+=(_,_)=>preview.StartPage++;
 previewNav.Controls.AddRange(new Control[]{prev,next});
 var hint=new Label{Text="Select one or more inspection dates on the right, then click Preview.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,ForeColor=Ui.Muted,BackColor=Color.FromArgb(241,245,249),UseMnemonic=false};
 previewHint=hint;
 previewFrame.Controls.Add(hint);previewFrame.Controls.Add(preview);previewFrame.Controls.Add(previewNav);
 var previewWrap=new Panel{Dock=DockStyle.Fill,BackColor=Ui.Pale,Padding=new(0,0,16,0)};previewWrap.Controls.Add(previewFrame);
 // Reverse docking again: the header is placed at the top first and the bar under it. The options
 // panel then takes the right side, and the preview fills the rest.
 Controls.Add(previewWrap);Controls.Add(panel);Controls.Add(bar);Controls.Add(header);
 // Picking another property passes null, so no date starts checked. Only the constructor's
 // inspection is pre-checked.
 property.SelectedIndexChanged+=(_,_)=>LoadDates(null);LoadDates(i);}
 /// <summary>
 /// Dates are listed oldest first, and the initial inspection is matched by Id. The preview is
 /// detached before the old document is freed so it never renders a disposed document.
 /// </summary>
 void LoadDates(Inspection? initial){dates.Items.Clear();if(property.SelectedItem is Property p){foreach(var x in new InspectionService().GetForProperty(p.Id).OrderBy(x=>x.InspectionDate)){var index=dates.Items.Add(x);if(initial?.Id==x.Id)dates.SetItemChecked(index,true);}}preview.Document=null;preview.InvalidatePreview();document?.Dispose();document=null;}
 /// <summary>
 /// When the check fails, nothing changes and false is returned; Print relies on this to stop. The
 /// old document is detached from the preview before it is disposed.
 /// </summary>
 bool BuildPreview(){if(property.SelectedItem is not Property p||dates.CheckedItems.Count==0){notify("Select one or more inspection dates to preview.");return false;}preview.Document=null;document?.Dispose();document=new ReportService().PrintDocument(p,dates.CheckedItems.Cast<Inspection>().ToList(),photos.Checked,hashes.Checked);
// If a printer by this exact name is installed, it becomes the document's target. Otherwise the
// default printer settings stay.
if(PrinterSettings.InstalledPrinters.Cast<string>().Contains("Microsoft Print to PDF")){document.PrinterSettings.PrinterName="Microsoft Print to PDF";}
// StartPage goes back to 0 so a new document opens on its first page rather than on a page from
// the previous one.
preview.Document=document;preview.InvalidatePreview();if(previewHint is not null)previewHint.Visible=false;preview.StartPage=0;return true;}
 /// <summary>
 /// Cancelling the save dialog returns without any change. The checked dates and both flags are
 /// copied before the await, because the worker thread must not read the controls. lastPdf changes
 /// only on success, so a failed export keeps the previous path.
 /// </summary>
 async Task ExportPdf(){if(property.SelectedItem is not Property p||dates.CheckedItems.Count==0){notify("Select an inspection first.");return;}using var save=new SaveFileDialog{Filter="PDF report|*.pdf",FileName=$"ZaltaVex_{DateTime.Today:yyyyMMdd}.pdf",InitialDirectory=Database.ReportsRoot};if(save.ShowDialog(FindForm())!=DialogResult.OK)return;var chosen=dates.CheckedItems.Cast<Inspection>().ToList();var includePhotos=photos.Checked;var includeHashes=hashes.Checked;Form? owner=FindForm();if(owner is not null)owner.Enabled=false;notify("Generating PDF…");try{lastPdf=await Task.Run(()=>new ReportService().ExportPdf(p,chosen,save.FileName,includePhotos,includeHashes));notify("PDF saved. Use Open PDF to review it before sharing.");}catch(Exception ex){AppLog.Error("Export PDF",ex);notify("The PDF could not be saved. "+ex.Message);}finally{if(owner is not null)owner.Enabled=true;}}
 /// <summary>
 /// Detaching before disposing keeps the preview control from touching the freed document.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing){preview.Document=null;document?.Dispose();}base.Dispose(disposing);}}
