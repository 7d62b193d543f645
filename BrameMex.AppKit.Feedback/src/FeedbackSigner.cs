namespace BrameMex.AppKit.Feedback;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Every call to the server is signed with this computer's secret. The
/// signature covers the method, the path, a timestamp and a hash of the body.
/// </summary>
public static class FeedbackSigner
{
    public const string ClientHeader = "X-BrameMex-Client";
    public const string TimestampHeader = "X-BrameMex-Timestamp";
    public const string SignatureHeader = "X-BrameMex-Signature";

    public static string BodyHash(ReadOnlySpan<byte> body)
        => Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();

    /// <summary>
    /// Each part stands on its own line, so the boundaries are fixed. The method is put in upper
    /// case, so "post" and "POST" sign alike.
    /// </summary>
    public static string Canonical(string method, string path, long timestamp, ReadOnlySpan<byte> body)
        => $"{method.ToUpperInvariant()}\n{path}\n{timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture)}\n{BodyHash(body)}";

    public static string Sign(string clientSecret, string method, string path, long timestamp, ReadOnlySpan<byte> body)
    {
        // The secret is taken as ASCII text; characters outside ASCII become '?' before signing.
        var key = Encoding.ASCII.GetBytes(clientSecret);
        var message = Encoding.UTF8.GetBytes(Canonical(method, path, timestamp, body));
        return Convert.ToHexString(HMACSHA256.HashData(key, message)).ToLowerInvariant();
    }
}
