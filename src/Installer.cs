/*
 * Sets up a game client under one root directory. It validates the manifest, installs a Java
 * runtime once per archive hash, fetches the manifest files, the asset index and every asset it
 * lists into a shared cache, and then rebuilds the mods folder when it differs from the manifest.
 * Prepare runs these steps in order: ReadAssets turns the index JSON into artifacts,
 * TryEmbeddedMod may seed the cache from a bundled jar before each mod fetch, and InstallMods
 * swaps in a staged mods folder. A managed-mods.json file in the root records the mod names the
 * installer placed, which lets later runs tell them apart from files someone else added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Brarevex.Launcher;

/// <summary>
/// Every download goes through the given Downloads instance. A null progress sink silences all
/// reports through the ?. calls.
/// </summary>
public sealed class Installer(Downloads downloads, IProgress<string>? progress = null) {
    private readonly Downloads _downloads = downloads;
    private readonly IProgress<string>? _progress = progress;

    /// <summary>
    /// Validation, folder creation and the check that the game is not running happen before any
    /// download. The returned Installation carries the resolved paths, including the Java
    /// executable.
    /// </summary>
    public async Task<Installation> Prepare(
        ClientManifest manifest,
        string root,
        CancellationToken cancellation) {
        manifest.Validate();
        root = Path.GetFullPath(root);
        SafeFiles.RejectLinks(root);
        Directory.CreateDirectory(root);
        string cache = SafeFiles.Within(root, "cache");
        string game = SafeFiles.Within(root, "game");
        Directory.CreateDirectory(game);
        GameProcess.EnsureNotRunning(root);

        _progress?.Report("Проверка и загрузка Java…");
        string archive = await _downloads.Fetch(manifest.Java, cache, cancellation);
        // The runtime folder is keyed by the Java archive hash, so a manifest that names a
        // different archive gets a fresh folder instead of overwriting the old one.
        string runtime = SafeFiles.Within(root, "runtime/" + manifest.Java.Hash);
        string marker = SafeFiles.Within(runtime, "installed.json");
        string java;
        // The marker is written inside the stage before the folder is moved into place. Its
        // presence therefore means an earlier extraction completed.
        if (File.Exists(marker)) {
            string relative = JsonSerializer.Deserialize<string>(File.ReadAllText(marker))!;
            java = SafeFiles.Within(runtime, relative);
            if (!File.Exists(java)) {
                throw new IOException(
                    "Java повреждена. Переименуйте каталог runtime и повторите установку.");
            }
        } else {
            _progress?.Report("Распаковка Java…");
            // The random stage name keeps separate attempts from colliding. After a successful
            // Move the stage no longer exists, so the finally block deletes only a partial stage.
            string stage = SafeFiles.Within(root, "runtime/stage-" + Guid.NewGuid().ToString("N"));
            try {
                // linux-x64 archives are tar.gz files that contain java. Every other platform is
                // read as a zip that contains javaw.exe.
                if (manifest.Platform == "linux-x64") {
                    await SafeFiles.ExtractTarGzip(archive, stage, cancellation);
                } else {
                    await SafeFiles.ExtractZip(archive, stage, nativeOnly: false, cancellation);
                }
                string[] found = Directory.GetFiles(stage,
                    manifest.Platform == "linux-x64" ? "java" : "javaw.exe",
                    SearchOption.AllDirectories);
                // Both zero matches and several matches are rejected. For example, an archive
                // holding both jre/bin/java and bin/java fails here.
                if (found.Length != 1) {
                    throw new InvalidDataException(
                        "В архиве отсутствует единственная Java нужной платформы.");
                }
                // The mode is set only on a Linux host, and it replaces the existing bits with
                // owner read, write and execute.
                if (manifest.Platform == "linux-x64" && OperatingSystem.IsLinux()) {
                    File.SetUnixFileMode(found[0],
                        UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
                }
                // The path is stored relative to the stage with forward slashes, for example
                // "jdk/bin/java", so it still resolves after the stage becomes the runtime folder.
                string relative = Path.GetRelativePath(stage, found[0]).Replace('\\', '/');
                SafeFiles.WriteNewOrReplace(Path.Combine(stage, "installed.json"), JsonSerializer.Serialize(relative));
                Directory.Move(stage, runtime);
                java = SafeFiles.Within(runtime, relative);
            } finally {
                if (Directory.Exists(stage)) {
                    Directory.Delete(stage, recursive: true);
                }
            }
        }

        // The asset index joins this batch because its cached copy is read right after the loop.
        var files = manifest.Files.Append(manifest.AssetIndex).ToArray();
        int done = 0;
        _progress?.Report($"Minecraft / Fabric: 0 из {files.Length}");
        await Parallel.ForEachAsync(files, new ParallelOptions {
            MaxDegreeOfParallelism = 6,
            CancellationToken = cancellation
        }, async (item, token) => {
            await _downloads.Fetch(item, cache, token);
            // Callbacks run concurrently, so the counter is advanced with Interlocked. Reports can
            // arrive out of order.
            _progress?.Report($"Minecraft / Fabric: {Interlocked.Increment(ref done)} из {files.Length}");
        });

        _progress?.Report("Проверка ресурсов Minecraft…");
        string indexPath = SafeFiles.Within(cache, manifest.AssetIndex.Path);
        // The size is checked before the whole file is read into memory.
        if (new FileInfo(indexPath).Length > 10_000_000) {
            throw new InvalidDataException("Слишком большой индекс ресурсов.");
        }
        using var index = JsonDocument.Parse(await File.ReadAllTextAsync(indexPath, cancellation));
        var assets = ReadAssets(index.RootElement);
        // The previous loop has finished, so resetting the counter cannot race with it.
        done = 0;
        await Parallel.ForEachAsync(assets, new ParallelOptions {
            MaxDegreeOfParallelism = 8,
            CancellationToken = cancellation
        }, async (item, token) => {
            await _downloads.Fetch(item, cache, token);
            int count = Interlocked.Increment(ref done);
            // Reporting is throttled to every 25th asset plus the last one. For 1000 assets that
            // gives 40 reports.
            if (count % 25 == 0 || count == assets.Length) {
                _progress?.Report($"Ресурсы: {count} из {assets.Length}");
            }
        });

        // The folder name is the first 16 characters of the Java hash plus the Minecraft version.
        // The subfolders are created even when the check below then throws.
        string natives = SafeFiles.Within(root, "natives/" + manifest.Java.Hash[..16] + "-" + manifest.Minecraft);
        foreach (string directory in new[] { "java", "jna", "lwjgl", "netty" }) {
            Directory.CreateDirectory(SafeFiles.Within(natives, directory));
        }
        if (manifest.NativeArchives.Length > 0) {
            throw new InvalidDataException(
                "Эта версия лаунчера требует современных native-библиотек на classpath.");
        }
        _progress?.Report("Проверка набора модов…");
        // Mods are handled one at a time. The embedded attempt runs first so that Fetch can find
        // the jar already in the cache.
        foreach (Artifact mod in manifest.Mods) {
            await TryEmbeddedMod(mod, cache, cancellation);
            await _downloads.Fetch(mod, cache, cancellation);
        }
        await InstallMods(manifest.Mods, root, game, cache, cancellation);
        return new Installation(root, game, java, natives, cache);
    }

    /// <summary>
    /// Legacy indexes with virtual or map_to_resources set to true are refused. Objects are keyed
    /// by hash, so names that share content yield a single artifact at "assets/objects/" plus the
    /// first two hash characters, a slash and the full hash.
    /// </summary>
    public static Artifact[] ReadAssets(JsonElement index) {
        if ((index.TryGetProperty("virtual", out var old) && old.GetBoolean()) ||
            (index.TryGetProperty("map_to_resources", out var mapped) && mapped.GetBoolean())) {
            throw new InvalidDataException("Старый формат ресурсов не поддерживается.");
        }
        var result = new Dictionary<string, Artifact>();
        long total = 0;
        foreach (var item in index.GetProperty("objects").EnumerateObject()) {
            string hash = item.Value.GetProperty("hash").GetString()!;
            long size = item.Value.GetProperty("size").GetInt64();
            // The hash must be 40 lowercase hex characters and the size must be between 1 and
            // 500,000,000 bytes.
            if (!Regex.IsMatch(hash, "^[0-9a-f]{40}$") || size <= 0 || size > 500_000_000) {
                throw new InvalidDataException("Некорректный объект ресурсов.");
            }
            string rel = hash[..2] + "/" + hash;
            // A repeated hash with the same size simply overwrites its entry. Its size is still
            // added to the total again below.
            if (result.TryGetValue(hash, out var existing) && existing.Size != size) {
                throw new InvalidDataException("Разные размеры одного объекта ресурсов.");
            }
            result[hash] = new Artifact("assets/objects/" + rel,
                "https://resources.download.minecraft.net/" + rel,
                "sha1", hash, size);
            total += size;
            // The limits are 50,000 distinct objects and a running total of 5,000,000,000 bytes.
            if (result.Count > 50_000 || total > 5_000_000_000) {
                throw new InvalidDataException("Слишком большой набор ресурсов.");
            }
        }
        return result.Values.ToArray();
    }

    /// <summary>
    /// This only applies to file names starting with "brarevex-" that are missing from the cache.
    /// If the resource is absent, has the wrong length or has the wrong hash, it returns quietly
    /// and leaves the download to Fetch.
    /// </summary>
    private static async Task TryEmbeddedMod(Artifact mod, string cache, CancellationToken cancellation) {
        if (!Path.GetFileName(mod.Path).StartsWith("brarevex-", StringComparison.Ordinal)) {
            return;
        }
        string target = SafeFiles.Within(cache, mod.Path);
        if (File.Exists(target)) {
            return;
        }
        using var embedded = typeof(Installer).Assembly
            .GetManifestResourceStream("Brarevex.bootstrap.jar");
        if (embedded is null || embedded.Length != mod.Size) {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The temporary file sits beside the target so the final Move stays on the same volume.
        // CreateNew refuses an existing file.
        string stage = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            await using (FileStream output = new(stage, FileMode.CreateNew, FileAccess.Write)) {
                await embedded.CopyToAsync(output, cancellation);
            }
            if (await SafeFiles.Hash(stage, mod.Algorithm, cancellation) == mod.Hash) {
                File.Move(stage, target);
            }
        } finally {
            if (File.Exists(stage)) {
                File.Delete(stage);
            }
        }
    }

    /// <summary>
    /// This method can be called on its own. It refuses to run while the game is running.
    /// </summary>
    public static async Task InstallMods(
        Artifact[] mods, string root, string game, string cache, CancellationToken cancellation) {
        GameProcess.EnsureNotRunning(root);
        string destination = SafeFiles.Within(game, "mods");
        string statePath = SafeFiles.Within(root, "managed-mods.json");
        // File names are compared case-insensitively here and in the check against the previous
        // state.
        var desired = mods.Select(item => Path.GetFileName(item.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string[] old = File.Exists(statePath)
            ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(statePath))!
            : Array.Empty<string>();
        string[] existing = Directory.Exists(destination)
            ? Directory.GetFileSystemEntries(destination) : Array.Empty<string>();
        // Any entry, including a subfolder, that is neither wanted now nor recorded as managed
        // before aborts the run instead of being deleted.
        if (existing.Any(path => !desired.Contains(Path.GetFileName(path)) &&
                                 !old.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))) {
            throw new IOException(
                "В папке mods есть посторонние файлы. Сохраните их вне папки клиента и повторите запуск.");
        }
        // The folder counts as current only if the entry count matches and every mod exists with
        // the right hash. For example, three entries with one changed hash trigger a rebuild.
        bool current = existing.Length == mods.Length;
        foreach (var mod in mods) {
            string target = SafeFiles.Within(game, mod.Path);
            if (!File.Exists(target) || await SafeFiles.Hash(target, mod.Algorithm, cancellation) != mod.Hash) {
                current = false;
            }
        }
        if (!current) {
            string stage = SafeFiles.Within(root, "mods-stage-" + Guid.NewGuid().ToString("N"));
            string backup = SafeFiles.Within(root, "backups/mods-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss")
                + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try {
                foreach (var mod in mods) {
                    cancellation.ThrowIfCancellationRequested();
                    string source = SafeFiles.Within(cache, mod.Path);
                    // Each cached mod is hashed again right before copying, so a corrupted cache
                    // copy never reaches the game folder.
                    if (await SafeFiles.Hash(source, mod.Algorithm, cancellation) != mod.Hash) {
                        throw new InvalidDataException("Повреждён мод в кеше.");
                    }
                    File.Copy(source, SafeFiles.Within(stage, Path.GetFileName(mod.Path)));
                }
                cancellation.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                // The old folder is moved to a timestamped backup rather than deleted. Backups are
                // not removed here.
                if (Directory.Exists(destination)) {
                    Directory.Move(destination, backup);
                }
                try {
                    Directory.Move(stage, destination);
                } catch {
                    // If swapping in the stage fails, the backup is moved back so the game keeps a
                    // mods folder.
                    if (!Directory.Exists(destination) && Directory.Exists(backup)) {
                        Directory.Move(backup, destination);
                    }
                    throw;
                }
            } finally {
                if (Directory.Exists(stage)) {
                    Directory.Delete(stage, recursive: true);
                }
            }
        }
        // The state file is rewritten even when nothing was rebuilt, and it records the desired
        // names as the managed set.
        SafeFiles.WriteNewOrReplace(statePath, JsonSerializer.Serialize(desired));
    }
}

/// <summary>
/// These are the resolved absolute paths that a later launch step needs.
/// </summary>
public sealed record Installation(string Root, string Game, string Java, string Natives, string Cache);
