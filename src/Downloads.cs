namespace Brarevex.Launcher;

public sealed class Downloads(HttpClient http)
{
    private readonly HttpClient _http = http;

    public static void ValidateUrl(Uri url)
    {
        if (!url.IsAbsoluteUri || url.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Небезопасный адрес загрузки.");
    }

    /// <summary>
    /// Returns the file under folder, downloading it only when the copy there has another size or
    /// hash; a download is written beside the target and moved into place only after it matches.
    /// </summary>
    public async Task<string> Fetch(Artifact item, string folder, CancellationToken cancellation)
    {
        var target = SafeFiles.Within(folder, item.Path);
        if (File.Exists(target) && new FileInfo(target).Length == item.Size && await SafeFiles.Hash(target, item.Algorithm, cancellation) == item.Hash) return target;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var response = await _http.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead, cancellation))
            {
                response.EnsureSuccessStatusCode();
                await using var body = await response.Content.ReadAsStreamAsync(cancellation);
                await using var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true);
                // One byte past the expected size is enough to tell a longer file.
                await Copy(body, output, item.Size + 1, cancellation);
            }
            if (new FileInfo(temp).Length != item.Size || await SafeFiles.Hash(temp, item.Algorithm, cancellation) != item.Hash)
                throw new InvalidDataException($"Файл {item.Path} не совпадает с контрольной суммой. Повторите запуск позже.");
            File.Move(temp, target, true);
            return target;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public async Task<byte[]> Bytes(Uri url, int limit, CancellationToken cancellation)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(cancellation);
        using var buffer = new MemoryStream();
        if (await Copy(body, buffer, limit + 1L, cancellation) > limit)
            throw new IOException($"Не удалось загрузить {url}.", new InvalidDataException("Ответ сервера слишком большой."));
        return buffer.ToArray();
    }

    private static async Task<long> Copy(Stream source, Stream output, long limit, CancellationToken cancellation)
    {
        var chunk = new byte[131072]; long total = 0; int n;
        while (total < limit && (n = await source.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, limit - total)), cancellation)) > 0)
        {
            await output.WriteAsync(chunk.AsMemory(0, n), cancellation);
            total += n;
        }
        return total;
    }
}
