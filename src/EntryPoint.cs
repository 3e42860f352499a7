/*
 * Starts the game updater in one of three modes chosen by command-line flags: a windowed run, a
 * headless "--kontrol" run that reports through its exit code, or an "--onizleme" run that renders
 * the window to a PNG. A run with neither flag first tries to replace its own executable with a
 * build downloaded from PatchEngine.SelfUrl. The download is accepted only when it carries a valid
 * Authenticode signature from the same certificate as the running file. After a swap the updater
 * relaunches itself and exits. A named mutex keyed to the install folder keeps one updater per
 * folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Windows.Forms;

internal static class EntryPoint
{
    /// <summary>
    /// Held for the life of the process so that a second updater in the same folder finds the mutex
    /// taken; it is released early only before a self-update relaunch.
    /// </summary>
    private static Mutex instanceMutex;

    [STAThread]
    private static void Main(string[] args)
    {
        // Forces TLS 1.2 for the self-update download and for later web requests made in this
        // process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        String folder = AppDomain.CurrentDomain.BaseDirectory;
        // Later relative paths resolve against the install folder, not the folder the updater was
        // launched from.
        Directory.SetCurrentDirectory(folder);
        if (Array.IndexOf(args, "--onizleme") < 0)
        {
            String key;
            using (SHA256 hash = SHA256.Create())
            {
                // Hashing the lowercased folder gives a fixed-length mutex name that ignores path
                // case, so C:\Game and c:\game share one lock.
                key = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(folder.ToLowerInvariant()))).Replace("-", "");
            }
            bool first;
            // The Local\ prefix limits the lock to the current session; preview runs skip it so a
            // screenshot can be taken while the updater is open.
            instanceMutex = new Mutex(true, "Local\\VALBEFEN_" + key, out first);
            if (!first)
            {
                // Headless checks exit with code 1 without showing a dialog.
                if (Array.IndexOf(args, "--kontrol") < 0) MessageBox.Show("Bu klasör için güncelleyici zaten açık.", "VALBEFEN");
                Environment.ExitCode = 1;
                return;
            }
        }

        // Self-update runs before any patching; a true result means the executable on disk was
        // replaced.
        if (Array.IndexOf(args, "--onizleme") < 0 && Array.IndexOf(args, "--kontrol") < 0 && SelfUpdate(args))
        {
            // The mutex is released before the relaunch so the new process can acquire it instead
            // of exiting as a duplicate.
            try { instanceMutex.ReleaseMutex(); instanceMutex.Dispose(); } catch { }
            List<String> arguments = new List<String>();
            foreach (String a in args) arguments.Add("\"" + a + "\"");
            // The added flag makes the relaunched process skip the download in SelfUpdate, which
            // prevents an update loop.
            arguments.Add("--guncellendi");
            Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, String.Join(" ", arguments)) { WorkingDirectory = folder, UseShellExecute = false });
            return;
        }

        if (Array.IndexOf(args, "--kontrol") >= 0)
        {
            try
            {
                // Progress is discarded in headless mode; "--tam" requests the full check that the
                // window's button also asks for.
                new PatchEngine(folder, delegate { }, CancellationToken.None, Array.IndexOf(args, "--tam") >= 0).Run();
                Environment.ExitCode = 0;
            }
            catch (Exception exception)
            {
                // Errors go to a result file because this mode shows no window.
                File.WriteAllText(Path.Combine(folder, "patcher_sonuc.txt"), "HATA: " + exception.Message, Encoding.UTF8);
                Environment.ExitCode = 1;
            }
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Preview needs exactly the flag and an output path; any other argument shape falls
        // through to the normal window.
        if (args.Length == 2 && args[0] == "--onizleme")
        {
            using (PatchWindow window = new PatchWindow(folder, true))
            using (Bitmap bitmap = new Bitmap(window.Width, window.Height))
            {
                window.ShowInTaskbar = false;
                window.StartPosition = FormStartPosition.Manual;
                // Placing the window off screen lets it create and lay out its controls without
                // being seen, and DoEvents lets it paint before DrawToBitmap captures it.
                window.Location = new System.Drawing.Point(-10000, -10000);
                window.Show();
                Application.DoEvents();
                window.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height));
                bitmap.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                window.Close();
            }
            return;
        }
        Application.Run(new PatchWindow(folder));
    }

    /// <summary>
    /// Returns true only when a different executable from the same signer has been moved into
    /// place; any download, validation or file error returns false so startup continues with the
    /// current build.
    /// </summary>
    private static bool SelfUpdate(String[] args)
    {
        String current = Assembly.GetExecutingAssembly().Location;
        // Backups left by earlier swaps are removed here, once the process that used them has
        // exited.
        foreach (String old in Directory.GetFiles(Path.GetDirectoryName(current), Path.GetFileName(current) + "*.old"))
        {
            try { File.Delete(old); } catch { }
        }
        if (Array.IndexOf(args, "--guncellendi") >= 0) return false;
        Byte[] update;
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PatchEngine.SelfUrl);
            request.UserAgent = "VALBEFEN-Patcher/" + PatchEngine.Version;
            request.Timeout = 10000;
            request.ReadWriteTimeout = 20000;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memory = new MemoryStream())
            {
                // A declared length above 20 MiB is rejected before reading; an unknown length
                // (-1) passes and is checked after the download.
                if (response.ContentLength > 20971520L) return false;
                stream.CopyTo(memory);
                update = memory.ToArray();
                // A body whose size differs from the declared length is dropped as truncated.
                if (response.ContentLength > 0 && update.Length != response.ContentLength) return false;
            }
        }
        catch (WebException exception) { if (exception.Response != null) exception.Response.Close(); return false; }
        catch { return false; }
        // Accepts only images of 64 KiB to 20 MiB that start with the "MZ" executable header.
        if (update.Length < 65536 || update.Length > 20971520 || update[0] != 'M' || update[1] != 'Z') return false;
        Byte[] currentBytes;
        try { currentBytes = File.ReadAllBytes(current); }
        catch { return false; }
        // An identical download means there is nothing new, so no swap happens.
        if (currentBytes.Length == update.Length)
        {
            bool same = true;
            for (Int32 i = 0; i < currentBytes.Length; i++) if (currentBytes[i] != update[i]) { same = false; break; }
            if (same) return false;
        }
        // Signer throws on a missing, invalid or non-matching signature, and the catch turns that
        // into a rejected update; the two thumbprints must match exactly.
        try { if (Signer(update) != Signer(currentBytes)) return false; }
        catch { return false; }
        String next = current + ".new";
        // Ticks make each backup name unique, and the name matches the *.old pattern that is
        // cleaned up on the next start.
        String backup = current + "." + DateTime.Now.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".old";
        try
        {
            File.WriteAllBytes(next, update);
            // Windows allows renaming a running executable, so the live file is moved aside rather
            // than overwritten.
            File.Move(current, backup);
            // If the new file cannot take the original name, the backup is moved back before the
            // error reaches the outer catch.
            try { File.Move(next, current); }
            catch { File.Move(backup, current); throw; }
            return true;
        }
        catch
        {
            try { File.Delete(next); } catch { }
            return false;
        }
    }

    // Güncelleme yalnızca bu programı imzalayan sertifikayla Authenticode (SHA-256) imzalıysa alınır.
    private static String Signer(Byte[] image)
    {
        // The PE header offset is stored at 0x3c, and the optional header starts 24 bytes after
        // it, past the 4-byte signature and the 20-byte file header. Magic 0x20b marks PE32+,
        // whose certificate-table directory entry sits at offset 144 instead of 128.
        Int32 optional = BitConverter.ToInt32(image, 0x3c) + 24, entry = optional + (BitConverter.ToUInt16(image, optional) == 0x20b ? 144 : 128);
        Int32 table = BitConverter.ToInt32(image, entry), length = BitConverter.ToInt32(image, entry + 4);
        // The certificate table starts with an 8-byte WIN_CERTIFICATE header (length, revision,
        // type), and the header counts toward that length; the remaining bytes are the PKCS #7
        // signature.
        Byte[] message = new Byte[BitConverter.ToInt32(image, table) - 8];
        Array.Copy(image, table + 8, message, 0, message.Length);
        SignedCms signature = new SignedCms();
        signature.Decode(message);
        // Passing true verifies only the signature itself and skips chain validation, so
        // acceptance rests on the thumbprint comparison.
        signature.CheckSignature(true);
        Byte[] content = signature.ContentInfo.Content;
        using (SHA256 hash = SHA256.Create())
        {
            // Authenticode hashes the whole file except the 4-byte checksum at optional+64, the
            // 8-byte certificate directory entry and the certificate table; these four blocks
            // cover the remaining ranges in order.
            hash.TransformBlock(image, 0, optional + 64, null, 0);
            hash.TransformBlock(image, optional + 68, entry - optional - 68, null, 0);
            hash.TransformBlock(image, entry + 8, table - entry - 8, null, 0);
            hash.TransformFinalBlock(image, table + length, image.Length - table - length);
            Byte[] digest = hash.Hash;
            // The signed content ends with the file digest, so its last 32 bytes are compared with
            // the computed hash.
            for (Int32 i = 0; i < digest.Length; i++) if (digest[i] != content[content.Length - digest.Length + i]) throw new CryptographicException("İmza dosyayla uyuşmuyor.");
        }
        // The first signer's thumbprint is the value SelfUpdate compares between the old and new
        // files.
        return signature.SignerInfos[0].Certificate.Thumbprint;
    }
}
