/*
 * Reads and writes property details, per-inspection rooms, comparison notes and audit events in
 * the application database, opening a new connection for each call. Room rows are seeded from
 * DefaultRooms by EnsureRooms and then updated by SaveRoom, both keyed on inspection and room
 * name. Comparison notes saved by SaveComparison are found again by ComparisonNotes through their
 * set of inspection ids.
 */
namespace ZaltaVex.Services;
using System.Text.Json;
using ZaltaVex.Data;
using ZaltaVex.Models;
public sealed class WorkspaceService
{
 /// <summary>
 /// EnsureRooms inserts these in array order, and Rooms sorts by Id, so rooms seeded in one call
 /// are listed in this order.
 /// </summary>
 public static readonly string[] DefaultRooms={"Entry / Hall","Living Room","Dining Room","Kitchen","Bedroom 1","Bedroom 2","Bedroom 3","Bathroom","Ensuite","Toilet","Laundry","Garage","Balcony","Outside / Yard"};
 /// <summary>
 /// Every property and its inspections are loaded before filtering in memory; an empty search
 /// matches every row, because any string contains "". Results are newest first.
 /// </summary>
 public List<InspectionRow> Inspections(string search=""){var i=new InspectionService();var p=new PropertyService();return p.GetAll("").SelectMany(pr=>i.GetForProperty(pr.Id).Select(ins=>new InspectionRow(pr,ins))).Where(r=>$"{r.Address} {r.Suburb} {r.Type} {r.Inspector} {r.Status}".Contains(search,StringComparison.OrdinalIgnoreCase)).OrderByDescending(r=>r.Date).ToList();}
 /// <summary>
 /// A missing property row or a null Details value falls back to "{}", which gives a
 /// PropertyDetails with all defaults.
 /// </summary>
 public PropertyDetails Details(long id){using var c=Database.Open();using var q=c.CreateCommand();q.CommandText="SELECT Details FROM Properties WHERE Id=$id";q.Parameters.AddWithValue("$id",id);return JsonSerializer.Deserialize<PropertyDetails>(q.ExecuteScalar() as string??"{}")??new();}
 /// <summary>
 /// If no property has this id, the update changes nothing and raises no error.
 /// </summary>
 public void SaveDetails(long id,PropertyDetails details){using var c=Database.Open();using var q=c.CreateCommand();q.CommandText="UPDATE Properties SET Details=$d WHERE Id=$id";q.Parameters.AddWithValue("$id",id);q.Parameters.AddWithValue("$d",JsonSerializer.Serialize(details));q.ExecuteNonQuery();}
 /// <summary>
 /// INSERT OR IGNORE skips names that already exist for the inspection, so calling this again
 /// neither duplicates rooms nor overwrites saved edits. All inserts commit together.
 /// </summary>
 public void EnsureRooms(long inspectionId){using var c=Database.Open();using var tx=c.BeginTransaction();foreach(var n in DefaultRooms){using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="INSERT OR IGNORE INTO Rooms(InspectionId,Name) VALUES($i,$n)";q.Parameters.AddWithValue("$i",inspectionId);q.Parameters.AddWithValue("$n",n);q.ExecuteNonQuery();}tx.Commit();}
 public List<Room> Rooms(long inspectionId){using var c=Database.Open();using var q=c.CreateCommand();q.CommandText="SELECT Id,Name,Condition,Cleanliness,Notes FROM Rooms WHERE InspectionId=$i ORDER BY Id";q.Parameters.AddWithValue("$i",inspectionId);using var r=q.ExecuteReader();var rows=new List<Room>();while(r.Read())rows.Add(new(){Id=r.GetInt64(0),InspectionId=inspectionId,Name=r.GetString(1),Condition=r.GetString(2),Cleanliness=r.GetString(3),Notes=r.GetString(4)});return rows;}
 /// <summary>
 /// The row is matched on inspection and name, not on Room.Id, so a room with a changed Name is
 /// inserted as a new row.
 /// </summary>
 public void SaveRoom(Room room){using var c=Database.Open();using var q=c.CreateCommand();q.CommandText="INSERT INTO Rooms(InspectionId,Name,Condition,Cleanliness,Notes) VALUES($i,$n,$c,$cl,$no) ON CONFLICT(InspectionId,Name) DO UPDATE SET Condition=$c,Cleanliness=$cl,Notes=$no";q.Parameters.AddWithValue("$i",room.InspectionId);q.Parameters.AddWithValue("$n",room.Name);q.Parameters.AddWithValue("$c",room.Condition);q.Parameters.AddWithValue("$cl",room.Cleanliness);q.Parameters.AddWithValue("$no",room.Notes);q.ExecuteNonQuery();}
 /// <summary>
 /// The ids are stored as a JSON array in the order given, and the title is built as "room — item".
 /// </summary>
 public void SaveComparison(long propertyId,IEnumerable<long> ids,string room,string item,string notes){using var c=Database.Open();using var q=c.CreateCommand();q.CommandText="INSERT INTO ComparisonSessions(PropertyId,Title,InspectionIds,RoomName,Item,Notes,CreatedUtc) VALUES($p,$t,$i,$r,$it,$n,$d)";q.Parameters.AddWithValue("$p",propertyId);q.Parameters.AddWithValue("$t",room+" — "+item);q.Parameters.AddWithValue("$i",JsonSerializer.Serialize(ids));q.Parameters.AddWithValue("$r",room);q.Parameters.AddWithValue("$it",item);q.Parameters.AddWithValue("$n",notes);q.Parameters.AddWithValue("$d",DateTime.UtcNow.ToString("O"));q.ExecuteNonQuery();}
 /// <summary>
 /// Stored and requested id lists are both sorted before comparing, so [3,1] matches a saved [1,3].
 /// Rows are read newest first and only the first note per "room &gt; item" key is kept. With a
 /// room given the bare note text is returned; otherwise each note is prefixed by its key. Notes
 /// are joined by a blank line, giving "" when none match.
 /// </summary>
 public string ComparisonNotes(long propertyId,IEnumerable<long> inspectionIds,string? room=null,string? item=null){var wanted=inspectionIds.Order().ToArray();using var c=Database.Open();using var q=c.CreateCommand();q.CommandText="SELECT InspectionIds,RoomName,Item,Notes FROM ComparisonSessions WHERE PropertyId=$p ORDER BY Id DESC";q.Parameters.AddWithValue("$p",propertyId);using var r=q.ExecuteReader();var notes=new List<string>();var seen=new HashSet<string>();while(r.Read()){var ids=(JsonSerializer.Deserialize<long[]>(r.GetString(0))??Array.Empty<long>()).Order();if(!ids.SequenceEqual(wanted))continue;if(room!=null&&r.GetString(1)!=room)continue;if(item!=null&&r.GetString(2)!=item)continue;var key=r.GetString(1)+" > "+r.GetString(2);if(seen.Add(key))notes.Add(room!=null?r.GetString(3):key+Environment.NewLine+r.GetString(3));}return string.Join(Environment.NewLine+Environment.NewLine,notes);}
 /// <summary>
 /// The entity id is stored as text, and it is 0 when the caller passes none.
 /// </summary>
 public static void Audit(string action,long id=0){using var c=Database.Open();using var q=c.CreateCommand();q.CommandText="INSERT INTO AuditEvents(Action,EntityId,CreatedUtc) VALUES($a,$i,$d)";q.Parameters.AddWithValue("$a",action);q.Parameters.AddWithValue("$i",id.ToString());q.Parameters.AddWithValue("$d",DateTime.UtcNow.ToString("O"));q.ExecuteNonQuery();}
}
