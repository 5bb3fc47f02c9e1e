using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace ZaltaVex.Services;

/// <summary>The build the user is running.</summary>
public static class Publisher
{
    public static string Version { get; } = typeof(Publisher).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}

/// <summary>Identifies this computer to the licensing service without sending anything personal.</summary>
public static class MachineIdentity
{
    public static string Name => Environment.MachineName;

    /// <summary>A stable fingerprint of the computer and Windows account, not the names themselves.</summary>
    public static string Id { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName))).ToLowerInvariant();
}

/// <summary>The publisher's pages and support address from <see cref="AppConfiguration"/>.</summary>
public static class PublisherLinks
{
    public static void Buy() => Open(AppConfiguration.Load().PurchaseUrl);
    public static void FindKey() => Open(AppConfiguration.Load().FindLicenceUrl);
    public static void EmailSupport(string subject) => Open($"mailto:{AppConfiguration.Load().SupportEmail}?subject={Uri.EscapeDataString(subject)}");

    /// <summary>Opens an address in the default browser or mail program.</summary>
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            AppLog.Error("Open link", ex);
            MessageBox.Show("ZaltaVex couldn't open " + url + ". Copy the address into your browser instead.", "ZaltaVex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>A text link that runs <paramref name="click"/>.</summary>
    public static LinkLabel Link(string text, Action click, Color? colour = null)
    {
        var link = new LinkLabel { Text = text, AutoSize = true, LinkColor = colour ?? Forms.Ui.Blue, ActiveLinkColor = Forms.Ui.BlueHover, LinkBehavior = LinkBehavior.HoverUnderline, UseMnemonic = false };
        link.LinkClicked += (_, _) => click();
        return link;
    }
}
