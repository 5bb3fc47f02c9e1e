/*
 * Creates or edits a property record in a dialog. The constructor fills the inputs from an
 * existing Property and its details, which it loads through WorkspaceService, and lays out a field
 * grid beside a cover-photo panel. Save checks the required fields and copies an outside cover
 * photo into the evidence folder before it sets DialogResult to OK. Callers then read Property and
 * Details, which build new objects from the current control values on each read. The photo box
 * owns its loaded Image and disposes it when the image is replaced or removed and when the form is
 * disposed.
 */
using System.Text.RegularExpressions;
using ZaltaVex.Data;
using ZaltaVex.Models;
namespace ZaltaVex.Forms;
public sealed class AddPropertyForm : ModernDialog
{
    /// <summary>
    /// id is 0 for a new property. archived passes through to Details unchanged, because no control
    /// edits it.
    /// </summary>
    readonly long id; readonly bool archived;
    /// <summary>
    /// These are assigned by the constructor and used by Save to flag required fields that are
    /// missing or invalid.
    /// </summary>
    InputFrame addressFrame = null!, suburbFrame = null!, postcodeFrame = null!;
    public Property Property => new() { Id = id, Address = address.Text.Trim(), Suburb = suburb.Text.Trim(), Postcode = postcode.Text.Trim(),
        State = state.Text, Nickname = nickname.Text.Trim(), OwnerName = owner.Text.Trim(), AgentName = agent.Text.Trim() };
    public PropertyDetails Details => new() { Address2 = address2.Text.Trim(), PropertyType = type.Text,
        Bedrooms = (int)bedrooms.Value, Bathrooms = (int)bathrooms.Value, CarSpaces = (int)cars.Value,
        Notes = notes.Text.Trim(), CoverPhotoPath = cover, IsArchived = archived };
    readonly ModernTextBox address = new() { PlaceholderText = "e.g. 12 Sample Street" }, address2 = new() { PlaceholderText = "Unit, level or building (optional)" },
        suburb = new(), postcode = new() { MaxLength = 4 }, nickname = new() { PlaceholderText = "A short name you'll recognise (optional)" }, owner = new(), agent = new(),
        notes = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, PlaceholderText = "Access instructions, keys, special conditions…" };
    readonly ModernComboBox state = new() { DropDownStyle = ComboBoxStyle.DropDownList }, type = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly NumericUpDown bedrooms = new() { Maximum = 50, Font = Ui.Body }, bathrooms = new() { Maximum = 50, Font = Ui.Body }, cars = new() { Maximum = 50, Font = Ui.Body };
    readonly PictureBox photo = new() { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ui.Pale, Dock = DockStyle.Fill };
    readonly Label photoHint = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ui.Muted, Font = Ui.Small, BackColor = Ui.Pale };
    /// <summary>
    /// Empty means no photo. Until Save copies the file, the path may point outside EvidenceRoot.
    /// </summary>
    string cover = "";
    public AddPropertyForm(Property? p = null) : base(p == null ? "Add New Property" : "Edit Property",
        p == null ? "Enter the address and details. Fields marked * are required." : $"Update the details for {p.Address}.", Glyph.Properties, new Size(960, 720))
    {
        id = p?.Id ?? 0; MinimumSize = new(880, 640);
        // A new property starts from a default PropertyDetails. An edited one reads its stored
        // details so that archive state and cover path are kept.
        var d = p == null ? new PropertyDetails() : new Services.WorkspaceService().Details(p.Id); archived = d.IsArchived; cover = d.CoverPhotoPath;
        // With no property, the state comes from the DefaultState setting, or QLD when that
        // setting is absent.
        state.Items.AddRange(["ACT", "NSW", "NT", "QLD", "SA", "TAS", "VIC", "WA"]); state.SelectedItem = p?.State ?? Database.GetSetting("DefaultState", "QLD");
        type.Items.AddRange(["House", "Unit", "Apartment", "Townhouse", "Duplex", "Villa", "Studio", "Commercial", "Other"]);
        type.SelectedItem = string.IsNullOrEmpty(d.PropertyType) ? "House" : d.PropertyType;
        address.Text = p?.Address ?? ""; suburb.Text = p?.Suburb ?? ""; postcode.Text = p?.Postcode ?? ""; nickname.Text = p?.Nickname ?? "";
        owner.Text = p?.OwnerName ?? ""; agent.Text = p?.AgentName ?? ""; address2.Text = d.Address2; notes.Text = d.Notes;
        // Clamping keeps stored counts inside the 0–50 range of each NumericUpDown, since setting
        // Value outside Minimum and Maximum throws.
        bedrooms.Value = Math.Clamp(d.Bedrooms, 0, 50); bathrooms.Value = Math.Clamp(d.Bathrooms, 0, 50); cars.Value = Math.Clamp(d.CarSpaces, 0, 50);
        // Typed non-digits are dropped, while control keys such as Backspace still work. MaxLength
        // caps the field at four characters.
        postcode.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };

        // Each row spans six columns. Suburb, state and postcode take 2+2+2, and the street
        // address takes all 6.
        var f = new FieldGrid(6);
        f.Section("Address", "Where the property is located.");
        addressFrame = f.Add("Street address", address, 6, true); f.Add("Address line 2", address2, 6, false);
        suburbFrame = f.Add("Suburb", suburb, 2, true); f.Add("State", state, 2, true); postcodeFrame = f.Add("Postcode", postcode, 2, true);
        f.Section("Property details");
        f.Add("Property type", type, 3, false); f.Add("Bedrooms", bedrooms, 1, false); f.Add("Bathrooms", bathrooms, 1, false); f.Add("Car spaces", cars, 1, false);
        f.Add("Nickname", nickname, 6, false);
        f.Section("People", "Who owns and who manages the property.");
        f.Add("Owner / client", owner, 3, false); f.Add("Agent / property manager", agent, 3, false);
        f.Section("Notes"); f.Add("Internal notes", notes, 6, false, height: 96);

        // The form column stretches, and the photo panel keeps a fixed 280-pixel width.
        var g = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Color.White };
        g.ColumnStyles.Add(new(SizeType.Percent, 100)); g.ColumnStyles.Add(new(SizeType.Absolute, 280));
        g.Controls.Add(new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, Padding = new(0, 0, 18, 0), Controls = { f } }, 0, 0);
        g.Controls.Add(BuildPhotoPanel(), 1, 0);
        // Body scrolling is turned off because the inner panel that holds the field grid scrolls
        // itself.
        Body.AutoScroll = false; Body.Controls.Add(g);
        // DialogResult.None keeps the dialog open on click, so that Save can reject invalid input
        // and set OK only on success.
        var save = AddAction(p == null ? "Save Property" : "Save Changes", ButtonVariant.Primary, Glyph.Save, DialogResult.None);
        var cancel = AddAction("Cancel", ButtonVariant.Secondary, null, DialogResult.Cancel);
        save.Click += (_, _) => Save();
        AcceptButton = save; CancelButton = cancel;
        Shown += (_, _) => address.Focus();
    }
    Control BuildPhotoPanel()
    {
        var panel = new RoundedPanel { Dock = DockStyle.Fill, Padding = new(14), Margin = new(6, 4, 0, 4), BackColor = Color.White };
        var picture = new RoundedPanel { Dock = DockStyle.Top, Height = 190, Padding = new(1), BackColor = Ui.Pale, Radius = 10 };
        // The photo and the hint both fill the same slot. UpdatePhoto shows one of them at a time.
        picture.Controls.Add(photo); picture.Controls.Add(photoHint); photoHint.Text = "No cover photo\n\nDrop an image here or choose a file";
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new(0, 10, 0, 0), BackColor = Color.White };
        var choose = Ui.Button("Choose Photo", ButtonVariant.Secondary, Glyph.Photo); choose.Width = 132; choose.Margin = new(0, 0, 8, 0);
        var remove = Ui.Button("Remove", ButtonVariant.Ghost); remove.Width = 88;
        choose.Click += (_, _) => { using var dialog = new OpenFileDialog { Filter = "Property photos|*.jpg;*.jpeg;*.png;*.bmp" }; if (dialog.ShowDialog(this) == DialogResult.OK) SetCover(dialog.FileName); };
        remove.Click += (_, _) => { photo.Image?.Dispose(); photo.Image = null; cover = ""; UpdatePhoto(); };
        buttons.Controls.AddRange([choose, remove]);
        var label = new Label { Text = "Cover photo", Dock = DockStyle.Top, Height = 28, Font = Ui.H3, BackColor = Color.White };
        var note = new Label { Text = "Shown on your property list and reports. The original file is copied and never changed.", Dock = DockStyle.Top, Height = 60, ForeColor = Ui.Muted, Font = Ui.Small, BackColor = Color.White, Padding = new(0, 8, 0, 0) };
        // Docked controls added later are placed first, so from top to bottom the panel shows
        // label, picture, buttons, then note.
        panel.Controls.Add(note); panel.Controls.Add(buttons); panel.Controls.Add(picture); panel.Controls.Add(label);
        picture.AllowDrop = true;
        // Only file drops are accepted as a copy. Any other data shows the no-drop cursor.
        picture.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        // When several files are dropped, only the first is tried.
        picture.DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0) SetCover(files[0]); };
        // An empty or unreadable stored path gives no image, so the hint is shown.
        photo.Image = Ui.LoadPhoto(cover); UpdatePhoto();
        return panel;
    }
    void SetCover(string file)
    {
        // A null image means the file couldn't be loaded. In that case the current photo and cover
        // path stay as they were.
        var image = Ui.LoadPhoto(file);
        if (image == null) { ShowError("Choose a readable JPEG, PNG or BMP image."); return; }
        // The old image is disposed before it is replaced, and the empty ShowError call clears any
        // earlier message.
        photo.Image?.Dispose(); photo.Image = image; cover = file; ShowError(""); UpdatePhoto();
    }
    void UpdatePhoto()
    {
        photo.Visible = photo.Image != null; // photoHint fills the slot while no image is shown
        photoHint.Visible = photo.Image == null;
    }
    public bool Save()
    {
        var invalid = new List<string>();
        // The assignment both sets the frame's error flag and tests it, so a field that has been
        // corrected loses its flag on the next Save.
        if (addressFrame.Error = string.IsNullOrWhiteSpace(address.Text)) invalid.Add("street address");
        if (suburbFrame.Error = string.IsNullOrWhiteSpace(suburb.Text)) invalid.Add("suburb");
        // The trimmed text must be exactly four digits. For example, "400" and "40a0" both fail.
        if (postcodeFrame.Error = !Regex.IsMatch(postcode.Text.Trim(), "^[0-9]{4}$")) invalid.Add("a 4-digit postcode");
        if (invalid.Count > 0)
        {
            ShowError($"Please enter {string.Join(", ", invalid)}.");
            (addressFrame.Error ? address : suburbFrame.Error ? suburb : postcode).Focus();
            return false;
        }
        // Only a path outside EvidenceRoot is copied. A cover saved earlier, already under
        // PropertyCovers, is kept as it is when the property is edited again.
        if (cover.Length > 0 && !cover.StartsWith(Database.EvidenceRoot, StringComparison.OrdinalIgnoreCase))
        {
            var dir = Path.Combine(Database.EvidenceRoot, "PropertyCovers"); Directory.CreateDirectory(dir);
            // A GUID file name avoids clashes between copies, and the extension is kept. cover
            // then points at the copy, which Details returns.
            var target = Path.Combine(dir, Guid.NewGuid() + Path.GetExtension(cover)); File.Copy(cover, target); cover = target;
        }
        // Setting DialogResult to OK closes the modal dialog.
        DialogResult = DialogResult.OK; return true;
    }
    /// <summary>
    /// Fill only sets text. Validation still happens when Save runs.
    /// </summary>
    public void Fill(string street, string suburbName, string postCode) { address.Text = street; suburb.Text = suburbName; postcode.Text = postCode; }
    /// <summary>
    /// The image is disposed explicitly because the form created it and the PictureBox does not
    /// dispose it.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) photo.Image?.Dispose(); base.Dispose(disposing); }
}
