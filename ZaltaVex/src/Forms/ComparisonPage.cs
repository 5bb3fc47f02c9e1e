/*
 * Shows evidence photos from two or more inspections of one property side by side, one column per
 * inspection, oldest first, filtered by room and item. Choosing a property reloads the date list
 * and clears the comparison. The Compare button copies the ticked dates into selected and fills
 * the room list, which fills the item list, which loads the saved notes and renders the columns.
 * Render, the notes save and the report button all read selected, and nothing is compared while it
 * holds fewer than two inspections.
 */
using ZaltaVex.Models;
using ZaltaVex.Services;
namespace ZaltaVex.Forms;
public sealed class ComparisonPage : UserControl
{
    private readonly WorkspaceService workspace=new();
    private readonly InspectionService service=new();
    /// <summary>
    /// These drop-downs form a cascade: property drives the dates, room drives the items, and item
    /// triggers the render. DropDownList keeps Text equal to a listed entry, which matters because
    /// room.Text and item.Text are used as filters and note keys.
    /// </summary>
    private readonly ModernComboBox property=new(){DropDownStyle=ComboBoxStyle.DropDownList},room=new(){DropDownStyle=ComboBoxStyle.DropDownList},item=new(){DropDownStyle=ComboBoxStyle.DropDownList};
    private readonly CheckedListBox dates=new() { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.None, Font = Ui.Body, IntegralHeight=false };
    private readonly FlowLayoutPanel photos=new() { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false, BackColor = Ui.Pale, Padding=new Padding(0,0,0,8) };
    private readonly ModernTextBox notes=new(){Multiline=true,ScrollBars=ScrollBars.Vertical,PlaceholderText="Record factual changes, repairs or observations across these dates…"};
    /// <summary>
    /// selected holds only what the last successful Compare accepted, sorted by date. Ticking or
    /// unticking dates changes nothing on screen until Compare runs again.
    /// </summary>
    private readonly Action<string> notify; private List<Inspection> selected=new();
    public ComparisonPage(Property? initial,Action<string> notify)
    {
        this.notify=notify; BackColor=Ui.Pale; Padding=new Padding(32,26,32,24); Font=Ui.Body;
        Panel top=new(){Dock=DockStyle.Top,Height=84,BackColor=Ui.Pale}; top.Controls.Add(new Label{Text="Compare inspections",Font=Ui.H1,ForeColor=Ui.Text,AutoSize=true,Location=new Point(0,0)}); top.Controls.Add(new Label{Text="Tick two or more inspection dates, then choose a room and item to see photos side by side in date order.",Font=Ui.Body,ForeColor=Ui.Muted,AutoSize=true,Location=new Point(2,42)});
        // The first property is selected by default. A matching initial property then replaces it,
        // but an initial with no matching Id sets SelectedItem to null and clears the choice. No
        // change handler is attached yet, so LoadDates is called explicitly at the end of the
        // constructor.
        var properties=new PropertyService().GetAll("");property.Items.AddRange(properties.ToArray());property.SelectedIndex=properties.Count>0?0:-1;if(initial!=null)property.SelectedItem=properties.FirstOrDefault(p=>p.Id==initial.Id);
        var filters=new RoundedPanel { Dock = DockStyle.Top, Height = 76, Padding = new Padding(16, 12, 16, 12) };
        var filterInner=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,BackColor=Color.White};
        filterInner.Controls.Add(Labelled("Property",new InputFrame(property,38){Width=380})); filterInner.Controls.Add(Labelled("Room",new InputFrame(room,38){Width=200})); filterInner.Controls.Add(Labelled("Item",new InputFrame(item,38){Width=220}));
        filters.Controls.Add(filterInner);
        var selector=new RoundedPanel { Dock = DockStyle.Left, Width = 280, Padding = new Padding(16, 14, 16, 14) };
        var compareButton=Ui.Button("Compare selected",ButtonVariant.Primary,Glyph.Compare); compareButton.Dock=DockStyle.Bottom;compareButton.Height=42;compareButton.Click+=(_,_)=>Compare();
        // Docked controls added later take the outer edge first. The header therefore sits at the
        // top and the button at the very bottom, with the spacer above the button and the date
        // list filling the rest.
        selector.Controls.Add(dates); selector.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 10, BackColor = Color.White }); selector.Controls.Add(compareButton); selector.Controls.Add(Ui.Header("Inspection dates","Tick two or more"));
        var noteBox=new RoundedPanel { Dock = DockStyle.Bottom, Height = 180, Padding = new Padding(18, 14, 18, 14) };
        var actionColumn=new FlowLayoutPanel{Dock=DockStyle.Right,Width=210,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Color.White,Padding=new Padding(14,0,0,0)};
        // Notes are stored under the property id, the selected inspection ids, and the room and
        // item text. "All rooms" or "All items" form part of that key, and the item handler reads
        // it back with the same values. Saving is refused when the licence is not Pro and no trial
        // days remain.
        var saveNotes=Ui.Button("Save notes",ButtonVariant.Primary,Glyph.Save);saveNotes.Width=190;saveNotes.Click+=(_,_)=>{if(selected.Count<2||property.SelectedItem is not Property p){notify("Compare at least two dates first.");return;}if(!LicenseService.IsPro&&LicenseService.TrialDaysRemaining==0){notify("Your trial has ended. Activate a licence to save comparison notes.");return;}workspace.SaveComparison(p.Id,selected.Select(i=>i.Id),room.Text,item.Text,notes.Text);notify("Comparison notes saved.");};
        // Notes and the selection are copied before the background task so later edits or a new
        // Compare cannot change what the report is built from. The form is disabled for the
        // duration; a failure is logged and reported, and the form is re-enabled in finally.
        var reportButton=Ui.Button("Comparison report",ButtonVariant.Secondary,Glyph.Pdf);reportButton.Width=190;reportButton.Click+=async(_,_)=>{if(property.SelectedItem is not Property p||selected.Count<2){notify("Compare at least two dates first.");return;}string comparisonNotes=notes.Text;var chosen=selected.ToList();var owner=FindForm();if(owner!=null)owner.Enabled=false;try{string path=await Task.Run(()=>new ReportService().CreateHistory(p,chosen,comparisonNotes));notify($"Comparison report saved: {Path.GetFileName(path)}. Open Reports to preview or export a PDF.");}catch(Exception ex){AppLog.Error("Comparison report",ex);notify("The comparison report could not be saved. "+ex.Message);}finally{if(owner!=null)owner.Enabled=true;}};actionColumn.Controls.AddRange(new Control[]{saveNotes,reportButton});
        noteBox.Controls.Add(new InputFrame(notes,90){Dock=DockStyle.Fill}); noteBox.Controls.Add(actionColumn);noteBox.Controls.Add(new Label { Text = "Comparison notes", Dock = DockStyle.Top, Height = 30, Font = Ui.H3, UseMnemonic=false,BackColor=Color.White });
        // Adding in this order makes top the outermost strip, with filters below it, noteBox at
        // the bottom, a 16-pixel gap, then the selector on the left and photoArea filling what is
        // left.
        var photoArea=new Panel { Dock = DockStyle.Fill, BackColor = Ui.Pale, Padding = new Padding(16, 0, 0, 16) }; photoArea.Controls.Add(photos);Controls.Add(photoArea); Controls.Add(selector); Controls.Add(new Panel { Dock = DockStyle.Top, Height = 16, BackColor = Ui.Pale }); Controls.Add(noteBox);Controls.Add(filters);Controls.Add(top);
        // Resize rebuilds the columns only while a comparison is showing, so that column widths
        // follow the window.
        noteBox.Dock=DockStyle.Bottom; property.SelectedIndexChanged+=(_,_)=>LoadDates(); room.SelectedIndexChanged+=(_,_)=>LoadItems(); item.SelectedIndexChanged+=(_,_)=>{if(property.SelectedItem is Property p)notes.Text=workspace.ComparisonNotes(p.Id,selected.Select(i=>i.Id),room.Text,item.Text);Render();}; photos.Resize+=(_,_)=>{if(selected.Count>=2)Render();}; LoadDates();
    }
    private static Control Labelled(string label,Control input)=>new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,BackColor=Color.White,Margin=new Padding(0,0,18,0),Controls={new Label{Text=label,Font=Ui.Label,ForeColor=Color.FromArgb(51,65,85),AutoSize=true,Margin=new Padding(0,12,8,0)},input}};
    /// <summary>
    /// Resets every piece of comparison state, so switching property never shows photos or notes
    /// from the previous one. Render then draws the empty state because selected is now empty.
    /// </summary>
    private void LoadDates(){dates.Items.Clear();selected.Clear();notes.Clear();room.Items.Clear();item.Items.Clear();if(property.SelectedItem is Property p)foreach(var i in service.GetForProperty(p.Id).OrderBy(i=>i.InspectionDate))dates.Items.Add(i);Render();}
    /// <summary>
    /// With fewer than two ticked dates the previous selection is kept. Clearing the room list
    /// leaves no selection, so setting index 0 always raises SelectedIndexChanged. That chains into
    /// LoadItems, the item handler and Render. For example, areas Kitchen and Hall on one date and
    /// Hall and Bath on another give All rooms, Bath, Hall, Kitchen.
    /// </summary>
    private void Compare(){var chosen=dates.CheckedItems.Cast<Inspection>().OrderBy(i=>i.InspectionDate).ToList();if(chosen.Count<2){notify("Select at least two inspection dates.");return;}selected=chosen;var rooms=selected.SelectMany(i=>service.GetEvidence(i.Id)).Select(e=>e.Area).Distinct().Order().ToArray();room.Items.Clear();room.Items.Add("All rooms");room.Items.AddRange(rooms);room.SelectedIndex=0;}
    /// <summary>
    /// Index 0 is "All rooms", which lists items from every area of the selected inspections.
    /// </summary>
    private void LoadItems(){item.Items.Clear();item.Items.Add("All items");item.Items.AddRange(selected.SelectMany(i=>service.GetEvidence(i.Id)).Where(e=>room.SelectedIndex==0||e.Area==room.Text).Select(e=>e.Item).Distinct().Order().ToArray());item.SelectedIndex=0;}
    private void Render()
    {
        // The controls are copied with ToArray first because disposing a control removes it from
        // photos.Controls while the loop runs.
        photos.SuspendLayout(); foreach(Control control in photos.Controls.Cast<Control>().ToArray())control.Dispose();
        if(selected.Count<2)
        {
            // The placeholder fills the panel but never shrinks below 420 by 300, and its button
            // runs the same Compare as the side button.
            photos.Controls.Add(new EmptyStatePanel("Compare condition across time","Choose a property, tick two or more inspection dates on the left, then click Compare selected. Photos appear side by side, oldest first.","Compare selected",Compare,Glyph.Compare){Dock=DockStyle.None,Size=new Size(Math.Max(420,photos.ClientSize.Width-8),Math.Max(300,photos.ClientSize.Height-12))});
            photos.ResumeLayout();
            return;
        }
        foreach(var inspection in selected)
        {
            var column = new RoundedPanel { Padding = new Padding(12), Margin = new Padding(0, 0, 14, 0) };
            // The width shares the client width minus 20 among the columns, less the 14-pixel
            // margin. A width of 1000 with 3 dates gives 980/3 - 14 = 312. Six dates would give
            // 149, which is raised to 190, and photos then scrolls sideways because it does not
            // wrap.
            column.Width = Math.Max(190, (photos.ClientSize.Width - 20) / selected.Count - 14); column.Height=Math.Max(340, photos.ClientSize.Height-16);
            var stack=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,BackColor=Color.White};
            // The test uses <= 0 so that both the "All" entry (index 0) and no selection (-1) mean
            // no filter.
            var evidence=service.GetEvidence(inspection.Id).Where(e=>(room.SelectedIndex<=0||e.Area==room.Text)&&(item.SelectedIndex<=0||e.Item==item.Text)).ToList();
            // Only 30 cards are drawn, but the viewer receives the full filtered list and opens it
            // at this photo's position. Cards are 40 pixels narrower than the column to allow for
            // its padding and scrollbar.
            foreach(var e in evidence.Take(30)){var card=new PhotoCard(e,false){Width=column.Width-40};card.Open+=()=>{using var viewer=new PhotoViewer(evidence,evidence.IndexOf(e));viewer.ShowDialog(FindForm()!);};stack.Controls.Add(card);}
            if(evidence.Count==0)stack.Controls.Add(new Label{Text="No matching photos for this date.",AutoSize=true,MaximumSize=new Size(240,0),ForeColor=Ui.Muted,Margin=new Padding(4,8,0,0)});
            // The header is added after the stack so it docks to the top and the fill stack takes
            // the remaining height. The pill colours come from the inspection type.
            column.Controls.Add(stack);var header=new Panel{Dock=DockStyle.Top,Height=56,BackColor=Color.White};header.Controls.Add(new Label { Text = inspection.InspectionDate.ToString("d MMM yyyy"), Font = Ui.H2, AutoSize = true, Location = new Point(2,2) }); header.Controls.Add(new PillLabel(inspection.Type,Ui.TypeColours(inspection.Type).Fore,Ui.TypeColours(inspection.Type).Back){Location=new Point(2,28)});column.Controls.Add(header);photos.Controls.Add(column);
        }
        photos.ResumeLayout();
    }
}
