namespace Brarevex.Launcher.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void Eula_IsAskedOnce_AndADeclineSavesNothing()
    {
        var root = StubHost.NewFolder();
        Assert.Null(LauncherSettings.Load(root).EnsureEula(root, () => false));
        Assert.False(File.Exists(Path.Combine(root, "settings.json")));
        LauncherSettings.Load(root).EnsureEula(root, () => true);
        Assert.NotNull(LauncherSettings.Load(root).EnsureEula(root, () => throw new InvalidOperationException("asked again")));
    }

    [Fact]
    public void Nickname_IsCheckedAndKept()
    {
        var root = StubHost.NewFolder();
        Assert.Throws<InvalidDataException>(() => new LauncherSettings().SaveNickname(root, "Игрок"));
        new LauncherSettings().SaveNickname(root, "Player_1");
        Assert.Equal("Player_1", LauncherSettings.Load(root).Nickname);
    }

    [Fact]
    public void Memory_IsPulledIntoRange()
    {
        var root = StubHost.NewFolder();
        File.WriteAllText(Path.Combine(root, "settings.json"), """{ "nickname": "Player_1", "memoryMiB": 1024 }""");
        Assert.Equal(2048, LauncherSettings.Load(root).MemoryMiB);
    }

    [Fact]
    public void NullSettings_CountAsDamaged_AndStayOnDisk()
    {
        var root = StubHost.NewFolder();
        File.WriteAllText(Path.Combine(root, "settings.json"), "null");
        Assert.Throws<InvalidDataException>(() => LauncherSettings.Load(root));
        Assert.Equal("null", File.ReadAllText(Path.Combine(root, "settings.json")));
    }
}
