/*
 * Holds a download's totals and done counters, and derives percent, the average rate since
 * construction and the remaining time from the done bytes, which it reads with Interlocked.
 */
namespace Jalvivex.Core.Download;

/// <summary>Resource download progress.</summary>
public sealed class DownloadProgress
{
    private readonly DateTime _started = DateTime.UtcNow;
    public long TotalBytes { get; init; }
    public int TotalObjects { get; init; }
    public long DoneBytes;   // Interlocked
    public int DoneObjects;

    /// <summary>
    /// When TotalBytes is zero, this reads as 100 percent rather than dividing by zero.
    /// </summary>
    public double Percent => TotalBytes == 0 ? 100 : 100.0 * Interlocked.Read(ref DoneBytes) / TotalBytes;
    public double BytesPerSecond => (DateTime.UtcNow - _started).TotalSeconds is var s && s > 0.05
        ? Interlocked.Read(ref DoneBytes) / s : 0;
    /// <summary>
    /// Null during the first 0.05 seconds and whenever the rate is still zero.
    /// </summary>
    public TimeSpan? Eta => BytesPerSecond is > 0 and var b
        ? TimeSpan.FromSeconds(Math.Max(0, (TotalBytes - Interlocked.Read(ref DoneBytes)) / b)) : null;
}
