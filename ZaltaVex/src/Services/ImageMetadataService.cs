/*
 * Reads image dimensions, file size and an embedded capture date with System.Drawing, falling back
 * to empty or size-only text when the file cannot be decoded.
 */
namespace ZaltaVex.Services;
public static class ImageMetadataService
{
 /// <summary>
 /// Returns the ASCII value of property item 0x9003 without trailing nulls, or empty when it is
 /// absent or unreadable.
 /// </summary>
 public static string CaptureDate(string path)
 {
  try { using var image=System.Drawing.Image.FromFile(path); var it=image.PropertyItems.FirstOrDefault(p=>p.Id==0x9003); return it?.Value is null?"":System.Text.Encoding.ASCII.GetString(it.Value).TrimEnd('\0'); }
  catch(Exception ex) when(ex is ArgumentException or OutOfMemoryException or IOException or System.Runtime.InteropServices.ExternalException){ return ""; }
 }
 public static string Describe(string path)
 {
  if(!File.Exists(path))return "No file"; var info=new FileInfo(path);
  // Size is bytes over 1024², e.g. 2,621,440 bytes gives 2.50 MB.
  try { using var image=System.Drawing.Image.FromFile(path); var date=CaptureDate(path); return $"{image.Width} × {image.Height}px · {(info.Length/1024d/1024d):0.00} MB · EXIF capture date: {(date.Length>0?date:"unavailable")} (unverified)"; }
  catch(Exception ex) when(ex is ArgumentException or OutOfMemoryException or IOException or System.Runtime.InteropServices.ExternalException){ return $"{(info.Length/1024d/1024d):0.00} MB"; }
 }
}
