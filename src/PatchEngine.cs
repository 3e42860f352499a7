/*
 * Downloads a file list from an update server, checks each listed game file against its listed
 * size and CRC-32, and replaces any file that does not match with a freshly downloaded and
 * unpacked copy. Run drives the flow: it parses the list into Item records, checks and filters
 * their paths, clears stale partial downloads, loads the verification cache, then validates or
 * installs each item in list order and saves the cache in a finally block. Install resumes partial
 * downloads with HTTP ranges, unpacks them with an embedded helper program, verifies the result
 * and moves it into place, retrying up to five times. The cache lets a quick run skip hashing a
 * file whose size, CRC and last write time are unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

internal sealed class PatchEngine
{
    public const string Version = "2.3";
    /// <summary>
    /// The server value is joined to paths by plain concatenation, so a value without a trailing
    /// slash runs into the next path segment.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("VALBEFEN_SUNUCU") ?? "http://203.0.113.10:30080/";
    private static readonly string BaseUrl = Server + "0.0.0.1/";
    public static readonly string SelfUrl = Server + "Otopatcher.exe";
    /// <summary>
    /// root always ends with a directory separator, which SafePath's prefix test depends on.
    /// </summary>
    private readonly string root, work, log, cachePath;
    private readonly Action<string, int, int> progress;
    private readonly System.Threading.CancellationToken cancel;
    private readonly bool full;
    private readonly Dictionary<string, Seen> cache = new Dictionary<string, Seen>(StringComparer.OrdinalIgnoreCase);
    public PatchEngine(string directory, Action<string, int, int> callback, System.Threading.CancellationToken token, bool fullCheck = false)
    {
        // Both "C:\Game" and "C:\Game\" become "C:\Game\", so a sibling path such as "C:\GameX\a"
        // fails SafePath's StartsWith check.
        root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        work = Path.Combine(root, ".valbefen"); Directory.CreateDirectory(work);
        log = Path.Combine(work, "patcher.log"); cachePath = Path.Combine(work, "dogrulama.cache"); progress = callback; cancel = token; full = fullCheck;
    }
    /// <summary>
    /// Rows are hex CRC, size, write ticks and relative path, separated by tabs; the split is
    /// limited to four fields so a tab inside the path stays in the last one. Rows that fail to
    /// parse are skipped, while any read error empties the whole cache. A full check never loads
    /// the cache, so every file gets hashed.
    /// </summary>
    private void LoadCache()
    {
        if (full || !File.Exists(cachePath)) return;
        try
        {
            foreach (string row in File.ReadAllLines(cachePath, Encoding.UTF8))
            {
                string[] f = row.Split(new [] { '\t' }, 4); uint c; long s, ticks;
                if (f.Length == 4 && uint.TryParse(f[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out c) &&
                    long.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out s) && long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out ticks))
                    cache[f[3]] = new Seen { Crc = c, Size = s, Ticks = ticks };
            }
        }
        catch (Exception ex) { cache.Clear(); Log("ONBELLEK OKUNAMADI " + ex.Message); }
    }
    /// <summary>
    /// Writes entries only for items in the current list, in list order, so entries for files no
    /// longer listed are dropped. Writing to a .tmp file first and then replacing or moving it
    /// leaves the previous cache file intact if the write fails partway; errors are only logged.
    /// </summary>
    private void SaveCache(List<Item> items)
    {
        try
        {
            StringBuilder sb = new StringBuilder();
            foreach (Item item in items)
            {
                Seen s; if (!cache.TryGetValue(item.Rel, out s)) continue;
                sb.Append(s.Crc.ToString("x8")).Append('\t').Append(s.Size.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(s.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(item.Rel).Append("\r\n");
            }
            string tmp = cachePath + ".tmp"; File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(cachePath)) File.Replace(tmp, cachePath, null); else File.Move(tmp, cachePath);
        }
        catch (Exception ex) { Log("ONBELLEK YAZILAMADI " + ex.Message); }
    }
    private bool Cached(Item item)
    {
        // A hit needs the stored CRC and size to equal the list entry, and the file on disk to
        // have that size and the exact stored write time in ticks; any change to either side
        // forces a real hash.
        Seen s; if (!cache.TryGetValue(item.Rel, out s) || s.Crc != item.Crc || s.Size != item.Size) return false;
        FileInfo info = new FileInfo(item.Full); return info.Exists && info.Length == item.Size && info.LastWriteTimeUtc.Ticks == s.Ticks;
    }
    /// <summary>
    /// Records the file's actual length and write time; Run calls this only after the item passed
    /// Valid or was installed.
    /// </summary>
    private void Remember(Item item)
    {
        FileInfo info = new FileInfo(item.Full);
        if (info.Exists) cache[item.Rel] = new Seen { Crc = item.Crc, Size = info.Length, Ticks = info.LastWriteTimeUtc.Ticks };
    }
    private static readonly uint[] table = MakeTable();
    private sealed class Seen { public uint Crc; public long Size, Ticks; }
    /// <summary>
    /// Builds the standard reflected CRC-32 lookup table for polynomial 0xedb88320; Valid uses it
    /// one byte at a time with a start value and final XOR of 0xffffffff.
    /// </summary>
    private static uint[] MakeTable()
    {
        uint[] t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }
    private void Log(string message) { File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, Encoding.UTF8); }
    private void SeedLocale()
    {
        // Mevcut dil dosyalarına dokunulmaz; yalnızca eksik olanlar yazılır.
        string locale = Path.Combine(root, "locale.cfg"), loca = Path.Combine(root, "loca.cfg");
        if (!File.Exists(locale)) File.WriteAllText(locale, "10012 1254 tr\r\n", Encoding.ASCII);
        if (!File.Exists(loca)) File.WriteAllText(loca, "1254 tr", Encoding.ASCII);
    }
    /// <summary>
    /// Rejects the path if any segment is a listed directory name, the file name is listed or
    /// starts with "account", the extension is listed, or the name equals the running executable's.
    /// For example "Logs/x.txt" lowercases to segment "logs" and is excluded.
    /// </summary>
    private bool Include(string rel)
    {
        string p = rel.Replace('/', '\\').ToLowerInvariant();
        foreach (string part in p.Split('\\'))
            if (Array.IndexOf(new [] { "savedaccounts", "logs", "screenshot", "screenshots", "temp", "shadercache", "__pycache__", ".git", "mark", "upload", ".valbefen" }, part) >= 0) return false;
        string name = Path.GetFileName(p);
        if (Array.IndexOf(new [] { "logininfo.xml", "syserr.txt", "syslog.txt", "channel.inf", "auto_hunt_resume.cfg", "config.cfg", "locale.cfg", "loca.cfg", "crclist" }, name) >= 0 || name.StartsWith("account")) return false;
        if (Array.IndexOf(new [] { ".log", ".dmp", ".bak", ".tmp", ".old", ".new", ".aciliyor", ".part" }, Path.GetExtension(name)) >= 0) return false;
        string self = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
        return !name.Equals(self, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Rejects rooted paths, any colon, ".." segments and empty segments such as those from "a//b"
    /// or a leading slash, then requires the resolved path to start with root. Run calls this
    /// before Include, so a bad path aborts the run even for an entry that would be excluded.
    /// </summary>
    private string SafePath(string rel)
    {
        rel = rel.Replace('/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(rel) || rel.IndexOf(':') >= 0) throw new InvalidDataException("Geçersiz dosya yolu.");
        foreach (string part in rel.Split(Path.DirectorySeparatorChar)) if (part == ".." || part.Length == 0) throw new InvalidDataException("Geçersiz dosya yolu.");
        string full = Path.GetFullPath(Path.Combine(root, rel));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Geçersiz dosya yolu.");
        return full;
    }
    private string Url(string rel)
    {
        string[] parts = rel.Replace('\\', '/').Split('/');
        // Each segment is escaped on its own so the slashes stay separators; "data/a b.x" becomes
        // "data/a%20b.x.lz" after BaseUrl.
        for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
        return BaseUrl + string.Join("/", parts) + ".lz";
    }
    private HttpWebRequest Request(string url)
    {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        r.UserAgent = "VALBEFEN-Patcher/" + Version; r.Timeout = 30000; r.ReadWriteTimeout = 60000;
        // Bypasses local HTTP caching so the list and files are always fetched from the server.
        r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        return r;
    }
    private bool Valid(Item item)
    {
        // The cheap size check comes first, so a file of the wrong length is never hashed.
        if (!File.Exists(item.Full) || new FileInfo(item.Full).Length != item.Size) return false;
        uint crc = 0xffffffff;
        byte[] buffer = new byte[4 * 1024 * 1024];
        using (FileStream input = new FileStream(item.Full, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, FileOptions.SequentialScan))
            for (int n; (n = input.Read(buffer, 0, buffer.Length)) > 0; )
            {
                // Cancellation is checked once per 4 MiB chunk, so a large file can be abandoned
                // midway.
                cancel.ThrowIfCancellationRequested();
                for (int i = 0; i < n; i++) crc = table[(crc ^ buffer[i]) & 0xff] ^ (crc >> 8);
            }
        return (crc ^ 0xffffffff) == item.Crc;
    }
    private string Helper()
    {
        string path = Path.Combine(work, "lzx_v2.exe");
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("lzx_v2.exe"))
        {
            if (s == null) throw new InvalidOperationException("Güncelleme aracı bulunamadı.");
            byte[] bytes; using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); bytes = m.ToArray(); }
            // The helper is rewritten only when missing or when its bytes differ from the embedded
            // resource.
            if (!File.Exists(path) || !Equal(File.ReadAllBytes(path), bytes)) File.WriteAllBytes(path, bytes);
        }
        return path;
    }
    /// <summary>
    /// The name comes from the expected CRC and size, so a partial download is resumed only for the
    /// same target content; CRC 0x1a2b3c4d with size 2048 gives "1a2b3c4d_2048.lz.part".
    /// </summary>
    private string PartPath(Item item) { return Path.Combine(work, "indirme", item.Crc.ToString("x8") + "_" + item.Size.ToString(CultureInfo.InvariantCulture) + ".lz.part"); }
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
    /// <summary>
    /// Deletes every file in the download folder whose name does not match a current item's part
    /// name, and also a fixed-name partial file in the work folder.
    /// </summary>
    private void CleanParts(List<Item> items)
    {
        // Farklı güncelleme sürümlerinden kalan kısmi dosyalar asla birleştirilmez.
        string dir = Path.Combine(work, "indirme");
        if (!Directory.Exists(dir)) return;
        HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Item item in items) keep.Add(Path.GetFileName(PartPath(item)));
        foreach (string path in Directory.GetFiles(dir)) if (!keep.Contains(Path.GetFileName(path))) TryDelete(path);
        TryDelete(Path.Combine(work, "download.lz.part"));
    }
    private static bool Equal(byte[] a, byte[] b) { if (a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }
    /// <summary>
    /// Tries up to five times to download, unpack, verify and move one item into place;
    /// cancellation is rethrown at once, other failures are logged and retried.
    /// </summary>
    private void Install(Item item, string helper, int index, int total)
    {
        Exception last = null;
        for (int attempt = 0; attempt < 5; attempt++)
        {
            cancel.ThrowIfCancellationRequested();
            try
            {
                string part = PartPath(item), opened = Path.Combine(work, "opened.part");
                Directory.CreateDirectory(Path.GetDirectoryName(part));
                // An existing part file's length becomes the byte offset for a Range request.
                long start = File.Exists(part) ? new FileInfo(part).Length : 0;
                bool skipped = false;
                HttpWebRequest request = Request(Url(item.Rel));
                if (start > 0) request.AddRange(start);
                HttpWebResponse rangeResponse = null;
                try { rangeResponse = (HttpWebResponse)request.GetResponse(); }
                catch (WebException ex)
                {
                    HttpWebResponse rejected = ex.Response as HttpWebResponse;
                    // A 416 answer while a part file exists is taken to mean the part is already
                    // complete, so the download is skipped and the part goes straight to
                    // unpacking.
                    if (start > 0 && rejected != null && rejected.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        rejected.Close(); skipped = true;
                    }
                    else { if (rejected != null) rejected.Close(); throw; }
                }
                if (!skipped) using (HttpWebResponse response = rangeResponse)
                {
                    // The server may ignore the range and answer 200 with the whole body; then
                    // start resets to zero and the part file is recreated instead of appended to.
                    bool resume = start > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                    if (!resume) start = 0; else Log("DEVAM " + item.Rel + " " + (start / 1024 / 1024) + " MB");
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(part, resume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // ContentLength is the remaining byte count, or -1 when unknown, which is
                        // clamped to zero so expected equals start.
                        long done = start, reported = start, expected = start + Math.Max(0, response.ContentLength);
                        byte[] copyBuffer = new byte[1024 * 1024];
                        for (int n; (n = input.Read(copyBuffer, 0, copyBuffer.Length)) > 0; )
                        {
                            cancel.ThrowIfCancellationRequested();
                            output.Write(copyBuffer, 0, n); done += n;
                            // Progress is reported roughly every 4 MiB rather than per buffer.
                            if (done - reported > 4L * 1024 * 1024)
                            {
                                progress("İndiriliyor: " + item.Rel + " (" + (done / 1048576) + (expected > start ? " / " + (expected / 1048576) : "") + " MB)", index, total);
                                reported = done;
                            }
                        }
                        // A short body throws while keeping the part file, so the next attempt
                        // resumes from its new length.
                        if (response.ContentLength > 0 && done < expected) throw new IOException("Bağlantı koptu (" + (done / 1048576) + " / " + (expected / 1048576) + " MB), devam edilecek.");
                    }
                }
                progress("Açılıyor: " + item.Rel, index, total);
                // The helper gets "d" and the part and output paths; output always goes to the
                // single opened.part file in the work folder.
                ProcessStartInfo startInfo = new ProcessStartInfo(helper, "d \"" + part + "\" \"" + opened + "\"");
                startInfo.UseShellExecute = false; startInfo.CreateNoWindow = true;
                Process process = Process.Start(startInfo);
                try
                {
                    // Polls every 200 ms so a cancellation can kill the helper rather than wait
                    // for it.
                    while (!process.WaitForExit(200))
                        if (cancel.IsCancellationRequested) { try { process.Kill(); } catch { } cancel.ThrowIfCancellationRequested(); }
                    // A failed unpack deletes the part, so the next attempt downloads from
                    // scratch.
                    if (process.ExitCode != 0) { TryDelete(part); throw new IOException("Dosya açılamadı: " + item.Rel); }
                }
                finally { if (process != null) process.Dispose(); }
                // The unpacked output is checked against the listed size and CRC before it
                // replaces anything.
                Item check = new Item { Full = opened, Size = item.Size, Crc = item.Crc };
                if (!Valid(check)) { TryDelete(part); TryDelete(opened); throw new IOException("Dosya doğrulaması başarısız: " + item.Rel); }
                Directory.CreateDirectory(Path.GetDirectoryName(item.Full));
                if (File.Exists(item.Full)) File.Replace(opened, item.Full, null); else File.Move(opened, item.Full);
                File.Delete(part);
                Log("ONARILDI " + item.Rel);
                return;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { last = ex; Log("DENEME " + (attempt + 1) + " " + item.Rel + " " + ex.Message); if (cancel.WaitHandle.WaitOne(2000 * (attempt + 1))) cancel.ThrowIfCancellationRequested(); }
        }
        // After the fifth failure the last exception is wrapped with the item's path.
        throw new IOException(item.Rel + ": " + last.Message, last);
    }
    public void Run()
    {
        SeedLocale();
        Log("KONTROL BASLADI v" + Version + " x64 " + (full ? "tam" : "hizli"));
        progress("Güncelleme listesi alınıyor…", 0, 0);
        List<Item> items = new List<Item>();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HttpWebResponse listResponse;
        // The error response is closed before rethrowing so its connection is released.
        try { listResponse = (HttpWebResponse)Request(BaseUrl + "crclist").GetResponse(); }
        catch (WebException ex) { if (ex.Response != null) ex.Response.Close(); throw; }
        using (HttpWebResponse response = listResponse)
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(28591)))
        {
            string row; System.Text.RegularExpressions.Regex space = new System.Text.RegularExpressions.Regex(@"\s+");
            while ((row = reader.ReadLine()) != null)
            {
                cancel.ThrowIfCancellationRequested();
                // Splits on whitespace into at most five fields so the fifth, the path, may
                // contain spaces; only the first (hex CRC), second (size) and fifth are used, and
                // shorter rows are skipped.
                string[] p = space.Split(row.Trim(), 5);
                if (p.Length != 5) continue;
                string full = SafePath(p[4]); if (!Include(p[4])) continue;
                // A repeated included path aborts the whole run.
                if (!seen.Add(p[4])) throw new InvalidDataException("Tekrarlanan dosya kaydı.");
                long size = long.Parse(p[1], CultureInfo.InvariantCulture);
                if (size < 0 || size > 0xffffffffL) throw new InvalidDataException("Geçersiz dosya boyutu.");
                items.Add(new Item { Rel = p[4], Full = full, Size = size, Crc = uint.Parse(p[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture) });
            }
        }
        // The list must be non-empty and contain the expected executable entry, otherwise nothing
        // is checked.
        if (items.Count == 0 || !items.Exists(i => i.Rel.Equals("metin2client.exe", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Güncelleme listesi eksik.");
        string helper = Helper(); int repaired = 0, cached = 0;
        // Stale partial downloads are removed before any download can resume one.
        CleanParts(items);
        LoadCache();
        try
        {
            for (int i = 0; i < items.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                Item item = items[i];
                // Cache hits report progress only every 50th index to keep callback traffic low.
                if (!full && Cached(item)) { cached++; if (i % 50 == 0) progress("Kontrol ediliyor: " + item.Rel, i, items.Count); continue; }
                progress("Kontrol ediliyor: " + item.Rel, i, items.Count);
                // The entry is dropped before checking, so if Valid or Install throws, a stale
                // entry is not written back by SaveCache.
                cache.Remove(item.Rel);
                if (!Valid(item)) { Install(item, helper, i, items.Count); repaired++; }
                Remember(item);
            }
        }
        finally { SaveCache(items); }
        string result = "TAMAM | " + items.Count + " dosya doğrulandı | " + repaired + " dosya onarıldı | " + cached + " dosya önbellekten";
        // The summary line is written to the game folder as well as the log.
        File.WriteAllText(Path.Combine(root, "patcher_sonuc.txt"), result + Environment.NewLine, Encoding.UTF8);
        Log(result); progress("Oyun dosyalarınız güncel.", items.Count, items.Count);
    }
    private sealed class Item { public string Rel, Full; public long Size; public uint Crc; }
}
