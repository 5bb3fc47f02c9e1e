/*
 * Shared fixtures for the test assembly. A module initializer points the data root at a fresh
 * temporary folder before any test runs, Photo writes real PNG files outside that root, and Scalar
 * runs raw parameterised SQL. Parallel runs are disabled because every test shares this single
 * database and its settings.
 */
using System.Runtime.CompilerServices;
using System.Drawing.Imaging;
using ZaltaVex.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZaltaVex.Tests;

/// <summary>One data root for the whole run, set before Database is first touched.</summary>
static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ZaltaVexTests_" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Start()
    {
        // The variable is set before Initialize, so the database and its folders are created under
        // Root.
        Environment.SetEnvironmentVariable("ZALTAVEX_DATA_ROOT", Root);
        Database.Initialize();
    }

    /// <summary>A small real photo on disk, outside the data root.</summary>
    public static string Photo(Color colour, string name = "photo.png")
    {
        // Each photo gets its own folder, so the same file name can be used again without
        // overwriting.
        var folder = Path.Combine(Path.GetTempPath(), "ZaltaVexTestPhotos_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        using var bitmap = new Bitmap(40, 30);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(colour);
        bitmap.Save(path, ImageFormat.Png);
        return path;
    }

    /// <summary>
    /// Returns the first column of the first row. For statements that return no rows, such as
    /// UPDATE, ExecuteScalar gives null.
    /// </summary>
    public static object? Scalar(string sql, params (string Name, object Value)[] args)
    {
        using var c = Database.Open(); using var q = c.CreateCommand(); q.CommandText = sql;
        foreach (var (name, value) in args) q.Parameters.AddWithValue(name, value);
        return q.ExecuteScalar();
    }
}
