using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Brarevex.Launcher;

public static class GameProcess
{
    public static void ValidateNickname(string nickname)
    {
        if (!Regex.IsMatch(nickname, "^[A-Za-z0-9_]{3,16}$"))
            throw new InvalidDataException("Ник должен состоять из 3–16 латинских букв, цифр или знаков подчёркивания.");
    }

    /// <summary>
    /// The game started from a client folder is recorded in its game.pid as the process id and
    /// start time, so a record whose process is gone, or whose id was reused, does not block. The
    /// start time read by another process differs by milliseconds, hence the one-second margin.
    /// </summary>
    public static void EnsureNotRunning(string root)
    {
        var record = SafeFiles.Within(root, "game.pid");
        if (!File.Exists(record)) return;
        var parts = File.ReadAllText(record).Split(' ');
        try
        {
            using var process = Process.GetProcessById(int.Parse(parts[0]));
            if (!process.HasExited && Math.Abs(process.StartTime.Ticks - long.Parse(parts[1])) < TimeSpan.TicksPerSecond)
                throw new IOException("Игра уже запущена из этой папки клиента. Закройте её и повторите запуск.");
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }

    public static Process Start(ClientManifest client, Installation installation, LauncherSettings settings)
    {
        EnsureNotRunning(installation.Root);
        string Native(string name) => SafeFiles.Within(installation.Natives, name);
        string Cached(string path) => SafeFiles.Within(installation.Cache, path);
        var start = new ProcessStartInfo(installation.Java) { WorkingDirectory = installation.Game };
        string[] arguments = [
            $"-Xmx{settings.MemoryMiB}M",
            "-Djava.library.path=" + Native("java"),
            "-Djna.tmpdir=" + Native("jna"),
            "-Dorg.lwjgl.system.SharedLibraryExtractPath=" + Native("lwjgl"),
            "-Dio.netty.native.workdir=" + Native("netty"),
            .. client.JvmArguments,
            client.LoggingArgument.Replace("${path}", Cached(client.LoggingPath)),
            "-cp", string.Join(Path.PathSeparator, client.ClassPath.Select(Cached)),
            client.MainClass,
            "--username", settings.Nickname,
            "--version", client.Minecraft,
            "--gameDir", installation.Game,
            "--assetsDir", Cached("assets"),
            "--assetIndex", client.AssetIndexId,
            // There is no sign-in, so the token is a placeholder.
            "--accessToken", "0",
            .. client.GameArguments,
            "--quickPlayMultiplayer", client.ServerAddress];
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        SafeFiles.WriteNewOrReplace(SafeFiles.Within(installation.Root, "game.pid"), $"{process.Id} {process.StartTime.Ticks}");
        return process;
    }
}
