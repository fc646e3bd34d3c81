/*
 * The update UpdateTrust.Verify returns: version, code, installer URL, hash and size.
 */
namespace SelbeTo.Updates;

public sealed record VerifiedUpdate(string Version, int VersionCode, Uri Url, string Hash, long Bytes);
