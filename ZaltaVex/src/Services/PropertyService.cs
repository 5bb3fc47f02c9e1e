using Microsoft.Data.Sqlite;
using ZaltaVex.Data;
using ZaltaVex.Models;
using static ZaltaVex.Services.InspectionService;

namespace ZaltaVex.Services;

public sealed class PropertyService
{
    /// <summary>
    /// Searches address, suburb and nickname, ignoring case; an empty search returns every property.
    /// </summary>
    public List<Property> GetAll(string search = "")
    {
        using var c = Database.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id,Address,Suburb,State,Postcode,Nickname,OwnerName,AgentName FROM Properties WHERE $s='' OR instr(lower(Address),$s)>0 OR instr(lower(Suburb),$s)>0 OR instr(lower(Nickname),$s)>0 ORDER BY Address COLLATE NOCASE,Id";
        cmd.Parameters.AddWithValue("$s", search.Trim().ToLowerInvariant());
        using var r = cmd.ExecuteReader(); var list = new List<Property>();
        while (r.Read()) list.Add(new Property { Id = r.GetInt64(0), Address = r.GetString(1), Suburb = Txt(r, 2), State = Txt(r, 3), Postcode = Txt(r, 4), Nickname = Txt(r, 5), OwnerName = Txt(r, 6), AgentName = Txt(r, 7) });
        return list;
    }

    public long Add(Property p)
    {
        using var c = Database.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO Properties(Address,Suburb,State,Postcode,Nickname,OwnerName,AgentName,CreatedUtc) VALUES($a,$s,$st,$p,$n,$o,$ag,$u);SELECT last_insert_rowid();";
        Bind(cmd, p); cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("O"));
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    public void Update(Property p)
    {
        using var c = Database.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Properties SET Address=$a,Suburb=$s,State=$st,Postcode=$p,Nickname=$n,OwnerName=$o,AgentName=$ag WHERE Id=$id";
        Bind(cmd, p); cmd.Parameters.AddWithValue("$id", p.Id); cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The foreign keys cascade, so the property's inspections, rooms and evidence rows go with it;
    /// the managed photo copies under its evidence folder are removed too.
    /// </summary>
    public void Delete(long id)
    {
        using (var c = Database.Open()) using (var cmd = c.CreateCommand()) { cmd.CommandText = "DELETE FROM Properties WHERE Id=$id"; cmd.Parameters.AddWithValue("$id", id); cmd.ExecuteNonQuery(); }
        var folder = Path.Combine(Database.EvidenceRoot, id.ToString());
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        WorkspaceService.Audit("Property deleted", id);
    }

    static void Bind(SqliteCommand cmd, Property p)
    {
        cmd.Parameters.AddWithValue("$a", p.Address); cmd.Parameters.AddWithValue("$s", p.Suburb); cmd.Parameters.AddWithValue("$st", p.State); cmd.Parameters.AddWithValue("$p", p.Postcode);
        cmd.Parameters.AddWithValue("$n", p.Nickname); cmd.Parameters.AddWithValue("$o", p.OwnerName); cmd.Parameters.AddWithValue("$ag", p.AgentName);
    }
}
