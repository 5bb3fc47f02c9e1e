using System.Reflection;
using System.Runtime.ExceptionServices;
using ZaltaVex.Forms;
using ZaltaVex.Models;

namespace ZaltaVex.Tests;

/// <summary>The windows as Program builds them, on a display (Xvfb in CI).</summary>
public class WindowTests
{
    static readonly List<Exception> UiErrors = [];

    static WindowTests()
    {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => { lock (UiErrors) UiErrors.Add(e.Exception); };
    }

    /// <summary>Runs on a thread of its own, as a WinForms UI thread, and fails on any error it raised.</summary>
    static void OnUiThread(Action body)
    {
        ExceptionDispatchInfo? failure = null;
        var thread = new Thread(() => { try { body(); Application.DoEvents(); } catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e is TargetInvocationException { InnerException: { } inner } ? inner : e); } });
        thread.SetApartmentState(ApartmentState.STA);
        lock (UiErrors) UiErrors.Clear();
        thread.Start(); thread.Join();
        failure?.Throw();
        lock (UiErrors) Assert.Empty(UiErrors);
    }

    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
    static void Click(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text && b.Visible).PerformClick();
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
        if (heading.Length == 0) heading = DateTime.Today.ToString("MMMM yyyy");
        OnUiThread(() =>
        {
            using var form = new MainForm();
            form.Show(); Application.DoEvents();
            var button = All(form).OfType<NavigationButton>().Single(b => b.Label == page);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(button, [EventArgs.Empty]);
            Application.DoEvents();
            Assert.True(button.Selected);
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
            Click(form, "Next");
            Field<TextBox>(form, "name").Text = "Pat Inspector"; Field<TextBox>(form, "email").Text = "pat@";
            Click(form, "Next");
            Assert.Equal("⚠  Enter your name and a valid email address.", Field<Label>(form, "error").Text);
            Field<TextBox>(form, "email").Text = "pat@example.com";
            Click(form, "Next");
            Field<TextBox>(form, "pin").Text = "2468"; Field<TextBox>(form, "confirm").Text = "2469";
            Click(form, "Next");
            Assert.Equal("⚠  PINs must match and contain at least 4 characters.", Field<Label>(form, "error").Text);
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
                form.Fill("9 Test Parade", "Milton", "406");
                Assert.False(form.Save());
                Assert.Contains(All(form).OfType<Label>(), l => l.Text == "⚠  Please enter a 4-digit postcode.");
                form.Fill("9 Test Parade", "Milton", "4064");
                Assert.True(form.Save());
                Assert.Equal(("9 Test Parade", "4064"), (form.Property.Address, form.Property.Postcode));
            }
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
            using (var form = new ChangePinForm())
            {
                form.Show();
                Click(form, "Save PIN");
                Assert.Contains(All(form).OfType<Label>(), l => l.Text == "⚠  The current PIN is incorrect.");
            }
            using (var form = new RegistrationForm(true))
            {
                form.Show();
                Click(form, "Activate");
                Assert.Contains(All(form).OfType<Label>(), l => l.Text == "Enter your email and licence key.");
                Assert.Contains(All(form).OfType<Button>(), b => b.Text == "Exit ZaltaVex" && b.DialogResult == DialogResult.Abort);
            }
        });
    }
}
