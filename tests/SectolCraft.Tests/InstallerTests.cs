using System.Text.Json;

namespace Brarevex.Launcher.Tests;

public sealed class InstallerTests
{
    private static Task<Installation> Prepare(StubHost host, string root) =>
        new Installer(new Downloads(new HttpClient(host))).Prepare(ClientManifest.Load(), root, CancellationToken.None);

    private static string[] Mods(Installation installation) =>
        Directory.GetFileSystemEntries(Path.Combine(installation.Game, "mods")).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public async Task Prepare_InstallsTheClient_AndASecondRunReusesIt()
    {
        var root = StubHost.NewFolder();
        var host = new StubHost();
        var first = await Prepare(host, root);
        Assert.EndsWith("jdk/bin/java", first.Java);
        Assert.True(File.GetUnixFileMode(first.Java).HasFlag(UnixFileMode.UserExecute));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(first.Cache, "assets", "objects"), "*", SearchOption.AllDirectories).Length);
        Assert.All(new[] { "java", "jna", "lwjgl", "netty" }, name => Assert.True(Directory.Exists(Path.Combine(first.Natives, name))));
        Assert.Equal(["brarevex-bootstrap.jar", "fabric-api.jar"], Mods(first));
        Assert.DoesNotContain(host.Requests, url => url.Contains("brarevex-"));

        Assert.Equal(first, await Prepare(new StubHost { Offline = true }, root));
    }

    [Fact]
    public async Task ChangedMods_AreSwappedWithABackup_ButForeignFilesStopTheInstall()
    {
        var root = StubHost.NewFolder();
        var installation = await Prepare(new StubHost(), root);
        var mod = Path.Combine(installation.Game, "mods", "fabric-api.jar");
        File.WriteAllText(mod, "changed");
        await Prepare(new StubHost { Offline = true }, root);
        var expected = ClientManifest.Load().Mods[1];
        Assert.Equal(expected.Hash, await SafeFiles.Hash(mod, expected.Algorithm));
        Assert.Equal("changed", File.ReadAllText(Directory.GetFiles(Path.Combine(root, "backups"), "fabric-api.jar", SearchOption.AllDirectories).Single()));

        File.WriteAllText(Path.Combine(installation.Game, "mods", "user.jar"), "mine");
        var error = await Assert.ThrowsAsync<IOException>(() => Prepare(new StubHost { Offline = true }, root));
        Assert.Contains("посторонние файлы", error.Message);
        Assert.Contains("user.jar", Mods(installation));
    }

    [Fact]
    public async Task Fetch_RefusesAFileWhoseHashDoesNotMatch_AndLeavesNothing()
    {
        var folder = StubHost.NewFolder();
        var artifact = ClientManifest.Load().Mods[1] with { Hash = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => new Downloads(new HttpClient(new StubHost())).Fetch(artifact, folder, CancellationToken.None));
        Assert.Empty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void Manifest_RefusesUnsafeOrIncompleteEntries()
    {
        var client = ClientManifest.Load();
        Assert.Throws<InvalidDataException>(() => (client with { Mods = [client.Mods[0] with { Path = "mods/AutoModpack.jar" }] }).Validate());
        Assert.Throws<InvalidDataException>(() => (client with { ClassPath = ["libraries/missing.jar"] }).Validate());
        Assert.Throws<InvalidDataException>(() => (client with { Files = [.. client.Files, client.Files[0] with { Path = "LIBRARIES/fabric-loader.jar" }] }).Validate());
        Assert.Throws<InvalidDataException>(() => (client with { Java = client.Java with { Url = "http://updates.launcher.example/java.tar.gz" } }).Validate());
    }

    [Fact]
    public void ReadAssets_StoresEachObjectOnceByHash_AndRefusesConflictsAndOldFormats()
    {
        var hash = new string('a', 38) + "bc";
        var assets = Installer.ReadAssets(JsonDocument.Parse($$"""{ "objects": { "a": { "hash": "{{hash}}", "size": 5 }, "b": { "hash": "{{hash}}", "size": 5 } } }""").RootElement);
        Assert.Equal("assets/objects/aa/" + hash, Assert.Single(assets).Path);
        Assert.Throws<InvalidDataException>(() => Installer.ReadAssets(JsonDocument.Parse($$"""{ "objects": { "a": { "hash": "{{hash}}", "size": 5 }, "b": { "hash": "{{hash}}", "size": 6 } } }""").RootElement));
        Assert.Throws<InvalidDataException>(() => Installer.ReadAssets(JsonDocument.Parse("""{ "virtual": true, "objects": {} }""").RootElement));
    }
}
