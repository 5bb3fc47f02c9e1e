namespace ZaltaVex;

/// <summary>The start-up settings the .NET 6+ WinForms generator writes, in their .NET Framework form.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
