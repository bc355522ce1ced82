using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Brarevex.Launcher;

public sealed record PendingRelease(int Sequence, string Hash);

/// <summary>
/// The last verified envelope, kept as its exact bytes, and the sequence and hash recorded for it
/// in a second file; Releases.Select uses the envelope offline only when both agree.
/// </summary>
public sealed class BootState
{
    public byte[]? LastKnown { get; set; }
    public PendingRelease? Pending { get; set; }

    public static BootState Read(string root)
    {
        var lastKnown = SafeFiles.Within(root, "last-known.json");
        var pending = SafeFiles.Within(root, "pending.json");
        return new()
        {
            LastKnown = File.Exists(lastKnown) ? File.ReadAllBytes(lastKnown) : null,
            Pending = File.Exists(pending) ? JsonSerializer.Deserialize<PendingRelease>(File.ReadAllText(pending), ClientManifest.Json) : null
        };
    }

    public void Save(string root)
    {
        // A verified envelope is valid UTF-8 JSON, so the text round trip keeps its bytes.
        if (LastKnown is not null) SafeFiles.WriteNewOrReplace(SafeFiles.Within(root, "last-known.json"), Encoding.UTF8.GetString(LastKnown));
        if (Pending is not null) SafeFiles.WriteNewOrReplace(SafeFiles.Within(root, "pending.json"), JsonSerializer.Serialize(Pending, ClientManifest.Json));
    }
}

public static class Sha256
{
    public static string Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
}
