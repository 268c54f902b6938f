/*
 * Runs Tesseract over page images and writes a word list for each image in the text format of the
 * Windows OCR cache. Run copies the language data into a td folder beside the images, then starts
 * up to three worker threads that claim images by index from a shared counter. Each worker
 * converts its PNG to grey PGM, launches the engine with TSV output and turns that TSV into the
 * cache file. Workers share Interlocked counters and a locked TimedOut list. Run joins them,
 * decides the error and logs one line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PdfEditor
{
    /// <summary>
    /// Распознавание Tesseract из папки ocr рядом с программой:
    /// ocr\x86\tesseract.exe (или ocr\tesseract.exe) и ocr\tessdata (rus, eng).
    /// Картинки страниц перед распознаванием переводятся в PGM.
    /// Режим — параметр «Распознавание», по умолчанию «авто».
    /// </summary>
    static class TessOcr
    {
        public static string Dir { get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ocr"); } }
        public static string Exe
        {
            get
            {
                string sub = Path.Combine(Dir, "x86", "tesseract.exe");
                // Prefers the x86 subfolder when it holds the engine; otherwise it returns the
                // path directly in ocr even if that file is absent, which Available checks.
                return File.Exists(sub) ? sub : Path.Combine(Dir, "tesseract.exe");
            }
        }
        public static bool Available
        {
            get
            {
                try
                {
                    // True only if the engine and both the rus and eng data files exist; any
                    // exception gives false.
                    return File.Exists(Exe)
                        && File.Exists(Path.Combine(Dir, "tessdata", "rus.traineddata"))
                        && File.Exists(Path.Combine(Dir, "tessdata", "eng.traineddata"));
                }
                catch { return false; }
            }
        }
        public static string Mode { get { return Cfg.Get("Распознавание", "авто"); } }
        /// <summary>Windows OCR возможен на этой машине (Windows 10+).</summary>
        public static bool WindowsOcrPossible
        {
            get
            {
                try
                {
                    // A missing key, a non-int value or any exception, including an unusable
                    // registry, gives false.
                    using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        object v = k == null ? null : k.GetValue("CurrentMajorVersionNumber");
                        return v is int && (int)v >= 10;
                    }
                }
                catch { return false; }
            }
        }

        /// <summary>Страница кэша → P5-PGM в градациях серого поверх белого (прозрачное PNG без этого даёт чёрный фон и мусор).</summary>
        static void SavePgm(string png, string pgm)
        {
            using (var bmp = new Bitmap(png))
            using (var flat = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb))
            {
                // Painting onto a white 24-bit canvas flattens transparency before the grey
                // conversion.
                using (var g = Graphics.FromImage(flat)) { g.Clear(Color.White); g.DrawImageUnscaled(bmp, 0, 0); }
                int w = flat.Width, h = flat.Height;
                // Locked as 24-bit, so each pixel is three bytes in blue, green, red order.
                var bd = flat.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    using (var fs = new FileStream(pgm, FileMode.Create, FileAccess.Write))
                    {
                        // Binary PGM header: magic, width and height, maximum grey 255; raw rows
                        // of one byte per pixel follow.
                        byte[] hdr = Encoding.ASCII.GetBytes("P5\n" + w + " " + h + "\n255\n");
                        fs.Write(hdr, 0, hdr.Length);
                        byte[] row = new byte[bd.Stride];
                        byte[] outrow = new byte[w];
                        for (int y = 0; y < h; y++)
                        {
                            // Copied one row at a time because Stride can include padding past w*3
                            // bytes; only w pixels are written per row.
                            Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), row, 0, bd.Stride);
                            for (int x = 0; x < w; x++)
                            {
                                int i = x * 3;                       // B G R
                                // Weighted grey: pure red (255,0,0) gives 255*30/100 = 76, and
                                // white gives 255.
                                outrow[x] = (byte)((row[i + 2] * 30 + row[i + 1] * 59 + row[i] * 11) / 100);
                            }
                            fs.Write(outrow, 0, w);
                        }
                    }
                }
                finally { flat.UnlockBits(bd); }
            }
        }

        /// <summary>TSV Tesseract → кэш-текст как у Windows OCR: строки «L», слова «W\tx\ty\tw\th\tслово».</summary>
        static void TsvToWords(string tsv, string txt)
        {
            StringBuilder sb = new StringBuilder();
            string curLine = null;
            if (File.Exists(tsv))
            {
                // TSV columns are level, page, block, paragraph, line, word, left, top, width,
                // height, confidence, text; the header row fails the level test and is skipped.
                Array.ForEach(File.ReadAllLines(tsv, Encoding.UTF8), delegate(string dl)
                {
                    string[] f = dl.Split('\t');
                    if (f.Length < 12 || f[0] != "5") return; // level 5 — слово
                    string word = f[11].Trim();
                    if (word.Length == 0) return;
                    // A new "L" begins whenever block/paragraph/line changes; words in 1/1/1 and
                    // then 1/1/2 form two groups.
                    string line = f[2] + "/" + f[3] + "/" + f[4];
                    if (line != curLine) { sb.Append("L\n"); curLine = line; }
                    sb.Append("W\t").Append(f[6]).Append('\t').Append(f[7]).Append('\t')
                      .Append(f[8]).Append('\t').Append(f[9]).Append('\t').Append(word).Append('\n');
                });
            }
            // Written even when the TSV is missing, which gives an empty file; UTF-8 without a
            // byte order mark.
            File.WriteAllText(txt, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>Прогонка PNG страниц Tesseract'ом: в «PNG».ru.txt в том же формате, что и кэш Windows OCR.</summary>
        public static WinOcr.Result Run(List<string> pngs, Action<int> progress, Func<bool> cancel)
        {
            var res = new WinOcr.Result();
            // pngs must be non-empty: the folder of its first entry holds every temporary file.
            string dir = Path.GetDirectoryName(pngs[0]);
            try
            {
                // Пути с кириллицей Tesseract в командной строке воспринимает плохо — рабочая
                // копия языковых данных в той же temp-папке со своими латинскими именами.
                string td = Path.Combine(dir, "td");
                Directory.CreateDirectory(td);
                // Copies already in td are reused; any failure ends Run with Error set and no
                // image processed.
                foreach (string name in new string[] { "rus.traineddata", "eng.traineddata" })
                    if (!File.Exists(Path.Combine(td, name)))
                        File.Copy(Path.Combine(Dir, "tessdata", name), Path.Combine(td, name), true);
            }
            catch (Exception ex) { res.Error = "движок распознавания не подготовился: " + ex.Message; return res; }

            // When Lng.En is true, English comes first in the language list.
            string lang = Lng.En ? "eng+rus" : "rus+eng";
            // next starts at -1 so the first Interlocked.Increment hands out index 0.
            int next = -1, done = 0, failed = 0;
            var threads = new List<Thread>();
            string firstErr = null;
            // Example: 8 processors give min(3, 7) = 3 workers, 2 give 1, and 1 gives max(1, 0) =
            // 1.
            int workers = Environment.Is64BitProcess ? Math.Max(1, Math.Min(3, Environment.ProcessorCount - 1)) : 1;   // в 32-битном процессе — один
            for (int w = 0; w < workers; w++)
            {
                var t = new Thread(delegate()
                {
                    while (true)
                    {
                        // Each index goes to exactly one worker; a worker exits once indices run
                        // out or cancel returns true.
                        int k = Interlocked.Increment(ref next);
                        if (k >= pngs.Count || cancel()) return;
                        string png = pngs[k];
                        // Latin names such as t0007 keep the image's own path off the command
                        // line; outputs are t0007.pgm and t0007.tsv in dir.
                        string id = "t" + k.ToString("0000");
                        bool digits = Path.GetFileName(png).Contains("_c");   // такие картинки — одна строка, только цифры
                        try
                        {
                            SavePgm(png, Path.Combine(dir, id + ".pgm"));
                            // Paths are relative to WorkingDirectory = dir. Mode 7 reads one line
                            // with a digit whitelist, mode 3 segments the page automatically; TSV
                            // output is on, plain text off.
                            var psi = new ProcessStartInfo(Exe,
                                id + ".pgm " + id + " --tessdata-dir td --dpi 300 -l " + lang
                                + " --psm " + (digits ? "7 -c tessedit_char_whitelist=0123456789" : "3")
                                + " -c tessedit_create_tsv=1 -c tessedit_create_txt=0");
                            psi.UseShellExecute = false;
                            psi.CreateNoWindow = true;
                            psi.WorkingDirectory = dir;
                            psi.RedirectStandardError = true;
                            psi.RedirectStandardOutput = true;
                            bool hung = false;
                            using (Process p = Process.Start(psi))
                            {
                                // вывод процесса читается асинхронно и отбрасывается
                                p.ErrorDataReceived += delegate(object s2, DataReceivedEventArgs e2) { };
                                p.OutputDataReceived += delegate(object s2, DataReceivedEventArgs e2) { };
                                // Both redirected streams are drained asynchronously so a full
                                // pipe cannot stall the engine.
                                p.BeginErrorReadLine(); p.BeginOutputReadLine();
                                try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                                int started = Environment.TickCount;
                                // Polls every 200 ms, so cancellation and the time limit are
                                // checked while the engine runs.
                                while (!p.WaitForExit(200))
                                {
                                    // On cancel the worker returns without reporting progress or
                                    // writing output.
                                    if (cancel()) { try { p.Kill(); } catch { } return; }
                                    // предел для одной картинки — 3 минуты; дальше она остаётся без электронного текста
                                    if (Environment.TickCount - started >= 180 * 1000)
                                    {
                                        try { p.Kill(); } catch { }
                                        try { p.WaitForExit(3000); } catch { }
                                        hung = true;
                                        break;
                                    }
                                }
                                // A non-zero exit code becomes the first error but is not counted
                                // as failed; the TSV is still converted.
                                if (!hung && p.ExitCode != 0 && firstErr == null) firstErr = "Tesseract: код " + p.ExitCode;
                            }
                            if (hung)
                            {
                                // A timed-out image gets no .ru.txt, counts as failed, and still
                                // advances progress.
                                lock (res.TimedOut) res.TimedOut.Add(png);   // нет текста — и честно сказать
                                Interlocked.Increment(ref failed);
                            }
                            else
                            {
                                // page1.png gives page1.png.ru.txt beside it; only on this path is
                                // the PGM removed, and the TSV stays.
                                TsvToWords(Path.Combine(dir, id + ".tsv"), png + ".ru.txt");
                                try { File.Delete(Path.Combine(dir, id + ".pgm")); } catch { }
                            }
                        }
                        catch (Exception ex) { Interlocked.Increment(ref failed); if (firstErr == null) firstErr = ex.Message; }
                        // Reports the running count of handled images, failed ones included, from
                        // the worker thread.
                        progress(Interlocked.Increment(ref done));
                    }
                });
                t.IsBackground = true;
                t.Name = "CPDF-Tess";
                threads.Add(t);
                t.Start();
            }
            foreach (Thread t in threads) t.Join();
            // Error is set if every image failed, or if some failed and an error was recorded. For
            // example, 10 images with 2 exceptions give the first message, while non-zero exit
            // codes alone (failed = 0) leave Error null.
            if (failed == pngs.Count || (done > 0 && firstErr != null && failed > 0)) res.Error = firstErr;
            Log.Write("распознавание Tesseract: картинок " + pngs.Count + ", ошибок " + failed
                + (res.TimedOut.Count > 0 ? ", предел 3 мин: " + res.TimedOut.Count : "")
                + (firstErr != null ? " (" + firstErr + ")" : ""));
            return res;
        }
    }
}
