/*
 * Plain data classes for properties, inspections, evidence items, rooms and extra property
 * details, each with defaults so a new instance is usable before any field is set. InspectionRow
 * pairs one property with one of its inspections and exposes the columns that
 * WorkspaceService.Inspections searches and sorts on.
 */
namespace ZaltaVex.Models;
/// <summary>
/// With a blank or whitespace Nickname the text is the full address, e.g. "1 Main St, Eastside QLD
/// 4000"; otherwise it is "Nickname — Address, Suburb", without state and postcode.
/// </summary>
public sealed class Property{public long Id{get;set;}public string Address{get;set;}="";public string Suburb{get;set;}="";public string State{get;set;}="QLD";public string Postcode{get;set;}="";public string Nickname{get;set;}="";public string OwnerName{get;set;}="";public string AgentName{get;set;}="";
 public override string ToString()=>string.IsNullOrWhiteSpace(Nickname)?$"{Address}, {Suburb} {State} {Postcode}":$"{Nickname} — {Address}, {Suburb}";}
/// <summary>
/// A new inspection starts as an "Entry" inspection in "Draft" status, dated at midnight on the day
/// the object is created.
/// </summary>
public sealed class Inspection{public long Id{get;set;}public long PropertyId{get;set;}public string Type{get;set;}="Entry";public DateTime InspectionDate{get;set;}=DateTime.Today;public string Status{get;set;}="Draft";public string Inspector{get;set;}="";public string TenantName{get;set;}="";public string InspectorSignature{get;set;}="";public string TenantSignature{get;set;}="";public string SealCode{get;set;}="";public string GeneralNotes{get;set;}="";
 public override string ToString()=>$"{Type} • {InspectionDate:dd MMM yyyy} • {Status}";}
public sealed class EvidenceItem{public long Id{get;set;}public long InspectionId{get;set;}public string Area{get;set;}="";public string Item{get;set;}="";public string Condition{get;set;}="Good";public string FilePath{get;set;}="";public string Notes{get;set;}="";public string Sha256{get;set;}="";public string OriginalFileName{get;set;}="";public string Source{get;set;}="";public string CapturedAt{get;set;}="";public string Tags{get;set;}="";public long FileSize{get;set;}public bool IsIssue{get;set;}public DateTime CreatedUtc{get;set;}public override string ToString()=>$"{Area} — {Item} — {Condition}";}
/// <summary>
/// WorkspaceService stores this as JSON in the Details column of Properties, so any key missing
/// from the stored JSON keeps the default set here.
/// </summary>
public sealed class PropertyDetails{public string Address2{get;set;}="";public string PropertyType{get;set;}="House";public int Bedrooms{get;set;}public int Bathrooms{get;set;}public int CarSpaces{get;set;}public string Notes{get;set;}="";public string CoverPhotoPath{get;set;}="";public bool IsArchived{get;set;}}
/// <summary>
/// Condition and Cleanliness both begin as "Not Inspected" until a value is saved.
/// </summary>
public sealed class Room{public long Id{get;set;}public long InspectionId{get;set;}public string Name{get;set;}="";public string Condition{get;set;}="Not Inspected";public string Cleanliness{get;set;}="Not Inspected";public string Notes{get;set;}="";public override string ToString()=>Name;}
/// <summary>
/// Read-only pass-through properties; the record only holds references to the two objects it was
/// built from.
/// </summary>
public sealed record InspectionRow(Property Property,Inspection Inspection){public string Address=>Property.Address;public string Suburb=>Property.Suburb;public string Type=>Inspection.Type;public DateTime Date=>Inspection.InspectionDate;public string Status=>Inspection.Status;public string Inspector=>Inspection.Inspector;}
