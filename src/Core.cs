/*
 * Loads, validates and saves launcher settings kept as JSON under a root folder, and checks
 * download artifact descriptors. Settings records are immutable: each change is saved as a copy,
 * and callers must keep the returned instance.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brarevex.Launcher;

public sealed record LauncherSettings(string Nickname = "", int MemoryMiB = 4096, bool AcceptedEula = false)
{
    public static LauncherSettings Load(string root)
    {
        var file = SafeFiles.Within(root, "settings.json");
        // A missing file gives the defaults: empty nickname, 4096 MiB and EULA not accepted.
        if (!File.Exists(file)) return new();
        try
        {
            var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(file), ClientManifest.Json);
            if (settings?.Nickname is null) throw new JsonException("Invalid settings object.");
            // Memory is clamped only in memory, e.g. 1024 becomes 2048; the file is not rewritten.
            return settings with { MemoryMiB = Math.Clamp(settings.MemoryMiB, 2048, 16384) };
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Файл settings.json повреждён. Сохраните его отдельно и повторите запуск; файл не изменён.", exception);
        }
    }
    public void Save(string root) => SafeFiles.WriteNewOrReplace(SafeFiles.Within(root, "settings.json"), JsonSerializer.Serialize(this, ClientManifest.Json));
    public LauncherSettings? EnsureEula(string root, Func<bool> confirm)
    {
        if (AcceptedEula) return this;
        // Declining returns null and saves nothing.
        if (!confirm()) return null;
        var updated = this with { AcceptedEula = true };
        updated.Save(root);
        return updated;
    }
    public LauncherSettings SaveNickname(string root, string nickname)
    {
        GameProcess.ValidateNickname(nickname);
        // Validation runs first, so an invalid nickname throws even if it is unchanged.
        if (nickname == Nickname) return this;
        var updated = this with { Nickname = nickname };
        updated.Save(root);
        return updated;
    }
}

public sealed record Artifact(string Path, string Url, string Algorithm, string Hash, long Size)
{
    public void Validate()
    {
        SafeFiles.ValidateRelative(Path);
        Downloads.ValidateUrl(new Uri(Url));
        var length = Algorithm switch {
            "sha1" => 40,
            "sha256" => 64,
            "sha512" => 128,
            _ => 0
        };
        // The hash must be lowercase hex of the algorithm's exact length, e.g. 64 characters for
        // sha256.
        if (length == 0 || Hash.Length != length || !Regex.IsMatch(Hash, "^[0-9a-f]+$") || Size <= 0 || Size > 1_500_000_000)
            throw new InvalidDataException("Некорректные размер или контрольная сумма файла.");
    }
}
