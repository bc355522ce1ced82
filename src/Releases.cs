/*
 * Fetches, authenticates and chooses the launcher's release description. Select downloads the
 * signed envelope and checks it with Verify. PreventRollback then compares it against the stored
 * one, and Select saves it in BootState as LastKnown, with a Pending sequence and hash. On a
 * transient network failure, Select falls back to the stored envelope only if that envelope still
 * verifies and matches Pending. HasLauncherUpdate then compares a fresh release's launcher version
 * with the running assembly's.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Brarevex.Launcher;

public static class Releases
{
    /// <summary>
    /// Read once, on first use of the class; Endpoint and Verify both compare against it.
    /// </summary>
    private static readonly string Platform = ClientManifest.Load().Platform;
    public static string CurrentVersion => typeof(Releases).Assembly.GetName().Version!.ToString(3);
    public static string Endpoint => "https://updates.launcher.example/launcher/" + (Platform == "linux-x64" ? "linux-x64/" : "") + "stable.json";

    /// <summary>
    /// Fallback results never report an update. Versions compare numerically per component, so
    /// 1.10.0 is newer than 1.9.0.
    /// </summary>
    public static bool HasLauncherUpdate(SelectedRelease selected) => selected.IsFresh && selected.Release is not null && Version.Parse(selected.Release.Launcher.Version) > Version.Parse(CurrentVersion);

    public static string PublicKey()
    {
        using var stream = typeof(Releases).Assembly.GetManifestResourceStream("Brarevex.update-public.pem")!;
        using var reader = new StreamReader(stream); return reader.ReadToEnd();
    }

    /// <summary>
    /// The size cap comes before parsing, and the signature is checked over the raw decoded payload
    /// before that payload is deserialized, so no field of an unsigned release is read. Keys under
    /// 2048 bits fail even with a matching signature.
    /// </summary>
    public static Release Verify(byte[] envelopeBytes, string publicKey)
    {
        if (envelopeBytes.Length > 65536) throw new InvalidDataException("Слишком большое описание релиза.");
        var envelope = JsonSerializer.Deserialize<SignedEnvelope>(envelopeBytes, ClientManifest.Json) ?? throw new InvalidDataException("Пустое описание релиза.");
        var payload = Convert.FromBase64String(envelope.Payload);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey);
        if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Подпись обновления недействительна. Запуск отменён.");
        var release = JsonSerializer.Deserialize<Release>(payload, ClientManifest.Json) ?? throw new InvalidDataException("Пустое содержимое релиза.");
        if (release.Sequence < 1 || !Version.TryParse(release.MinimumLauncherVersion, out _) || !Version.TryParse(release.Launcher.Version, out _))
            throw new InvalidDataException("Некорректная версия релиза.");
        release.Client.Validate(); release.Launcher.File.Validate();
        // The package must match this machine's platform, use sha256, sit at the fixed
        // per-platform path and be served from the update host.
        if (release.Client.Platform != Platform || release.Launcher.File.Algorithm != "sha256" || release.Launcher.File.Path != (Platform == "linux-x64" ? "updates/SectolCraft" : "updates/SectolCraft.exe") || new Uri(release.Launcher.File.Url).Host != "updates.launcher.example")
            throw new InvalidDataException("Некорректный пакет лаунчера.");
        return release;
    }

    /// <summary>
    /// A lower sequence throws. An equal sequence passes only with byte-identical envelopes: stored
    /// 5 against a changed 5 throws, while 6 passes. previousEnvelope must be non-null whenever
    /// previous is.
    /// </summary>
    public static void PreventRollback(Release candidate, byte[] candidateEnvelope, Release? previous, byte[]? previousEnvelope)
    {
        if (previous is not null && (candidate.Sequence < previous.Sequence || (candidate.Sequence == previous.Sequence && !candidateEnvelope.AsSpan().SequenceEqual(previousEnvelope!))))
            throw new InvalidDataException("Сервер предложил устаревшее или изменённое описание релиза.");
    }

    public static async Task<SelectedRelease> Select(Downloads downloads, string root, IProgress<string>? progress, CancellationToken cancellation, TimeSpan? checkTimeout = null)
    {
        var state = BootState.Read(root);
        // Linked to the caller's token so either one cancels the check. It stays a separate source
        // so the catch filter and the error message can tell a timeout apart from caller
        // cancellation.
        using var timeout = checkTimeout is null ? null : CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout?.CancelAfter(checkTimeout!.Value);
        if (timeout is not null && checkTimeout <= TimeSpan.Zero) timeout.Cancel();
        var checkCancellation = timeout?.Token ?? cancellation;
        progress?.Report("Проверяем обновления");
        try
        {
            var bytes = await downloads.Bytes(new Uri(Endpoint), 65536, checkCancellation);
            var release = Verify(bytes, PublicKey());
            Release? previous = state.LastKnown is null || state.LastKnown.Length == 0 ? null : Verify(state.LastKnown, PublicKey());
            PreventRollback(release, bytes, previous, state.LastKnown);
            // Ties the saved bytes to their sequence and their Sha256.Hex value; the fallback
            // below refuses LastKnown unless both still match.
            state.Pending = new(release.Sequence, Sha256.Hex(bytes));
            state.LastKnown = bytes; state.Save(root);
            return new(release, bytes, true, null);
        }
        catch (Exception error) when (state.LastKnown is not null && (error is HttpRequestException or TimeoutException || (error is OperationCanceledException && !cancellation.IsCancellationRequested) || (error is IOException && !(error.InnerException?.Message.Contains("слишком большой", StringComparison.OrdinalIgnoreCase) ?? false))))
        {
            // Reached only with a stored envelope and a transient failure: HTTP errors, timeouts,
            // cancellation not requested by the caller, or IO errors not reporting an oversized
            // response. Signature, rollback and content errors propagate unchanged.
            try
            {
                var verified = Verify(state.LastKnown, PublicKey());
                // A mismatch rethrows the original error, which the catch below wraps just like a
                // verification failure.
                if (state.Pending?.Sequence != verified.Sequence || state.Pending.Hash != Sha256.Hex(state.LastKnown)) throw;
                return new(verified, state.LastKnown, false, "Обновления временно недоступны, запуск с последним проверенным состоянием");
            }
            catch (Exception verifyError)
            {
                var inner = error is OperationCanceledException && timeout?.IsCancellationRequested == true ? "Таймаут проверки лаунчера" : error.Message;
                throw new InvalidDataException($"{inner}; последнее состояние лаунчера недоступно: {verifyError.Message}", error);
            }
        }
    }
}
