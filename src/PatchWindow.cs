/*
 * Shows the updater's fixed-size window and drives PatchEngine from it. A check runs automatically
 * when the window is first shown, and a full check runs from the check button. The engine works on
 * a thread-pool thread and reports progress through a callback that posts updates to the UI
 * thread. The play button is enabled only after a run finishes without error, and it launches the
 * game client from the install folder. Closing during a run cancels the shared token and delays
 * the close until the run has unwound.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Diagnostics;

sealed class PatchWindow : Form
{
    private readonly String root;
    private readonly Label status;
    private readonly Label counter;
    private readonly ProgressBar bar;
    private readonly Button check;
    private readonly Button play;
    /// <summary>
    /// Shared by every run; cancelling it on close also silences the progress callback.
    /// </summary>
    private readonly CancellationTokenSource cancellation;
    /// <summary>
    /// Set and cleared only on the UI thread, so the check in UpdateFiles blocks overlapping runs
    /// without a lock.
    /// </summary>
    private bool running;
    /// <summary>
    /// Records a close request made during a run so the close can be repeated when the run ends.
    /// </summary>
    private bool closing;

    public PatchWindow(String folder, bool preview = false)
    {
        root = folder;
        Text = "VALBEFEN | Oyun Güncelleyici";
        ClientSize = new Size(850, 480);
        // Setting both limits to the current size keeps the window from being resized.
        MinimumSize = Size;
        MaximumSize = Size;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(23, 20, 17);
        ForeColor = Color.FromArgb(231, 219, 197);
        Font = new Font("Segoe UI", 10F);
        Controls.Add(new Label { Text = "VALBEFEN", Font = new Font("Georgia", 38F, FontStyle.Bold), ForeColor = Color.FromArgb(224, 180, 106), Location = new Point(40, 38), AutoSize = true });
        Controls.Add(new Label { Text = "OYUN GÜNCELLEYİCİ", Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(165, 148, 121), Location = new Point(43, 107), AutoSize = true });
        Controls.Add(new Label { Text = "Maceraya kaldığınız yerden devam edin.", Font = new Font("Segoe UI", 17F), Location = new Point(40, 155), AutoSize = true });
        status = new Label(); status.SetBounds(42, 218, 760, 49); status.Text = "Dosyalar denetlenmek için hazırlanıyor…"; Controls.Add(status);
        counter = new Label { ForeColor = Color.FromArgb(170, 157, 138) }; counter.SetBounds(42, 279, 760, 25); Controls.Add(counter);
        // A range of 0 to 1000 gives the progress bar steps of a tenth of a percent.
        bar = new ProgressBar(); bar.SetBounds(42, 310, 766, 15); bar.Maximum = 1000; Controls.Add(bar);
        check = new Button { Text = "Dosyaları Kontrol Et" }; check.SetBounds(42, 354, 230, 50);
        play = new Button { Text = "OYUNA BAŞLA", Font = new Font("Segoe UI", 12F, FontStyle.Bold) }; play.SetBounds(530, 354, 278, 50); play.Enabled = false;
        foreach (Button button in new[] { check, play }) { button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Color.FromArgb(134, 103, 62); button.BackColor = Color.FromArgb(47, 37, 26); button.ForeColor = ForeColor; Controls.Add(button); }
        LinkLabel site = new LinkLabel { Text = "Oyun Sitesi", LinkColor = Color.FromArgb(219, 181, 121), ActiveLinkColor = Color.White, Location = new Point(42, 433), AutoSize = true };
        site.LinkClicked += delegate { Process.Start(new ProcessStartInfo("https://game-site.example/") { UseShellExecute = true }); };
        Controls.Add(site);
        check.Click += async delegate { await UpdateFiles(true); };
        // Preview windows never start a run, so the screenshot shows the idle state.
        if (!preview) Shown += async delegate { await UpdateFiles(false); };
        cancellation = new CancellationTokenSource();
        // Cancelling the close during a run keeps the controls alive for the callback; the finally
        // block in UpdateFiles closes the window afterwards.
        FormClosing += delegate(Object sender, FormClosingEventArgs e) { cancellation.Cancel(); if (running) { closing = true; e.Cancel = true; status.Text = "Güncelleme durduruluyor…"; } };
        play.Click += delegate { try { Process.Start(new ProcessStartInfo(Path.Combine(root, "metin2client.exe")) { WorkingDirectory = root, UseShellExecute = true }); } catch (Exception exception) { MessageBox.Show(this, "Oyun başlatılamadı: " + exception.Message, "VALBEFEN"); } };
    }

    /// <summary>
    /// Returns at once if a run is already active; full selects the engine's full check, and both
    /// buttons stay disabled until the run ends.
    /// </summary>
    private async Task UpdateFiles(bool full)
    {
        if (running) return;
        running = true; check.Enabled = false; play.Enabled = false;
        try
        {
            await Task.Run(delegate { new PatchEngine(root, delegate(String message, Int32 n, Int32 total)
            {
                // Updates that arrive after close or cancellation are dropped so that no call
                // targets a disposed form.
                if (IsDisposed || cancellation.IsCancellationRequested) return;
                // BeginInvoke posts the update without blocking the worker. When total is 0 the
                // counter shows the connecting text; otherwise the bar gets n·1000/total, computed
                // in 64 bits to avoid overflow, so 3 of 8 gives 375, with a cap at 1000.
                try { BeginInvoke(new Action(delegate { status.Text = message; counter.Text = total > 0 ? n.ToString("N0") + " / " + total.ToString("N0") + " dosya" : "Sunucuya bağlanılıyor…"; bar.Value = total > 0 ? Math.Min(1000, (Int32)((Int64)n * 1000 / total)) : 0; })); }
                catch (InvalidOperationException) { }
            }, cancellation.Token, full).Run(); });

            // Reached only when Run returns normally; the form may have been disposed during the
            // await.
            if (!IsDisposed) { status.Text = "Oyun dosyalarınız güncel. Hazırsınız."; bar.Value = 1000; play.Enabled = true; }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (!IsDisposed) { status.Text = "Güncelleme tamamlanamadı: " + exception.Message; counter.Text = "Bağlantıyı kontrol edip yeniden deneyin."; } }
        finally { running = false; if (!IsDisposed) { if (closing) Close(); else check.Enabled = true; } }
    }
}
