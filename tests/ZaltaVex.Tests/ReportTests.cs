/*
 * Builds a property with entry and exit inspections, a room note, an issue-flagged photo and a
 * comparison note. It then checks the single-inspection HTML and the history HTML that
 * ReportService writes, and the Reports rows each one records.
 */
using ZaltaVex.Models;
using ZaltaVex.Services;

namespace ZaltaVex.Tests;

public class ReportTests
{
    [Fact]
    public void Reports_cover_one_inspection_or_a_history_with_notes_issues_and_room_observations()
    {
        var properties = new PropertyService(); var service = new InspectionService(); var workspace = new WorkspaceService();
        // The angle brackets in the address check that report text is HTML-encoded.
        var property = new Property { Address = "8 Report <Road>", Suburb = "Ashgrove", Postcode = "4060" };
        property.Id = properties.Add(property);
        var entry = service.Add(property.Id, "Entry", new DateTime(2026, 2, 1), "Sam", "");
        var exit = service.Add(property.Id, "Exit", new DateTime(2026, 8, 1), "Sam", "");
        workspace.SaveRoom(new Room { InspectionId = exit, Name = "Lounge", Condition = "Poor", Cleanliness = "Fair", Notes = "Carpet stained" });
        service.AddEvidence(exit, "Lounge", "Carpet", "Poor", TestData.Photo(Color.Brown), "Stain by window");
        // The test sets IsIssue directly in SQL so that the history has one flagged issue.
        TestData.Scalar("UPDATE Evidence SET IsIssue=1 WHERE InspectionId=$i", ("$i", exit));
        workspace.SaveComparison(property.Id, [entry, exit], "Lounge", "Carpet", "New stain since entry");
        var reports = new ReportService();
        var inspections = service.GetForProperty(property.Id);

        var single = File.ReadAllText(reports.CreateHtml(property, inspections.Single(i => i.Id == entry), service.GetEvidence(entry)));
        Assert.Contains("8 Report &lt;Road&gt;", single);
        Assert.Contains("Entry · 01 Feb 2026", single);
        // The single report covers only its own inspection, so the exit room's note is absent.
        Assert.DoesNotContain("Carpet stained", single);

        var history = File.ReadAllText(reports.CreateHistory(property, inspections));
        // The history runs oldest first, even though GetForProperty returns the newest first.
        Assert.True(history.IndexOf("Entry Inspection") < history.IndexOf("Exit Inspection"));
        Assert.Contains("<h2>Comparison observations</h2><p>Lounge &gt; Carpet", history);
        Assert.Contains("New stain since entry", history);
        Assert.Contains("<h3>Issues flagged (1)</h3><ul><li><b>Lounge</b> &gt; Carpet — Stain by window</li>", history);
        Assert.Contains("Carpet stained", history);
        // Photos are embedded as base64 data URIs, so the HTML file needs no separate image files.
        Assert.Contains("data:image/png;base64,", history);
        // Each of the two reports adds one row to Reports.
        Assert.Equal(2L, TestData.Scalar("SELECT COUNT(*) FROM Reports WHERE PropertyId=$p", ("$p", property.Id)));
        // An empty inspection list is refused.
        Assert.Throws<ArgumentException>(() => reports.CreateHistory(property, []));
    }
}
