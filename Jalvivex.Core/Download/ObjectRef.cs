/*
 * Key joins the prefix and the SHA-256 with a slash.
 */
namespace Jalvivex.Core.Download;

/// <summary>Single resource: <c>Prefix/Sha256</c>.</summary>
public sealed record ObjectRef(string Prefix, string Sha256, long Size)
{
    public string Key => $"{Prefix}/{Sha256}";
}
