namespace Brarevex.Launcher.Tests;

public sealed class ProgramTests
{
    private static async Task<(int Code, string Output)> Start(string data, string input, StubHost host)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        Console.SetError(output);
        return (await Program.Run(new HttpClient(host), CancellationToken.None), output.ToString());
    }

    [Fact]
    public async Task FirstStart_InstallsAndStartsTheGame_AndASecondStartIsRefused()
    {
        var data = StubHost.NewFolder();
        var root = Path.Combine(data, "SectolCraft");
        var host = new StubHost().Release(StubHost.Sign(1));
        var (code, output) = await Start(data, "y\nab\nPlayer_1\n", host);
        try
        {
            Assert.True(code == 0, output);
            Assert.Contains("Ник должен", output);
            Assert.Contains("\nИгра запущена.", output);
            var file = Path.Combine(root, "game", "launch-arguments.txt");
            for (var wait = 0; wait < 100 && !File.Exists(file); wait++) await Task.Delay(100);
            var arguments = File.ReadAllLines(file);
            string After(string name) => arguments[Array.IndexOf(arguments, name) + 1];
            Assert.Contains("-Xmx4096M", arguments);
            Assert.Contains("net.fabricmc.loader.impl.launch.knot.KnotClient", arguments);
            Assert.Equal("Player_1", After("--username"));
            Assert.Equal("game-server.example:25565", After("--quickPlayMultiplayer"));
            Assert.Equal(Path.Combine(root, "cache/libraries/fabric-loader.jar") + ":" + Path.Combine(root, "cache/libraries/minecraft-client.jar"), After("-cp"));

            (code, output) = await Start(data, "\n", host);
            Assert.Equal(1, code);
            Assert.Contains("Игра уже запущена", output);
        }
        finally
        {
            System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(root, "game.pid")).Split(' ')[0])).Kill(true);
        }
    }

    [Fact]
    public void GameRecord_OfAnEndedOrAnotherProcess_DoesNotBlock()
    {
        var root = StubHost.NewFolder();
        File.WriteAllText(Path.Combine(root, "game.pid"), "2147483646 0");
        GameProcess.EnsureNotRunning(root);
        File.WriteAllText(Path.Combine(root, "game.pid"), $"{Environment.ProcessId} 0");
        GameProcess.EnsureNotRunning(root);
    }

    [Fact]
    public async Task DamagedSettings_AreReportedAndLeftAsTheyAre()
    {
        var data = StubHost.NewFolder();
        var settings = Path.Combine(data, "SectolCraft", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        File.WriteAllText(settings, "{ broken");
        var (code, output) = await Start(data, "", new StubHost());
        Assert.Equal(1, code);
        Assert.Contains("settings.json повреждён", output);
        Assert.Equal("{ broken", File.ReadAllText(settings));
    }

    [Fact]
    public async Task NewerLauncher_IsFetchedIntoTheClientFolderAndStartedInsteadOfTheGame()
    {
        var data = StubHost.NewFolder();
        var (code, output) = await Start(data, "y\nPlayer_1\n", new StubHost().Release(StubHost.Sign(1, launcher: "1.1.0")));
        Assert.True(code == 0, output);
        Assert.Contains("Запущен новый лаунчер.", output);
        Assert.Equal(StubHost.Package, File.ReadAllBytes(Path.Combine(data, "SectolCraft", "updates", "SectolCraft")));
        Assert.False(Directory.Exists(Path.Combine(data, "SectolCraft", "game")));
    }

    [Fact]
    public async Task LauncherOlderThanTheMinimum_DoesNotStartTheGame()
    {
        var data = StubHost.NewFolder();
        var (code, output) = await Start(data, "y\nPlayer_1\n", new StubHost().Release(StubHost.Sign(1, minimum: "2.0.0")));
        Assert.Equal(1, code);
        Assert.Contains("устарел", output);
        Assert.False(Directory.Exists(Path.Combine(data, "SectolCraft", "game")));
    }
}
