// Stand-in for the two certificate builders SyncServer calls, CertificateRequest and
// SubjectAlternativeNameBuilder, which do not work under Mono (TypeLoadException, then
// PlatformNotSupportedException). Declared in SyncServer's own namespace so they take the place of
// the System.Security.Cryptography.X509Certificates types there, on Windows too. The certificate is
// written as DER by hand and signed with the key (RSA PKCS#1 v1.5), with only what SyncServer asks
// for: a "CN=" subject, the extensions it adds, and IP and DNS subject alternative names.
using System.Collections.ObjectModel;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZaltaVex.Services;

sealed class CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
{
    public Collection<X509Extension> CertificateExtensions { get; } = [];

    public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256 || padding != RSASignaturePadding.Pkcs1 || !subjectName.StartsWith("CN="))
            throw new NotSupportedException("Only CN= subjects signed with SHA-256 and PKCS#1 are supported.");
        var name = Der.Sequence(Der.Set(Der.Sequence(Der.Oid("2.5.4.3"), Der.Tag(0x0C, Encoding.UTF8.GetBytes(subjectName.Substring(3))))));
        var algorithm = Der.Sequence(Der.Oid("1.2.840.113549.1.1.11"), [0x05, 0x00]);
        var parameters = key.ExportParameters(false);
        var publicKey = Der.Sequence(Der.Sequence(Der.Oid("1.2.840.113549.1.1.1"), [0x05, 0x00]),
            Der.BitString(Der.Sequence(Der.Integer(parameters.Modulus!), Der.Integer(parameters.Exponent!))));
        var serial = RandomNumberGenerator.GetBytes(16);
        var extensions = CertificateExtensions.Select(e => Der.Sequence(Der.Oid(e.Oid!.Value!), e.Critical ? [0x01, 0x01, 0xFF] : [], Der.Tag(0x04, e.RawData)));
        var tbs = Der.Sequence(Der.Tag(0xA0, Der.Integer([2])), Der.Integer(serial), algorithm, name,
            Der.Sequence(Der.Time(notBefore), Der.Time(notAfter)), name, publicKey, Der.Tag(0xA3, Der.Sequence(extensions.ToArray())));
        var signature = key.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = new X509Certificate2(Der.Sequence(tbs, algorithm, Der.BitString(signature)));
        return certificate.CopyWithPrivateKey(key);
    }
}

sealed class SubjectAlternativeNameBuilder
{
    readonly List<byte[]> names = [];

    public void AddDnsName(string dnsName) => names.Add(Der.Tag(0x82, Encoding.ASCII.GetBytes(dnsName)));
    public void AddIpAddress(IPAddress ipAddress) => names.Add(Der.Tag(0x87, ipAddress.GetAddressBytes()));
    public X509Extension Build(bool critical = false) => new(new Oid("2.5.29.17"), Der.Sequence(names.ToArray()), critical);
}

/// <summary>The few DER encodings a certificate needs.</summary>
static class Der
{
    public static byte[] Tag(byte tag, byte[] content)
    {
        var length = new List<byte>();
        for (var n = content.Length; n > 0; n >>= 8) length.Insert(0, (byte)n);
        if (content.Length < 0x80) length = [(byte)content.Length]; else length.Insert(0, (byte)(0x80 | length.Count));
        return [tag, .. length, .. content];
    }

    public static byte[] Sequence(params byte[][] parts) => Tag(0x30, parts.SelectMany(p => p).ToArray());
    public static byte[] Set(params byte[][] parts) => Tag(0x31, parts.SelectMany(p => p).ToArray());
    public static byte[] BitString(byte[] bits) => Tag(0x03, [0x00, .. bits]);

    /// <summary>An unsigned big-endian integer, with a leading zero where the top bit is set.</summary>
    public static byte[] Integer(byte[] value)
    {
        var trimmed = value.SkipWhile((b, i) => b == 0 && i < value.Length - 1).ToArray();
        return Tag(0x02, trimmed[0] >= 0x80 ? [0x00, .. trimmed] : trimmed);
    }

    public static byte[] Oid(string dotted)
    {
        var parts = dotted.Split('.').Select(long.Parse).ToArray();
        var body = new List<byte> { (byte)(parts[0] * 40 + parts[1]) };
        foreach (var part in parts.Skip(2))
        {
            var chunk = new List<byte> { (byte)(part & 0x7F) };
            for (var rest = part >> 7; rest > 0; rest >>= 7) chunk.Insert(0, (byte)(0x80 | (rest & 0x7F)));
            body.AddRange(chunk);
        }
        return Tag(0x06, body.ToArray());
    }

    /// <summary>UTCTime up to 2049, GeneralizedTime after, as RFC 5280 asks.</summary>
    public static byte[] Time(DateTimeOffset when)
    {
        var utc = when.UtcDateTime;
        return utc.Year < 2050 ? Tag(0x17, Encoding.ASCII.GetBytes(utc.ToString("yyMMddHHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture)))
            : Tag(0x18, Encoding.ASCII.GetBytes(utc.ToString("yyyyMMddHHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture)));
    }
}
