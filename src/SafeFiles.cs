/*
 * Keeps archive extraction and file writes inside a chosen directory. ValidateRelative screens a
 * forward-slash relative path, and Within resolves it under a root and checks that the result
 * stays inside. RejectLinks refuses reparse points anywhere on the resolved path, and both
 * extractors pass every entry name through Within before writing. The extractors also cap entry
 * counts and total size and reject repeated paths; the tar extractor turns symbolic and hard links
 * into plain copies once their targets exist.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Formats.Tar;
using System.Security.Cryptography;

namespace Brarevex.Launcher;

public static class SafeFiles
{
    public static void ValidateRelative(string relative)
    {
        // Rejects empty names, backslashes, control characters and empty segments, so a/b/, /a and
        // a//b all fail. It also rejects . and .. segments, names ending in a dot or space,
        // Windows-reserved characters, and device names with or without an extension, such as
        // aux.txt; CONSOLE still passes.
        if (string.IsNullOrEmpty(relative) || relative.Contains('\\') || relative.Any(char.IsControl) || relative.Split('/').Any(part => part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.IndexOfAny([':', '*', '?', '"', '<', '>', '|']) >= 0 || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\\.|$)", RegexOptions.IgnoreCase)))
            throw new InvalidDataException("Небезопасный путь файла.");
    }

    public static string Within(string root, string relative)
    {
        ValidateRelative(relative);
        var fullRoot = Path.GetFullPath(root);
        var result = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The prefix ends with a separator so a sibling such as root2 is not taken as inside root;
        // the comparison ignores case.
        if (!result.StartsWith(fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Выход за каталог клиента.");
        RejectLinks(result);
        return result;
    }

    public static void RejectLinks(string path)
    {
        // Walks from the path up to the filesystem root, where GetDirectoryName returns null.
        // Parts that do not exist yet are skipped, so a new file can be checked before it is
        // created.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Каталог клиента не должен содержать символические ссылки или junction."); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
    }

    public static async Task<string> Hash(string path, string algorithm, CancellationToken cancellation = default)
    {
        // The algorithm name is upper-cased into a HashAlgorithmName, so sha256 becomes SHA256;
        // the result is lower-case hex.
        using var hash = IncrementalHash.CreateHash(new(algorithm.ToUpperInvariant()));
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
        var buffer = new byte[131072]; int n;
        while ((n = await file.ReadAsync(buffer, cancellation)) > 0) hash.AppendData(buffer, 0, n);
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    public static async Task ExtractZip(string archive, string destination, bool nativeOnly, CancellationToken cancellation)
    {
        RejectLinks(destination); Directory.CreateDirectory(destination);
        using var zip = ZipFile.OpenRead(archive);
        if (zip.Entries.Count > 50000) throw new InvalidDataException("Слишком много файлов в архиве.");
        long total = 0; var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            cancellation.ThrowIfCancellationRequested();
            // The upper 16 bits of the external attributes hold the Unix mode, and file type
            // 0xA000 marks a symbolic link.
            if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("Символическая ссылка в архиве запрещена.");
            // The trailing slash of a directory entry is trimmed first because ValidateRelative
            // rejects the empty last segment it would leave.
            var name = entry.FullName.TrimEnd('/'); var path = Within(destination, name);
            // Case-insensitive, so A.dll and a.dll count as duplicates, as do a directory entry
            // and a file with the same name.
            if (!seen.Add(name)) throw new InvalidDataException("Повторяющийся путь в архиве.");
            // Sums the declared uncompressed lengths of all entries, including those that
            // nativeOnly skips; checked turns overflow into an OverflowException.
            total = checked(total + entry.Length); if (total > 2_000_000_000) throw new InvalidDataException("Слишком большой архив.");
            if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(path); continue; }
            if (nativeOnly && !name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using var source = entry.Open();
            // CreateNew fails rather than overwriting a file that already exists.
            await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true);
            await source.CopyToAsync(output, cancellation);
        }
    }

    public static async Task ExtractTarGzip(string archive, string destination, CancellationToken cancellation)
    {
        RejectLinks(destination); Directory.CreateDirectory(destination);
        await using var file = File.OpenRead(archive);
        await using var gzip = new GZipStream(file, CompressionMode.Decompress);
        using var reader = new TarReader(gzip);
        var paths = new HashSet<string>(StringComparer.Ordinal);
        var extracted = new HashSet<string>(StringComparer.Ordinal);
        var links = new List<(string Path, string Target)>();
        long total = 0; int count = 0;
        TarEntry? entry;
        // Entries are read without copying their data, so each file's stream is copied out before
        // the next entry is requested.
        while ((entry = await reader.GetNextEntryAsync(false, cancellation)) is not null)
        {
            cancellation.ThrowIfCancellationRequested();
            if (++count > 50000) throw new InvalidDataException("Слишком много файлов в архиве.");
            var name = entry.Name.TrimEnd('/');
            // Strips a leading ./, which ValidateRelative would otherwise reject as a . segment.
            if (name.StartsWith("./", StringComparison.Ordinal)) name = name[2..];
            var path = Within(destination, name);
            if (!paths.Add(name)) throw new InvalidDataException("Повторяющийся путь в архиве.");
            total = checked(total + entry.Length); if (total > 2_000_000_000) throw new InvalidDataException("Слишком большой архив.");
            if (entry.EntryType == TarEntryType.Directory) { Directory.CreateDirectory(path); continue; }
            if (entry.EntryType is TarEntryType.SymbolicLink or TarEntryType.HardLink)
            {
                if (string.IsNullOrEmpty(entry.LinkName) || Path.IsPathFullyQualified(entry.LinkName) || entry.LinkName.Contains('\\') || entry.LinkName.Any(char.IsControl)) throw new InvalidDataException("Небезопасная ссылка в архиве.");
                // Hard-link targets are taken relative to the destination, and symbolic-link
                // targets relative to the link's own directory. Either one is resolved, made
                // relative again and sent through Within, so it must land inside the destination.
                var baseDir = entry.EntryType == TarEntryType.HardLink ? destination : Path.GetDirectoryName(path)!;
                var relative = Path.GetRelativePath(Path.GetFullPath(destination), Path.GetFullPath(Path.Combine(baseDir, entry.LinkName))).Replace('\\', '/');
                links.Add((path, Within(destination, relative)));
                continue;
            }
            if (entry.EntryType is not TarEntryType.RegularFile and not TarEntryType.V7RegularFile) throw new InvalidDataException("Ссылки и специальные файлы в архиве запрещены.");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
                if (entry.DataStream is not null) await entry.DataStream.CopyToAsync(output, cancellation);
            // Keeps only the owner read and write bits plus the archive's owner-execute bit; group
            // and other bits are dropped.
            if (OperatingSystem.IsLinux()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | (entry.Mode & UnixFileMode.UserExecute));
            extracted.Add(path);
        }
        // Links become copies in passes, and each pass copies every link whose target already
        // exists. With links c→b then b→a, pass 0 copies b and pass 1 copies c. A pass without
        // progress means a cycle, a missing target or a non-file target, and a 65th pass also
        // fails.
        for (var depth = 0; links.Count > 0; depth++)
        {
            cancellation.ThrowIfCancellationRequested();
            if (depth >= 64) throw new InvalidDataException("Слишком длинная цепочка ссылок.");
            var progressed = false;
            foreach (var link in links.ToArray())
            {
                if (!extracted.Contains(link.Target)) continue;
                // Copied link bytes count toward the same 2,000,000,000-byte cap as regular
                // entries.
                total = checked(total + new FileInfo(link.Target).Length);
                if (total > 2_000_000_000) throw new InvalidDataException("Слишком большой архив.");
                Directory.CreateDirectory(Path.GetDirectoryName(link.Path)!);
                File.Copy(link.Target, link.Path, false);
                extracted.Add(link.Path); links.Remove(link); progressed = true;
            }
            if (!progressed) throw new InvalidDataException("Циклическая ссылка или отсутствующий файл в архиве.");
        }
    }

    public static void WriteNewOrReplace(string path, string text)
    {
        RejectLinks(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target, so the move replaces the old file within one
        // directory. The finally block removes the temporary file if writing or moving failed.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, text); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
