/*
 * Edits one inspection: a rail of rooms on the left and, on the right, the selected room's
 * condition, cleanliness, observations and photo gallery, with a step indicator that swaps this
 * editor for a Details, Review or Complete screen built on demand. Room edits live in the editor
 * controls and are written back through SaveRoom whenever the selection or stage changes, a
 * navigation button is pressed, or the control is disposed. The loading flag keeps SelectRoom and
 * SaveRoom idle while the list or fields are being filled in code, so those changes are not saved
 * as user edits. Per-room photo counts are cached by room name for the owner-drawn list and
 * rebuilt after imports, edits and removals. Edits depend on the licence state: AllowEdit refuses
 * with a message, while SaveRoom drops changes silently.
 */
using ZaltaVex.Models;
using ZaltaVex.Services;
using System.Drawing.Drawing2D;

namespace ZaltaVex.Forms;

public sealed class InspectionPage : UserControl
{
    private readonly Property property;
    /// <summary>
    /// The Details save and the completion step change this object in place, so the same instance
    /// passed in by the caller carries the new type, date, inspector, notes and status.
    /// </summary>
    private readonly Inspection inspection;
    /// <summary>
    /// InspectionService handles evidence and inspection updates here, while WorkspaceService
    /// handles rooms; each page creates its own instances.
    /// </summary>
    private readonly InspectionService service = new();
    private readonly WorkspaceService workspace = new();
    /// <summary>
    /// Every user-facing message goes through this callback, including licence refusals and import
    /// results.
    /// </summary>
    private readonly Action<string> notify;
    /// <summary>
    /// Owner-drawn at a fixed 44-pixel row height so DrawRoom can paint a status dot, the name and
    /// a photo badge; its DataSource is the Room list bound in LoadRooms.
    /// </summary>
    private readonly ListBox rooms = new() { Dock=DockStyle.Fill, BorderStyle=BorderStyle.None, Font=Ui.Body, ItemHeight=44, DrawMode=DrawMode.OwnerDrawFixed, IntegralHeight=false };
    /// <summary>
    /// Emptied and refilled by RefreshGallery on every room change, import, edit or removal.
    /// </summary>
    private readonly FlowLayoutPanel gallery = new() { Dock=DockStyle.Fill, AutoScroll=true, Padding=new Padding(0,6,0,6), BackColor=Color.White };
    private readonly ModernTextBox notes = new() { Multiline=true, ScrollBars=ScrollBars.Vertical };
    /// <summary>
    /// Drop-down lists whose items are filled in the constructor; SaveRoom reads their Text
    /// straight into the room.
    /// </summary>
    private readonly ModernComboBox condition = new() { DropDownStyle=ComboBoxStyle.DropDownList }, cleanliness = new() { DropDownStyle=ComboBoxStyle.DropDownList };
    private readonly Label roomTitle = new() { AutoSize=true, Font=Ui.H2, ForeColor=Ui.Text, Location=new(0,2), UseMnemonic=false }, status=new() { AutoSize=true, ForeColor=Ui.Muted, Font=Ui.Small, Location=new(1,30), UseMnemonic=false };
    /// <summary>
    /// Shown only while Import runs.
    /// </summary>
    private readonly ProgressBar progress = new() { Dock=DockStyle.Bottom, Height=4, Visible=false, Style=ProgressBarStyle.Marquee };
    /// <summary>
    /// Holds the header navigation buttons; Import disables the whole panel so the user cannot
    /// leave mid-import.
    /// </summary>
    private readonly FlowLayoutPanel buttons = new() { Dock=DockStyle.Right, AutoSize=true, FlowDirection=FlowDirection.RightToLeft, WrapContents=false, BackColor=Ui.Pale, Padding=new(0,6,0,0) };
    private readonly Label roomCount = new() { Dock=DockStyle.Top, Height=24, ForeColor=Ui.Muted, Font=Ui.Small, Padding=new(4,0,0,0), UseMnemonic=false };
    /// <summary>
    /// The stage hosts the room editor plus at most one extra screen; the editor is hidden whenever
    /// another step is shown.
    /// </summary>
    private readonly Panel stage = new() { Dock=DockStyle.Fill, BackColor=Ui.Pale }, editor = new() { Dock=DockStyle.Fill, BackColor=Ui.Pale };
    private readonly StepIndicator steps = new("Rooms");
    /// <summary>
    /// The current Details, Review or Complete screen; ShowStage disposes it and clears this field
    /// on every call.
    /// </summary>
    private Panel? extraStage;
    /// <summary>
    /// While true, SelectRoom and SaveRoom return at once, so list rebinding and field filling in
    /// code are not treated as edits.
    /// </summary>
    private bool loading;
    /// <summary>
    /// The room whose values fill the editor; SaveRoom writes the editor back into this object.
    /// </summary>
    private Room? current;
    /// <summary>
    /// Photo count per evidence Area; for example, areas Kitchen, Kitchen, Bathroom give Kitchen 2
    /// and Bathroom 1. DrawRoom looks rooms up here by name.
    /// </summary>
    private Dictionary<string, int> photoCounts = new();

    /// <summary>
    /// The back and report callbacks run only after SaveRoom, so unsaved notes are persisted before
    /// the page is left.
    /// </summary>
    public InspectionPage(Property p, Inspection i, Action back, Action report, Action<string> notify)
    {
        property = p;
        inspection = i;
        this.notify = notify;
        BackColor = Ui.Pale;
        Padding = new(32, 22, 32, 20);
        Font = Ui.Body;
        // Called before LoadRooms at the end of the constructor reads the room list for this
        // inspection.
        workspace.EnsureRooms(i.Id);

        Panel header = new() { Dock=DockStyle.Top, Height=78, BackColor=Ui.Pale };
        header.Controls.Add(new Label { Text=p.Address, Font=Ui.H1, ForeColor=Ui.Text, AutoSize=true, Location=new(0,0), UseMnemonic=false });
        FlowLayoutPanel meta = new() { AutoSize=true, WrapContents=false, Location=new(0,44), BackColor=Ui.Pale };
        meta.Controls.Add(new PillLabel(i.Type, Ui.TypeColours(i.Type).Fore, Ui.TypeColours(i.Type).Back) { Margin=new(0,0,6,0)});
        meta.Controls.Add(new PillLabel(i.Status, Ui.StatusColours(i.Status).Fore, Ui.StatusColours(i.Status).Back) { Margin=new(0,0,10,0)});
        // Inspector and tenant segments are added only when non-blank, so a blank inspector with
        // tenant set yields "Suburb State · date · Tenant: name".
        meta.Controls.Add(new Label { Text=$"{p.Suburb} {p.State}  ·  {i.InspectionDate:dddd d MMMM yyyy, h:mm tt}" +
            (string.IsNullOrWhiteSpace(i.Inspector)?"":"  ·  "+i.Inspector) +
            (string.IsNullOrWhiteSpace(i.TenantName)?"":"  ·  Tenant: "+i.TenantName), AutoSize=true, ForeColor=Ui.Muted, Margin=new(0,5,0,0), UseMnemonic=false });
        header.Controls.Add(meta);
        // Local helper that builds each header button and adds it to the right-to-left panel, so
        // the first added, Complete, sits rightmost and Timeline leftmost.
        Button Button(string text, Action action, ButtonVariant variant, string glyph) { Button b=Ui.Button(text,variant,glyph); b.Height=40; b.Margin=new(10,0,0,0); b.Click+=(_,_)=>action(); buttons.Controls.Add(b); return b; }
        Button("Complete", () => ShowStage("Complete"), ButtonVariant.Success, Glyph.Completed);
        Button("Report", () => { SaveRoom(); report(); }, ButtonVariant.Secondary, Glyph.Pdf);
        Button("Review", () => ShowStage("Review"), ButtonVariant.Secondary, Glyph.Inspections);
        Button("Timeline", () => { SaveRoom(); back(); }, ButtonVariant.Ghost, Glyph.Back);
        header.Controls.Add(buttons);

        // Left rooms rail.
        RoundedPanel rail = new() { Dock=DockStyle.Left, Width=250, Padding=new(12,14,12,12), Margin=new(0,0,16,0) };
        Label railTitle = new() { Text="Rooms", Dock=DockStyle.Top, Height=28, Font=Ui.H2, ForeColor=Ui.Text, Padding=new(4,0,0,0), UseMnemonic=false };
        rooms.DrawItem += DrawRoom;
        rooms.SelectedIndexChanged += (_,_) => SelectRoom();
        Button add = Ui.Button("Add custom room", ButtonVariant.Secondary, Glyph.Add);
        add.Dock = DockStyle.Bottom; add.Height = 40;
        // Saves the current room first so its edits persist, stores the new room under the trimmed
        // name, then reloads and selects it; a cancelled or blank name does nothing, and with
        // duplicate names the first match is selected.
        add.Click += (_,_) =>
        {
            if (!AllowEdit()) return;
            string? name = InputDialog.Ask(FindForm(), "Add Custom Room", "Room name"); if (string.IsNullOrWhiteSpace(name)) return;
            SaveRoom(); workspace.SaveRoom(new Room { InspectionId=inspection.Id, Name=name.Trim() }); LoadRooms(name.Trim());
        };
        // WinForms docks the last-added control first, so the fill list is added first and the
        // title last, which puts the title above the count and the add button below a 10-pixel
        // spacer.
        rail.Controls.Add(rooms); rail.Controls.Add(new Panel { Dock=DockStyle.Bottom, Height=10, BackColor=Color.White }); rail.Controls.Add(add); rail.Controls.Add(roomCount); rail.Controls.Add(railTitle);

        // Right guided editor.
        RoundedPanel editorCard = new() { Dock=DockStyle.Fill, Padding=new(20,16,20,16) };
        // "Not Inspected" is the value DrawRoom, LoadRooms and the review counts treat as an
        // unassessed room.
        condition.Items.AddRange(new object[]{"Not Inspected","Excellent","Good","Fair","Poor"});
        cleanliness.Items.AddRange(new object[]{"Not Inspected","Clean","Fair","Needs cleaning"});
        Panel roomTop = new() { Dock=DockStyle.Top, Height=58, BackColor=Color.White };
        roomTop.Controls.Add(roomTitle); roomTop.Controls.Add(status);
        Button upload = Ui.Button("Add Photos", ButtonVariant.Primary, Glyph.Camera); upload.Dock = DockStyle.Right; upload.Height = 40;
        // Needs edit rights and a selected room; the chosen files go to Import for that room.
        upload.Click += async (_,_) =>
        {
            if (!AllowEdit()) return; if (current == null) return;
            using OpenFileDialog d = new(); d.Filter="Photos|*.jpg;*.jpeg;*.png;*.bmp"; d.Multiselect=true;
            if (d.ShowDialog(FindForm()) == DialogResult.OK) await Import(d.FileNames);
        };
        // Sized to the upload button so it docks flush to the right of the room title.
        Panel actions = new() { Dock=DockStyle.Right, Width=upload.Width, BackColor=Color.White, Padding=new(0,6,0,12) }; actions.Controls.Add(upload); roomTop.Controls.Add(actions);

        Panel roomEditor = new() { Dock=DockStyle.Bottom, Height=196, BackColor=Color.White, Padding=new(0,12,0,0) };
        // Draws a separator line two pixels from the top of the editor area.
        roomEditor.Paint += (_,e) => { using Pen line = new(Ui.Line); e.Graphics.DrawLine(line, 0, 2, roomEditor.Width, 2); };
        FieldGrid fields = new(4) { Dock=DockStyle.Top };
        fields.Add("Condition", condition, 1, height:38);
        fields.Add("Cleanliness", cleanliness, 1, height:38);
        fields.EndRow();
        notes.PlaceholderText = "Observations for this room — condition, marks, damage, repairs…";
        InputFrame notesFrame = new(notes, 66) { Dock=DockStyle.Fill };
        Panel saveRow = new() { Dock=DockStyle.Right, Width=150, BackColor=Color.White, Padding=new(12,26,0,0) };
        ModernButton save = Ui.Button("Save Room", ButtonVariant.Primary, Glyph.Save); save.Dock=DockStyle.Top; save.Height=40;
        // Invalidating the list redraws the room's status dot with its newly saved condition.
        save.Click += (_,_) => { SaveRoom(); rooms.Invalidate(); notify($"{current?.Name ?? "Room"} saved."); };
        saveRow.Controls.Add(save);
        Panel noteWrap = new() { Dock=DockStyle.Fill, BackColor=Color.White };
        Label noteLabel = new() { Text="Room observations", Dock=DockStyle.Top, Height=24, Font=Ui.Label, ForeColor=Color.FromArgb(51,65,85), UseMnemonic=false };
        noteWrap.Controls.Add(notesFrame); noteWrap.Controls.Add(noteLabel);
        Panel notePanel = new() { Dock=DockStyle.Fill, BackColor=Color.White }; notePanel.Controls.Add(noteWrap); notePanel.Controls.Add(saveRow);
        roomEditor.Controls.Add(notePanel); roomEditor.Controls.Add(fields);

        // Added fill-first again so the title bar docks at the top, the editor at the bottom and
        // the gallery takes the space between.
        editorCard.Controls.Add(gallery); editorCard.Controls.Add(roomEditor); editorCard.Controls.Add(roomTop);
        editor.Controls.Add(editorCard); editor.Controls.Add(new Panel { Dock=DockStyle.Left, Width=16, BackColor=Ui.Pale }); editor.Controls.Add(rail);
        stage.Controls.Add(editor);
        // Picking a step in the indicator routes through ShowStage, which saves the room first.
        Controls.Add(stage); Controls.Add(new Panel { Dock=DockStyle.Top, Height=8, BackColor=Ui.Pale }); Controls.Add(steps); steps.Selected += ShowStage;
        Controls.Add(header); Controls.Add(progress);
        AllowDrop = true;
        // Only file drops are accepted, as a copy.
        DragEnter += (_,e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        // Dropped files go to Import whatever their extension; Import keeps only those that load
        // as images.
        DragDrop += async (_,e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] f) await Import(f); };
        // Loaded with no name, so whichever item the list selects on binding becomes current
        // through SelectRoom.
        LoadRooms();
    }

    /// <summary>
    /// Paints one room row: the 44-pixel row is inset to a 38-pixel rectangle, highlighted when
    /// selected, with an 8-pixel dot centred at b.Y+15 and a 22-pixel-high count badge in the
    /// rightmost 44 pixels.
    /// </summary>
    private void DrawRoom(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || rooms.Items[e.Index] is not Room room) return;
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (SolidBrush white = new(Color.White)) g.FillRectangle(white, e.Bounds);
        Rectangle b = new(e.Bounds.X+2, e.Bounds.Y+3, e.Bounds.Width-4, e.Bounds.Height-6);
        if (selected) using (SolidBrush soft = new(Ui.BlueSoft)) using (GraphicsPath p = RoundedPanel.Shape(b, 8)) g.FillPath(soft, p);
        Color dot = Ui.StatusColours(room.Condition).Fore;
        // Unassessed rooms get a neutral dot; otherwise the dot uses the status colour looked up
        // from the condition text.
        using (SolidBrush d = new(room.Condition == "Not Inspected" ? Ui.LineStrong : dot)) g.FillEllipse(d, b.X+10, b.Y+b.Height/2-4, 8, 8);
        using Font font = selected ? new("Segoe UI Semibold", 10f) : new("Segoe UI", 10f);
        // The name is clipped 70 pixels short of the right edge so it never runs under the badge.
        TextRenderer.DrawText(g, room.Name, font, new Rectangle(b.X+26,b.Y,b.Width-70,b.Height), selected?Ui.Blue:Ui.Text, TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix);
        // The badge appears only for rooms with at least one photo in the cached counts.
        if (photoCounts.TryGetValue(room.Name, out int count) && count > 0) using (Font badge = new("Segoe UI Semibold",8f)) Ui.DrawPill(g, count.ToString(), badge, new(b.Right-44,b.Y+8,38,b.Height-16), Ui.Muted, Color.FromArgb(241,245,249), false);
    }

    /// <summary>
    /// Saves the room, selects the step and disposes the previous extra screen; Rooms and Photos
    /// just show the editor, Details builds an edit form, and any other step builds the review
    /// grid.
    /// </summary>
    private void ShowStage(string step)
    {
        // Do not lose note text through navigation.
        SaveRoom(); steps.SelectStep(step); extraStage?.Dispose(); extraStage = null;
        editor.Visible = step is "Rooms" or "Photos"; if (editor.Visible) { gallery.Focus(); return; }
        RoundedPanel screen = new() { Dock=DockStyle.Fill, Padding=new(24,20,24,18) }; extraStage = screen; stage.Controls.Add(screen); screen.BringToFront();
        if (step == "Details")
        {
            // The type list starts on the inspection's current type; the save reads back
            // type.Text.
            ModernComboBox type = new() { DropDownStyle=ComboBoxStyle.DropDownList }; type.Items.AddRange(new object[]{"Entry","Routine","Exit","Custom"}); type.SelectedItem = inspection.Type;
            DateTimePicker date = new() { Value=inspection.InspectionDate, Format=DateTimePickerFormat.Custom, CustomFormat="dddd, d MMMM yyyy   h:mm tt", Font=Ui.Body, Dock=DockStyle.Fill };
            ModernTextBox inspector = new() { Text=inspection.Inspector };
            ModernTextBox general = new() { Multiline=true, ScrollBars=ScrollBars.Vertical, Text=inspection.GeneralNotes };
            FieldGrid form = new(2) { Dock=DockStyle.Top };
            form.Section("Inspection details", "Change the type, date or inspector for this inspection.");
            form.Add("Inspection type", type, 1, height: 38);
            Panel dateHost = new() { Height=38, Width=320, BackColor=Color.White }; dateHost.Controls.Add(date);
            form.AddCustom("Date and time", dateHost, 1);
            form.Add("Inspector", inspector, 1, height: 38);
            form.EndRow();
            form.Add("General notes", general, 2, height: 120);
            ModernButton save = Ui.Button("Save & Continue", ButtonVariant.Primary, Glyph.Save);
            save.Click += (_,_) => { if (!AllowEdit()) return;
                // Copies the form into the shared inspection object before persisting it, so the
                // header values the caller holds change too.
                inspection.Type=type.Text; inspection.InspectionDate=date.Value; inspection.Inspector=inspector.Text; inspection.GeneralNotes=general.Text;
                service.UpdateInspection(inspection);
                // Returning to Rooms disposes this screen before the confirmation message is sent.
                ShowStage("Rooms");
                notify("Inspection details saved.");
            };
            FlowLayoutPanel actions = new() { Dock=DockStyle.Bottom, Height=52, BackColor=Color.White, Padding=new(0,10,0,0) };
            actions.Controls.Add(save);
            screen.Controls.Add(new Panel { Dock=DockStyle.Fill, BackColor=Color.White, AutoScroll=true, Controls={form} });
            screen.Controls.Add(actions); return;
        }
        // Rooms and evidence are read fresh here, so the summary reflects the latest saved state;
        // this local list shadows the rooms field.
        List<Room> rooms = workspace.Rooms(inspection.Id); List<EvidenceItem> evidence = service.GetEvidence(inspection.Id);
        DataGridView grid = Ui.Grid();
        Ui.Column(grid,"Room","Name",140); Ui.Column(grid,"Condition","Condition",90); Ui.Column(grid,"Cleanliness","Cleanliness",100); Ui.Column(grid,"Photos","Photos",60); Ui.Column(grid,"Observations","Notes",220);
        // Photos per room are counted by matching evidence Area to the room name, as in the rail
        // badges.
        grid.DataSource = rooms.Select(r => new { r.Name, r.Condition, r.Cleanliness, Photos = evidence.Count(e => e.Area==r.Name), r.Notes }).ToList();
        // With 5 rooms of which 2 are "Not Inspected", assessed is 3, the header reads "3 of 5
        // rooms assessed", and on Complete it says 2 rooms are still not inspected.
        int assessed = rooms.Count(r => r.Condition != "Not Inspected");
        FlowLayoutPanel stageButtons = new() { Dock=DockStyle.Bottom, Height=56, BackColor=Color.White, Padding=new(0,12,0,0) };
        ModernButton reviewBack = Ui.Button("Back to rooms", ButtonVariant.Secondary, Glyph.Back); reviewBack.Click += (_,_) => ShowStage("Rooms");
        ModernButton next = Ui.Button(step == "Complete" ? "Confirm complete" : "Next: Complete", step == "Complete" ? ButtonVariant.Success : ButtonVariant.Primary, step == "Complete" ? Glyph.Completed : Glyph.ChevronRight);
        next.Click += (_,_) =>
        {
            // On Review this only moves to Complete; on Complete it needs edit rights, then sets
            // the status in the store and in memory, records an audit entry and returns to Rooms.
            if (step != "Complete") { ShowStage("Complete"); return; }
            if (!AllowEdit()) return;
            service.SetStatus(inspection.Id, "Completed"); inspection.Status="Completed"; WorkspaceService.Audit("Inspection completed", inspection.Id);
            notify("Inspection completed. You can now generate a report."); ShowStage("Rooms");
        };
        stageButtons.Controls.Add(next); stageButtons.Controls.Add(reviewBack);
        screen.Controls.Add(grid); screen.Controls.Add(stageButtons);
        screen.Controls.Add(Ui.Header(step == "Complete" ? "Complete inspection" : "Review inspection", $"{assessed} of {rooms.Count} rooms assessed  ·  {evidence.Count} photo(s)  ·  " +
            (step=="Complete" ? (assessed<rooms.Count?$"{rooms.Count-assessed} room(s) are still 'Not Inspected'. You can complete anyway — completed inspections remain editable.":"Every room has been assessed. Confirm to mark this inspection as completed.") : "Check each room's condition, cleanliness, photos and observations before completing.")));
    }

    // Persist any pending room edits before this control is destroyed.
    protected override void Dispose(bool disposing)
    {
        // Pending room edits are saved on disposal; any failure is logged and not rethrown, so
        // base disposal still runs.
        if (disposing) try { SaveRoom(); } catch (Exception ex) { AppLog.Error("Save room on navigation", ex); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Editing is allowed on a Pro licence or while trial days remain; otherwise the user is told
    /// why and false is returned.
    /// </summary>
    private bool AllowEdit(){ if (LicenseService.IsPro || LicenseService.TrialDaysRemaining>0) return true; notify("Your trial has ended. Activate a licence to edit — your records remain available."); return false; }

    /// <summary>
    /// Rebinds the list with the loading guard up so selection events fired by the rebinding are
    /// ignored, then calls SelectRoom once; a name not found gives index -1, which clears the
    /// selection.
    /// </summary>
    private void LoadRooms(string? selected = null)
    {
        loading = true;
        // Counts are rebuilt from all evidence for this inspection, grouped by area.
        photoCounts = service.GetEvidence(inspection.Id).GroupBy(e => e.Area).ToDictionary(g => g.Key, g => g.Count());
        List<Room> list = workspace.Rooms(inspection.Id); rooms.DataSource = list; roomCount.Text = $"{list.Count(r => r.Condition != "Not Inspected")} of {list.Count} assessed";
        if (selected != null) rooms.SelectedIndex = list.FindIndex(r => r.Name == selected);
        loading = false;
        SelectRoom();
    }

    /// <summary>
    /// Saves the outgoing room before switching, then fills the editor from the new selection with
    /// the guard up and rebuilds the gallery.
    /// </summary>
    private void SelectRoom()
    {
        if (loading) return;
        SaveRoom();
        current = rooms.SelectedItem as Room;
        if (current == null) return;
        loading = true;
        roomTitle.Text = current.Name; notes.Text = current.Notes; condition.SelectedItem = current.Condition; cleanliness.SelectedItem = current.Cleanliness;
        loading = false; RefreshGallery();
    }

    /// <summary>
    /// Writes the editor's notes, condition and cleanliness into the current room and persists it,
    /// unless there is no room, a load is in progress, or the licence has expired.
    /// </summary>
    private void SaveRoom()
    {
        if (current == null || loading) return;
        // Editing as a read-only (expired) user: discard silently rather than block navigation.
        if (!LicenseService.IsPro && LicenseService.TrialDaysRemaining <= 0) return;
        current.Notes = notes.Text; current.Condition = condition.Text; current.Cleanliness = cleanliness.Text;
        workspace.SaveRoom(current);
    }

    /// <summary>
    /// Imports the files into the room selected when the call starts, locking the page and its form
    /// until done; the finally block restores them only if the control still exists.
    /// </summary>
    private async Task Import(string[] files)
    {
        if (current == null) return; if (!AllowEdit()) return;
        string room = current.Name;
        progress.Visible = true; buttons.Enabled = false; rooms.Enabled = false;
        Form? owner = FindForm(); if (owner != null) owner.Enabled = false; int failures = 0, imported = 0;
        try
        {
            // Decode off the UI thread and import only files that load as images.
            await Task.Run(() => { foreach (string path in files) { try { using Image probe = Ui.LoadPhoto(path); if (probe == null) { failures++; continue; } service.AddEvidence(inspection.Id, room, Path.GetFileNameWithoutExtension(path), "Good", path, ""); imported++; } catch (Exception ex) { AppLog.Error("Evidence import", ex); failures++; } } });
            // The first successful import moves a Draft inspection to In Progress, in the store
            // and in memory.
            if (imported > 0 && inspection.Status == "Draft") { service.SetStatus(inspection.Id, "In Progress"); inspection.Status = "In Progress"; }
            photoCounts = service.GetEvidence(inspection.Id).GroupBy(e => e.Area).ToDictionary(g => g.Key, g => g.Count());
            // With 3 files of which 1 fails, the message reads "Imported 2 photo(s). 1 file(s)
            // could not be imported; originals unchanged."
            rooms.Invalidate(); RefreshGallery(); notify($"Imported {imported} photo(s){(failures > 0 ? $". {failures} file(s) could not be imported; originals unchanged." : ". Originals preserved.")}");
        }
        finally
        {
            if (!IsDisposed) { progress.Visible = false; buttons.Enabled = true; rooms.Enabled = true; if (owner != null) owner.Enabled = true; }
        }
    }

    /// <summary>
    /// Disposes the old cards, then shows the current room's photos, or a drop hint at least 400
    /// pixels wide when there are none.
    /// </summary>
    private void RefreshGallery()
    {
        gallery.SuspendLayout(); foreach (Control? c in gallery.Controls.Cast<Control>().ToArray()) c.Dispose(); gallery.Controls.Clear();
        if (current == null) { gallery.ResumeLayout(); return; }
        var evidence = service.GetEvidence(inspection.Id).Where(e => e.Area == current!.Name).ToList();
        status.Text = evidence.Count == 0 ? "No photos yet  ·  Drag and drop images anywhere on this screen" : $"{evidence.Count} photo(s)  ·  Drag and drop to add more";
        if (evidence.Count == 0) { gallery.Controls.Add(new DropHint(() => { using OpenFileDialog d=new(); d.Filter="Photos|*.jpg;*.jpeg;*.png;*.bmp"; d.Multiselect=true; if(d.ShowDialog(FindForm())==DialogResult.OK)Import(d.FileNames);}) { Width=Math.Max(400,gallery.ClientSize.Width-12) }); gallery.ResumeLayout(); return; }
        // At most 100 cards are created, however many photos the room has.
        foreach (EvidenceItem item in evidence.Take(100)) // bounded for large inspections
        {
            PhotoCard card = new(item, true);
            // The viewer gets the room's full evidence list and the clicked item's index, so it
            // can reach photos beyond the first 100.
            card.Open += () => { using PhotoViewer v=new(evidence, evidence.IndexOf(item)); v.ShowDialog(FindForm()); };
            // After a confirmed edit, LoadRooms on the same room rebuilds the counts, the list and
            // the gallery.
            card.Edit += () => { if (!AllowEdit()) return; using EvidenceEditor editor=new(item); if(editor.ShowDialog(FindForm())==DialogResult.OK){service.UpdateEvidence(item);LoadRooms(current!.Name);} };
            // Removal asks first with No as the default button, then deletes the item, recounts
            // photos, redraws the rail and rebuilds the gallery.
            card.Remove += () => { if (!AllowEdit()) return; if (MessageBox.Show(FindForm(),"Remove this photo and its managed copy?\n\nThe original file on your computer is not changed.","Remove photo",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return; service.DeleteEvidence(item.Id); photoCounts=service.GetEvidence(inspection.Id).GroupBy(e=>e.Area).ToDictionary(g=>g.Key,g=>g.Count()); rooms.Invalidate(); RefreshGallery(); };
            gallery.Controls.Add(card);
        }
        // Added only when the room has more than 100 photos, to say that not every thumbnail is
        // shown.
        if (evidence.Count > 100) gallery.Controls.Add(new Label { Text="Showing the first 100 thumbnails. Open a photo and use Next to review every item.", AutoSize=true, MaximumSize=new(600,0), ForeColor=Ui.Muted });
        gallery.ResumeLayout();
    }
}
