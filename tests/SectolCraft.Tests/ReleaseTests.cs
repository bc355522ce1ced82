using System.Security.Cryptography;

namespace Brarevex.Launcher.Tests;

public sealed class ReleaseTests
{
    private static Task<SelectedRelease> Select(StubHost host, string root, TimeSpan? timeout = null, CancellationToken cancellation = default) =>
        Releases.Select(new Downloads(new HttpClient(host)), root, null, cancellation, timeout);

    [Fact]
    public async Task FreshSignedRelease_IsStored()
    {
        var root = StubHost.NewFolder();
        var envelope = StubHost.Sign(1);
        var selected = await Select(new StubHost().Release(envelope), root);
        Assert.True(selected.IsFresh);
        Assert.Null(selected.Notice);
        Assert.Equal(1, selected.Release.Sequence);
        var state = BootState.Read(root);
        Assert.Equal(envelope, state.LastKnown);
        Assert.Equal(new PendingRelease(1, Sha256.Hex(envelope)), state.Pending);
    }

    [Fact]
    public async Task LowerSequence_OrChangedEnvelopeWithTheSameSequence_IsRefused()
    {
        var root = StubHost.NewFolder();
        var stored = StubHost.Sign(2);
        await Select(new StubHost().Release(stored), root);
        await Assert.ThrowsAsync<InvalidDataException>(() => Select(new StubHost().Release(StubHost.Sign(1)), root));
        await Assert.ThrowsAsync<InvalidDataException>(() => Select(new StubHost().Release(StubHost.Sign(2, launcher: "1.0.1")), root));
        Assert.Equal(stored, BootState.Read(root).LastKnown);
        Assert.True((await Select(new StubHost().Release(stored), root)).IsFresh);
    }

    [Fact]
    public async Task UnreachableHostOrTimeout_UsesTheLastVerifiedRelease_ButAnOversizedAnswerOrTheCallersCancelDoesNot()
    {
        var root = StubHost.NewFolder();
        var fresh = await Select(new StubHost().Release(StubHost.Sign(1, launcher: "1.1.0")), root);
        Assert.True(Releases.HasLauncherUpdate(fresh));

        var offline = await Select(new StubHost { Offline = true }, root);
        Assert.False(offline.IsFresh);
        Assert.Contains("последним проверенным", offline.Notice);
        Assert.False(Releases.HasLauncherUpdate(offline));
        Assert.False((await Select(new StubHost().Release(StubHost.Sign(1)), root, TimeSpan.Zero)).IsFresh);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Select(new StubHost().Release(StubHost.Sign(1)), root, TimeSpan.FromSeconds(10), new CancellationToken(true)));

        var oversized = new StubHost().Release(new byte[70000]);
        var error = await Assert.ThrowsAsync<IOException>(() => Select(oversized, root));
        Assert.Contains("слишком большой", error.InnerException!.Message);
    }

    [Fact]
    public async Task UnreachableHost_WithNoneOrAReplacedLastVerifiedRelease_Fails()
    {
        var root = StubHost.NewFolder();
        await Assert.ThrowsAsync<HttpRequestException>(() => Select(new StubHost { Offline = true }, root));
        await Select(new StubHost().Release(StubHost.Sign(1)), root);
        File.WriteAllBytes(Path.Combine(root, "last-known.json"), StubHost.Sign(2));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Select(new StubHost { Offline = true }, root));
        Assert.Contains("последнее состояние лаунчера недоступно", error.Message);
    }

    [Fact]
    public void Verify_RefusesForeignSignatures_SmallKeys_AndOtherPlatforms()
    {
        using var other = RSA.Create(2048);
        Assert.Throws<CryptographicException>(() => Releases.Verify(StubHost.Sign(1, key: other), Releases.PublicKey()));
        var small = RSA.Create(1024);
        var smallPublic = small.ExportSubjectPublicKeyInfoPem();
        Assert.Throws<CryptographicException>(() => Releases.Verify(StubHost.Sign(1, key: small), smallPublic));
        var windows = ClientManifest.Load() with { Platform = "windows-x64" };
        Assert.Throws<InvalidDataException>(() => Releases.Verify(StubHost.Sign(1, client: windows), Releases.PublicKey()));
    }
}
