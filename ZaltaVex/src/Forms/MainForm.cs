/*
 * Hosts the application's main window: a left sidebar of navigation buttons, a content panel that
 * shows one page at a time, and a bottom status strip, with a trial banner and toast notifications
 * around them. Each page is rebuilt from scratch by a Show method, which highlights its sidebar
 * entry, assembles controls through the Page, card and button helpers, and hands the finished tree
 * to Mount, which disposes the previous page first. Data comes from the property, inspection and
 * workspace services and from stored settings, and every editing action passes a licence check
 * before it opens a dialog. Licence changes and phone-sync events can be raised off the UI thread,
 * so they are marshalled back to it before the form or the sync page is refreshed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Mail;
using ZaltaVex.Data;
using ZaltaVex.Models;
using ZaltaVex.Services;

namespace ZaltaVex.Forms;

public sealed class MainForm : Form
{
    /// <summary>
    /// The three services are created once and shared by every page this form builds, so each page
    /// rebuild reads current data through the same instances.
    /// </summary>
    private readonly PropertyService properties = new();
    private readonly InspectionService inspections = new();
    private readonly WorkspaceService workspace = new();
    /// <summary>
    /// The only host for page content; Mount empties and disposes its children before adding the
    /// next page, so at most one page lives here at a time.
    /// </summary>
    private readonly Panel content = new() { Dock = DockStyle.Fill, BackColor = Ui.Pale };
    /// <summary>
    /// Keyed by the caption shown on each sidebar button; SelectNavigation and the sync handlers
    /// look buttons up by that exact string, so a caller that passes a different spelling leaves
    /// every button unhighlighted.
    /// </summary>
    private readonly Dictionary<string, NavigationButton> navigation = [];
    private readonly ToastNotification toast = new();
    private readonly TrialBanner banner = new();
    /// <summary>
    /// Timestamped sync activity lines, oldest first; it outlives page rebuilds so the activity box
    /// can be redrawn after each event, and StartSync empties it.
    /// </summary>
    private readonly List<string> syncLog = [];
    /// <summary>
    /// Assigned in the constructor before the first RefreshLicence call, which reads it.
    /// </summary>
    private SidebarProfile profile = null!;
    /// <summary>
    /// Fixed width shared by every section card on the Backup, Settings, Licence and Sync pages, so
    /// their cards line up in one column.
    /// </summary>
    private const int CardWidth = 880;
    /// <summary>
    /// Last reason a sync ended or failed to start; the idle sync page shows it in place of the
    /// default prompt while it is non-empty.
    /// </summary>
    private string syncMessage = "";

    public MainForm()
    {
        Ui.Theme(this);
        Text = "ZaltaVex Professional "
            + Publisher.Version + " — Made by GaldaLin";
        // The window opens maximised; ClientSize only sets the restored size, and MinimumSize
        // stops the user shrinking the fixed-width sidebar and cards into an unusable layout.
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1200, 780);
        ClientSize = new Size(1440, 900);

        var sidebar = new Panel { Dock = DockStyle.Left, Width = 248, BackColor = Ui.Navy };
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.Navy };
        // Each group is a caption plus (label, glyph, action) entries; the label is also the
        // dictionary key that Navigate and SelectNavigation match against.
        var groups = new[]
        {
            ("Workspace", new[]
            {
                ("Dashboard", Glyph.Dashboard, (Action)ShowDashboard),
                ("Properties", Glyph.Properties, ShowProperties),
                ("Inspections", Glyph.Inspections, ShowInspections),
                ("Compare", Glyph.Compare, () => ShowCompare()),
                ("Reports", Glyph.Reports, () => ShowReports()),
                ("Calendar", Glyph.Calendar, ShowCalendar),
            }),
            ("Manage", new[]
            {
                ("Sync with Phone", Glyph.Refresh, (Action)ShowSync),
                ("Backup & Restore", Glyph.Backup, ShowBackup),
                ("Settings", Glyph.Settings, ShowSettings),
                ("Licence", Glyph.Licence, ShowLicense),
                ("Help", Glyph.Help, ShowHelp),
            }),
        };
        // Groups and their items are added in reverse so that, with the buttons stacking from the
        // top edge, the first listed group and item end up topmost, since in Windows Forms the
        // last-added docked control takes the edge first.
        foreach (var (caption, items) in groups.Reverse())
        {
            foreach (var (name, glyph, action) in items.Reverse())
            {
                var button = new NavigationButton { Text = name, Label = name, Glyph = glyph, AccessibleName = name };
                // Clicks go through Navigate so the highlight moves before the page is built.
                button.Click += (_, _) => Navigate(name, action);
                // A repeated label would overwrite the earlier entry, leaving that earlier button
                // out of highlight updates.
                navigation[name] = button;
                scroll.Controls.Add(button);
            }
            scroll.Controls.Add(new SidebarCaption(caption));
        }
        // Clicking the profile area at the foot of the sidebar opens the Licence page with its
        // button highlighted.
        profile = new SidebarProfile(() => Navigate("Licence", ShowLicense));
        // The fill panel is added first so the profile and brand controls added after it dock
        // first and the scrolling list takes whatever height is left.
        sidebar.Controls.Add(scroll);
        sidebar.Controls.Add(profile);
        sidebar.Controls.Add(new SidebarBrand());

        var status = new Panel { Dock = DockStyle.Bottom, Height = 32, BackColor = Color.White };
        // Draws a one-pixel line along the top edge as a divider between the page and the status
        // strip.
        status.Paint += (_, e) =>
        {
            using var pen = new Pen(Ui.Line);
            e.Graphics.DrawLine(pen, 0, 0, status.Width, 0);
        };
        status.Controls.Add(new Label
        {
            Text = "Stored locally on this computer  ·  Your evidence, your control",
            Dock = DockStyle.Fill,
            ForeColor = Ui.Muted,
            Font = Ui.Small,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(4, 0, 0, 0),
        });
        status.Controls.Add(new Label
        {
            Text = Glyph.Lock, Font = Ui.Icons(9F), ForeColor = Ui.Subtle,
            Dock = DockStyle.Right, Width = 38, TextAlign = ContentAlignment.MiddleCenter
        });
        // The right-aligned link starts a support email; TabStop is turned off so keyboard focus
        // never lands in the status strip.
        var madeBy = PublisherLinks.Link(
            "Made by GaldaLin  ·  info@galdalin.com.au",
            () => PublisherLinks.EmailSupport("ZaltaVex support"), Ui.Muted);
        madeBy.Dock = DockStyle.Right;
        madeBy.Padding = new Padding(0, 8, 22, 0);
        madeBy.Font = Ui.Small;
        madeBy.TabStop = false;
        status.Controls.Add(madeBy);

        // The banner's request to enter a key opens the registration dialog; the returned
        // activation flag is not needed here.
        banner.EnterKeyRequested += () => ShowRegistration();
        // Docking order: the content panel is added first so it fills only what the banner, toast,
        // status strip and sidebar leave, and the sidebar, added last, docks first and runs the
        // full height of the window.
        Controls.Add(content);
        Controls.Add(banner);
        Controls.Add(toast);
        Controls.Add(status);
        Controls.Add(sidebar);
        // Fills the sidebar profile and banner with the licence state before the window is shown.
        RefreshLicence();
        // The event is static, so the handler is removed when the form closes; otherwise the event
        // would keep a closed form reachable and keep calling into it.
        LicenseService.Changed += OnLicenceChanged;
        FormClosed += (_, _) =>
        {
            LicenseService.Changed -= OnLicenceChanged;
            // Closing the window also shuts down any running phone sync server.
            StopSync();
        };
        // The first page is built once the window is shown rather than in the constructor, so it
        // is laid out at the form's final, maximised size.
        Shown += (_, _) => Navigate("Dashboard", ShowDashboard);
    }

    /// <summary>
    /// Licence changes may be raised from a worker thread; BeginInvoke queues the refresh on the UI
    /// thread, and a call already on that thread refreshes directly.
    /// </summary>
    private void OnLicenceChanged()
    {
        if (InvokeRequired) BeginInvoke(new Action(RefreshLicence)); else RefreshLicence();
    }

    private void RefreshLicence()
    {
        // The sidebar profile shows the stored profile name next to the licence state and status
        // text; an unset name is passed as an empty string.
        profile.Update(Database.GetSetting("ProfileName", ""), LicenseService.State, LicenseService.StatusText);
        banner.Refresh(LicenseService.State);
    }

    /// <summary>
    /// Shows the registration dialog modally and reports whether the app is activated afterwards,
    /// which lets CanEdit let an action continue once the user activates.
    /// </summary>
    private bool ShowRegistration()
    {
        // Tells the dialog whether the trial has already run out.
        using var form = new RegistrationForm(LicenseService.State == LicenceState.TrialExpired);
        var result = form.ShowDialog(this);
        RefreshLicence();
        // An Abort result closes the main window, which ends the session; the other results return
        // to the app.
        if (result == DialogResult.Abort) Close();
        if (LicenseService.IsPro) toast.ShowMessage("ZaltaVex is activated. Thank you for your purchase!");
        return LicenseService.IsPro;
    }

    private void Navigate(string name, Action open)
    {
        // The sidebar highlight is updated before the page is built, so a page built by a slow
        // action still shows which section it belongs to.
        SelectNavigation(name);
        open();
    }

    private void SelectNavigation(string name)
    {
        foreach (var (key, button) in navigation)
        {
            // Exactly one button is selected when the name matches a key; every other button is
            // cleared, and all are repainted so the change shows at once.
            button.Selected = key == name;
            button.Invalidate();
        }
    }

    private void Clear()
    {
        // The children are copied to an array first because disposing a control removes it from
        // its parent's collection, which would skip entries if the live collection were walked.
        foreach (var control in content.Controls.Cast<Control>().ToArray()) control.Dispose();
        content.Controls.Clear();
    }

    private void Mount(Control page)
    {
        // Layout is suspended while the old page is disposed and the new one added, so the content
        // panel lays out once instead of for each step.
        content.SuspendLayout();
        Clear();
        // Every page fills the content area, whatever Dock it was created with.
        page.Dock = DockStyle.Fill;
        content.Controls.Add(page);
        content.ResumeLayout();
    }

    /// <summary>
    /// Builds the common page shell: a title and description header, optional header buttons on the
    /// right, and a body panel returned through the out parameter for the caller to fill; the
    /// returned root is what goes to Mount.
    /// </summary>
    private Panel Page(string title, string description, out Panel body, params Control[] actions)
    {
        var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(32, 26, 32, 24), BackColor = Ui.Pale };
        var header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Ui.Pale };
        header.Controls.Add(new Label
        {
            Text = title, Font = Ui.H1, ForeColor = Ui.Text, AutoSize = true,
            Location = new Point(0, 0), UseMnemonic = false
        });
        header.Controls.Add(new Label
        {
            Text = description, Font = Ui.Body, ForeColor = Ui.Muted, AutoSize = true,
            Location = new Point(2, 42), UseMnemonic = false
        });
        if (actions.Length > 0)
        {
            var row = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false, Padding = new Padding(0, 6, 0, 0), BackColor = Ui.Pale
            };
            // The row flows right to left, so adding the actions in reverse keeps their on-screen
            // order the same as the argument order; for the dashboard, Add Property appears left
            // of New Inspection.
            foreach (var action in actions.Reverse())
            {
                // Every header action gets the same height and a 10-pixel gap on its left,
                // whatever size it was created with.
                action.Margin = new Padding(10, 0, 0, 0);
                action.Height = 40;
                row.Controls.Add(action);
            }
            header.Controls.Add(row);
        }
        // The fill body is added before the top header so the header docks first and the body
        // takes the space beneath it.
        body = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Pale };
        root.Controls.Add(body);
        root.Controls.Add(header);
        return root;
    }

    /// <summary>
    /// Shorter form that maps a primary flag to the Primary or Secondary style.
    /// </summary>
    private Button ActionButton(string text, Action click, bool primary = false)
        => ActionButton(text, click, primary ? ButtonVariant.Primary : ButtonVariant.Secondary);

    /// <summary>
    /// Wraps the click in a plain Action so callers can pass lambdas or method groups without event
    /// arguments.
    /// </summary>
    private ModernButton ActionButton(string text, Action click, ButtonVariant variant, string? glyph = null)
    {
        var button = Ui.Button(text, variant, glyph);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Wraps a text box in a 38-pixel framed input with a search glyph and a 10-pixel gap to its
    /// right, the toolbar spacing shared with Dropdown.
    /// </summary>
    private static InputFrame SearchBox(ModernTextBox box, int width) =>
        new(box, 38, Glyph.Search) { Width = width, Margin = new Padding(0, 0, 10, 0) };

    private static InputFrame Dropdown(ModernComboBox combo, int width) =>
        new(combo, 38) { Width = width, Margin = new Padding(0, 0, 10, 0) };

    // ===================================================================== Dashboard

    private void ShowDashboard()
    {
        // All dashboard figures come from one unfiltered read of inspections and properties each
        // time the page is built.
        var all = workspace.Inspections("");
        var props = properties.GetAll("");
        // Archive status lives in each property's workspace details, so this makes one details
        // lookup per property.
        var archivedCount = props.Count(p => workspace.Details(p.Id).IsArchived);
        // Photos are counted as evidence entries that have a file path; entries without a path are
        // left out, and evidence is read once per inspection.
        var photoCount = all.Sum(r => inspections.GetEvidence(r.Inspection.Id).Count(e => !string.IsNullOrEmpty(e.FilePath)));
        // Counts only files directly inside the reports folder that end in .html or .pdf, ignoring
        // letter case; a missing folder counts as zero.
        var reportCount = Directory.Exists(Database.ReportsRoot)
            ? Directory.GetFiles(Database.ReportsRoot).Count(f => f.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            : 0;
        // Both "Completed" and "Complete" statuses count as completed, matching the status filter
        // on the Inspections page.
        var completed = all.Count(r => r.Status is "Completed" or "Complete");
        var drafts = all.Count(r => r.Status == "Draft");
        var inProgress = all.Count(r => r.Status == "In Progress");

        // Before 12:00 gives morning, 12:00 to 17:59 afternoon, and 18:00 onwards evening.
        var greeting =
            (DateTime.Now.Hour < 12 ? "Good morning" : DateTime.Now.Hour < 18 ? "Good afternoon" : "Good evening");
        // Uses the first word of the stored profile name; an empty or all-space name yields no
        // words, so the greeting falls back to "welcome".
        var name = Database.GetSetting("ProfileName", "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "welcome";
        var page = Page($"{greeting}, {name}!",
            $"{DateTime.Today:dddd, d MMMM yyyy}  ·  Here's what's happening across your properties.",
            out var body,
            ActionButton("Add Property", () => EditProperty(null, ShowDashboard), ButtonVariant.Secondary, Glyph.Add),
            ActionButton("New Inspection", () => NewInspection(null, ShowDashboard), ButtonVariant.Primary, Glyph.Add));

        // Three columns by three rows: a fixed 124-pixel KPI row, then the remaining height split
        // 57 to 43 between the two rows of cards.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3,
            BackColor = Ui.Pale
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 124F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 57F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 43F));

        var kpiRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 4, BackColor = Ui.Pale,
            Margin = Padding.Empty
        };
        // Each card shows a count and a detail line; with 10 properties of which 3 are archived,
        // the first reads "7 active · 3 archived".
        KpiCard[] kpis =
        [
            new(props.Count.ToString(), "Properties", Glyph.Properties, Ui.Blue, Ui.BlueSoft) { Detail = $"{props.Count - archivedCount} active · {archivedCount} archived" },
            new(all.Count.ToString(), "Inspections", Glyph.Inspections, Ui.Violet, Ui.VioletSoft) { Detail = $"{completed} completed · {inProgress} in progress" },
            new(photoCount.ToString(), "Photos", Glyph.Photo, Ui.Cyan, Ui.CyanSoft) { Detail = "Fingerprinted evidence" },
            new(reportCount.ToString(), "Reports", Glyph.Reports, Ui.Green, Ui.GreenSoft) { Detail = "PDF and HTML reports" },
        ];
        // Index-aligned with the KPI cards; Photos has no page of its own, so it opens Inspections
        // as the second card does.
        Action[] kpiActions =
        [
            () => Navigate("Properties", ShowProperties),
            () => Navigate("Inspections", ShowInspections),
            () => Navigate("Inspections", ShowInspections),
            () => Navigate("Reports", ShowReports),
        ];
        for (var i = 0; i < 4; i++)
        {
            kpiRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            kpis[i].Dock = DockStyle.Fill;
            // Gaps between cards only: the first card has no left margin and the last no right
            // margin, while inner cards get 8 pixels each side and all get 16 below.
            kpis[i].Margin = new Padding(i == 0 ? 0 : 8, 0, i == 3 ? 0 : 8, 16);
            kpis[i].MakeClickable(kpiActions[i]);
            kpiRow.Controls.Add(kpis[i], i, 0);
        }
        grid.Controls.Add(kpiRow, 0, 0);
        // The KPI row spans all three grid columns.
        grid.SetColumnSpan(kpiRow, 3);

        // Recent inspections
        var recent = DashboardCard("Recent inspections", "Your latest inspection activity", out var recentList,
            all.Count > 0 ? ActionButton("View all", () => Navigate("Inspections", ShowInspections), ButtonVariant.Ghost, Glyph.ChevronRight) : null);
        // With no inspections the empty state points at the missing first step: add a property
        // when there are none, otherwise create an inspection.
        if (all.Count == 0)
        {
            recentList.Controls.Add(new EmptyStatePanel(
                "No inspections yet",
                props.Count == 0 ? "Start by adding your first property." : "Create your first inspection to start recording evidence.",
                props.Count == 0 ? "Add Property" : "New Inspection",
                () => { if (props.Count == 0) EditProperty(null, ShowDashboard); else NewInspection(null, ShowDashboard); }, Glyph.Inspections));
        }
        else
        {
            // Recent activity prefers inspections dated up to now; when every inspection is in the
            // future it falls back to all of them, then keeps the newest five.
            var finished = all.Where(x => x.Date <= DateTime.Now).ToList();
            var recentRows = (finished.Count == 0 ? all : finished).OrderByDescending(r => r.Date).Take(5).ToList();
            // Items are added in reverse so that, stacking from the top, the newest inspection
            // ends up first.
            foreach (var r in recentRows.AsEnumerable().Reverse())
                recentList.Controls.Add(new InspectionListItem(r, () => OpenInspection(r.Property, r.Inspection)));
        }
        // Margins leave an 8-pixel gap toward the quick actions card and 16 pixels above the lower
        // row.
        recent.Margin = new Padding(0, 0, 8, 16);
        grid.Controls.Add(recent, 0, 1);
        // The recent list spans the first two columns, leaving the third for quick actions.
        grid.SetColumnSpan(recent, 2);

        // Quick actions
        var actionsCard = DashboardCard("Quick actions", "", out var actionsBody);
        actionsCard.Margin = new Padding(8, 0, 0, 16);
        var tiles = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = Color.White };
        tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tiles.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        tiles.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        tiles.Controls.Add(new ActionTile(Glyph.Properties, "Add property", "Create a new property record", Ui.Blue, Ui.BlueSoft, () => EditProperty(null, ShowDashboard)), 0, 0);
        tiles.Controls.Add(new ActionTile(Glyph.Inspections, "New inspection", "Entry, routine or exit", Ui.Violet, Ui.VioletSoft, () => NewInspection(null, ShowDashboard)), 1, 0);
        tiles.Controls.Add(new ActionTile(Glyph.Compare, "Compare dates", "Photos side by side", Ui.Cyan, Ui.CyanSoft, () => Navigate("Compare", ShowCompare)), 0, 1);
        tiles.Controls.Add(new ActionTile(Glyph.Pdf, "Create report", "Preview, PDF or print", Ui.Green, Ui.GreenSoft, () => Navigate("Reports", ShowReports)), 1, 1);
        actionsBody.Controls.Add(tiles);
        grid.Controls.Add(actionsCard, 2, 1);

        // Upcoming
        var upcomingCard = DashboardCard("Upcoming inspections", "Scheduled from today onwards", out var upcomingList,
            ActionButton("Calendar", () => Navigate("Calendar", ShowCalendar), ButtonVariant.Ghost, Glyph.Calendar));
        upcomingCard.Margin = new Padding(0, 0, 8, 0);
        // Compares against midnight today, so inspections earlier today still count as upcoming
        // and can also appear in the recent list; the three nearest are kept, soonest first.
        var upcoming = all.Where(r => r.Date >= DateTime.Today).OrderBy(r => r.Date).Take(3).ToList();
        if (upcoming.Count == 0)
        {
            upcomingList.Controls.Add(new Label
            {
                Text = "Nothing scheduled. Inspections with a future date will appear here.",
                Dock = DockStyle.Fill, ForeColor = Ui.Muted, Padding = new Padding(2, 6, 0, 0),
                UseMnemonic = false
            });
        }
        else
        {
            // Reversed like the recent list so the soonest inspection ends up at the top.
            foreach (var r in upcoming.AsEnumerable().Reverse())
                upcomingList.Controls.Add(new InspectionListItem(r, () => OpenInspection(r.Property, r.Inspection)));
        }
        grid.Controls.Add(upcomingCard, 0, 2);

        // Drafts vs completed
        var statusCard = DashboardCard("Inspection status", "", out var statusBody);
        statusCard.Margin = new Padding(8, 0, 8, 0);
        // The breakdown shows only draft, in-progress and completed counts; inspections with any
        // other status are left out.
        statusBody.Controls.Add(new StatusBreakdown(drafts, inProgress, completed));
        grid.Controls.Add(statusCard, 1, 2);

        // Workspace and licence — shows the trial and activation state.
        var licenceState = LicenseService.State;
        var workspaceCard = DashboardCard("Your workspace", "", out var workspaceBody);
        workspaceCard.Margin = new Padding(8, 0, 0, 0);
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White };
        // The first value is the accent colour and the second the soft background; activated is
        // green, expired red, ending soon amber and any other state blue.
        var (statusText, statusTone) = licenceState switch
        {
            LicenceState.Activated => (Ui.Green, Ui.GreenSoft),
            LicenceState.TrialExpired => (Ui.Red, Ui.RedSoft),
            LicenceState.TrialEndingSoon => (Ui.Amber, Ui.AmberSoft),
            _ => (Ui.Blue, Ui.BlueSoft),
        };
        stack.Controls.Add(new PillLabel(LicenseService.StatusText, statusText, statusTone) { Margin = new Padding(0, 2, 0, 10) });
        // The last backup time is the display string saved after a successful backup and is shown
        // as stored.
        var lastBackup = Database.GetSetting("LastBackup", "");
        stack.Controls.Add(new Label
        {
            Text = string.IsNullOrEmpty(lastBackup) ? "No backup yet — protect your records with a backup." : "Last backup: " + lastBackup,
            AutoSize = true, MaximumSize = new Size(300, 0), ForeColor = Ui.Muted, Margin = new Padding(0, 0, 0, 12),
            UseMnemonic = false
        });
        var workspaceButtons = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, BackColor = Color.White, Margin = Padding.Empty
        };
        workspaceButtons.Controls.Add(ActionButton("Back up", () => Navigate("Backup & Restore", ShowBackup), ButtonVariant.Secondary, Glyph.Backup));
        // The Buy Key button is offered unless the licence is activated.
        if (licenceState != LicenceState.Activated)
            workspaceButtons.Controls.Add(ActionButton("Buy Key", PublisherLinks.Buy, ButtonVariant.Primary, Glyph.Cart));
        stack.Controls.Add(workspaceButtons);
        workspaceBody.Controls.Add(stack);
        grid.Controls.Add(workspaceCard, 2, 2);

        body.Controls.Add(grid);
        Mount(page);
    }

    /// <summary>
    /// Builds a white rounded card with a title, optional subtitle and optional right-aligned
    /// header action, and returns its content panel through the out parameter.
    /// </summary>
    private static RoundedPanel DashboardCard(string title, string subtitle, out Panel body, Control? action = null)
    {
        var card = new RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 14) };
        // The header is 56 pixels tall with a subtitle and 40 without.
        var header = new Panel { Dock = DockStyle.Top, Height = subtitle.Length > 0 ? 56 : 40, BackColor = Color.White };
        header.Controls.Add(new Label { Text = title, Font = Ui.H2, ForeColor = Ui.Text, AutoSize = true, Location = new Point(0, 2), UseMnemonic = false });
        if (subtitle.Length > 0) header.Controls.Add(new Label { Text = subtitle, Font = Ui.Small, ForeColor = Ui.Muted, AutoSize = true, Location = new Point(1, 30), UseMnemonic = false });
        // The action is forced to a 34-pixel height and docked right in the header.
        if (action is not null) { action.Dock = DockStyle.Right; action.Height = 34; header.Controls.Add(action); }
        // Mono's scroll recalculation throws on these small docked lists, so the card clips there.
        body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, AutoScroll = Type.GetType("Mono.Runtime") is null };
        // The body is added before the header so the header docks to the top first.
        card.Controls.Add(body);
        card.Controls.Add(header);
        return card;
    }

    // ===================================================================== Properties

    private void ShowProperties()
    {
        // The properties list is rebuilt by the local Load function whenever the search text or
        // either filter changes.
        var page = Page("Properties", "Manage your properties and open their inspection history.", out var body,
            ActionButton("Add Property", () => EditProperty(null, ShowProperties), ButtonVariant.Primary, Glyph.Add));

        var search = new ModernTextBox { PlaceholderText = "Search address, suburb or nickname…" };
        var filter = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // Index 0 shows active properties only, 1 archived only and 2 everything; Load relies on
        // these positions.
        filter.Items.AddRange(["Active properties", "Archived", "All properties"]);
        filter.SelectedIndex = 0;
        var state = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // Index 0 means no state filter; any other entry must equal the stored state text exactly.
        state.Items.AddRange(["All states", "ACT", "NSW", "NT", "QLD", "SA", "TAS", "VIC", "WA"]);
        state.SelectedIndex = 0;
        var count = new Label { AutoSize = true, ForeColor = Ui.Muted, Margin = new Padding(8, 11, 0, 0) };

        var grid = Ui.Grid();
        Ui.Column(grid, "Address", "Address", 190);
        Ui.Column(grid, "Suburb", "Suburb", 110);
        Ui.Column(grid, "State", "State", 50);
        Ui.Column(grid, "Postcode", "Postcode", 60);
        Ui.Column(grid, "Property type", "PropertyType", 80);
        Ui.Column(grid, "Inspections", "Count", 65);
        Ui.Column(grid, "Last inspection", "Last", 95);
        var records = new Dictionary<long, Property>();

        void Load()
        {
            // Trimmed search text goes to the service, then the state and archive filters run in
            // memory; the archive test works as index 0 keeps non-archived, index 1 keeps
            // archived, and index 2 keeps all.
            var rows = (from p in properties.GetAll(search.Text.Trim())
                        where state.SelectedIndex == 0 || p.State == state.Text
                        let d = workspace.Details(p.Id)
                        where filter.SelectedIndex == 2 || (filter.SelectedIndex == 1) == d.IsArchived
                        select new { P = p, D = d }).ToList();
            // Maps each listed property id to its record so Selected can return the full object
            // for the highlighted row.
            records = rows.ToDictionary(x => x.P.Id, x => x.P);
            grid.Rows.Clear();
            foreach (var x in rows)
            {
                var insp = inspections.GetForProperty(x.P.Id);
                // The inspection count and latest date come from a per-row query; a property with
                // no inspections shows a dash for its last inspection.
                var i = grid.Rows.Add(
                    x.P.Address, x.P.Suburb, x.P.State, x.P.Postcode, x.D.PropertyType, insp.Count,
                    insp.Count == 0 ? "—" : insp.Max(i => i.InspectionDate).ToString("d MMM yyyy"));
                // The first cell's Tag holds the property id, which Selected reads to find the
                // record behind the current row.
                grid.Rows[i].Cells[0].Tag = x.P.Id;
            }
            // One result reads "1 property"; any other count uses "properties".
            count.Text = $"{rows.Count} {(rows.Count == 1 ? "property" : "properties")}";
        }

        // Returns the property behind the current grid row, or null when there is no current row
        // or no stored id.
        Property? Selected()
        {
            var selectedId = grid.CurrentRow?.Cells[0].Tag;
            if (selectedId is not long id) return null;
            return records.GetValueOrDefault(id);
        }

        search.TextChanged += (_, _) => Load();
        filter.SelectedIndexChanged += (_, _) => Load();
        state.SelectedIndexChanged += (_, _) => Load();
        // Header clicks give a row index of -1 and are ignored.
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && Selected() is { } p) ShowProperty(p); };

        var card = new RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(18, 16, 18, 14) };
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 54, WrapContents = false, BackColor = Color.White };
        toolbar.Controls.AddRange([SearchBox(search, 340), Dropdown(state, 130), Dropdown(filter, 170), count]);
        var actionsRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, WrapContents = false, BackColor = Color.White, Padding = new Padding(0, 10, 0, 0) };
        actionsRow.Controls.AddRange([
            ActionButton("Open", () => { if (Selected() is { } p) ShowProperty(p); else toast.ShowMessage("Select a property first."); }, ButtonVariant.Primary, Glyph.ChevronRight),
            ActionButton("Edit", () => { if (Selected() is { } p) EditProperty(p, Load); else toast.ShowMessage("Select a property first."); }, ButtonVariant.Secondary, Glyph.Edit),
            ActionButton("Archive / Restore", () =>
            {
                if (Selected() is not { } p) { toast.ShowMessage("Select a property first."); return; }
                // Toggles the archive flag in the workspace details, saves it, and reloads so the
                // row leaves the current filter view.
                var d = workspace.Details(p.Id); d.IsArchived = !d.IsArchived; workspace.SaveDetails(p.Id, d);
                Load(); toast.ShowMessage(d.IsArchived ? "Property archived." : "Property restored.");
            }, ButtonVariant.Secondary, Glyph.Archive),
            ActionButton("Delete", () =>
            {
                if (Selected() is not { } p) { toast.ShowMessage("Select a property first."); return; }
                // Deletion asks first, with No as the default button, and suggests archiving as
                // the reversible option.
                if (Confirm($"Delete {p.Address} and all of its inspection records?\n\nThis can't be undone. Consider archiving instead."))
                { properties.Delete(p.Id); Load(); toast.ShowMessage("Property deleted."); }
            }, ButtonVariant.Danger, Glyph.Delete),
        ]);

        // The grid is added first so the bottom action row and top toolbar dock before it fills
        // the remaining space.
        card.Controls.Add(grid);
        card.Controls.Add(actionsRow);
        card.Controls.Add(toolbar);
        body.Controls.Add(card);
        // First load runs after the handlers are attached, with the default filters.
        Load();

        // When no property exists at all, whatever the filters, the card's contents are swapped
        // for an empty-state prompt.
        if (properties.GetAll("").Count == 0)
        {
            card.Controls.Clear();
            card.Controls.Add(new EmptyStatePanel("No properties yet",
                "Add your first property to begin creating inspections, capturing photos and producing reports.",
                "Add Property", () => EditProperty(null, ShowProperties), Glyph.Properties));
        }
        Mount(page);
    }

    /// <summary>
    /// Adds or edits a property through its dialog, saves both the property and its workspace
    /// details, then calls refresh so the calling page rebuilds.
    /// </summary>
    private void EditProperty(Property? property, Action refresh)
    {
        // Editing is blocked once the trial has run out unless the user activates in the dialog
        // that CanEdit opens.
        if (!CanEdit()) return;
        using var form = new AddPropertyForm(property);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        var p = form.Property;
        // An id of zero marks a new record: it is inserted, takes the id the service returns, and
        // an audit entry is written; any other id updates the existing row.
        if (p.Id == 0) { p.Id = properties.Add(p); WorkspaceService.Audit("Property created", p.Id); }
        else properties.Update(p);
        // Details are saved after the insert so a new property already has its id.
        workspace.SaveDetails(p.Id, form.Details);
        refresh();
        // The message depends on whether the caller passed an existing property, not on the saved
        // id.
        toast.ShowMessage(property is null ? "Property added." : "Property saved.");
    }

    // ===================================================================== Property detail

    private void ShowProperty(Property p)
    {
        // The detail page belongs to the Properties section, so that button stays highlighted.
        SelectNavigation("Properties");
        var details = workspace.Details(p.Id);
        var insp = inspections.GetForProperty(p.Id);
        var page = Page(p.Address, $"{p.Suburb} {p.State} {p.Postcode}  ·  {insp.Count} inspection{(insp.Count == 1 ? "" : "s")}",
            out var body,
            ActionButton("Back", ShowProperties, ButtonVariant.Ghost, Glyph.Back),
            ActionButton("Edit", () => EditProperty(p, () => ShowProperty(properties.GetAll("").FirstOrDefault(x => x.Id == p.Id) ?? p)), ButtonVariant.Secondary, Glyph.Edit),
            ActionButton("Compare", () => ShowCompare(p), ButtonVariant.Secondary, Glyph.Compare),
            ActionButton("New Inspection", () => NewInspection(p, () => ShowProperty(p)), ButtonVariant.Primary, Glyph.Add));

        var panel = new RoundedPanel { Dock = DockStyle.Top, Height = 150, Padding = new Padding(16), Margin = new Padding(0, 0, 0, 16) };
        var photo = new PictureBox
        {
            Dock = DockStyle.Left, Width = 180, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ui.Pale,
            Image = Ui.LoadPhoto(details.CoverPhotoPath)
        };
        // With no cover photo, a property glyph is painted centred in the picture box instead.
        if (photo.Image is null)
            photo.Paint += (_, e) =>
            {
                using var f = Ui.Icons(26F);
                TextRenderer.DrawText(e.Graphics, Glyph.Properties, f, photo.ClientRectangle, Ui.Subtle,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
        // The loaded cover image is disposed with its picture box.
        photo.Disposed += (_, _) => photo.Image?.Dispose();

        var facts = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Padding = new Padding(22, 4, 0, 0),
            BackColor = Color.White
        };
        for (var i = 0; i < 4; i++) facts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        facts.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        facts.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

        // One caption font serves every cell and goes with the facts panel.
        var caption = new Font("Segoe UI Semibold", 8F);
        facts.Disposed += (_, _) => caption.Dispose();
        void Cell(string label, string value, int col, int row)
        {
            var c = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.White };
            c.Controls.Add(new Label { Text = label.ToUpperInvariant(), Font = caption, ForeColor = Ui.Subtle, AutoSize = true, UseMnemonic = false });
            // Empty or whitespace values show a dash, and long values are cut with an ellipsis
            // inside the fixed 230 by 24 cell.
            c.Controls.Add(new Label { Text = string.IsNullOrWhiteSpace(value) ? "—" : value, Font = Ui.H3, ForeColor = Ui.Text, AutoSize = false, Size = new Size(230, 24), AutoEllipsis = true, UseMnemonic = false, Margin = new Padding(0, 2, 0, 6) });
            facts.Controls.Add(c, col, row);
        }
        Cell("Type", details.PropertyType, 0, 0);
        Cell("Bedrooms · Bathrooms · Cars", $"{details.Bedrooms} · {details.Bathrooms} · {details.CarSpaces}", 1, 0);
        Cell("Owner / client", p.OwnerName, 2, 0);
        Cell("Agent / manager", p.AgentName, 3, 0);
        Cell("Nickname", p.Nickname, 0, 1);
        Cell("Address line 2", details.Address2, 1, 1);
        Cell("Status", details.IsArchived ? "Archived" : "Active", 2, 1);
        // An empty string here shows as a dash through Cell when there are no inspections.
        Cell("Latest inspection", insp.Count == 0 ? "" : insp.Max(i => i.InspectionDate).ToString("d MMM yyyy"), 3, 1);

        panel.Controls.Add(facts);
        panel.Controls.Add(photo);

        var card = new RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(18, 14, 18, 14) };
        // The timeline lists this property's inspections newest first.
        var grid = InspectionGrid(insp.Select(i => new InspectionRow(p, i)).OrderByDescending(r => r.Date).ToList());
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenSelected(); };
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, WrapContents = false, BackColor = Color.White, Padding = new Padding(0, 10, 0, 0) };
        toolbar.Controls.AddRange([
            ActionButton("Open inspection", OpenSelected, ButtonVariant.Primary, Glyph.ChevronRight),
            ActionButton("Report", () => { if (grid.CurrentRow?.DataBoundItem is InspectionRow r) ShowReports(p, r.Inspection); }, ButtonVariant.Secondary, Glyph.Pdf),
        ]);
        card.Controls.Add(grid);
        card.Controls.Add(toolbar);
        card.Controls.Add(Ui.Header("Inspection timeline", "Double-click an inspection to open it."));
        // With no inspections the grid and toolbar are replaced by a prompt to create the first
        // one.
        if (insp.Count == 0)
        {
            card.Controls.Clear();
            card.Controls.Add(new EmptyStatePanel("No inspections for this property",
                "Create an entry inspection to record the starting condition of each room.",
                "New Inspection", () => NewInspection(p, () => ShowProperty(p)), Glyph.Inspections));
        }

        // Opens the inspection behind the current row; clicks with no bound row are ignored.
        void OpenSelected()
        {
            if (grid.CurrentRow?.DataBoundItem is InspectionRow r) OpenInspection(p, r.Inspection);
        }

        var spacer = new Panel { Dock = DockStyle.Top, Height = 16, BackColor = Ui.Pale };
        // Fill card first, then the spacer and facts panel; the facts panel, added last, docks at
        // the very top with the spacer below it and the card filling the rest.
        body.Controls.Add(card);
        body.Controls.Add(spacer);
        body.Controls.Add(panel);
        Mount(page);
    }

    /// <summary>
    /// Builds a grid bound to inspection rows; the column property names must match InspectionRow's
    /// members for the cells to fill.
    /// </summary>
    private DataGridView InspectionGrid(List<InspectionRow> rows)
    {
        var grid = Ui.Grid();
        Ui.Column(grid, "Property", "Address", 170);
        Ui.Column(grid, "Suburb", "Suburb", 100);
        Ui.Column(grid, "Type", "Type", 75);
        Ui.Column(grid, "Date", "Date", 95);
        // The date column shows values such as "5 Mar 2025" style day, short month and year.
        grid.Columns[3].DefaultCellStyle.Format = "d MMM yyyy";
        Ui.Column(grid, "Status", "Status", 85);
        Ui.Column(grid, "Inspector", "Inspector", 100);
        grid.DataSource = rows;
        return grid;
    }

    // ===================================================================== Inspections (global)

    private void ShowInspections()
    {
        var page = Page("Inspections", "Record condition over time. Open an inspection to work room by room.", out var body,
            ActionButton("New Inspection", () => NewInspection(null, ShowInspections), ButtonVariant.Primary, Glyph.Add));
        // The unfiltered list is read once to decide whether to show the empty state.
        var rows = workspace.Inspections("");

        var grid = InspectionGrid(rows.OrderByDescending(r => r.Date).ToList());

        var search = new ModernTextBox { PlaceholderText = "Search property, suburb or inspector…" };
        var status = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        status.Items.AddRange(["All statuses", "Draft", "In Progress", "Completed"]);
        status.SelectedIndex = 0;
        var type = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        type.Items.AddRange(["All types", "Entry", "Routine", "Exit", "Custom"]);
        type.SelectedIndex = 0;
        var count = new Label { AutoSize = true, ForeColor = Ui.Muted, Margin = new Padding(8, 11, 0, 0) };

        void Load()
        {
            // The search text is passed untrimmed; choosing "Completed" also matches rows stored
            // as "Complete", and index 0 of either dropdown means no filter.
            var filtered = workspace.Inspections(search.Text)
                .Where(r => (status.SelectedIndex == 0 || r.Status == status.Text || (status.Text == "Completed" && r.Status == "Complete"))
                    && (type.SelectedIndex == 0 || r.Type == type.Text))
                .OrderByDescending(r => r.Date).ToList();
            // Rebinding the data source replaces all rows, which also resets the current row.
            grid.DataSource = filtered;
            count.Text = $"{filtered.Count} inspection{(filtered.Count == 1 ? "" : "s")}";
        }
        search.TextChanged += (_, _) => Load();
        status.SelectedIndexChanged += (_, _) => Load();
        type.SelectedIndexChanged += (_, _) => Load();

        void OpenSelected()
        {
            if (grid.CurrentRow?.DataBoundItem is InspectionRow r) OpenInspection(r.Property, r.Inspection);
            else toast.ShowMessage("Select an inspection first.");
        }
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenSelected(); };

        var card = new RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(18, 16, 18, 14) };
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 54, WrapContents = false, BackColor = Color.White };
        toolbar.Controls.AddRange([SearchBox(search, 340), Dropdown(status, 150), Dropdown(type, 140), count]);
        var actionsRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, WrapContents = false, BackColor = Color.White, Padding = new Padding(0, 10, 0, 0) };
        actionsRow.Controls.AddRange([
            ActionButton("Open inspection", OpenSelected, ButtonVariant.Primary, Glyph.ChevronRight),
            ActionButton("Property", () => { if (grid.CurrentRow?.DataBoundItem is InspectionRow r) ShowProperty(r.Property); }, ButtonVariant.Secondary, Glyph.Properties),
            ActionButton("Report", () => { if (grid.CurrentRow?.DataBoundItem is InspectionRow r) ShowReports(r.Property, r.Inspection); }, ButtonVariant.Secondary, Glyph.Pdf),
        ]);
        card.Controls.Add(grid);
        card.Controls.Add(actionsRow);
        card.Controls.Add(toolbar);
        body.Controls.Add(card);
        Load();
        // The empty state depends on the unfiltered read, so a search with no matches still shows
        // an empty grid rather than the prompt.
        if (rows.Count == 0)
        {
            card.Controls.Clear();
            card.Controls.Add(new EmptyStatePanel("No inspections yet",
                "An inspection records the condition of each room on a given date, with photos and notes.",
                "New Inspection", () => NewInspection(null, ShowInspections), Glyph.Inspections));
        }
        Mount(page);
    }

    /// <summary>
    /// Creates an inspection for the given property, or lets the user pick one when none is given,
    /// then opens it.
    /// </summary>
    private void NewInspection(Property? p, Action refresh)
    {
        if (!CanEdit()) return;
        // A local list of properties shadows the field, so the service is reached through this.
        var properties = this.properties.GetAll("");
        // With no properties an inspection has nothing to belong to, so the property editor opens
        // instead and its refresh callback runs after a save.
        if (properties.Count == 0)
        {
            toast.ShowMessage("Add a property first — inspections belong to a property.");
            EditProperty(null, refresh);
            return;
        }
        // The picker list is passed only when no property is preset; otherwise the dialog is fixed
        // to that property.
        using var form = new NewInspectionForm(p is null ? properties : null, p);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        var property = p ?? form.SelectedProperty;
        var id = inspections.Add(property.Id, form.InspectionType, form.InspectionDate, form.Inspector, form.Notes);
        // Rooms are set up for the new inspection before it is opened.
        workspace.EnsureRooms(id);
        WorkspaceService.Audit("Inspection created", id);
        toast.ShowMessage($"{form.InspectionType} inspection created.");
        // The new inspection is read back by id so the inspection page gets the stored record; if
        // it cannot be found, the calling page is refreshed instead.
        var created = inspections.GetForProperty(property.Id).FirstOrDefault(i => i.Id == id);
        if (created is not null) OpenInspection(property, created);
        else refresh();
    }

    private void OpenInspection(Property p, Inspection i)
    {
        SelectNavigation("Inspections");
        // The inspection page gets callbacks to return to its property, open its report, and show
        // toasts.
        Mount(new InspectionPage(p, i,
            () => ShowProperty(p), () => ShowReports(p, i), toast.ShowMessage));
    }

    private bool CanEdit()
    {
        // Editing is allowed while activated or with trial days left; otherwise the registration
        // dialog decides.
        if (LicenseService.IsPro || LicenseService.TrialDaysRemaining > 0) return true;
        return ShowRegistration();
    }

    /// <summary>
    /// Warning prompt with No as the default button, so pressing Enter does not confirm.
    /// </summary>
    private bool Confirm(string text) =>
        MessageBox.Show(this, text, "Confirm action", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <summary>
    /// Sidebar entry point for Compare with no property preselected.
    /// </summary>
    private void ShowCompare() => ShowCompare(null);

    private void ShowCompare(Property? p)
    {
        SelectNavigation("Compare");
        Mount(new ComparisonPage(p, toast.ShowMessage));
    }

    /// <summary>
    /// Sidebar entry point for Reports with nothing preselected.
    /// </summary>
    private void ShowReports() => ShowReports(null, null);

    private void ShowReports(Property? p, Inspection? i)
    {
        SelectNavigation("Reports");
        Mount(new ReportsPage(p, i, toast.ShowMessage));
    }

    private void ShowCalendar()
    {
        SelectNavigation("Calendar");
        // The calendar opens inspections through the same method the lists use.
        Mount(new CalendarPage(OpenInspection));
    }

    private void ShowHelp()
    {
        SelectNavigation("Help");
        Mount(new HelpPage());
    }

    // ===================================================================== Settings & licence

    /// <summary>A full-width column of cards that scrolls as one page.</summary>
    private static FlowLayoutPanel CardStack(Panel body)
    {
        // Fills the body with a top-down, non-wrapping, scrolling column; the 12-pixel right and
        // bottom padding keeps cards clear of the scroll bar.
        var stack = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(0, 0, 12, 12), BackColor = Ui.Pale
        };
        body.Controls.Add(stack);
        return stack;
    }

    /// <summary>One full-width, auto-sizing card with an icon, title and optional description.</summary>
    private static FlowLayoutPanel SectionCard(string title, int width, string? description = null,
        string? glyph = null, FlowLayoutPanel? host = null)
    {
        // Equal minimum and maximum widths pin the card to the given width, so auto-sizing only
        // changes its height to fit the content.
        var card = new RoundedPanel
        {
            Width = width, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(26, 22, 26, 24), Margin = new Padding(0, 0, 0, 16),
            MinimumSize = new Size(width, 0), MaximumSize = new Size(width, 0)
        };
        var inner = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Dock = DockStyle.Fill, BackColor = Color.White
        };
        // The heading's bottom gap is 12 pixels when no description follows, and 2 when one does.
        var heading = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, BackColor = Color.White,
            Margin = new Padding(0, 0, 0, description is null ? 12 : 2)
        };
        if (glyph is not null)
            heading.Controls.Add(new Label
            {
                Text = glyph, Font = Ui.Icons(13F), ForeColor = Ui.Blue, BackColor = Ui.BlueSoft,
                Size = new Size(34, 34), TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(0, 0, 12, 0)
            });
        heading.Controls.Add(new Label
        {
            Text = title, Font = Ui.H2, ForeColor = Ui.Text, AutoSize = true,
            Margin = new Padding(0, glyph is not null ? 5 : 0, 0, 0), UseMnemonic = false
        });
        inner.Controls.Add(heading);
        if (description is not null)
            inner.Controls.Add(new Label
            {
                Text = description, AutoSize = true, MaximumSize = new Size(width - 80, 0), ForeColor = Ui.Muted,
                Margin = new Padding(glyph is not null ? 46 : 0, 0, 0, 16), UseMnemonic = false
            });
        card.Controls.Add(inner);
        // When a host is given the card is added to it; the inner panel is returned so callers add
        // their own rows inside the card.
        host?.Controls.Add(card);
        return inner;
    }

    private static FlowLayoutPanel ButtonRow(params Control[] buttons)
    {
        var row = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, BackColor = Color.White, Margin = new Padding(0, 4, 0, 0)
        };
        // Every button gets a 10-pixel gap on its right, replacing any margin it was created with.
        foreach (var b in buttons) { b.Margin = new Padding(0, 0, 10, 0); row.Controls.Add(b); }
        return row;
    }

    private static Control InfoRow(string label, string value)
    {
        // A table keeps the value column aligned under every other row, instead of
        // trailing the longest label as plain text does.
        var row = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, Width = 820, BackColor = Color.White,
            Margin = new Padding(0, 0, 0, 6)
        };
        // A fixed 170-pixel label column, with the value taking the rest and wrapping at 630
        // pixels.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        row.Controls.Add(new Label { Text = label, ForeColor = Ui.Muted, AutoSize = true, UseMnemonic = false }, 0, 0);
        row.Controls.Add(new Label
        {
            Text = value, ForeColor = Ui.Text, AutoSize = true, MaximumSize = new Size(630, 0), UseMnemonic = false,
            Font = new Font("Segoe UI Semibold", 10F)
        }, 1, 0);
        return row;
    }

    private void ShowBackup()
    {
        SelectNavigation("Backup & Restore");
        // The backup page has no header actions; its cards go into a scrolling column.
        var page = Page("Backup & Restore", "Protect your property records and original evidence.", out var body);
        var stack = CardStack(body);

        // Status
        var last = Database.GetSetting("LastBackup", "");
        var status = SectionCard("Backup status", CardWidth,
            string.IsNullOrEmpty(last)
                ? "You haven't created a backup yet. We recommend backing up after every inspection."
                : "Keep at least one recent backup somewhere other than this computer, such as a USB drive or cloud folder.",
            Glyph.Backup, stack);
        // Shows "Never" until a backup has been recorded.
        status.Controls.Add(InfoRow("Last backup", string.IsNullOrEmpty(last) ? "Never" : last));
        status.Controls.Add(InfoRow("Data location", Database.Root));

        // Create
        var create = SectionCard("Create a backup", CardWidth,
            "Packages your database and every managed photo into a single ZIP file with a checksum manifest.",
            Glyph.Download, stack);
        // The button starts with an empty action because its real handler is async and is attached
        // next.
        var createBtn = ActionButton("Create Backup", () => { }, ButtonVariant.Primary, Glyph.Save);
        createBtn.Click += async (_, _) =>
        {
            using var dialog = new SaveFileDialog { Filter = "ZaltaVex backup|*.zip", FileName = $"ZaltaVex_Backup_{DateTime.Now:yyyyMMdd_HHmm}.zip" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The whole form is disabled while the backup runs, so no other action can start; the
            // finally block re-enables it on success or failure.
            Enabled = false;
            toast.ShowMessage("Creating backup…");
            try
            {
                // The backup runs on a worker thread, and the await resumes on the UI thread for
                // the settings write and page rebuild.
                await Task.Run(() => BackupService.Create(dialog.FileName));
                // The time is stored as a display string, which the dashboard and this page show
                // verbatim.
                Database.SetSetting("LastBackup", DateTime.Now.ToString("d MMM yyyy, h:mm tt"));
                toast.ShowMessage("Backup created successfully.");
                // Rebuilding the page refreshes the last backup line.
                ShowBackup();
            }
            catch (Exception ex)
            {
                AppLog.Error("Create backup", ex);
                toast.ShowMessage("The backup could not be created. Check the destination and try again.");
            }
            finally { Enabled = true; }
        };
        create.Controls.Add(ButtonRow(createBtn, ActionButton("Open Backup Folder",
            () => Process.Start(new ProcessStartInfo(Database.BackupRoot) { UseShellExecute = true }), ButtonVariant.Secondary, Glyph.Folder)));

        // Restore
        var restore = SectionCard("Restore", CardWidth,
            "Replaces your current records with the contents of a backup. The backup is validated first and a safety copy of your current data is made automatically.",
            Glyph.Warning, stack);
        var restoreBtn = ActionButton("Restore from Backup…", () => { }, ButtonVariant.Secondary, Glyph.Refresh);
        restoreBtn.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "ZaltaVex backup|*.zip" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // A second confirmation is required before current records are replaced.
            if (!Confirm("Validate and restore this backup?\n\nYour current records will be replaced after an automatic safety backup is made."))
                return;
            Enabled = false;
            try
            {
                await Task.Run(() => BackupService.Restore(dialog.FileName));
                MessageBox.Show(this, "Backup restored. ZaltaVex will now restart.", "Restore complete",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // After a successful restore the application restarts so it runs on the restored
                // data.
                Application.Restart();
            }
            catch (Exception ex)
            {
                AppLog.Error("Restore backup", ex);
                // Any failure is logged and leaves the current records in place, as far as this
                // method is concerned, with the form re-enabled by the finally block.
                toast.ShowMessage("That backup could not be restored. It may be damaged or from an incompatible version.");
            }
            finally { Enabled = true; }
        };
        restore.Controls.Add(ButtonRow(restoreBtn));
        Mount(page);
    }

    private void ShowSettings()
    {
        SelectNavigation("Settings");
        var page = Page("Settings", "Manage your profile, security and local workspace.", out var body);
        var stack = CardStack(body);

        var profile = SectionCard("Profile", CardWidth,
            "Your name is used as the default inspector and appears on reports.", Glyph.Person, stack);
        var name = new ModernTextBox { Text = Database.GetSetting("ProfileName", "") };
        var business = new ModernTextBox { Text = Database.GetSetting("BusinessName", "") };
        var email = new ModernTextBox { Text = Database.GetSetting("ProfileEmail", "") };
        var phone = new ModernTextBox { Text = Database.GetSetting("ProfilePhone", "") };
        var defaultState = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        defaultState.Items.AddRange(["ACT", "NSW", "NT", "QLD", "SA", "TAS", "VIC", "WA"]);
        // Stored default state, QLD when unset.
        defaultState.SelectedItem = Database.GetSetting("DefaultState", "QLD");
        // Two-column field grid with a fixed 820-pixel width to sit inside the card.
        var grid = new FieldGrid(2) { Dock = DockStyle.None, MinimumSize = new Size(820, 0), Width = 820 };
        grid.Add("Your name / default inspector", name, 1, height: 38);
        grid.Add("Business name", business, 1, height: 38);
        var emailFrame = grid.Add("Email", email, 1, height: 38);
        grid.Add("Phone", phone, 1, height: 38);
        grid.Add("Default state for new properties", defaultState, 1, height: 38);
        profile.Controls.Add(grid);
        profile.Controls.Add(ButtonRow(ActionButton("Save Profile", () =>
        {
            // A blank email is allowed; a non-blank one must parse as a mail address, and a
            // failure marks the field and stops before anything is saved.
            if (email.Text.Trim().Length > 0 && !MailAddress.TryCreate(email.Text.Trim(), out _))
            { emailFrame.Error = true; toast.ShowMessage("Enter a valid email address or leave it blank."); return; }
            // All profile values are saved trimmed.
            Database.SetSetting("ProfileName", name.Text.Trim());
            Database.SetSetting("BusinessName", business.Text.Trim());
            Database.SetSetting("ProfileEmail", email.Text.Trim());
            Database.SetSetting("ProfilePhone", phone.Text.Trim());
            Database.SetSetting("DefaultState", defaultState.Text);
            // Refreshing the licence display also updates the profile name shown in the sidebar.
            RefreshLicence();
            toast.ShowMessage("Profile saved.");
        }, ButtonVariant.Primary, Glyph.Save)));

        var security = SectionCard("Security", CardWidth,
            "Your PIN protects access to ZaltaVex on this computer. It is salted and hashed locally and never sent anywhere.",
            Glyph.Lock, stack);
        security.Controls.Add(ButtonRow(ActionButton("Change PIN", () =>
        {
            using var form = new ChangePinForm();
            if (form.ShowDialog(this) == DialogResult.OK) toast.ShowMessage("PIN updated.");
        }, ButtonVariant.Secondary, Glyph.Lock)));

        var diagnostics = SectionCard("Data & diagnostics", CardWidth,
            "Your records stay on this Windows computer unless you export or back them up.", Glyph.Folder, stack);
        diagnostics.Controls.Add(InfoRow("Data folder", Database.Root));
        diagnostics.Controls.Add(ButtonRow(
            ActionButton("Open Data Folder", () => Process.Start(new ProcessStartInfo(Database.Root) { UseShellExecute = true }), ButtonVariant.Secondary, Glyph.Folder),
            ActionButton("Open Logs Folder", () =>
            {
                var logs = Path.Combine(Database.Root, "Logs");
                // The logs folder is created if missing so the shell has a folder to open; an
                // existing folder is left as is.
                Directory.CreateDirectory(logs);
                Process.Start(new ProcessStartInfo(logs) { UseShellExecute = true });
            }, ButtonVariant.Secondary, Glyph.Document)));

        var about = SectionCard("About ZaltaVex", CardWidth, null, Glyph.Info, stack);
        about.Controls.Add(InfoRow("Product", "ZaltaVex Professional"));
        about.Controls.Add(InfoRow("Version", Publisher.Version));
        about.Controls.Add(InfoRow("Licence", LicenseService.StatusText));
        about.Controls.Add(InfoRow("Publisher", "GaldaLin"));
        about.Controls.Add(InfoRow("Support", "info@galdalin.com.au"));
        about.Controls.Add(new Label
        {
            Text = $"© {DateTime.Now.Year} GaldaLin. All rights reserved. " +
                   "Australian software for property condition evidence.",
            AutoSize = true, MaximumSize = new Size(820, 0), ForeColor = Ui.Muted, Margin = new Padding(0, 8, 0, 10),
            UseMnemonic = false
        });
        about.Controls.Add(ButtonRow(
            ActionButton("Email support", () => PublisherLinks.EmailSupport("ZaltaVex support"), ButtonVariant.Secondary, Glyph.Mail),
            ActionButton("Visit website", () => PublisherLinks.Open(AppConfiguration.Load().WebsiteUrl + "/zaltavex"), ButtonVariant.Ghost, Glyph.Globe)));

        Mount(page);
    }

    private void ShowLicense()
    {
        SelectNavigation("Licence");
        var page = Page("Licence", "Manage your ZaltaVex licence and activation.", out var body);
        var stack = CardStack(body);

        // The licence state is read once and decides whether the page shows this computer's
        // activation or the buy and activate steps.
        var state = LicenseService.State;
        stack.Controls.Add(new LicenceStatusCard(state) { Width = CardWidth });

        if (state == LicenceState.Activated)
        {
            var activated = SectionCard("This computer", CardWidth, null, Glyph.Licence, stack);
            activated.Controls.Add(InfoRow("Licensed to", LicenseService.LicensedName));
            activated.Controls.Add(InfoRow("Email", LicenseService.LicensedEmail));
            activated.Controls.Add(InfoRow("Activated", ActivatedOn()));
            activated.Controls.Add(InfoRow("Computer", MachineIdentity.Name));
            activated.Controls.Add(ButtonRow(
                ActionButton("Find my licence key", PublisherLinks.FindKey, ButtonVariant.Secondary, Glyph.Search),
                ActionButton("Remove from this PC", () =>
                {
                    // Removing the licence is confirmed first, and the page rebuilds afterwards to
                    // show the trial layout.
                    if (!Confirm("Remove the licence from this computer? ZaltaVex will return to trial mode here. " +
                                 "Your records are not affected.\n\nTo use your key on a different computer, email " +
                                 "info@galdalin.com.au so we can free up the activation."))
                        return;
                    LicenseService.Deactivate();
                    toast.ShowMessage("Licence removed from this computer.");
                    ShowLicense();
                }, ButtonVariant.Danger, Glyph.Delete)));
        }
        else
        {
            // Order matters for a purchaser: get the key first, then activate.
            var buy = SectionCard("1.  Buy a licence key", CardWidth,
                "Purchase securely on the GaldaLin website. Your licence key appears on screen as " +
                "soon as payment is confirmed, and you can look it up again at any time.", Glyph.Cart, stack);
            buy.Controls.Add(ButtonRow(ActionButton("Buy Key", PublisherLinks.Buy, ButtonVariant.Primary, Glyph.Cart)));

            var activate = SectionCard("2.  Activate ZaltaVex", CardWidth,
                "Enter the email address you used to buy and your licence key. An internet connection is needed " +
                "once; after that ZaltaVex works fully offline.", Glyph.Licence, stack);
            var panel = new ActivationPanel(false);
            // On activation the page rebuilds, which now takes the activated branch.
            panel.Activated += () =>
            {
                toast.ShowMessage("ZaltaVex is activated. Thank you for your purchase!");
                ShowLicense();
            };
            activate.Controls.Add(panel);
        }

        var help = SectionCard("Need help?", CardWidth,
            "Made by GaldaLin. We usually reply within one business day.", Glyph.Help, stack);
        help.Controls.Add(ButtonRow(
            ActionButton("Email info@galdalin.com.au", () => PublisherLinks.EmailSupport("ZaltaVex licence"),
                ButtonVariant.Secondary, Glyph.Mail),
            ActionButton("ZaltaVex website", () => PublisherLinks.Open(AppConfiguration.Load().WebsiteUrl + "/zaltavex"), ButtonVariant.Ghost, Glyph.Globe)));
        Mount(page);
    }

    /// <summary>
    /// Reads the stored activation time as a round-trip value, converts it to local time and
    /// formats it as day, full month and year; a missing or unparseable value shows a dash.
    /// </summary>
    private static string ActivatedOn()
        => DateTime.TryParse(Database.GetSetting("LicenseActivatedUtc", ""), null,
            DateTimeStyles.RoundtripKind, out var when) ? when.ToLocalTime().ToString("d MMMM yyyy") : "—";
    // ---------------------------------------------------------------- phone sync

    private SyncServer? syncServer;

    /// <summary>Whether this computer will take changes back from the phone.</summary>
    private static bool CanReceiveFromPhone => LicenseService.IsPro || LicenseService.TrialDaysRemaining > 0;

    /// <summary>
    /// The field is cleared before disposal starts, so handlers that check it treat sync as stopped
    /// at once; disposal is started and not awaited.
    /// </summary>
    private void StopSync()
    {
        var server = syncServer;
        syncServer = null;
        _ = server?.DisposeAsync();
    }

    /// <summary>
    /// Activity can arrive from the server's threads, so the update is queued on the UI thread;
    /// nothing is queued after the form is disposed.
    /// </summary>
    private void SyncActivity(string line)
    {
        if (IsDisposed) return;
        BeginInvoke(new Action(() =>
        {
            syncLog.Add($"{DateTime.Now:h:mm:ss tt}   {line}");
            // The sync page is rebuilt only while a server is running and the Sync button is
            // highlighted, so events never pull the user away from another page.
            if (syncServer is not null && navigation.TryGetValue("Sync with Phone", out var button) && button.Selected)
                ShowSync();
        }));
    }

    /// <summary>
    /// Marks the server as gone, keeps the reason for the idle page, and logs it, all on the UI
    /// thread.
    /// </summary>
    private void SyncEnded(string reason)
    {
        if (IsDisposed) return;
        BeginInvoke(new Action(() =>
        {
            syncServer = null;
            syncMessage = reason;
            syncLog.Add($"{DateTime.Now:h:mm:ss tt}   {reason}");
            if (navigation.TryGetValue("Sync with Phone", out var button) && button.Selected) ShowSync();
        }));
    }

    private async void StartSync()
    {
        // Each start begins with an empty log and no message.
        syncLog.Clear();
        syncMessage = "";
        try
        {
            // The server gets the machine name and the delegate it uses to decide whether it may
            // take changes from the phone.
            var server = await SyncServer.StartAsync(Environment.MachineName, () => CanReceiveFromPhone);
            server.Activity += SyncActivity;
            server.Ended += SyncEnded;
            // A second click before the first start finished leaves one server: the earlier one stops.
            StopSync();
            syncServer = server;
            syncLog.Add($"{DateTime.Now:h:mm:ss tt}   Waiting for your phone. Scan the code with ZaltaVex Inspect.");
        }
        catch (InvalidOperationException ex)
        {
            // This exception's message is shown to the user as the reason sync did not start.
            syncMessage = ex.Message;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and replaced by a firewall hint.
            AppLog.Error("Start phone sync", ex);
            syncMessage = "Sync could not start. Check that Windows Firewall allows ZaltaVex, then try again.";
        }
        // The page is rebuilt in every case, to show the pairing code on success or the reason on
        // failure.
        ShowSync();
    }

    /// <summary>Renders the pairing link as a scannable QR code.</summary>
    private static Bitmap QrBitmap(string text)
    {
        // Encodes at error-correction level M, 8 pixels per module, black on white with the quiet
        // zone border.
        using var generator = new QRCoder.QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        using var png = new QRCoder.PngByteQRCode(data);
        using var stream = new MemoryStream(png.GetGraphic(8, [0, 0, 0], [255, 255, 255], drawQuietZones: true));
        using var image = Image.FromStream(stream);
        // The image is copied into a new bitmap because an image read from a stream needs that
        // stream to stay open, and the stream is disposed when this method returns.
        return new Bitmap(image);
    }

    private void ShowSync()
    {
        SelectNavigation("Sync with Phone");
        var page = Page("Sync with Phone", "Move inspections and photos between this computer and the ZaltaVex Inspect app, over your Wi-Fi.", out var body);
        var stack = CardStack(body);

        // When idle the explanation comes first; while running it moves below the pairing code and
        // activity log.
        if (syncServer is null) HowItWorks();

        if (syncServer is null)
        {
            var start = SectionCard("Pair a phone", CardWidth,
                syncMessage.Length > 0 ? syncMessage : "Start sync to show the pairing code.", Glyph.Refresh, stack);
            start.Controls.Add(ButtonRow(ActionButton("Start sync", StartSync, ButtonVariant.Primary, Glyph.Refresh)));
            if (syncLog.Count > 0) start.Controls.Add(LogBox());
        }
        else
        {
            // The running server is captured so the buttons below act on this instance even if the
            // field changes later.
            var server = syncServer;
            var pair = SectionCard("Scan this code with your phone", CardWidth,
                "Open ZaltaVex Inspect, then Settings, then Sync with computer.", Glyph.Camera, stack);
            var box = new PictureBox
            {
                Size = new Size(300, 300), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
                Image = QrBitmap(server.PairingLink), Margin = new Padding(0, 0, 0, 12),
                AccessibleName = "Pairing QR code"
            };
            // The page is rebuilt on every sync event, and a PictureBox does not dispose its image.
            box.Disposed += (_, _) => box.Image?.Dispose();
            pair.Controls.Add(box);
            pair.Controls.Add(InfoRow("This computer", server.Pairing.DesktopName));
            pair.Controls.Add(InfoRow("Network address", string.Join(", ", server.Pairing.Hosts)));
            // Shows the connected device when the server reports one, otherwise a waiting message.
            pair.Controls.Add(InfoRow("Status", server.ConnectedDevice is { } device ? "Connected to " + device : "Waiting for your phone…"));
            pair.Controls.Add(new Label
            {
                Text = "If the phone cannot connect, allow ZaltaVex when Windows Firewall asks (choose Private networks), and make sure the phone is not on mobile data or a guest Wi-Fi network.",
                AutoSize = true, MaximumSize = new Size(800, 0), ForeColor = Ui.Muted,
                Margin = new Padding(0, 4, 0, 10), UseMnemonic = false
            });
            pair.Controls.Add(ButtonRow(
                ActionButton("Stop sync", () => { StopSync(); syncMessage = "Sync stopped."; syncLog.Add($"{DateTime.Now:h:mm:ss tt}   Sync stopped."); ShowSync(); }, ButtonVariant.Danger, Glyph.Lock),
                ActionButton("Copy pairing link", () => { Clipboard.SetText(server.PairingLink); toast.ShowMessage("Pairing link copied. Paste it into ZaltaVex Inspect if scanning is not possible."); }, ButtonVariant.Secondary, Glyph.Document)));

            var log = SectionCard("Activity", CardWidth, "What has happened in this sync.", Glyph.Clock, stack);
            log.Controls.Add(LogBox());
            HowItWorks();
        }

        Mount(page);

        // Adds the explanatory card to the captured stack; it warns in amber when the phone's
        // changes would be refused.
        void HowItWorks()
        {
            var how = SectionCard("How it works", CardWidth,
                "Nothing goes to the internet. Your phone and this computer talk directly, and the connection closes when you finish.",
                Glyph.Info, stack);
            how.Controls.Add(new Label
            {
                Text = "1. Make sure your phone is on the same Wi-Fi network as this computer.\n" +
                       "2. Click Start sync. A code appears.\n" +
                       "3. In ZaltaVex Inspect on your phone open Settings, then Sync with computer, and scan the code.\n" +
                       "4. On the phone, choose what to send and what to receive. If both sides have a different version, " +
                       "the phone asks you which to keep. Nothing is replaced without your choice.\n" +
                       "5. Deleting is never synced: removing something on one device does not remove it from the other.",
                AutoSize = true, MaximumSize = new Size(800, 0), ForeColor = Ui.Text, Margin = new Padding(0, 0, 0, 6),
                UseMnemonic = false
            });
            // The warning appears whenever receiving is not allowed, that is, not activated and no
            // trial days left.
            if (!CanReceiveFromPhone)
            {
                how.Controls.Add(new Label
                {
                    Text = "Your free trial has ended. You can still send records to the phone, but receiving changes from " +
                           "the phone needs an activated licence.",
                    AutoSize = true, MaximumSize = new Size(800, 0), ForeColor = Ui.Amber,
                    Margin = new Padding(0, 6, 0, 0), UseMnemonic = false
                });
            }
        }
    }

    /// <summary>
    /// Shows the log newest first, capped at the 60 most recent lines.
    /// </summary>
    private TextBox LogBox()
    {
        return new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Width = 800, Height = 150, BackColor = Ui.Pale, BorderStyle = BorderStyle.FixedSingle,
            Font = Ui.Small, Text = string.Join(Environment.NewLine, syncLog.AsEnumerable().Reverse().Take(60)),
            Margin = new Padding(0, 6, 0, 0), AccessibleName = "Sync activity"
        };
    }

}
