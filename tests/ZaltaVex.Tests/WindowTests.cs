/*
 * Drives real WinForms windows on one dedicated STA thread that is fed through a blocking queue.
 * OnUiThread runs each test body there, rethrows whatever the body threw, and then fails on any
 * error reported through Application.ThreadException. Reflection reaches private fields and the
 * protected OnClick. The tests cover page navigation, onboarding steps, dialog validation, arrow
 * keys in the photo viewer and report save failures.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using ZaltaVex.Data;
using ZaltaVex.Forms;
using ZaltaVex.Models;
using ZaltaVex.Services;

namespace ZaltaVex.Tests;

/// <summary>The windows as Program builds them, on a display (Xvfb in CI).</summary>
public class WindowTests
{
    /// <summary>
    /// Errors collected by the ThreadException handler. The list is locked because the handler adds
    /// to it on the UI thread while OnUiThread clears and checks it from the test thread.
    /// </summary>
    static readonly List<Exception> UiErrors = [];

    /// <summary>
    /// One WinForms UI thread for every test, as in the program: Mono hands await continuations to
    /// the first UI thread of the process.
    /// </summary>
    static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = [];

    /// <summary>
    /// Runs once, before the class is first used. With CatchException, UI errors reach
    /// ThreadException instead of ending the process. The background flag lets the run exit while
    /// the queue is still open, and WinForms needs the STA apartment.
    /// </summary>
    static WindowTests()
    {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => { lock (UiErrors) UiErrors.Add(e.Exception); };
        // The thread takes queued actions one at a time, in order, for the life of the process.
        var thread = new Thread(() => { foreach (var work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Runs on the UI thread and fails on any error it raised.</summary>
    static void OnUiThread(Action body)
    {
        // failure is written on the UI thread and read only after done.Wait returns, which orders
        // the write before the read.
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        // Clears errors left by earlier tests, so only errors from this body count.
        lock (UiErrors) UiErrors.Clear();
        // DoEvents after the body processes any posted messages, so their errors are caught before
        // done is set. A TargetInvocationException from reflection is unwrapped, and Capture keeps
        // the original stack trace.
        UiWork.Add(() => { try { body(); Application.DoEvents(); } catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e is TargetInvocationException { InnerException: { } inner } ? inner : e); } finally { done.Set(); } });
        done.Wait();
        failure?.Throw();
        // Errors raised inside message handling land in UiErrors, not in failure, so this second
        // check is needed.
        lock (UiErrors) Assert.Empty(UiErrors);
    }

    /// <summary>Pumps the UI thread until the condition holds or 20 seconds pass.</summary>
    static void PumpUntil(Func<bool> done) { for (var wait = DateTime.UtcNow.AddSeconds(20); !done() && DateTime.UtcNow < wait; Thread.Sleep(10)) Application.DoEvents(); }

    /// <summary>
    /// Lists every descendant control depth-first, with each control placed before its children.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
    /// <summary>
    /// Only visible buttons count, because pages can hold hidden buttons with the same text. First
    /// throws when no button matches.
    /// </summary>
    static void Click(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text && b.Visible).PerformClick();
    /// <summary>
    /// Reads a private instance field by name, so renaming the field breaks these tests.
    /// </summary>
    static T Field<T>(object form, string name) => (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    [Theory]
    [InlineData("Dashboard", "Good ")]
    [InlineData("Properties", "Manage your properties")]
    [InlineData("Inspections", "Record condition over time")]
    [InlineData("Compare", "Compare inspections")]
    [InlineData("Reports", "Select one or more inspection dates")]
    [InlineData("Calendar", "")]
    [InlineData("Sync with Phone", "Move inspections and photos")]
    [InlineData("Backup & Restore", "Protect your property records")]
    [InlineData("Settings", "Manage your profile")]
    [InlineData("Licence", "Manage your ZaltaVex licence")]
    [InlineData("Help", "Help & learning centre")]
    public void Each_page_opens_from_the_main_window(string page, string heading)
    {
        // An empty heading stands for the calendar page, whose heading is the current month and
        // year.
        if (heading.Length == 0) heading = DateTime.Today.ToString("MMMM yyyy");
        OnUiThread(() =>
        {
            using var form = new MainForm();
            form.Show(); Application.DoEvents();
            var button = All(form).OfType<NavigationButton>().Single(b => b.Label == page);
            // OnClick is protected, so it is invoked through reflection. Its exceptions arrive
            // wrapped, and OnUiThread unwraps them.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(button, [EventArgs.Empty]);
            Application.DoEvents();
            Assert.True(button.Selected);
            // StartsWith allows a heading to carry more text after the expected start.
            Assert.Contains(All(form).OfType<Label>(), l => l.Visible && l.Text.StartsWith(heading));
            form.Close();
        });
    }

    [Fact]
    public void Onboarding_checks_the_profile_and_refuses_mismatched_pins()
    {
        OnUiThread(() =>
        {
            using var form = new OnboardingForm();
            form.Show();
            // The first Next passes the opening step. The second is refused because the email
            // lacks a domain.
            Click(form, "Next");
            Field<TextBox>(form, "name").Text = "Pat Inspector"; Field<TextBox>(form, "email").Text = "pat@";
            Click(form, "Next");
            Assert.Equal("⚠  Enter your name and a valid email address.", Field<Label>(form, "error").Text);
            Field<TextBox>(form, "email").Text = "pat@example.com";
            Click(form, "Next");
            Field<TextBox>(form, "pin").Text = "2468"; Field<TextBox>(form, "confirm").Text = "2469";
            Click(form, "Next");
            Assert.Equal("⚠  PINs must match and contain at least 4 characters.", Field<Label>(form, "error").Text);
            // A refused PIN step stays at step 2, and matching PINs move on to step 3.
            Assert.Equal(2, Field<int>(form, "step"));
            Field<TextBox>(form, "confirm").Text = "2468";
            Click(form, "Next");
            Assert.Equal(3, Field<int>(form, "step"));
        });
    }

    [Fact]
    public void Dialogs_refuse_what_they_must_not_save()
    {
        OnUiThread(() =>
        {
            using (var form = new AddPropertyForm())
            {
                form.Show();
                // A three-digit postcode makes Save return false and show the warning; four digits
                // succeed.
                form.Fill("9 Test Parade", "Milton", "406");
                Assert.False(form.Save());
                Assert.Contains(All(form).OfType<Label>(), l => l.Text == "⚠  Please enter a 4-digit postcode.");
                form.Fill("9 Test Parade", "Milton", "4064");
                Assert.True(form.Save());
                Assert.Equal(("9 Test Parade", "4064"), (form.Property.Address, form.Property.Postcode));
            }
            // With an empty property list there is nothing to choose, so the dialog stays open
            // with DialogResult None.
            using (var form = new NewInspectionForm([], null))
            {
                form.Show();
                Click(form, "Create Inspection");
                Assert.Equal(DialogResult.None, form.DialogResult);
                Assert.Contains(All(form).OfType<Label>(), l => l.Text == "⚠  Choose the property for this inspection.");
            }
            using (var form = new EvidenceEditor(new EvidenceItem { Area = "", Item = "Door" }))
            {
                form.Show();
                Click(form, "Save");
                Assert.Equal(DialogResult.None, form.DialogResult);
                Assert.Contains(All(form).OfType<Label>(), l => l.Text == "⚠  Enter the room or area.");
            }
            // With the current PIN box left empty, saving is refused.
            using (var form = new ChangePinForm())
            {
                form.Show();
                Click(form, "Save PIN");
                Assert.Contains(All(form).OfType<Label>(), l => l.Text == "⚠  The current PIN is incorrect.");
            }
            // When built with true, the form offers an exit button that returns Abort. Activating
            // with empty fields is refused.
            using (var form = new RegistrationForm(true))
            {
                form.Show();
                Click(form, "Activate");
                Assert.Contains(All(form).OfType<Label>(), l => l.Text == "Enter your email and licence key.");
                Assert.Contains(All(form).OfType<Button>(), b => b.Text == "Exit ZaltaVex" && b.DialogResult == DialogResult.Abort);
            }
        });
    }

    [Fact]
    public void The_photo_viewer_pages_with_the_arrow_keys_while_a_toolbar_button_has_focus()
    {
        // Two photos give the viewer two pages, and it opens at index 0.
        var service = new InspectionService();
        var id = service.Add(new PropertyService().Add(new Property { Address = "4 Viewer Way", Suburb = "Paddington", Postcode = "4064" }), "Routine", DateTime.Now, "Sam", "");
        service.AddEvidence(id, "Hall", "Door", "Good", TestData.Photo(Color.Red), "");
        service.AddEvidence(id, "Hall", "Wall", "Good", TestData.Photo(Color.Blue), "");
        OnUiThread(() =>
        {
            using var viewer = new PhotoViewer(service.GetEvidence(id), 0);
            viewer.Show(); Application.DoEvents();
            var next = All(viewer).OfType<Button>().First(b => b.Text == "Next");
            // Focus is left on a toolbar button, so the Right key has to be handled during
            // preprocessing to reach the viewer.
            next.Focus();
            // A key is pre-processed before KeyDown, as the message loop does on Windows.
            var key = Message.Create(next.Handle, 0x100, (IntPtr)Keys.Right, IntPtr.Zero);
            next.PreProcessMessage(ref key);
            // From index 0 of two photos, one Right key moves the viewer to the second photo.
            Assert.StartsWith("Photo 2 of 2", Field<Label>(viewer, "info").Text);
        });
    }

    [Fact]
    public void A_report_that_cannot_be_saved_is_reported_on_the_reports_page()
    {
        var property = new Property { Address = "6 Folder Street", Suburb = "Milton", Postcode = "4064" };
        property.Id = new PropertyService().Add(property);
        new InspectionService().Add(property.Id, "Entry", DateTime.Now, "Sam", "");
        // The page reports its status through messages.Add. The list is checked after OnUiThread
        // returns.
        var messages = new List<string>();
        OnUiThread(() =>
        {
            using var form = new Form();
            var page = new ReportsPage(property, new InspectionService().GetForProperty(property.Id).Single(), messages.Add) { Dock = DockStyle.Fill };
            form.Controls.Add(page); form.Show();
            // Mono's own Save dialog is accepted as soon as it opens.
            using var accept = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
            // The timer ticks on the UI thread while PumpUntil pumps. It clicks Save in any other
            // visible form that has a Save button, which excludes the host form.
            accept.Tick += (_, _) => { if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible && All(f).OfType<Button>().Any(b => b.Text == "Save")) is { } dialog) Click(dialog, "Save"); };
            // A file where the Reports folder belongs makes every report fail to save.
            Directory.Move(Database.ReportsRoot, Database.ReportsRoot + ".away"); File.WriteAllText(Database.ReportsRoot, "");
            // The finally block restores the Reports folder even if a click throws, so later tests
            // can still save reports.
            try
            {
                foreach (var button in new[] { "Save HTML", "Save as PDF" })
                {
                    // Only messages added after this click are searched; waiting ends on one
                    // containing "could not" or after 20 seconds.
                    var count = messages.Count;
                    Click(page, button);
                    PumpUntil(() => messages.Skip(count).Any(m => m.Contains("could not")));
                }
            }
            finally { File.Delete(Database.ReportsRoot); Directory.Move(Database.ReportsRoot + ".away", Database.ReportsRoot); }
        });
        // Each failure message starts with its own text, one for HTML and one for PDF.
        Assert.Contains(messages, m => m.StartsWith("The report could not be saved."));
        Assert.Contains(messages, m => m.StartsWith("The PDF could not be saved."));
    }
}
