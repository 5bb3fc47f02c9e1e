namespace ZaltaVex.Properties;

/// <summary>
/// Looks up display text by key. ZaltaVex ships in English only, so every key reads as the English
/// text given with it.
/// </summary>
public static class Localization
{
    public static string L(string key, string english) => english;
}
