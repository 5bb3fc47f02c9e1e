/*
 * Builds property condition reports in two forms: a self-contained HTML file with photos and
 * signatures embedded as base64, and a paged GDI+ print job that can go to a printer or be saved
 * as PDF. Both forms get rooms and comparison notes from WorkspaceService and evidence from
 * InspectionService. Both record the finished file in the Reports table and write an audit entry,
 * but only after the file exists. The print form first flattens everything into a list of
 * heading/text/photo pages; a PrintPage handler then walks that list and splits long text across
 * sheets. ExportPdf sends that document to the Microsoft Print to PDF printer and waits for the
 * file.
 */
using System.Drawing.Printing;
using System.Net;
using System.Text;
using ZaltaVex.Data;
using ZaltaVex.Forms;
using ZaltaVex.Models;

namespace ZaltaVex.Services;

// ---------------- Reports and local PDF printing ----------------
public sealed class ReportService
{
    /// <summary>
    /// The caller's evidence list is used for both the issue summary and the item list, instead of
    /// loading evidence from the database.
    /// </summary>
    public string CreateHtml(Property p, Inspection i, List<EvidenceItem> evidence)
        => Write(p, new[] { i }, "", evidence);

    /// <summary>
    /// Inspections are sorted oldest first, and null evidence makes Write load each inspection's
    /// own evidence.
    /// </summary>
    public string CreateHistory(Property p, IEnumerable<Inspection> inspections, string notes = "")
        => Write(p, inspections.OrderBy(i => i.InspectionDate).ToList(), notes, null);

    /// <summary>
    /// When supplied is non-null it is used for every inspection in the list, so it only makes
    /// sense with a single inspection.
    /// </summary>
    private string Write(Property p, IReadOnlyList<Inspection> inspections, string notes, List<EvidenceItem>? supplied)
    {
        // An empty list throws before any file or database row is created.
        if (inspections.Count == 0)
            throw new ArgumentException("Choose at least one inspection.");

        var folder = Database.ReportsRoot;
        // The name combines the property id, the local time to the second and six hex characters
        // of a new GUID, so two reports made in the same second still get different files.
        var path = Path.Combine(folder, $"ZaltaVex_{p.Id}_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}.html");
        // Only blank notes are replaced with generated ones; if those are also empty, the
        // observations section is left out.
        if (string.IsNullOrWhiteSpace(notes))
            notes = new WorkspaceService().ComparisonNotes(p.Id, inspections.Select(i => i.Id));
        // The cover breaks after itself and every h2 breaks before itself, so each inspection
        // starts on a new printed page.
        var html = new StringBuilder("<!doctype html><html><head><meta charset='utf-8'><title>ZaltaVex Property Condition Report</title><style>body{font:14px 'Segoe UI',Arial;color:#10233e;margin:45px}h1,h2{color:#073b67}.brand{color:#087cf0;font-size:30px;font-weight:bold}.cover{padding:50px 25px;border:1px solid #d1e1ef;border-radius:12px;page-break-after:always}.item{page-break-inside:avoid;border-top:1px solid #d1e1ef;padding:20px 0}img{max-width:100%;max-height:520px}p{white-space:pre-wrap}.hash{font:10px monospace;word-break:break-all}.issue{background:#fde8e8;color:#b42318;border-radius:6px;padding:2px 8px;font-size:11px}.sig{display:inline-block;margin:8px 24px 8px 0}.sig img{max-height:90px;border-bottom:1px solid #10233e}footer{color:#66788b;font-size:11px}h2{page-break-before:always}@media print{body{margin:15mm}}</style></head><body>");
        // Every stored value passes through E, so text from the database is HTML-encoded before it
        // is inserted.
        html.Append($"<div class='cover'><div class='brand'>⌂ ZaltaVex</div><h1>Property Condition Report</h1><h2>{E(p.Address)}</h2><p>{E(p.Suburb)} {E(p.State)} {E(p.Postcode)}</p><p>{string.Join("<br>", inspections.Select(i => $"{E(i.Type)} · {i.InspectionDate:dd MMM yyyy}"))}</p><p>Capture • Compare • Report • Protect</p><p>Generated {DateTime.Now:dd MMM yyyy HH:mm}</p></div>");
        if (notes.Length > 0)
            html.Append($"<h2>Comparison observations</h2><p>{E(notes)}</p>");
        var inspectionService = new InspectionService();
        foreach (var i in inspections)
        {
            html.Append($"<h2>{E(i.Type)} Inspection · {i.InspectionDate:dd MMM yyyy}</h2><p>Inspector: {E(i.Inspector)}{(i.TenantName.Length > 0 ? "<br>Tenant: " + E(i.TenantName) : "")}<br>Status: {E(i.Status)}</p><p>{E(i.GeneralNotes)}</p>");
            // The issue summary appears before the room sections.
            html.Append(IssueSummaryHtml(supplied ?? inspectionService.GetEvidence(i.Id)));
            // A room is skipped only when it is still "Not Inspected" and has no notes.
            foreach (var room in new WorkspaceService().Rooms(i.Id))
                if (room.Condition != "Not Inspected" || room.Notes.Length > 0)
                    html.Append($"<h3>{E(room.Name)}</h3><p>Condition: {E(room.Condition)} · Cleanliness: {E(room.Cleanliness)}</p><p>{E(room.Notes)}</p>");
            foreach (var e in supplied ?? inspectionService.GetEvidence(i.Id))
            {
                html.Append($"<div class='item'><h3>{E(e.Area)} > {E(e.Item)}{(e.IsIssue ? " <span class='issue'>ISSUE</span>" : "")}</h3><p>Condition: {E(e.Condition)}</p><p>{E(e.Notes)}</p>");
                // Missing files and extensions not in the list below are left without an image;
                // the item's text is still written.
                if (File.Exists(e.FilePath))
                {
                    var ext = Path.GetExtension(e.FilePath).ToLowerInvariant();
                    var mime = ext switch { ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".bmp" => "image/bmp", ".gif" => "image/gif", _ => "" };
                    if (mime.Length > 0)
                        html.Append($"<img src='data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(e.FilePath))}' alt='{E(e.Item)}'>");
                }
                // Any source other than "Phone" (matched case-insensitively) is labelled Imported.
                html.Append($"<p>{E(e.OriginalFileName)}<br>{(e.Source.Equals("Phone", StringComparison.OrdinalIgnoreCase) ? "Taken with the ZaltaVex Inspect phone app" : "Imported")} {e.CreatedUtc.ToLocalTime():dd MMM yyyy HH:mm}. Capture time is not verified.</p><p class='hash'>SHA-256: {E(e.Sha256)}</p></div>");
            }
            html.Append(SignaturesHtml(i));
        }
        html.Append("<footer>Generated using ZaltaVex. Hashes help detect changes to file bytes; they do not prove capture time or legal authenticity. This report records observations and does not determine legal responsibility.</footer></body></html>");
        // The HTML is written before the database insert, so a failed insert leaves an unrecorded
        // file on disk.
        File.WriteAllText(path, html.ToString());
        using var n = Database.Open();
        using var c = n.CreateCommand();
        c.CommandText = "INSERT INTO Reports(PropertyId,InspectionId,ReportType,FilePath,CreatedUtc) VALUES($p,$i,$t,$f,$d)";
        c.Parameters.AddWithValue("$p", p.Id);
        // A multi-inspection history has no single inspection id, so the column gets NULL.
        c.Parameters.AddWithValue("$i", inspections.Count == 1 ? inspections[0].Id : DBNull.Value);
        c.Parameters.AddWithValue("$t", inspections.Count == 1 ? "Inspection" : "Multi-date history");
        c.Parameters.AddWithValue("$f", path);
        // The timestamp is stored as round-trip ISO 8601 UTC text.
        c.Parameters.AddWithValue("$d", DateTime.UtcNow.ToString("O"));
        c.ExecuteNonQuery();
        WorkspaceService.Audit("Report generated", p.Id);
        return path;
    }

    // ---------------- Native printing and Print to PDF ----------------
    public PrintDocument PrintDocument(Property property, IReadOnlyList<Inspection> inspections, bool includePhotos = true, bool includeHashes = true)
    {
        // Native GDI+ printing: Windows handles printers, fonts and PDFs.
        var pages = new List<(string Heading,string Text,string? Photo)>();
        // The cover is always page 0, so pages is never empty when BeginPrint reads pages[0].
        pages.Add(("Property Condition Report", $"{property.Address}\n{property.Suburb} {property.State} {property.Postcode}\n\n{string.Join("\n",inspections.Select(i=>$"{i.Type} · {i.InspectionDate:dd MMM yyyy}"))}\n\nCapture • Compare • Report • Protect", new WorkspaceService().Details(property.Id).CoverPhotoPath));
        var notes = new WorkspaceService().ComparisonNotes(property.Id, inspections.Select(i => i.Id));
        // An empty photo string means the page has no image.
        if (notes.Length > 0)
            pages.Add(("Comparison observations", notes, ""));
        foreach (var i in inspections)
        {
            // Signatures are only reported as present or absent here; the images are not drawn.
            pages.Add(($"{i.Type} · {i.InspectionDate:dd MMM yyyy}", $"Inspector: {i.Inspector}{(i.TenantName.Length>0?"\nTenant: "+i.TenantName:"")}\nStatus: {i.Status}\nSigned: inspector {(i.InspectorSignature.Length>0?"yes":"no")}, tenant {(i.TenantSignature.Length>0?"yes":"no")}{(i.SealCode.Length>0?"\nSeal code: "+i.SealCode:"")}\n\n{i.GeneralNotes}",""));
            foreach (var room in new WorkspaceService().Rooms(i.Id))
                if(room.Condition!="Not Inspected"||room.Notes.Length>0) pages.Add((room.Name,$"Condition: {room.Condition}\nCleanliness: {room.Cleanliness}\n\n{room.Notes}",""));
            // Turning off includePhotos blanks the photo path, and turning off includeHashes drops
            // the SHA-256 line.
            foreach (var e in new InspectionService().GetEvidence(i.Id)) pages.Add((e.Area+" > "+e.Item+(e.IsIssue?"  [ISSUE]":""),$"{i.InspectionDate:dd MMM yyyy} · {i.Type}\nCondition: {e.Condition}\n{e.Notes}\n\n{e.OriginalFileName}\nImported {e.CreatedUtc.ToLocalTime():dd MMM yyyy HH:mm}. EXIF capture: {(e.CapturedAt.Length>0?e.CapturedAt:"unavailable")} (unverified).\nTags: {e.Tags}"+(includeHashes?"\nSHA-256: "+e.Sha256:""),includePhotos?e.FilePath:""));
        }
        // Sizes are in hundredths of an inch: 827 x 1169 is A4 (8.27 x 11.69 in), and each margin
        // is 0.55 in.
        var doc = new PrintDocument { DocumentName = "ZaltaVex — " + property.Address, DefaultPageSettings = { Margins = new Margins(55,55,55,55), PaperSize = new PaperSize("A4",827,1169) } };
        // These locals are captured by both handlers and carry progress between PrintPage calls.
        // BeginPrint resets them so the same document can be printed again from the start.
        int index=0,pageNumber=0; string remaining="";bool continuation=false;
        doc.BeginPrint += (_,_) => { index=0;pageNumber=0;remaining=pages[0].Text;continuation=false; };
        doc.PrintPage += (_, e) =>
        {
            // pageNumber is incremented first, so the footer shows 1-based page numbers.
            if(e.Graphics is null)return;int current=pageNumber++;
            var g=e.Graphics;var bounds=e.MarginBounds;
            using var heading=new Font("Segoe UI",22,FontStyle.Bold);using var section=new Font("Segoe UI",15,FontStyle.Bold);using var body=new Font("Segoe UI",10);using var small=new Font("Segoe UI",8);using var blue=new SolidBrush(Color.FromArgb(7,59,103));using var gray=new SolidBrush(Color.SlateGray);
            g.DrawString("ZaltaVex",heading,blue,bounds.X,bounds.Y);g.DrawString(pages[index].Heading+(continuation?" (continued)":""),section,blue,new RectangleF(bounds.X,bounds.Y+48,bounds.Width,60));
            // 115 leaves room for the brand line and page heading; 170 also reserves space for the
            // footer.
            var top=bounds.Y+115;var availableHeight=bounds.Height-170;
            // A photo is drawn only on the first sheet of a page, never on its continuation
            // sheets.
            using var image=continuation?null:Ui.LoadPhoto(pages[index].Photo);
            // The image gets a band of min(380, half the text area) and is scaled to fit both
            // width and band while keeping its aspect ratio. With default margins the area is 717
            // x 889, so the band is min(380, 444) = 380. A 4000x3000 photo then scales by
            // min(0.179, 0.127) = 0.127, giving 506x380.
            if(image is not null) {var imageHeight=Math.Min(380,availableHeight/2);var scale=Math.Min(bounds.Width/(float)image.Width,imageHeight/(float)image.Height);g.DrawImage(image,bounds.X,top,image.Width*scale,image.Height*scale);top+=imageHeight+20;availableHeight-= imageHeight+20;}
            using var format=new StringFormat{Trimming=StringTrimming.None,FormatFlags=StringFormatFlags.LineLimit};
            // With LineLimit, fitted counts only the characters on whole lines that fit. Forcing
            // at least one character ensures every sheet consumes some text, so printing cannot
            // loop forever.
            g.MeasureString(remaining,body,new SizeF(bounds.Width,availableHeight),format,out var fitted,out int _);if(fitted==0&&remaining.Length>0)fitted=1;
            g.DrawString(remaining[..fitted],body,Brushes.Black,new RectangleF(bounds.X,top,bounds.Width,availableHeight),format);
            remaining=remaining[fitted..];
            g.DrawString($"Generated using ZaltaVex · {DateTime.Now:dd MMM yyyy} · Page {pageNumber}\nRecords observations; does not determine legal responsibility.",small,gray,new RectangleF(bounds.X,bounds.Bottom-30,bounds.Width,40));
            // Leftover text keeps the same page index and prints it on the next sheet marked
            // "(continued)".
            if(remaining.Length>0){continuation=true;e.HasMorePages=true;return;}
            // After the last page's text is used up, HasMorePages becomes false and the job ends.
            index++;continuation=false;e.HasMorePages=index<pages.Count;if(e.HasMorePages)remaining=pages[index].Text;
        };
        return doc;
    }

    public string ExportPdf(Property property, IReadOnlyList<Inspection> inspections, string destination, bool includePhotos = true, bool includeHashes = true)
    {
        // The printer is looked up by its exact installed name.
        if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains("Microsoft Print to PDF"))
            throw new InvalidOperationException("Microsoft Print to PDF is not available.");
        using var document = PrintDocument(property, inspections, includePhotos, includeHashes);
        document.PrinterSettings.PrinterName = "Microsoft Print to PDF";
        document.PrinterSettings.PrintToFile = true;
        document.PrinterSettings.PrintFileName = Path.GetFullPath(destination);
        // StandardPrintController prints without showing the usual progress dialog.
        document.PrintController = new StandardPrintController();
        document.Print();
        // Print can return before the spooler has written the file, so this polls every 100 ms for
        // up to 15 seconds.
        var limit=DateTime.UtcNow.AddSeconds(15);
        while(!File.Exists(destination)&&DateTime.UtcNow<limit)Thread.Sleep(100);
        if(!File.Exists(destination))throw new IOException("Windows did not finish saving the PDF.");
        // The row uses the fixed type 'PDF' and the full path, and is written only after the file
        // is found.
        using var c=Database.Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO Reports(PropertyId,InspectionId,ReportType,FilePath,CreatedUtc) VALUES($p,$i,'PDF',$f,$d)";cmd.Parameters.AddWithValue("$p",property.Id);cmd.Parameters.AddWithValue("$i",inspections.Count==1?inspections[0].Id:DBNull.Value);cmd.Parameters.AddWithValue("$f",Path.GetFullPath(destination));cmd.Parameters.AddWithValue("$d",DateTime.UtcNow.ToString("O"));cmd.ExecuteNonQuery();WorkspaceService.Audit("PDF generated",property.Id);
        return destination;
    }

    private static string IssueSummaryHtml(IEnumerable<EvidenceItem> evidence)
    {
        // With no flagged issues, nothing is emitted, not even the heading.
        var issues=evidence.Where(e=>e.IsIssue).ToList();if(issues.Count==0)return "";
        var rows=string.Concat(issues.Select(e=>$"<li><b>{E(e.Area)}</b> &gt; {E(e.Item)}{(e.Notes.Length>0?" — "+E(e.Notes):"")}</li>"));
        return $"<h3>Issues flagged ({issues.Count})</h3><ul>{rows}</ul>";
    }

    private static string SignaturesHtml(Inspection i)
    {
        // Returns an empty string when there is no signature path, so the caller can concatenate
        // blocks without checks.
        string Block(string label,string name,string relative)
        {
            if(relative.Length==0)return "";
            var path=Path.GetFullPath(Path.Combine(Database.EvidenceRoot,relative));
            // The path must stay under the evidence root after full resolution, so a relative path
            // with ".." that leaves that folder, or a missing file, gives no block.
            if(!path.StartsWith(Path.GetFullPath(Database.EvidenceRoot)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!File.Exists(path))return "";
            return $"<div class='sig'><img src='data:image/png;base64,{Convert.ToBase64String(File.ReadAllBytes(path))}' alt='{E(label)} signature'><br>{E(label)}{(name.Length>0?": "+E(name):"")}</div>";
        }
        var block=Block("Inspector",i.Inspector,i.InspectorSignature)+Block("Tenant",i.TenantName,i.TenantSignature);
        var seal=i.SealCode.Length>0?"<p class='hash'>Seal code: "+E(i.SealCode)+"</p>":"";
        // The Signatures heading appears only if at least one signature or a seal code exists.
        return block.Length+seal.Length==0?"":"<h3>Signatures</h3>"+block+seal;
    }

    /// <summary>
    /// Null is encoded as an empty string.
    /// </summary>
    private static string E(string? value) => WebUtility.HtmlEncode(value ?? "");
}
