/*
 * Processes the PDF files in a configured folder one at a time: optional text recognition,
 * grayscale or size-targeted shrinking, level-based compression, page numbering and carrying the
 * source's protection over to the result. Results are written to "Готово", and each source is
 * moved to "Исходные" or "Ошибки". StartWatch feeds file events through a 3-second debounce timer
 * into RunBackground, and RunHeadless serves the scheduled command-line run. These, and direct
 * callers, go through ProcessOnce, which holds a per-user named mutex while Process walks the
 * folder. Files still being written are tracked in copySince, and the shared retryCopy flag asks
 * for another pass while they are waited on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PdfEditor
{
    // Горячая папка: отправляешь в папку PDF-файлы, программа по очереди распознаёт,
    // переводит в серый, ужимает, наносит номера и сохраняет результат в подпапку «Готово».
    // Работает в фоне при слежении или по расписанию.
    // Обработанное уезжает в «Исходные», файл с ошибкой — в «Ошибки».
    internal static class HotFolder
    {
        /// <summary>
        /// Settings are read from Cfg on every access, so a changed value takes effect on the next
        /// pass without a restart.
        /// </summary>
        public static string Folder { get { return Cfg.Get("ГорячаяПапка", ""); } }
        public static bool Ocr { get { return Cfg.Get("ГорячаяРаспознать", "1") == "1"; } }
        /// <summary>
        /// Both -1 and an unparsable value mean level-based compression is off; any value of 0 or
        /// above is passed to Shrink.Run.
        /// </summary>
        public static int ShrinkLevel
        {
            get { int n; return int.TryParse(Cfg.Get("ГорячаяСжать", "-1"), out n) ? n : -1; }
        }
        public static bool Gray { get { return Cfg.Get("ГорячаяСерый", "0") == "1"; } }
        /// <summary>
        /// Zero, negative or unparsable values become 0, which disables the size target; for
        /// example, "5" becomes a 5 × 1024 × 1024 byte limit in Process.
        /// </summary>
        public static int MaxMb
        {
            get { int n; return int.TryParse(Cfg.Get("ГорячаяМаксМБ", "0"), out n) && n > 0 ? n : 0; }
        }
        public static bool Number { get { return Cfg.Get("ГорячаяНомера", "0") == "1"; } }
        public static bool Watch { get { return Cfg.Get("ГорячаяСледить", "0") == "1"; } }

        public const string TaskName = "CalmeVik — горячая папка";

        static FileSystemWatcher watcher;
        /// <summary>
        /// A single one-shot timer reused by Kick: every event pushes its firing back, so a burst
        /// of events produces one run 3 seconds after the last event.
        /// </summary>
        static System.Threading.Timer debounce;
        /// <summary>
        /// Volatile because the timer callback reads and writes it from thread-pool threads.
        /// </summary>
        static volatile bool busy;
        // Файлы, которые ещё копируются, пропускаются; флаг велит пройти папку ещё раз.
        static bool retryCopy;
        // Первая проверка «не готов» по каждому файлу — чтобы через минуту перестать его ждать,
        // когда в папке остался обрывок.
        static readonly Dictionary<string, DateTime> copySince = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // Куда сообщать итог фоновой обработки.
        public static Action<string> Status;
        static string lastReport = "";

        public static string LastReport { get { return lastReport; } }

        // Файл изменился — отсчёт ожидания копирования начинается заново.
        static void FreshCopy(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            lock (copySince) copySince.Remove(path);
        }

        /// <summary>
        /// The first call for a file records the current time and returns true. Later calls keep
        /// returning true until 60 seconds have passed since that first sighting. For example, a
        /// file first seen at t=0 that is still locked at t=61 returns false, so it stops asking
        /// for retries.
        /// </summary>
        static bool StillCopying(string f)
        {
            lock (copySince)
            {
                DateTime t;
                if (!copySince.TryGetValue(f, out t)) { copySince[f] = DateTime.UtcNow; return true; }
                if ((DateTime.UtcNow - t).TotalSeconds < 60) return true;
                return false;
            }
        }

        /// <summary>
        /// Unlike StillCopying, this never adds an entry, so a file that was never tracked does not
        /// count as given up.
        /// </summary>
        static bool CopyGaveUp(string f)
        {
            lock (copySince)
            {
                DateTime t;
                return copySince.TryGetValue(f, out t) && (DateTime.UtcNow - t).TotalSeconds >= 60;
            }
        }

        // Файл, который ещё пишется, монопольно не открыть — такой пока не трогаем.
        static bool Ready(string f)
        {
            // Opening with FileShare.None fails while any other handle, such as a copier's, is
            // still open on the file.
            try { using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None)) { } return true; }
            catch { return false; }
        }

        // Свободное имя: если файл уже есть — «имя (2).pdf», «имя (3).pdf»...
        static string Unique(string dir, string name)
        {
            Directory.CreateDirectory(dir);
            string p = Path.Combine(dir, name);
            string b = Path.GetFileNameWithoutExtension(name), x = Path.GetExtension(name);
            // Numbering starts at 2: the first clash for "a.pdf" gives "a (2).pdf", and the next
            // gives "a (3).pdf".
            for (int n = 2; File.Exists(p); n++) p = Path.Combine(dir, b + " (" + n + ")" + x);
            return p;
        }

        /// <summary>
        /// Returns a short summary string. RunBackground compares the result against two of these
        /// literal texts, so rewording them means changing that check as well.
        /// </summary>
        public static string ProcessOnce(Func<bool> cancel, Action<int, int, string> progress = null)
        {
            lastReport = "";
            retryCopy = false;
            var dir = Folder;
            if (dir.Length == 0 || !Directory.Exists(dir)) return "папка не выбрана или не найдена";
            // Мьютекс, брошенный упавшим процессом, считается захваченным: AbandonedMutexException — владение.
            bool got;
            // The user name is part of the mutex name, so the lock is per user. WaitOne(0) does
            // not wait, so a second caller gets the "already processing" message at once.
            using (var mutex = new Mutex(false, "CalmeVik-HotFolder-" + Environment.UserName))
            {
                try { got = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { got = true; }
                if (!got) return "папка уже обрабатывается";
                // Releasing in finally keeps an exception from Process from leaving the mutex held
                // for later passes.
                try { return Process(dir, cancel, progress); }
                finally { mutex.ReleaseMutex(); }
            }
        }

        static string Process(string dir, Func<bool> cancel, Action<int, int, string> progress)
        {
            int okCount = 0, failCount = 0;
            var report = new System.Text.StringBuilder();
            retryCopy = false;
            var okDir = Path.Combine(dir, "Готово");
            var originDir = Path.Combine(dir, "Исходные");
            var errorDir = Path.Combine(dir, "Ошибки");
            // Only the top level is listed, so the result subfolders are never picked up as input.
            var files = Directory.GetFiles(dir, "*.pdf");
            for (int fi = 0; fi < files.Length; fi++)
            {
                var path = files[fi];
                if (cancel != null && cancel()) break;
                if (progress != null) progress(fi, files.Length, string.Format("Готовлю файл {0} из {1}…", fi + 1, files.Length));
                // A locked file requests another pass only within its 60-second window; after that
                // it is skipped quietly on every pass.
                if (!Ready(path)) { if (StillCopying(path)) retryCopy = true; continue; }
                // Once the file opens, its waiting record is dropped, so a later copy under the
                // same name gets a fresh 60 seconds.
                lock (copySince) copySince.Remove(path);
                var name = Path.GetFileName(path);
                // step holds the current stage so the catch block can report where the file
                // failed.
                string step = "Распознать";
                try
                {
                    int ocrPages = 0;
                    string missedReason = null;
                    byte[] outBytes;
                    using (var doc = new PdfDoc(path))
                    {
                        if (Ocr)
                        {
                            if (doc.PagesWithoutText().Count > 0)
                            {
                                string tmp = Path.Combine(Path.GetTempPath(), "CalmeVik-Hot-"
                                             + Guid.NewGuid().ToString("N").Substring(0, 8));
                                Directory.CreateDirectory(tmp);
                                try
                                {
                                    var ocr = new Dictionary<int, List<OcrWord>>();
                                    var r = LinuxTodo.Fail<WinOcr.Result>("hot-folder OCR");
                                    if (r != null) missedReason = r.Missed;
                                    if (r != null && (r.NoLang || r.NoWinRT) && ocr.Count == 0)
                                        throw new Exception("распознавание недоступно: " + (r.Error ?? "нет языка"));
                                    foreach (var kv in ocr)
                                    {
                                        if (kv.Value.Count == 0) continue;
                                        doc.AddOcrLayer(kv.Key, kv.Value);
                                        ocrPages++;
                                    }
                                }
                                finally
                                {
                                    try { Directory.Delete(tmp, true); } catch { }
                                }
                                Step(report, name, "Распознать", ocrPages > 0 ? "сделано"
                                    : missedReason != null ? "ошибка: " + Short(missedReason) : "пропущено: текст не найден");
                            }
                            else Step(report, name, "Распознать", "пропущено: текст уже есть");
                        }
                        else Step(report, name, "Распознать", "пропущено: выключено");
                        // This break leaves the loop and disposes doc; the source stays in the
                        // folder, unprocessed, for the next pass.
                        if (cancel != null && cancel()) break;

                        // Если пароль защищённого файла известен, дальше идёт копия без защиты.
                        outBytes = doc.FilePassword != null && (doc.FilePassword.Length > 0 || doc.Restricted) && doc.Password != null
                            ? doc.ToBytesNoSecurity() : doc.ToBytes();
                        // The size before shrinking and numbering, used for the limit verdict and
                        // the "Размер" report line.
                        long sizeBefore = outBytes.Length;
                        byte[] cur = outBytes;
                        int at = fi, total = files.Length;
                        // Shrink passes a page index and page count; returning false asks it to
                        // stop. The callback stays null when neither cancel nor progress was
                        // given.
                        Func<int, int, bool> shrinkCb = null;
                        if (cancel != null || progress != null)
                            shrinkCb = (i, t) =>
                            {
                                if (progress != null) progress(at, total, string.Format("Страница {0} из {1}…", i + 1, t));
                                return !(cancel != null && cancel());
                            };
                        bool gray = Gray;
                        int maxMb = MaxMb;
                        string stepShrink = maxMb > 0 ? "Ужать до " + maxMb + " МБ" : "Ужать до размера";
                        // long.MaxValue means no size target when only grayscale is requested. The
                        // multiplication is done in long so large megabyte values do not overflow
                        // int.
                        long limitBytes = maxMb > 0 ? (long)maxMb * 1024 * 1024 : long.MaxValue;
                        bool shrank = false;
                        // A size target or grayscale takes precedence, and ShrinkLevel is then
                        // ignored for this file.
                        if (maxMb > 0 || gray)
                        {
                            // Цель и серый сочетаются в одном проходе.
                            step = gray ? "Серый" : stepShrink;
                            var res = Shrink.ToSize(outBytes, limitBytes, gray, shrinkCb);
                            if (cancel != null && cancel()) break;
                            bool did = res != null && res.Data != null && (res.Data.Length < outBytes.Length || gray);
                            if (res != null && res.Data != null && (res.Data.Length < outBytes.Length || gray)) { cur = res.Data; outBytes = null; }
                            // Grayscale is reported as done whenever Shrink returned data, even if
                            // that data is not smaller.
                            if (gray) Step(report, name, "Серый", did ? "сделано" : "пропущено: нет картинок");
                        }
                        else if (ShrinkLevel >= 0)
                        {
                            step = "Сжать";
                            var res = Shrink.Run(outBytes, ShrinkLevel, shrinkCb);
                            if (cancel != null && cancel()) break;
                            // A level-based result is kept only if it is strictly smaller;
                            // otherwise the unshrunk bytes go on to numbering.
                            if (res != null && res.Data != null && res.Data.Length < outBytes.Length) { cur = res.Data; outBytes = null; shrank = true; }
                        }
                        else Step(report, name, stepShrink, "пропущено: выключено");
                        if (Number)
                        {
                            // Нумерацию накладывает PageNumbers.Stamp — тот же штамп, что у окна.
                            step = "Нумерация";
                            // PdfDoc is opened from a path here, so the current bytes go through a
                            // uniquely named temp file that is deleted in finally.
                            var tmpIn = Path.Combine(Path.GetTempPath(), "CalmeVik-HotN-"
                                        + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pdf");
                            try
                            {
                                File.WriteAllBytes(tmpIn, cur);
                                using (var ndoc = new PdfDoc(tmpIn))
                                {
                                    // A password-protected intermediate cannot be numbered. The
                                    // exception sends the whole file to "Ошибки", with "Нумерация"
                                    // as the failed step.
                                    if (ndoc.Password != null) throw new Exception("файл с паролем не пронумеровать");
                                    PageNumbers.Stamp(ndoc);
                                    cur = ndoc.ToBytes();
                                }
                            }
                            finally { try { if (File.Exists(tmpIn)) File.Delete(tmpIn); } catch { } }
                            Step(report, name, "Нумерация", "сделано");
                        }
                        else Step(report, name, "Нумерация", "пропущено: выключено");
                        long sizeAfter = cur.Length;
                        // With a 5 MB limit: 3 MB before gives "already under the limit"; 8 MB
                        // before and 4.5 MB after gives "сделано"; 8 MB before and 6 MB after
                        // gives "не уложился: 6.00 МБ".
                        if (maxMb > 0)
                        {
                            Step(report, name, stepShrink,
                                sizeBefore <= limitBytes ? "пропущено: уже меньше лимита"
                                    : sizeAfter <= limitBytes ? "сделано"
                                    : "не уложился: " + SizeMb(sizeAfter));
                        }
                        else if (ShrinkLevel >= 0)
                            Step(report, name, "Сжать", shrank ? "сделано" : "пропущено: сжать не удалось");
                        if (maxMb > 0 || gray || ShrinkLevel >= 0)
                            Step(report, name, "Размер", Shrink.Size(sizeBefore) + " → " + Shrink.Size(sizeAfter));

                        // Защита исходного файла переносится на результат.
                        outBytes = doc.ToFileBytes(cur);
                        // When ToFileBytes returns a new array, the reference to the intermediate
                        // bytes is dropped so only one copy stays referenced.
                        if (outBytes != cur) cur = null;
                        // The result is written before the source is moved. If the write throws,
                        // the source is still in place and the catch moves it to "Ошибки".
                        PdfDoc.WriteFileSafe(Unique(okDir, name), outBytes);
                        // Moving the source out of the watched folder is what stops it from being
                        // processed again.
                        File.Move(path, Unique(originDir, name));
                        okCount++;
                    }
                }
                catch (Exception ex)
                {
                    failCount++;
                    // Password errors get a fixed reason; any other error uses the exception
                    // message.
                    var why = ex is PasswordException ? "файл под паролем" : ex.Message;
                    Step(report, name, step, "ошибка: " + Short(why));
                    try
                    {
                        // The reason file is named after the source, so "a.pdf" gives "a —
                        // причина.txt", numbered like results on a clash. Failures here are
                        // swallowed so one file cannot stop the pass.
                        File.Move(path, Unique(errorDir, name));
                        File.WriteAllText(Unique(errorDir, Path.GetFileNameWithoutExtension(name) + " — причина.txt"), why,
                            System.Text.Encoding.UTF8);
                    }
                    catch { }
                }
            }

            // For example, 3 successes and 1 failure give "обработано: 3, с ошибкой: 1".
            string sum = okCount + failCount == 0 ? "новых файлов нет"
                : "обработано: " + okCount + (failCount > 0 ? ", с ошибкой: " + failCount : "");
            // A pass that only found files still being copied writes nothing to either log, so
            // retries do not fill the log with empty entries.
            if (!retryCopy || okCount + failCount > 0)
            {
                Log.Write("горячая папка: " + sum);
                if (report.Length > 0) AppendNames(sum, report.ToString().TrimEnd());
            }
            // lastReport is updated even when logging was skipped.
            lastReport = report.ToString().TrimEnd();
            return sum;
        }

        static void Step(System.Text.StringBuilder report, string name, string step, string result)
        {
            report.Append(name).Append(" — ").Append(step).Append(": ").Append(result).Append('\n');
        }

        static string Short(string s)
        {
            s = (s ?? "ошибка").Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Long texts are cut to 117 characters plus an ellipsis, so a result is at most 118
            // characters.
            return s.Length <= 120 ? s : s.Substring(0, 117) + "…";
        }

        /// <summary>
        /// For example, 6291456 bytes gives "6.00 МБ"; the invariant culture keeps the dot as the
        /// separator whatever the locale.
        /// </summary>
        static string SizeMb(long bytes) { return (bytes / 1048576.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " МБ"; }

        // Журнал по файлам: каждый проход пишет, что сделано с каждым файлом.
        public static string NamesLog { get { return Path.Combine(App.DataDir, "Горячая папка.log"); } }

        static void AppendNames(string sum, string report)
        {
            try
            {
                Directory.CreateDirectory(App.DataDir);
                var f = NamesLog;
                // Больше мегабайта — старый журнал уходит в «.1».
                var fi = new FileInfo(f);
                // Only one archive generation is kept, so an existing ".1" file is deleted first.
                // Every I/O failure is swallowed so logging never breaks a pass.
                if (fi.Exists && fi.Length > 1048576)
                {
                    var arch = f + ".1";
                    try { if (File.Exists(arch)) File.Delete(arch); File.Move(f, arch); } catch { }
                }
                File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + sum + "\r\n" + report + "\r\n",
                    System.Text.Encoding.UTF8);
            }
            catch { }
        }

        // Слежение за папкой — только при включённой галочке.
        public static void StartWatch()
        {
            // Any earlier watcher is disposed first, so calling this again after a settings change
            // replaces the watcher rather than adding a second one.
            StopWatch();
            if (!Watch || Folder.Length == 0 || !Directory.Exists(Folder)) return;
            try
            {
                watcher = new FileSystemWatcher(Folder, "*.pdf")
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                // FreshCopy restarts the 60-second wait for a file that is still changing; Kick
                // then postpones the run.
                FileSystemEventHandler h = (s, e) => { FreshCopy(e.FullPath); Kick(); };
                watcher.Created += h;
                watcher.Changed += h;
                watcher.Renamed += (s, e) => { FreshCopy(e.FullPath); Kick(); };
                watcher.EnableRaisingEvents = true;
                // The first kick processes files that were already in the folder when watching
                // started.
                Kick();
            }
            catch (Exception ex) { Log.Error("горячая папка: слежение", ex); }
        }

        public static void StopWatch()
        {
            if (watcher != null)
            {
                try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { }
                watcher = null;
            }
        }

        static void Kick()
        {
            // The timer is created with an infinite due time; Change then arms it to fire once
            // after 3 seconds and re-arms it on each call.
            if (debounce == null) debounce = new System.Threading.Timer(_ => RunBackground(), null, Timeout.Infinite, Timeout.Infinite);
            debounce.Change(3000, Timeout.Infinite);
        }

        static void RunBackground()
        {
            // Проход ещё идёт — перенести запуск.
            if (busy) { Kick(); return; }
            busy = true;
            try
            {
                var r = ProcessOnce(null, null);
                // Nothing is reported for an empty pass or when the mutex is held elsewhere.
                if (r != "новых файлов нет" && r != "папка уже обрабатывается" && Status != null)
                    Status("Горячая папка: " + r + " — результат в «Готово»");
                // Пока в папке есть файлы, которые ещё копируются, — зайти снова.
                bool retry = retryCopy;
                // Even when retryCopy is false, any PDF still in the folder that has not reached
                // its 60-second give-up schedules another pass; files with no waiting record count
                // too.
                if (!retry)
                    try
                    {
                        foreach (var p in Directory.GetFiles(Folder, "*.pdf"))
                            if (!CopyGaveUp(p)) { retry = true; break; }
                    }
                    catch { }
                if (retry) Kick();
            }
            catch (Exception ex) { Log.Error("горячая папка", ex); }
            finally { busy = false; }
        }

        /// <summary>
        /// Returns the schtasks exit code, -2 if it timed out and was killed, or -1 if it could not
        /// be started.
        /// </summary>
        static int Schtasks(string args, int waitMs)
        {
            try
            {
                var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    // Вывод читается отдельными потоками, чтобы schtasks не завис; ожидание ограничено.
                    var a = new Thread(() => { try { p.StandardOutput.ReadToEnd(); } catch { } }) { IsBackground = true };
                    var b = new Thread(() => { try { p.StandardError.ReadToEnd(); } catch { } }) { IsBackground = true };
                    a.Start(); b.Start();
                    // The reader threads drain both redirected streams, so a full pipe cannot
                    // block the child while this waits for it to exit.
                    if (!p.WaitForExit(waitMs)) { try { p.Kill(); } catch { } return -2; }
                    a.Join(1000); b.Join(1000);
                    return p.ExitCode;
                }
            }
            catch { return -1; }
        }

        // 0 — задание есть, 1 — нет, «-1» — schtasks не запустился, «-2» — нет ответа.
        public static int QuerySchedule()
        {
            return Schtasks("/Query /TN \"" + TaskName + "\"", 5000);
        }

        /// <summary>
        /// Each read runs schtasks and can take up to 5 seconds.
        /// </summary>
        public static bool Scheduled { get { return QuerySchedule() == 0; } }

        // «/F» перезаписывает прежнее задание; интервал — от 5 до 1439 минут.
        public static bool Schedule(int minutes)
        {
            var exe = Application.ExecutablePath;
            // Minutes are clamped, so 1 becomes 5 and 2000 becomes 1439. The executable path is
            // wrapped in escaped quotes so spaces in it survive inside /TR.
            return Schtasks("/Create /F /TN \"" + TaskName + "\" /SC MINUTE /MO " + Math.Max(5, Math.Min(1439, minutes))
                + " /TR \"\\\"" + exe + "\\\" --hot-folder\"", 15000) == 0;
        }

        public static void Unschedule()
        {
            // The exit code is ignored, so a failed delete is not reported.
            Schtasks("/Delete /F /TN \"" + TaskName + "\"", 15000);
        }

        // Вход --hot-folder: файлы, которые ещё копируются, ждём до 70 секунд.
        public static void RunHeadless()
        {
            try
            {
                // The 70-second deadline covers the whole loop; passes repeat every 3 seconds
                // while retryCopy stays set.
                var giveUp = DateTime.UtcNow.AddSeconds(70);
                while (true)
                {
                    ProcessOnce(null, null);
                    if (!retryCopy || DateTime.UtcNow >= giveUp) break;
                    System.Threading.Thread.Sleep(3000);
                }
            }
            catch (Exception ex) { Log.Error("горячая папка (по расписанию)", ex); }
        }
    }
}
