/*
 * Downloads a published release archive, checks its size, SHA-256 hash, Windows signature, signer
 * thumbprint and version, and swaps it in for the running executable. DownloadAsync streams the
 * zip into a fresh staging folder and hands it to ExtractVerified, which writes the single FMS.exe
 * entry as next.exe and runs VerifyExecutable. PrepareWorker writes plan.json, copies the running
 * executable to updater.exe and starts it with --apply-update, then polls the staging folder for a
 * "ready" or "error.txt" file. Apply, running in that copy, rechecks the hashes and signature,
 * waits for the parent to exit and for a "go" file, then ReplaceAndStart swaps the executable and
 * relaunches it. Marker files in the staging folder are the only channel between the two
 * processes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TalbeTix
{
    /// <summary>
    /// Release description; DownloadAsync round-trips an instance through JavaScriptSerializer, so
    /// the lower-case property names are its serialized form.
    /// </summary>
    public sealed class FmsRelease {
        public int schemaVersion { get; set; }
        public string version { get; set; }
        public string downloadUrl { get; set; }
        public string sha256 { get; set; }
        public long bytes { get; set; }
        public Dictionary<string, string[]> notes { get; set; }
        /// <summary>
        /// Only a strictly greater normalized version counts; an equal version is not newer.
        /// </summary>
        public bool IsNewer { get { return UpdateService.NormalizeVersion(version) > UpdateService.CurrentVersion; } }
        // Not named Notes: Mono's JavaScriptSerializer skips a property that shares its name with a method.
        public string[] NotesFor(string language) {
            string[] value;
            // Falls back to the "en" notes when the requested language is absent, e.g. language
            // "de" with only "en" present returns the English lines; null notes or neither key
            // gives an empty array.
            if (notes != null && (notes.TryGetValue(language, out value) || notes.TryGetValue("en", out value))) return value;
            return new string[0];
        }
    }
    public sealed class FmsUpdateResult { public FmsRelease Release; public bool Failed; public bool FromCache; }
    public sealed class FmsUpdateState { public string attemptedUtc { get; set; } public string payload { get; set; } }

    public static class UpdateInstaller {
        /// <summary>
        /// Upper bound of 64 MiB for the published archive size, checked before any download
        /// starts.
        /// </summary>
        public const long MaxArchive = 64 * 1024 * 1024;
        public const string Publisher = "4A91410BBC059BAFF934133F58DBF1922178AAE2";
        [DllImport("wintrust.dll", ExactSpelling = true)] private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustFile { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public IntPtr Handle; public IntPtr Subject; }
        /// <summary>
        /// Field order must match the native structure; Size is filled from Marshal.SizeOf so the
        /// native side sees the expected length.
        /// </summary>
        private struct TrustData { public uint Size; public IntPtr Policy, SIP; public uint UI, Revocation, Choice; public IntPtr File; public uint State; public IntPtr StateData, URL; public uint Flags, Context; }
        public static string Hash(string file) {
            // Returns 64 lower-case hex characters without dashes, so Apply can compare two Hash
            // results with plain ==.
            using (FileStream stream = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        public static void VerifyExecutable(string file, string version) {
            TrustFile fileData = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), Path = file };
            // The path is marshalled into unmanaged memory, which is why the finally block calls
            // DestroyStructure before FreeHGlobal.
            IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
            try {
                Marshal.StructureToPtr(fileData, filePtr, false);
                TrustData data = new TrustData { Size = (uint)Marshal.SizeOf(typeof(TrustData)), UI = 2, Choice = 1, File = filePtr };
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                // Three checks run in order: Windows signature trust, signer thumbprint equal to
                // Publisher, then product name and normalized file version equal to the expected
                // version; any failure throws InvalidDataException.
                if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) throw new InvalidDataException("Подпись программы не прошла проверку Windows.");
                using (X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file)))
                    if (!string.Equals(certificate.Thumbprint, Publisher, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Обновление подписано другим разработчиком.");
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
                if (info.ProductName != "ФМС" || UpdateService.NormalizeVersion(info.FileVersion) != UpdateService.NormalizeVersion(version)) throw new InvalidDataException("Версия или название программы в архиве не совпадает с обновлением.");
            } finally {
                Marshal.DestroyStructure(filePtr, typeof(TrustFile)); Marshal.FreeHGlobal(filePtr);
            }
        }
        public static async Task<string> DownloadAsync(FmsRelease release, IProgress<int> progress, CancellationToken cancel) {
            // The serialized release goes through UpdateService.Parse and the result is discarded,
            // so any exception Parse raises stops the download before anything is written.
            UpdateService.Parse(new JavaScriptSerializer().Serialize(release));
            if (!release.IsNewer || release.bytes > MaxArchive) throw new InvalidDataException("Неподходящая версия или размер обновления.");
            // Each download gets its own folder named by a new GUID, so concurrent or repeated
            // attempts never share files.
            string stage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariNix", "FMS", "packages", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            string archive = Path.Combine(stage, "release.zip");
            try {
                // The linked source ends the transfer on either the caller's cancellation or a
                // five-minute overall limit.
                using (CancellationTokenSource time = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                    time.CancelAfter(TimeSpan.FromMinutes(5));
                    // Redirects are not followed, so a 3xx answer reaches EnsureSuccessStatusCode
                    // and throws.
                    using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false })
                    using (HttpClient client = new HttpClient(handler))
                    using (HttpResponseMessage response = await client.GetAsync(release.downloadUrl, HttpCompletionOption.ResponseHeadersRead, time.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        // Content-Length is checked only when the server sends it; the read loop
                        // enforces the size either way.
                        if (response.Content.Headers.ContentLength != null && response.Content.Headers.ContentLength.Value != release.bytes) throw new InvalidDataException("Размер скачивания не совпадает с опубликованным.");
                        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true)) {
                            byte[] buffer = new byte[64 * 1024]; long total = 0; int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, time.Token).ConfigureAwait(false)) > 0) {
                                total += read;
                                // Stops as soon as the running total passes the published size;
                                // with bytes of zero any data throws here, so the progress
                                // division below never divides by zero.
                                if (total > release.bytes) throw new InvalidDataException("Архив превышает ожидаемый размер.");
                                await output.WriteAsync(buffer, 0, read, time.Token).ConfigureAwait(false);
                                // Percentage of the published size, e.g. 16 MiB of 64 MiB reports
                                // 25.
                                progress.Report((int)(total * 100 / release.bytes));
                            }
                            if (total != release.bytes) throw new InvalidDataException("Архив скачан не полностью.");
                        }
                    }
                }
                cancel.ThrowIfCancellationRequested();
                // Hashing and extraction run on the thread pool, once the download and its using
                // blocks have closed the archive.
                await Task.Run(delegate { ExtractVerified(archive, stage, release); }, cancel).ConfigureAwait(false);
                return stage;
            } catch { CleanupStage(stage); throw; }
        }
        public static void ExtractVerified(string archive, string stage, FmsRelease release) {
            // Rechecks the file size on disk and compares the hash case-insensitively with the
            // published sha256.
            if (new FileInfo(archive).Length != release.bytes || !string.Equals(Hash(archive), release.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Контрольная сумма обновления не совпадает. Установка отменена.");
            using (ZipArchive zip = ZipFile.OpenRead(archive)) {
                ZipArchiveEntry[] entries = zip.Entries.Where(delegate(ZipArchiveEntry e) { return e.FullName == "FMS.exe"; }).ToArray();
                // Requires exactly one entry whose full name is FMS.exe at the archive root, no
                // more than 20 entries overall, and an uncompressed size from 1 byte to 32 MiB.
                if (entries.Length != 1 || zip.Entries.Count > 20 || entries[0].Length <= 0 || entries[0].Length > 32 * 1024 * 1024) throw new InvalidDataException("Неверное содержимое архива обновления.");
                string entryPath = Path.Combine(stage, "next.exe");
                using (Stream input = entries[0].Open()) using (FileStream output = File.Create(entryPath)) input.CopyTo(output);
                // The extracted file is checked against the release version, not the running
                // version.
                VerifyExecutable(entryPath, release.version);
            }
        }
        public static async Task<string> PrepareWorker(string stage, FmsRelease release, string[] files) {
            string target = Application.ExecutablePath;
            string probe = Path.Combine(Path.GetDirectoryName(target), ".fms-write-" + Guid.NewGuid().ToString("N"));
            // Creating and deleting a probe file fails early if the install folder is not
            // writable, before any worker starts.
            using (File.Create(probe)) { }
            File.Delete(probe);
            // Both hashes are recorded so Apply can refuse to proceed if either file changes after
            // this point.
            UpdatePlan plan = new UpdatePlan { Parent = Process.GetCurrentProcess().Id, Target = target, OriginalHash = Hash(target), NewHash = Hash(Path.Combine(stage, "next.exe")), Version = release.version, OpenFiles = files };
            string planPath = Path.Combine(stage, "plan.json");
            File.WriteAllText(planPath, new JavaScriptSerializer().Serialize(plan));
            string applier = Path.Combine(stage, "updater.exe");
            // The worker runs from a copy in the staging folder, so the target executable is not
            // held open by it.
            File.Copy(target, applier);
            ProcessStartInfo start = new ProcessStartInfo(applier, "--apply-update " + Quote(planPath)) { UseShellExecute = false, CreateNoWindow = true };
            Process.Start(start);
            // Waits up to about 15 seconds (150 polls of 100 ms) for the worker to report.
            for (int i = 0; i < 150; i++) {
                if (File.Exists(Path.Combine(stage, "ready"))) return planPath;
                if (File.Exists(Path.Combine(stage, "error.txt"))) throw new IOException(File.ReadAllText(Path.Combine(stage, "error.txt")));
                await Task.Delay(100);
            }
            throw new IOException("Не удалось запустить установку. ФМС остаётся открытым.");
        }
        public static void Apply(string planPath) {
            string stage = Path.GetDirectoryName(Path.GetFullPath(planPath));
            UpdatePlan plan = null; bool installedNew = false;
            try {
                plan = new JavaScriptSerializer().Deserialize<UpdatePlan>(File.ReadAllText(planPath));
                string next = Path.Combine(stage, "next.exe");
                // The target must be an absolute, existing path whose hash still matches, and
                // next.exe must match the recorded hash.
                if (!Path.IsPathRooted(plan.Target) || !File.Exists(plan.Target) || Hash(plan.Target) != plan.OriginalHash || Hash(next) != plan.NewHash) throw new IOException("Файлы программы изменились. Обновление отменено.");
                VerifyExecutable(next, plan.Version);
                using (Process parent = Process.GetProcessById(plan.Parent)) {
                    // Confirms the process id in the plan really belongs to the target executable.
                    if (!string.Equals(parent.MainModule.FileName, plan.Target, StringComparison.OrdinalIgnoreCase)) throw new IOException("Неверный процесс ФМС.");
                    File.WriteAllText(Path.Combine(stage, "ready"), "ready");
                    // Writing "ready" releases PrepareWorker; then up to two minutes are allowed
                    // for the parent to exit, and without a "go" file the worker returns quietly,
                    // leaving the target untouched.
                    if (!parent.WaitForExit(120000) || !File.Exists(Path.Combine(stage, "go"))) return;
                    // From here the old version is gone, so the catch block restarts it on
                    // failure.
                    installedNew = true;
                }
                // Files are checked again because the parent's exit wait leaves time for either
                // file to change.
                if (Hash(next) != plan.NewHash) throw new IOException("Пакет изменился во время установки.");
                VerifyExecutable(next, plan.Version);
                if (Hash(plan.Target) != plan.OriginalHash) throw new IOException("Версия программы изменилась во время установки.");
                // The backup name carries the UTC time to the second, e.g.
                // target.previous-20240101120000.bak.
                string backup = plan.Target + ".previous-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".bak";
                ReplaceAndStart(next, plan.Target, backup, delegate { return Process.Start(new ProcessStartInfo(plan.Target, string.Join(" ", (plan.OpenFiles ?? new string[0]).Select(Quote).ToArray())) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(plan.Target) }); });
                File.WriteAllText(Path.Combine(stage, "installed"), plan.Version);
                // Leftover removal is best effort; "installed" is already written.
                try { File.Delete(next); File.Delete(Path.Combine(stage, "release.zip")); } catch { }
            } catch (Exception error) {
                try { File.WriteAllText(Path.Combine(stage, "error.txt"), error.Message); } catch { }
                // The old version is restarted only if the target still has its original hash,
                // i.e. ReplaceAndStart restored the backup or never replaced it.
                if (installedNew && plan != null) { try { if (Hash(plan.Target) == plan.OriginalHash) Process.Start(new ProcessStartInfo(plan.Target, string.Join(" ", (plan.OpenFiles ?? new string[0]).Select(Quote).ToArray())) { UseShellExecute = true }); } catch { } }
                MessageBox.Show("Не удалось установить обновление. Предыдущая версия сохранена. Попробуйте позже.", "Обновление ФМС", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        public static void ReplaceAndStart(string next, string target, string backup, Func<Process> start) {
            // The copy sits beside the target so File.Replace works within one folder, and
            // next.exe stays for Apply to delete.
            string copy = target + ".update-" + Guid.NewGuid().ToString("N"); bool replaced = false;
            try {
                File.Copy(next, copy);
                File.Replace(copy, target, backup);
                replaced = true;
                // A null process or one that exits within two seconds counts as a failed start and
                // triggers the rollback.
                using (Process process = start()) if (process == null || process.WaitForExit(2000)) throw new IOException("Новая версия не смогла запуститься.");
            } catch {
                // The backup is put back only if the replace succeeded; otherwise the target is
                // still the old file.
                if (replaced) File.Replace(backup, target, null);
                throw;
            } finally { if (File.Exists(copy)) File.Delete(copy); }
        }
        /// <summary>
        /// Embedded quotes are removed rather than escaped, e.g. a"b becomes "ab".
        /// </summary>
        public static string Quote(string value) { return "\"" + value.Replace("\"", "") + "\""; }
        /// <summary>
        /// Deletes only the archive and extracted executable, ignoring errors; the folder and any
        /// marker files remain.
        /// </summary>
        public static void CleanupStage(string stage) { foreach (string name in new[] { "release.zip", "next.exe" }) try { File.Delete(Path.Combine(stage, name)); } catch { } }
    }
}
