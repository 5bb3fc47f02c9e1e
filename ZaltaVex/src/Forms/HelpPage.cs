/*
 * Shows an in-app help centre: a searchable list of article titles on the left, the chosen article
 * in a read-only rich text box, and above it a video strip whose buttons change with the article.
 * Article text lives in an in-memory dictionary keyed by title. The search box rebuilds the title
 * list on every change, and each title button calls Open. Open records the current key, which the
 * course button later turns into a URL fragment. It also decides which of the offline overview and
 * online course buttons are visible.
 */
using System.Diagnostics;
using ZaltaVex.Services;

namespace ZaltaVex.Forms;
/// <summary>
/// Builds its whole layout in the constructor. Outside callers interact only through Articles,
/// ShowArticle and the static Videos list.
/// </summary>
public sealed class HelpPage : UserControl
{
    /// <summary>
    /// The keys are the titles shown as navigation buttons and the lookup keys for Open. In each
    /// value, the text up to the first newline becomes the styled heading. Search matches against
    /// both key and value, so a body word can surface an article whose title doesn't contain it.
    /// </summary>
    private readonly Dictionary<string, string> articles = new(){
        ["Getting Started"]="How to Use ZaltaVex\n\n1. Create your profile and local PIN.\n2. Add your first property.\n3. Create an Entry, Routine, Exit or Custom inspection.\n4. Select a room or add a custom room.\n5. Import photographs and add observations.\n6. Save room condition and cleanliness.\n7. Review and complete the inspection.\n8. Create later inspections for the same property.\n9. Open Compare and select two or more dates.\n10. Review matching rooms and items chronologically.\n11. Preview and export a report.\n12. Create a backup.\n\nYour evidence stays on this computer unless you choose to export or share it.",
        ["Adding Properties"]="Adding Properties\n\nWHAT THIS DOES\nStores the address, property details and cover photo.\n\nSTEP BY STEP\n1. Open Properties and choose Add Property.\n2. Enter an address, suburb, state and four-digit postcode.\n3. Set property type, bedrooms and bathrooms.\n4. Choose a cover photo and save.\n\nTIPS\nA postcode format check does not establish that an address exists. Use the nickname to identify similar addresses.\n\nCOMMON PROBLEMS\nUse Edit to correct an address. Archive hides a property without deleting its records.",
        ["Creating Inspections"]="Creating Inspections\n\nWHAT THIS DOES\nCreates a dated condition record for a property. A property can have many inspection dates.\n\nSTEP BY STEP\n1. Open a property's inspection timeline.\n2. Choose New Inspection.\n3. Select the type, date and inspector.\n4. Work through the room list.\n5. Save room condition, cleanliness and notes.\n6. Review photos and mark Complete.\n\nTIPS\nUse consistent room and item names to make later comparison easier.\n\nCOMMON PROBLEMS\nA room marked Not Inspected has not yet been assessed. Complete records remain editable for corrections.",
        ["Working with Photos"]="Working with Photos\n\nWHAT THIS DOES\nCopies original files into managed evidence storage and records SHA-256 fingerprints.\n\nSTEP BY STEP\n1. Open an inspection and select a room.\n2. Click Add Photos or drag image files into the workspace.\n3. Open Edit on a thumbnail to add a caption and factual observation.\n4. Click View for a large preview and previous/next navigation.\n5. Rotate changes the view only. Annotation circles are separate overlays.\n\nTIPS\nImport date and capture date are different. Metadata alone does not verify when a photo was taken.\n\nCOMMON PROBLEMS\nAn unreadable or unsupported file is skipped without changing the source. Keep original source files and backups.",
        ["Comparing Inspections"]="Compare Multiple Inspection Dates\n\nWHAT THIS DOES\nShows condition evidence from two or more dates on one screen.\n\nSTEP BY STEP\n1. Open Compare from the sidebar.\n2. Select a property.\n3. Tick two or more inspection dates.\n4. Click Compare Selected.\n5. Select a room and an item.\n6. Review photos from left to right in date order.\n7. Open a photo for a larger view.\n8. Add factual observations and Save Comparison.\n9. Create a Comparison Report.\n\nTIPS\nUse wording such as 'New visible mark in the later photograph'. The application does not assign responsibility.\n\nCOMMON PROBLEMS\nNo matching evidence means there are no photos with that room/item name on that date.",
        ["Generating Reports"]="Generating Reports\n\nWHAT THIS DOES\nPrepares branded inspection and multi-date reports.\n\nSTEP BY STEP\n1. Open Reports and choose a property.\n2. Tick one or more inspection dates.\n3. Choose photo and fingerprint inclusions.\n4. Click Preview.\n5. Click Generate PDF and choose a destination.\n6. Open the saved PDF and review before sharing.\n\nTIPS\nSave HTML creates a self-contained report with embedded photos.\n\nCOMMON PROBLEMS\nPDF export requires Microsoft's Print to PDF feature enabled in Windows. Large reports can take time to prepare.",
        ["Backup & Restore"]="Backup & Restore\n\nWHAT THIS DOES\nPackages a consistent database snapshot and managed evidence into a ZIP.\n\nSTEP BY STEP\n1. Open Backup & Restore.\n2. Create a backup and save it to a secure location.\n3. Keep a second copy outside this computer.\n4. To restore, choose a ZaltaVex backup.\n5. Review the confirmation. A safety backup is made first.\n6. Restart after restoration.\n\nTIPS\nBackups contain personal information and photos. Protect access to them.\n\nCOMMON PROBLEMS\nAn invalid or incompatible archive is rejected before replacing working data.",
        ["Licence & Security"]="Licence & Security\n\nFREE TRIAL\nEvery feature is unlocked for 14 days. When the trial ends, ZaltaVex shows 'Please register your software'. Your records are never deleted — you can still view them, and editing is unlocked again as soon as you activate.\n\nBUY AND ACTIVATE\n1. Click Buy Key (on the registration window, the yellow banner, or Licence in the sidebar).\n2. Complete the secure purchase on the Harbor Lane Software website. Your licence key (RPRO-XXXXX-XXXXX-XXXXX-XXXXX) is shown straight away.\n3. Back in ZaltaVex, open Licence and enter the email address you used to buy and your key.\n4. Click Activate. An internet connection is needed only for this step.\n\nLOST YOUR KEY?\nUse 'Find my licence key' with your purchase email and order number, or email support@harborlane.example.\n\nNEW COMPUTER?\nEach key activates on a limited number of computers. Use Licence > Remove from this PC on the old computer and email us so we can free up the activation.\n\nSECURITY\nYour local PIN is salted and hashed on this computer and is never sent anywhere. Activation sends only your email, licence key and an anonymous computer fingerprint. Protect your Windows account and backups; the PIN is an access gate, not database encryption.",
        ["FAQs"]="Frequently Asked Questions\n\nDoes ZaltaVex work offline?\nNormal inspection work uses a local SQLite database. Activation may require an internet connection.\n\nDoes a fingerprint prove authenticity?\nNo. SHA-256 helps identify changes in file bytes after hashing. It does not prove capture time or responsibility.\n\nCan I compare more than two inspections?\nYes. Select two or more dates in Compare. Scroll horizontally to review additional dates.\n\nWill trial expiry remove my data?\nNo. Existing records are preserved. Buy a licence key and activate to continue editing.\n\nHow do I buy ZaltaVex?\nClick Buy Key in the app, or visit harborlane.example/zaltavex. Your key is shown immediately after payment.\n\nWho makes ZaltaVex?\nHarbor Lane Software — support@harborlane.example",
        ["Troubleshooting"]="Troubleshooting\n\nCannot import a photo\nCheck that the file exists and is a readable JPEG, PNG or BMP. The original is never changed.\n\nMissing property\nCheck the archive filter and Windows user profile. Each Windows user has separate local storage.\n\nForgot PIN\nA recovery key can reset your PIN from the login screen if you saved one during setup. There is no universal bypass PIN.\n\nApplication error\nOpen Settings to locate logs. Share logs with support only after checking them for personal file paths.",
        ["Video Tutorials"]="Video Tutorials\n\nFREE VIDEO COURSE\nClick Watch the video course above. Short step-by-step videos show the real software, with every step highlighted and explained. They play on the Harbor Lane Software website, so an internet connection is needed.\n\n• ZaltaVex Overview\n• First-Time Setup\n• Add a Property\n• Create an Inspection\n• Photos & Observations\n• Compare Inspection Dates\n• Generate a PDF Report\n• Backup & Restore\n• Activate ZaltaVex\n\nEvery guide in this Help Centre with a video has a Watch the video button that opens its own video.\n\nOFFLINE OVERVIEW\nThe 91-second benefits and quick-start overview is included with ZaltaVex and plays offline in your default Windows video player.\n\nWritten guides are always available offline in this Help Centre.",
        ["Contact Support"]="Contact Support\n\nRental Proof is made by Harbor Lane Software.\n\nEmail: support@harborlane.example\nWebsite: https://harborlane.example/zaltavex\n\nWhen you contact us, please include:\n• your ZaltaVex version (Settings > About)\n• your licence email address or order number (for licence questions)\n• what you were doing, and the time it happened\n\nRelevant logs are under Settings > Open Logs Folder. Do not send original inspection photos or tenant information unless necessary and authorised."};
    /// <summary>
    /// Key of the article on screen. The course button reads it to choose the fragment appended to
    /// the tutorials URL. Its initial value matches the article the constructor opens.
    /// </summary>
    private string current = "Getting Started";
    /// <summary>
    /// Pairs each video title with the article key it belongs to. Open only uses the Guide half:
    /// any article named here gets the course button. Two entries point at "Getting Started", and
    /// several articles, such as "FAQs", have no entry and so show no video strip.
    /// </summary>
    public static readonly IReadOnlyList<(string Title,string Guide)> Videos=[
        ("ZaltaVex Overview","Getting Started"),("First-Time Setup","Getting Started"),
        ("Add a Property","Adding Properties"),("Create an Inspection","Creating Inspections"),
        ("Photos & Observations","Working with Photos"),("Compare Inspection Dates","Comparing Inspections"),
        ("Generate a PDF Report","Generating Reports"),("Backup & Restore","Backup & Restore"),
        ("Activate ZaltaVex","Licence & Security")];
    private readonly Label playbackStatus; private readonly ModernButton watch; private readonly ModernButton course;
    /// <summary>
    /// Holds a delegate to Open that the constructor assigns, so that ShowArticle goes through the
    /// same path as a click on a navigation button.
    /// </summary>
    private readonly Panel videoPanel; private readonly RichTextBox article; private readonly FlowLayoutPanel navigation; private readonly ModernTextBox search; private readonly Action<string> open;

    public HelpPage()
    {
        BackColor = Ui.Pale;
        Padding = new Padding(32,26,32,24);
        Font = Ui.Body;
        // Top-down flow with WrapContents off stacks the title buttons in one scrolling column.
        navigation = new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,BackColor=Color.White,Padding=new Padding(0,8,0,0)};
        article = new RichTextBox{Dock=DockStyle.Fill,ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=Color.White,ForeColor=Ui.Text,Font=new Font("Segoe UI",12),DetectUrls=true};
        search=new ModernTextBox{PlaceholderText="Search help…"};
        var main = new RoundedPanel{Dock=DockStyle.Fill,Padding=new Padding(28,22,28,22)}; main.Controls.Add(article);
        videoPanel=new Panel{Dock=DockStyle.Top,Height=125,BackColor=Color.White};
        // The overview button sits at x 0 and the course button at x 292. Open moves the course
        // button to x 0 whenever the overview button is hidden, so no gap is left.
        watch=Ui.Button("Watch overview · 1:31",ButtonVariant.Primary,"\uE768"); watch.Name="WatchOverview"; watch.AccessibleName="Watch ZaltaVex benefits and quick-start video"; watch.SetBounds(0,6,280,44);
        playbackStatus=new Label{Text="Available offline · English captions · Opens in your default video player",ForeColor=Color.SlateGray,Font=Ui.Small,AutoSize=false,Dock=DockStyle.Bottom,Height=65};
        course=Ui.Button("Watch the video",ButtonVariant.Secondary,Glyph.Forward); course.Name="WatchCourse";
        course.SetBounds(292,6,260,44);
        course.Click += (_,_)=>
        {
            // Builds the course address from the configured tutorials URL plus a fragment for the
            // current article. The "Video Tutorials" article gets no fragment. Example: current
            // "Backup & Restore" gives Anchor "backup-restore", so the URL ends "#backup-restore".
            // A null result from AppConfiguration.Https is treated as "not set up".
            var target=AppConfiguration.Https(AppConfiguration.Load().TutorialsUrl+(current=="Video Tutorials"?"":"#"+Anchor(current)));
            if(target is null) { playbackStatus.Text="The video course address isn't set up on this computer. The written guide below covers the same steps."; return; }
            // UseShellExecute must be true for a URL to open in the default browser, because .NET
            // starts processes without the shell by default. On failure, the message shows only
            // host and path, without scheme or fragment, for the user to type.
            try { Process.Start(new ProcessStartInfo(target.AbsoluteUri){UseShellExecute=true}); playbackStatus.Text="Opened in your web browser. The videos need an internet connection; this written guide works offline."; }
            catch(Exception ex) { AppLog.Error("Open video course",ex); playbackStatus.Text="We couldn't open your web browser. Visit "+target.Host+target.AbsolutePath+" instead. The written guide below covers the same steps."; }
        };
        videoPanel.Controls.Add(watch);videoPanel.Controls.Add(course);videoPanel.Controls.Add(playbackStatus);main.Controls.Add(videoPanel);
        watch.Click += (_,_)=>
        {
            // Resolves the video relative to the application's base directory. The existence check
            // gives a specific "missing" message instead of relying on the exception path.
            var videoPath=Path.Combine(AppContext.BaseDirectory,"Assets","Tutorials","ZaltaVex-Overview.mp4");
            if(!File.Exists(videoPath)) { playbackStatus.Text="The tutorial video is missing. Reinstall ZaltaVex to restore it. Written guides are still available below."; return; }
            // Shell execution hands the file to whichever program Windows associates with MP4.
            // That is why the catch branch asks the user to choose a default player.
            try { Process.Start(new ProcessStartInfo(videoPath){UseShellExecute=true}); playbackStatus.Text="Opened in your video player. You can pause, replay or view full screen there."; }
            catch(Exception ex) { AppLog.Error("Open tutorial video",ex); playbackStatus.Text="We couldn't open the video. Choose a default MP4 player in Windows Settings, then try again. Written guides remain available below."; }
        };
        // Every keystroke disposes and recreates the title buttons. The shown article is left
        // unchanged even if it no longer matches.
        search.TextChanged += (_,_)=>BuildNavigation();
        var side = new RoundedPanel{Dock=DockStyle.Left,Width=262,Padding=new Padding(14)};
        // WinForms docks the last-added control first. So the search frame takes the top strip,
        // and the navigation list fills what remains below it.
        side.Controls.Add(navigation); side.Controls.Add(new InputFrame(search,38,Glyph.Search){Dock=DockStyle.Top});
        var title=new Label{Text="Help & learning centre",Font=Ui.H1,ForeColor=Ui.Text,AutoSize=true,Location=new Point(0,0),UseMnemonic=false};
        var subtitle=new Label{Text="Practical guidance for every stage of your inspection workflow.",Font=Ui.Body,ForeColor=Ui.Muted,AutoSize=true,Location=new Point(2,42)};
        var heading=new Panel{Dock=DockStyle.Top,Height=84,BackColor=Ui.Pale};heading.Controls.Add(title);heading.Controls.Add(subtitle);
        // Same reverse docking order: heading takes the full-width top, the side panel then takes
        // the left, the 16-pixel spacer sits next to it, and main fills the rest. Inside main,
        // videoPanel was added after article, so it docks on top and article fills below.
        Controls.Add(main); Controls.Add(new Panel{Dock=DockStyle.Left,Width=16,BackColor=Ui.Pale}); Controls.Add(side); Controls.Add(heading);
        // Builds the list with an empty search, so every article is listed. It assigns the
        // delegate, then shows the default article so the video strip starts in a consistent
        // state.
        BuildNavigation(); open=Open; Open("Getting Started");
    }

    /// <summary>
    /// Lower-cases the title, turns each non-letter, non-digit character into a space, splits on
    /// spaces while dropping empties, and joins with hyphens. Example: "Backup &amp; Restore"
    /// becomes "backup   restore", splits into "backup" and "restore", and gives "backup-restore".
    /// An empty title gives an empty string.
    /// </summary>
    public static string Anchor(string article) => string.Join("-",new string(article.ToLowerInvariant().Select(c=>char.IsLetterOrDigit(c)?c:' ').ToArray()).Split(' ',StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// Lists the valid keys for ShowArticle.
    /// </summary>
    public IReadOnlyCollection<string> Articles => articles.Keys;
    /// <summary>
    /// The key must be one of Articles. The dictionary indexer in Open throws KeyNotFoundException
    /// for any other key.
    /// </summary>
    public void ShowArticle(string key) => open(key);
    private void Open(string key)
    {
        // The overview button appears only for "Getting Started" and "Video Tutorials". The course
        // button appears for "Video Tutorials" and for any key used as a Guide in Videos. Example:
        // "Adding Properties" shows only the course button at x 0, while "FAQs" hides the whole
        // video panel.
        current = key; bool guide = key is "Getting Started" or "Video Tutorials"; bool matching = key=="Video Tutorials"||Videos.Any(v=>v.Guide==key);
        watch.Visible=guide; course.Visible=matching; course.Text=key=="Video Tutorials"?"Watch the video course":"Watch the video"; course.Left=guide?292:0; videoPanel.Visible=guide||matching;
        // The status text is reset on every open, so a message left by an earlier button click
        // doesn't carry over to another article.
        playbackStatus.Text=guide?"Overview: available offline · English captions · opens in your default video player.\nVideo course: step-by-step videos on our website (internet needed)." :"Opens the video for this guide on the Harbor Lane Software website. This written guide works offline.";
        // Selects the first line and applies the H1 font to make it the heading. If IndexOf
        // returns -1 (no newline) or 0, the whole text is selected instead. Select(0,0) then
        // clears the selection and puts the caret at the start.
        article.Text = articles[key]; var headingEnd=article.Text.IndexOf('\n'); article.Select(0,headingEnd>0?headingEnd:article.Text.Length); article.SelectionFont = Ui.H1; article.Select(0,0);
    }
    private void BuildNavigation()
    {
        // Disposing a control removes it from its parent, which changes the collection. The
        // ToArray snapshot lets the loop finish, and it also frees the old buttons' handles.
        foreach(Control old in navigation.Controls.Cast<Control>().ToArray()) old.Dispose();
        // Ordinal, case-insensitive substring test over "key body". An empty search matches every
        // entry, since every string contains the empty string, so all twelve titles appear.
        // Example: "sqlite" matches only "FAQs".
        foreach(var pair in articles.Where(p=>(p.Key+" "+p.Value).Contains(search.Text,StringComparison.OrdinalIgnoreCase)))
        {
            // A width of 226 fits inside the 262-pixel side panel after its 14-pixel padding on
            // both sides.
            var b=new ModernButton{Text=pair.Key,Variant=ButtonVariant.Ghost,AlignLeft=true,Width=226,Height=38,Margin=new Padding(0,0,0,2),ForeColor=Ui.Text};
            // Each loop iteration gets its own pair variable, so each button's handler opens its
            // own article rather than the last one listed.
            b.Click += (_,_)=>Open(pair.Key); navigation.Controls.Add(b);
        }
    }
}
