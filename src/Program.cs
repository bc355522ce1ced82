using System.Diagnostics;

namespace Brarevex.Launcher;

public static class Program
{
    public static async Task<int> Main()
    {
        using var cancel = new CancellationTokenSource();
        // The first Ctrl+C cancels the running step; a second one, e.g. at a prompt, ends the process.
        Console.CancelKeyPress += (_, press) => { press.Cancel = !cancel.IsCancellationRequested; cancel.Cancel(); };
        using var http = new HttpClient();
        return await Run(http, cancel.Token);
    }

    public static async Task<int> Run(HttpClient http, CancellationToken cancellation)
    {
        var progress = new ConsoleProgress();
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SectolCraft");
            progress.Report("Папка клиента: " + root);
            var settings = LauncherSettings.Load(root).EnsureEula(root, () => Ask("Вы принимаете лицензионное соглашение Minecraft (EULA)? [y/n]: ").ToLowerInvariant() is "y" or "yes" or "д" or "да");
            if (settings is null)
            {
                Console.WriteLine("Без согласия с EULA игра не запускается.");
                return 1;
            }
            while (true)
            {
                var nickname = Ask(settings.Nickname == "" ? "Ник: " : $"Ник [{settings.Nickname}]: ").Trim();
                if (nickname == "" && settings.Nickname != "") break;
                try { settings = settings.SaveNickname(root, nickname); break; }
                catch (InvalidDataException error) { Console.WriteLine(error.Message); }
            }

            var downloads = new Downloads(http);
            var selected = await Releases.Select(downloads, root, progress, cancellation, TimeSpan.FromSeconds(10));
            if (selected.Notice is not null) Console.WriteLine(selected.Notice);
            var release = selected.Release;
            if (Releases.HasLauncherUpdate(selected))
            {
                progress.Report("Загрузка лаунчера " + release.Launcher.Version + "…");
                var launcher = await downloads.Fetch(release.Launcher.File, root, cancellation);
                if (OperatingSystem.IsLinux()) File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                Process.Start(launcher)?.Dispose();
                progress.Report("Запущен новый лаунчер.");
                return 0;
            }
            if (Version.Parse(Releases.CurrentVersion) < Version.Parse(release.MinimumLauncherVersion))
                throw new InvalidDataException($"Лаунчер {Releases.CurrentVersion} устарел: нужна версия {release.MinimumLauncherVersion} или новее.");

            var installation = await new Installer(downloads, progress).Prepare(release.Client, root, cancellation);
            using var game = GameProcess.Start(release.Client, installation, settings);
            progress.Report("Игра запущена.");
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    private static string Ask(string question)
    {
        Console.Write(question);
        return Console.ReadLine() ?? throw new IOException("Ввод с консоли закрыт.");
    }

    private sealed record ConsoleProgress : IProgress<string>
    {
        public void Report(string value) => Console.WriteLine(value);
    }
}
