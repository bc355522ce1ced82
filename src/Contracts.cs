/*
 * Defines the release, signed envelope and client manifest records read from JSON, and loads the
 * client manifest embedded in the assembly. Load deserializes it with web defaults and then runs
 * Validate, which rejects unsupported platforms, schema or Java versions, duplicate artifact
 * paths, class path, native or logging entries missing from Files, and mods outside a flat mods
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Brarevex.Launcher;

public sealed record Release(int Sequence, string MinimumLauncherVersion, ClientManifest Client, LauncherPackage Launcher);
public sealed record SignedEnvelope(string Payload, string Signature);
public sealed record LauncherPackage(string Version, Artifact File);
public sealed record ClientManifest(
    int SchemaVersion,
    string LauncherVersion,
    string PackVersion,
    string Minecraft,
    string FabricLoader,
    int JavaMajor,
    string ServerAddress,
    string MainClass,
    Artifact Java,
    Artifact[] Files,
    string[] ClassPath,
    string[] NativeArchives,
    Artifact AssetIndex,
    string AssetIndexId,
    Artifact[] Mods,
    string[] JvmArguments,
    string[] GameArguments,
    string LoggingArgument,
    string LoggingPath)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Not a constructor parameter, so a manifest without this property gets windows-x64.
    /// </summary>
    public string Platform { get; init; } = "windows-x64";

    public static ClientManifest Load()
    {
        using var stream = typeof(ClientManifest).Assembly.GetManifestResourceStream("Brarevex.client.lock.json")!;
        // A JSON null literal throws here instead of returning null.
        var client = JsonSerializer.Deserialize<ClientManifest>(stream, Json) ?? throw new InvalidDataException("Нет описания клиента.");
        client.Validate();
        return client;
    }

    public void Validate()
    {
        // JavaMajor must be 25 to 99 inclusive, so 21 is rejected.
        if (Platform is not ("windows-x64" or "linux-x64") || SchemaVersion != 1 || JavaMajor is < 25 or > 99 || MainClass != "net.fabricmc.loader.impl.launch.knot.KnotClient" || ServerAddress != "game-server.example:25565")
            throw new InvalidDataException("Неподдерживаемая конфигурация клиента.");
        var artifacts = Files.Concat(Mods).Concat([Java, AssetIndex]).ToArray();
        foreach (var item in artifacts) item.Validate();
        // Paths are compared ignoring case, so "mods/A.jar" and "mods/a.jar" collide; Java and
        // AssetIndex count too.
        if (artifacts.Select(item => item.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != artifacts.Length)
            throw new InvalidDataException("Повторяющиеся пути в описании клиента.");
        // This comparison is ordinal, so class path entries must match Files paths exactly,
        // including case.
        var paths = Files.Select(item => item.Path).ToHashSet(StringComparer.Ordinal);
        if (ClassPath.Length == 0 || ClassPath.Concat(NativeArchives).Append(LoggingPath).Any(path => !paths.Contains(path)))
            throw new InvalidDataException("Неполный набор библиотек клиента.");
        // "mods/x.jar" passes; "mods/sub/x.jar" fails because it has two slashes.
        if (Mods.Length == 0 || Mods.Any(item => !item.Path.StartsWith("mods/", StringComparison.Ordinal)
            || item.Path.Count(c => c == '/') != 1 || !item.Path.EndsWith(".jar", StringComparison.Ordinal) || item.Path.Contains("automodpack", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Неподдерживаемый набор модов.");
    }
}
