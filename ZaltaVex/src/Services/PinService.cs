using System.Security.Cryptography;
using ZaltaVex.Data;

namespace ZaltaVex.Services;

/// <summary>
/// PINs and recovery keys are salted and hashed locally (PBKDF2-SHA256) and never sent anywhere.
/// A stored hash reads "iterations.salt.hash", salt and hash in hex.
/// </summary>
public static class PinService
{
    const int Iterations = 100_000;

    public static string Hash(string secret)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return $"{Iterations}.{Convert.ToHexString(salt)}.{Convert.ToHexString(Derive(secret, salt, Iterations))}";
    }

    /// <summary>An empty or malformed stored value never verifies.</summary>
    public static bool Verify(string secret, string stored)
    {
        var parts = stored.Split('.');
        if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations) || iterations < 1) return false;
        try
        {
            var expected = Convert.FromHexString(parts[2]);
            return CryptographicOperations.FixedTimeEquals(Derive(secret, Convert.FromHexString(parts[1]), iterations), expected);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>Signs in against the stored PIN hash.</summary>
    public static bool Login(string pin) => Verify(pin, Database.GetSetting("PinHash", ""));

    static byte[] Derive(string secret, byte[] salt, int iterations)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(secret, salt, iterations, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(32);
    }
}
