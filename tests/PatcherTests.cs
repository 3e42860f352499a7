using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Patcher;

// The stand-in patch server (stubs/sunucu.py) on a free loopback port, serving a folder of its own.
public sealed class Server : IDisposable
{
    public readonly string Folder = Temp(), Url;
    private readonly Process process;

    public Server()
    {
        // Port 0 makes the OS pick an unused loopback port; the listener is stopped at once so the
        // Python process can bind that same port.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        Url = "http://127.0.0.1:" + port + "/";
        File.Copy(Near("metin2client.exe"), Path.Combine(Folder, "metin2client.exe"));
        File.WriteAllText(Path.Combine(Folder, "a.txt"), "merhaba");
        File.WriteAllText(Path.Combine(Folder, "config.cfg"), "sunucu");
        Directory.CreateDirectory(Path.Combine(Folder, "pack"));
        // The 300000 bytes are computed rather than random, so every Server serves identical
        // content for pack/b.eix.
        File.WriteAllBytes(Path.Combine(Folder, "pack", "b.eix"), Enumerable.Range(0, 300000).Select(i => (byte)(i * i % 251)).ToArray());
        process = Process.Start(new ProcessStartInfo("python3", "\"" + Near("sunucu.py") + "\" \"" + Folder + "\" " + port) { UseShellExecute = false });
        // Only returns once the server accepts a TCP connection; each probe connection is closed
        // straight away.
        Wait(delegate { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
    }

    public void Dispose() { process.Kill(); }
}

public static class Patcher
{
    public static string Near(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name); }

    public static string Temp()
    {
        string folder = Path.Combine(Path.GetTempPath(), "otopatcher-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static void Wait(Func<bool> done)
    {
        // DoEvents pumps this thread's message loop, so in-process windows keep updating while we
        // poll every 20 ms, for up to 60 seconds.
        for (Stopwatch clock = Stopwatch.StartNew(); !done() && clock.Elapsed.TotalSeconds < 60; Thread.Sleep(20)) Application.DoEvents();
        // Checks again after the loop, so a timeout fails the test instead of passing silently.
        Assert.True(done());
    }

    // A fresh game folder holding the built patcher.
    public static string Game()
    {
        string game = Temp();
        File.Copy(Near("Otopatcher.exe"), Path.Combine(game, "Otopatcher.exe"));
        return game;
    }

    public static Process Start(string game, Server server, string arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(game, "Otopatcher.exe"), arguments) { UseShellExecute = false };
        start.EnvironmentVariables["VALBEFEN_SUNUCU"] = server.Url;
        return Process.Start(start);
    }

    public static int Run(string game, Server server, string arguments)
    {
        using (Process process = Start(game, server, arguments))
        {
            // 120000 ms is two minutes; a patcher that hangs fails here instead of stalling the
            // run.
            Assert.True(process.WaitForExit(120000));
            return process.ExitCode;
        }
    }

    // Signs the files with one new test certificate, with Mono's makecert, cert2spc and signcode.
    public static void Sign(params string[] files)
    {
        string key = Path.Combine(Temp(), "imza");
        Tool("makecert", "-n CN=VALBEFEN -sv \"" + key + ".pvk\" \"" + key + ".cer\"");
        Tool("cert2spc", "\"" + key + ".cer\" \"" + key + ".spc\"");
        foreach (string file in files) Tool("signcode", "-spc \"" + key + ".spc\" -v \"" + key + ".pvk\" -a sha256 \"" + file + "\"");
    }

    private static void Tool(string name, string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo(name, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            // Output is drained before WaitForExit so the tool cannot block on a full stdout pipe.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    public static string Result(string game) { return File.ReadAllText(Path.Combine(game, "patcher_sonuc.txt")).Trim(); }

    public static void Same(Server server, string game, string rel)
    {
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder, rel)), File.ReadAllBytes(Path.Combine(game, rel)));
    }
}

public class PatcherTests
{
    [Fact]
    public void KontrolRepairsTheGameFolderAndLeavesUserFilesAlone()
    {
        using (Server server = new Server())
        {
            string game = Game();
            File.WriteAllText(Path.Combine(game, "config.cfg"), "oyuncu");
            File.WriteAllText(Path.Combine(game, "locale.cfg"), "kendi");
            Directory.CreateDirectory(Path.Combine(game, "pack"));
            File.WriteAllText(Path.Combine(game, "pack", "b.eix"), "bozuk");
            Assert.Equal(0, Run(game, server, "--kontrol"));
            Assert.Equal("TAMAM | 3 dosya doğrulandı | 3 dosya onarıldı | 0 dosya önbellekten", Result(game));
            Same(server, game, "a.txt");
            Same(server, game, "pack/b.eix");
            Assert.Equal("oyuncu", File.ReadAllText(Path.Combine(game, "config.cfg")));
            Assert.Equal("kendi", File.ReadAllText(Path.Combine(game, "locale.cfg")));
            Assert.True(File.Exists(Path.Combine(game, "loca.cfg")));
            // A second run over the repaired folder should repair nothing and take all three files
            // from the cache.
            Assert.Equal(0, Run(game, server, "--kontrol"));
            Assert.Equal("TAMAM | 3 dosya doğrulandı | 0 dosya onarıldı | 3 dosya önbellekten", Result(game));
        }
    }

    [Fact]
    public void TamChecksWhatTheCacheTrusts()
    {
        using (Server server = new Server())
        {
            string game = Game(), file = Path.Combine(game, "pack", "b.eix");
            DateTime time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The file gets a fixed write time, which is set again after each edit so size and
            // time still match what the first run cached.
            File.Copy(Path.Combine(server.Folder, "pack", "b.eix"), file); File.SetLastWriteTimeUtc(file, time);
            Assert.Equal(0, Run(game, server, "--kontrol"));
            // Flipping one bit keeps the length, so only the content differs from the cached
            // state.
            byte[] changed = File.ReadAllBytes(file); changed[7] ^= 1;
            File.WriteAllBytes(file, changed); File.SetLastWriteTimeUtc(file, time);
            Assert.Equal(0, Run(game, server, "--kontrol"));
            // A plain --kontrol trusts the cache and leaves the altered file as it is; only --tam
            // rechecks it and restores it.
            Assert.Equal(changed, File.ReadAllBytes(file));
            Assert.Equal(0, Run(game, server, "--kontrol --tam"));
            Same(server, game, "pack/b.eix");
        }
    }

    [Fact]
    public void APartialDownloadIsResumed()
    {
        using (Server server = new Server())
        using (WebClient web = new WebClient())
        {
            string game = Game(), parts = Path.Combine(game, ".valbefen", "indirme");
            // The first two fields of the crclist row for pack/b.eix form the name of its partial
            // download file.
            string[] row = web.DownloadString(server.Url + "0.0.0.1/crclist").Split('\n').Single(r => r.EndsWith(" pack/b.eix")).Split(' ');
            byte[] packed = web.DownloadData(server.Url + "0.0.0.1/pack/b.eix.lz");
            Directory.CreateDirectory(parts);
            // Half of the compressed file is left as a partial, which the patcher should continue
            // and log as DEVAM.
            File.WriteAllBytes(Path.Combine(parts, row[0] + "_" + row[1] + ".lz.part"), packed.Take(packed.Length / 2).ToArray());
            Assert.Equal(0, Run(game, server, "--kontrol"));
            Assert.Contains("DEVAM pack/b.eix", File.ReadAllText(Path.Combine(game, ".valbefen", "patcher.log")));
            Same(server, game, "pack/b.eix");
        }
    }

    [Fact]
    public void AListWithoutTheClientFails()
    {
        using (Server server = new Server())
        {
            string game = Game();
            // Without the client in the served folder the run must end with exit code 1 and a
            // HATA: result.
            File.Delete(Path.Combine(server.Folder, "metin2client.exe"));
            Assert.Equal(1, Run(game, server, "--kontrol"));
            Assert.StartsWith("HATA: ", Result(game));
        }
    }

    [Fact]
    public void OnlyAPatcherSignedLikeThisOneReplacesIt()
    {
        using (Server server = new Server())
        {
            string game = Game(), patcher = Path.Combine(game, "Otopatcher.exe"), signed = Path.Combine(Temp(), "Otopatcher.exe");
            byte[] update = File.ReadAllBytes(Near("metin2client.exe"));
            // The update is the client's bytes cut or padded to 70000, so it always differs from
            // the current patcher.
            Array.Resize(ref update, 70000);
            File.WriteAllBytes(signed, update);
            // Both files are signed with the same fresh certificate, but the server gets the
            // unsigned bytes first.
            Sign(patcher, signed);
            byte[] before = File.ReadAllBytes(patcher);
            File.WriteAllBytes(Path.Combine(server.Folder, "Otopatcher.exe"), update);
            // With no arguments the patcher stays open after writing its result, so it is killed
            // once the result appears.
            using (Process unsigned = Start(game, server, ""))
            {
                Wait(() => File.Exists(Path.Combine(game, "patcher_sonuc.txt")));
                unsigned.Kill();
                unsigned.WaitForExit();
            }
            Assert.Equal(before, File.ReadAllBytes(patcher));
            File.Copy(signed, Path.Combine(server.Folder, "Otopatcher.exe"), true);
            Assert.Equal(0, Run(game, server, ""));
            Assert.Equal(File.ReadAllBytes(signed), File.ReadAllBytes(patcher));
            Assert.Single(Directory.GetFiles(game, "Otopatcher.exe.*.old"));
            // The replacement is launched with --guncellendi, and that shows up in syslog.txt.
            Wait(() => File.Exists(Path.Combine(game, "syslog.txt")));
            Assert.Contains("--guncellendi", File.ReadAllText(Path.Combine(game, "syslog.txt")));
        }
    }
}

// The window in this process: PatchEngine reads VALBEFEN_SUNUCU once, so these share one server.
public class WindowTests : IClassFixture<Server>
{
    private readonly Server server;

    public WindowTests(Server shared)
    {
        server = shared;
        Environment.SetEnvironmentVariable("VALBEFEN_SUNUCU", server.Url);
    }

    [Fact]
    public void OnizlemeDrawsTheWindow()
    {
        string game = Game(), png = Path.Combine(game, "out.png");
        Assert.Equal(0, Run(game, server, "--onizleme \"" + png + "\""));
        using (Bitmap image = new Bitmap(png))
        using (PatchWindow window = new PatchWindow(game, true))
            Assert.Equal(window.Size, image.Size);
    }

    [Fact]
    public void TheOpeningCheckEnablesPlayWhichStartsTheClient()
    {
        // This folder has no patcher in it; the window runs inside this test process.
        string game = Temp();
        using (PatchWindow window = new PatchWindow(game))
        {
            Button play = window.Controls.OfType<Button>().Single(b => b.Text == "OYUNA BAŞLA");
            window.Show();
            Wait(() => play.Enabled);
            play.PerformClick();
            Wait(() => File.Exists(Path.Combine(game, "syslog.txt")));
        }
    }

    [Fact]
    public void ClosingDuringTheCheckCancelsIt()
    {
        string game = Temp();
        PatchWindow window = new PatchWindow(game);
        Label status = window.Controls.OfType<Label>().Single(l => l.Text.StartsWith("Dosyalar denetlenmek"));
        string waiting = status.Text;
        window.Show();
        // Closes only after the check has visibly started, so the close has a check to cancel and
        // no result file may appear.
        Wait(() => status.Text != waiting);
        window.Close();
        Assert.Equal("Güncelleme durduruluyor…", status.Text);
        Wait(() => window.IsDisposed);
        Assert.False(File.Exists(Path.Combine(game, "patcher_sonuc.txt")));
    }
}
