/*
 * Three exception types, each carrying only a message, for download integrity, truncation and
 * transport failures.
 */
namespace Jalvivex.Core.Download;

public sealed class IntegrityException(string message) : Exception(message);
public sealed class TruncatedTransferException(string message) : Exception(message);
public sealed class InsecureTransportException(string message) : Exception(message);
