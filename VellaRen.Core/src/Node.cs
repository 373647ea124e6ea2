/*
 * Holds one node's endpoint, origin and raw text; it counts as supported only while
 * UnsupportedReason is null.
 */
using System.Security.Cryptography;
using System.Text;

namespace VellaRen.Core;

public sealed record Node(
    string Id, string Name, string Protocol, string Host, int Port,
    string Source, string Raw, string? UnsupportedReason = null, string? ConnectAddress = null)
{
    public bool Supported => UnsupportedReason is null;

    /// <summary>
    /// Gives 64 lowercase hex characters of SHA-256 over the UTF-8 bytes.
    /// </summary>
    public static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
