/*
 * Adds AES-256 password protection to a PDF that has none by rebuilding the file. Encrypt scans
 * the Latin-1 text for "N G obj" headers and parses each object with Rd into byte[] strings, Dict,
 * List, Ref and text tokens. It drops any xref stream, finds the trailer, and derives the R6
 * entries with Pw, Hash and CbcNoPad. It then writes every object with its strings and stream data
 * AES-CBC-encrypted under one random file key, adds the /Encrypt dictionary as a new object, and
 * ends with a plain xref table and trailer. Put is the only writer for values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfEditor
{
    /// <summary>
    /// Шифрование PDF паролем: стандартный обработчик, AES-256 (V 5, R 6, /AESV3), ключи по ISO 32000-2
    /// (алгоритмы 2.B, 8, 9, 10). PDFium зашифрованные файлы читает, но писать шифр не умеет — поэтому
    /// файл без защиты (как его пишет PDFium) разбирается на объекты, строки и потоки шифруются,
    /// и он пишется заново с обычной таблицей xref.
    /// </summary>
    internal static class PdfCrypt
    {
        // Права /P (ISO 32000-2, таблица 22)
        public const int Print = 4, Modify = 8, Copy = 16, Annots = 32, Forms = 256, Access = 512, Assemble = 1024, PrintHigh = 2048;
        /// <summary>Всё разрешено: биты 1–2 — 0, остальные — 1.</summary>
        public const int All = -4;

        /// <summary>Права в виде /P: биты 7–8 и 13–32 всегда 1, биты 1–2 — 0.</summary>
        public static int Norm(int p) { return (int)(((uint)p | 0xFFFFF0C0u) & ~3u); }

        /// <summary>Пароль для R6: NFKC (вместо SASLprep), UTF-8, не больше 127 байт.</summary>
        internal static byte[] Pw(string s)
        {
            // NFKC folds compatibility forms, for example a full-width letter becomes the plain
            // letter, so the same typed password always gives the same bytes. Null counts as an
            // empty password.
            var b = Encoding.UTF8.GetBytes((s ?? "").Normalize(NormalizationForm.FormKC));
            // Only the first 127 bytes count, so passwords that differ only after that point give
            // the same key.
            return b.Length > 127 ? b.AsSpan(0, 127).ToArray() : b;
        }

        /// <summary>Алгоритм 2.B: хеш пароля с солью (udata — 48 байт /U для владельца, пусто для пользователя).</summary>
        internal static byte[] Hash(byte[] pw, byte[] salt, byte[] udata)
        {
            // The first K is SHA-256 over password, 8-byte salt and udata. For the owner, udata is
            // the 48-byte /U, so the owner entries depend on the user entry.
            byte[] k = SHA256.HashData(Cat(pw, salt, udata));
            using var aes = Aes.Create();
            for (int round = 1; ; round++)
            {
                byte[] one = Cat(pw, k, udata);
                // Repeating the block 64 times always gives a length that is a multiple of 16,
                // which CBC without padding requires. For example, a 5-byte password with a
                // 32-byte K makes 37 × 64 = 2368 bytes, which is 148 AES blocks.
                var k1 = new byte[one.Length * 64];
                for (int i = 0; i < 64; i++) Buffer.BlockCopy(one, 0, k1, i * one.Length, one.Length);
                // K is at least 32 bytes after any hash, so its first 16 bytes can serve as the
                // AES-128 key and the next 16 as the IV.
                aes.Key = k.AsSpan(0, 16).ToArray();
                byte[] e = aes.EncryptCbc(k1, k.AsSpan(16, 16), PaddingMode.None);
                int sum = 0;
                for (int i = 0; i < 16; i++) sum += e[i];          // 256 ≡ 1 (mod 3): остаток числа = остаток суммы байтов
                // The hash chosen also fixes the length of the next K: 32, 48 or 64 bytes.
                k = (sum % 3) switch { 0 => SHA256.HashData(e), 1 => SHA384.HashData(e), _ => SHA512.HashData(e) };
                // At least 64 rounds always run. After that the loop stops once the last byte of E
                // is at most round−32, so round 64 needs a byte ≤ 32. Since a byte is never above
                // 255, the loop ends by round 287 at the latest.
                if (round >= 64 && e[e.Length - 1] <= round - 32) break;
            }
            // Only 32 bytes are returned, even when the last hash was SHA-384 or SHA-512.
            return k.AsSpan(0, 32).ToArray();
        }

        static byte[] Cat(params byte[][] parts)
        {
            // Joins the parts in order; empty arrays add nothing.
            var ms = new MemoryStream();
            foreach (var p in parts) ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }

        static byte[] CbcNoPad(byte[] key, byte[] data)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            // Uses a zero IV and no padding, so data must be a multiple of 16 bytes. Here it is
            // only the 32-byte file key, which gives a 32-byte /UE or /OE.
            return aes.EncryptCbc(data, new byte[16], PaddingMode.None);
        }

        /// <summary>Есть ли у файла словарь /Encrypt в концевике.</summary>
        public static bool IsEncrypted(byte[] pdf)
        {
            // Latin-1 maps each byte to one char, so string positions match byte offsets.
            var t = Trailer(pdf, Encoding.Latin1.GetString(pdf), null);
            // Only the presence of the key is checked; its value is not read.
            return t != null && t.Get("/Encrypt") != null;
        }

        /// <summary>
        /// Зашифровать файл без защиты: открывается только по userPw ("" — без пароля, только запреты),
        /// владелец — ownerPw, права — perm (/P).
        /// </summary>
        public static byte[] Encrypt(byte[] pdf, string userPw, string ownerPw, int perm)
        {
            // The Latin-1 text is used only for searching. Because each char sits at the same
            // index as its byte, regex and IndexOf positions feed straight into Rd.
            string text = Encoding.Latin1.GetString(pdf);
            var objs = new SortedDictionary<int, Obj>();
            Dict xrefDict = null;
            // The lookbehind stops a match from starting inside a longer number: in "112 0 obj"
            // the match cannot begin at "12". The \b rejects words that merely start with obj.
            var re = new Regex(@"(?<![0-9])([0-9]+)[\0\t\n\f\r ]+([0-9]+)[\0\t\n\f\r ]+obj\b");
            int pos = 0;
            for (var m = re.Match(text, pos); m.Success; m = re.Match(text, pos))
            {
                // Parsing of the object's value starts right after the matched header.
                var rd = new Rd(pdf, m.Index + m.Length);
                var o = new Obj { Num = int.Parse(m.Groups[1].Value), Gen = int.Parse(m.Groups[2].Value), Value = rd.Value() };
                rd.Ws();
                // If the value is not a dictionary, Stream gets null and falls back to searching
                // for endstream.
                if (rd.Word("stream")) o.Data = rd.Stream(o.Value as Dict, text);
                rd.Ws();
                rd.Word("endobj");
                // The next search starts after endobj, so "obj" text inside stream data already
                // read is not taken for a header. Math.Max guarantees progress past the header.
                pos = Math.Max(rd.Pos, m.Index + m.Length);
                // Поток xref описывает старый файл — в новом его место займёт таблица
                if (o.Data != null && ((Dict)o.Value).Get("/Type") as string == "/XRef") { xrefDict = (Dict)o.Value; objs.Remove(o.Num); continue; }
                // A later object with the same number replaces the earlier one, so in an
                // incrementally updated file the last definition wins.
                objs[o.Num] = o;
            }
            // xrefDict is used only when the file has no "trailer" keyword.
            var trailer = Trailer(pdf, text, xrefDict);
            if (trailer == null || trailer.Get("/Root") == null) throw new Exception("не найден корень документа");
            if (trailer.Get("/Encrypt") != null) throw new Exception("файл уже зашифрован");

            // Ключи: алгоритмы 8 (U, UE), 9 (O, OE), 10 (Perms)
            byte[] key = RandomNumberGenerator.GetBytes(32);
            // Both passwords go through the same normalization and the 127-byte limit before
            // hashing.
            byte[] up = Pw(userPw), op = Pw(ownerPw);
            // Each 16-byte random salt is split in two: bytes 0–7 are the validation salt, and
            // bytes 8–15 are the key salt.
            byte[] us = RandomNumberGenerator.GetBytes(16), os = RandomNumberGenerator.GetBytes(16);
            // /U is the 32-byte hash followed by all 16 salt bytes, 48 bytes in total.
            byte[] u = Cat(Hash(up, us[..8], Array.Empty<byte>()), us);
            // /UE holds the file key encrypted with a hash of the user password and key salt. A
            // reader recomputes that hash to recover the key.
            byte[] ue = CbcNoPad(Hash(up, us[8..], Array.Empty<byte>()), key);
            // The owner entries hash with u as udata, so they must be computed after u.
            byte[] o48 = Cat(Hash(op, os[..8], u), os);
            byte[] oe = CbcNoPad(Hash(op, os[8..], u), key);
            // The normalized value is used both in /Perms and in the written /P.
            perm = Norm(perm);
            var pb = new byte[16];
            BitConverter.GetBytes(perm).CopyTo(pb, 0);                      // младший байт первым
            // Bytes 4–7 of the block are all 0xFF, as algorithm 10 requires.
            pb[4] = pb[5] = pb[6] = pb[7] = 0xFF;
            // Bytes 8–11 are the fixed marker from algorithm 10, and bytes 12–15 are random.
            pb[8] = (byte)'T'; pb[9] = (byte)'a'; pb[10] = (byte)'d'; pb[11] = (byte)'b';
            RandomNumberGenerator.Fill(pb.AsSpan(12));
            byte[] perms;
            // A single 16-byte block under the file key in ECB mode gives the 16-byte /Perms.
            using (var ecb = Aes.Create()) { ecb.Key = key; perms = ecb.EncryptEcb(pb, PaddingMode.None); }

            using var aes = Aes.Create();
            aes.Key = key;
            // Every string and stream gets a fresh random IV, which is stored in front of the
            // ciphertext. PKCS7 always adds 1–16 bytes, so a 5-byte string becomes 16 + 16 = 32
            // bytes.
            Func<byte[], byte[]> enc = data =>
            {
                byte[] iv = RandomNumberGenerator.GetBytes(16);
                return Cat(iv, aes.EncryptCbc(data, iv, PaddingMode.PKCS7));
            };

            var outp = new MemoryStream();
            // Only the first 16 chars are searched for the header version.
            var m2 = Regex.Match(text.Length > 16 ? text.Substring(0, 16) : text, @"%PDF-(\d\.\d)");
            // The input version is kept only when it is later than 1.7. An ordinal compare works
            // for single-digit versions: "2.0" beats "1.7".
            string ver = m2.Success && string.CompareOrdinal(m2.Groups[1].Value, "1.7") > 0 ? m2.Groups[1].Value : "1.7";
            // The second comment line holds four bytes above 127, the usual sign that the file
            // contains binary data.
            W(outp, "%PDF-" + ver + "\n%\u00E2\u00E3\u00CF\u00D3\n");
            int last = 0;
            foreach (var o in objs.Values) last = Math.Max(last, o.Num);
            // The /Encrypt dictionary takes the number one past the highest object number, so it
            // never clashes with an existing object.
            int encNum = last + 1;
            // Both arrays are indexed by object number. Numbers no object uses keep offset 0 and
            // become free entries in the table.
            var offs = new long[encNum + 1];
            var gens = new int[encNum + 1];
            foreach (var o in objs.Values)
            {
                offs[o.Num] = outp.Length; gens[o.Num] = o.Gen;
                byte[] data = null;
                if (o.Data != null)
                {
                    // Stream bytes are encrypted as they are, so existing filters stay valid.
                    // /Length is replaced by the ciphertext length, encryption IV included.
                    data = enc(o.Data);
                    ((Dict)o.Value).Set("/Length", data.Length.ToString());
                }
                W(outp, o.Num + " " + o.Gen + " obj\n");
                // With enc given, Put encrypts every string inside the object, including those in
                // stream dictionaries.
                Put(outp, o.Value, enc);
                if (data != null) { W(outp, "\nstream\n"); outp.Write(data, 0, data.Length); W(outp, "\nendstream"); }
                W(outp, "\nendobj\n");
            }
            offs[encNum] = outp.Length;
            // The encryption dictionary itself is written unencrypted, with its binary values as
            // hex strings.
            W(outp, encNum + " 0 obj\n<< /Filter /Standard /V 5 /R 6 /Length 256 /CF << /StdCF << /AuthEvent /DocOpen /CFM /AESV3 /Length 32 >> >> /StmF /StdCF /StrF /StdCF"
                + " /O <" + Convert.ToHexString(o48) + "> /U <" + Convert.ToHexString(u) + "> /OE <" + Convert.ToHexString(oe) + "> /UE <" + Convert.ToHexString(ue)
                + "> /Perms <" + Convert.ToHexString(perms) + "> /P " + perm + " >>\nendobj\n");

            long xref = outp.Length;
            var sb = new StringBuilder();
            sb.Append("xref\n0 ").Append(encNum + 1).Append('\n');
            // Each entry is exactly 20 bytes: a 10-digit offset, a space, a 5-digit generation, a
            // space, then "n", a space and a LF. Entry 0 never gets an offset here, so it is
            // always the free head with generation 65535.
            for (int i = 0; i <= encNum; i++)
                sb.Append(offs[i] > 0 ? offs[i].ToString("D10") + " " + gens[i].ToString("D5") + " n \n" : "0000000000 65535 f \n");
            W(outp, sb.ToString());
            // /ID концевика не шифруется; если его нет — новый
            var id = trailer.Get("/ID") as List<object>;
            // A usable /ID has two strings with a non-empty first one. Anything else is replaced
            // by one random 16-byte value used twice.
            if (id == null || id.Count != 2 || !(id[0] is byte[] a) || a.Length == 0 || !(id[1] is byte[]))
            {
                var r = RandomNumberGenerator.GetBytes(16);
                id = new List<object> { r, r };
            }
            W(outp, "trailer\n<< /Size " + (encNum + 1) + " /Root ");
            // The trailer is written with enc null, so its values stay readable, as readers need
            // them before decryption.
            Put(outp, trailer.Get("/Root"), null);
            if (trailer.Get("/Info") != null) { W(outp, " /Info "); Put(outp, trailer.Get("/Info"), null); }
            W(outp, " /ID ");
            Put(outp, id, null);
            // startxref gives the byte offset of the "xref" keyword, recorded before the table was
            // written.
            W(outp, " /Encrypt " + encNum + " 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return outp.ToArray();
        }

        /// <summary>Концевик: словарь после последнего «trailer», а без него — словарь потока xref.</summary>
        static Dict Trailer(byte[] pdf, string text, Dict xrefDict)
        {
            // The last occurrence is used; in an incrementally updated file that is the newest
            // trailer.
            int t = text.LastIndexOf("trailer", StringComparison.Ordinal);
            if (t >= 0)
            {
                var rd = new Rd(pdf, t + 7);
                // If what follows "trailer" is not a dictionary, the search goes on to the other
                // sources.
                if (rd.Value() is Dict d) return d;
            }
            if (xrefDict != null) return xrefDict;
            // поток xref ищется по startxref
            int s = text.LastIndexOf("startxref", StringComparison.Ordinal);
            if (s < 0) return null;
            var r2 = new Rd(pdf, s + 9);
            // The startxref value must be a byte offset strictly inside the file.
            if (!long.TryParse(r2.Value() as string, out long at) || at <= 0 || at >= pdf.Length) return null;
            // The object header must start exactly at that offset; at most 40 chars are looked at.
            var m = Regex.Match(text.Substring((int)at, Math.Min(40, text.Length - (int)at)), @"^[0-9]+\s+[0-9]+\s+obj");
            if (!m.Success) return null;
            // The dictionary of the xref stream found there serves as the trailer.
            return new Rd(pdf, (int)at + m.Length).Value() as Dict;
        }

        /// <summary>
        /// Latin-1 maps chars 0–255 back to the same bytes, so tokens read through Latin-1 are
        /// written out unchanged.
        /// </summary>
        static void W(Stream s, string t) { var b = Encoding.Latin1.GetBytes(t); s.Write(b, 0, b.Length); }

        /// <summary>Записать значение; enc — шифр строк (null — строки как есть).</summary>
        static void Put(Stream s, object v, Func<byte[], byte[]> enc)
        {
            switch (v)
            {
                // Strings are always written as hex whatever their original form, so encrypted
                // bytes need no escaping.
                case byte[] b: W(s, "<" + Convert.ToHexString(enc == null ? b : enc(b)) + ">"); break;
                case Dict d:
                    W(s, "<<");
                    // Keys keep file order and already include their leading slash.
                    foreach (var kv in d) { W(s, " " + kv.Key + " "); Put(s, kv.Value, enc); }
                    W(s, " >>");
                    break;
                case List<object> a:
                    W(s, "[");
                    foreach (var x in a) { W(s, " "); Put(s, x, enc); }
                    W(s, " ]");
                    break;
                case Ref r: W(s, r.Num + " " + r.Gen + " R"); break;
                default: W(s, (string)v); break;       // число, имя, true/false/null
            }
        }

        sealed class Obj { public int Num, Gen; public object Value; public byte[] Data; }
        sealed class Ref { public int Num, Gen; }

        /// <summary>Словарь с порядком ключей файла.</summary>
        sealed class Dict : List<KeyValuePair<string, object>>
        {
            /// <summary>
            /// Linear search: if a key appears twice, the first occurrence wins.
            /// </summary>
            public object Get(string k) { foreach (var kv in this) if (kv.Key == k) return kv.Value; return null; }
            public void Set(string k, object v)
            {
                // An existing key is replaced in place so key order is kept; a new key is
                // appended.
                int i = FindIndex(kv => kv.Key == k);
                if (i >= 0) this[i] = new KeyValuePair<string, object>(k, v); else Add(new KeyValuePair<string, object>(k, v));
            }
        }

        /// <summary>Разбор объектов PDF: строки — byte[], массивы — List, словари — Dict, ссылки — Ref, прочее — текст.</summary>
        sealed class Rd
        {
            readonly byte[] b;
            public int Pos;
            public Rd(byte[] data, int pos) { b = data; Pos = pos; }

            /// <summary>
            /// The PDF whitespace set: NUL, tab, LF, FF, CR and space.
            /// </summary>
            static bool IsWs(byte c) { return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32; }
            static bool IsDelim(byte c) { return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%'; }

            public void Ws()
            {
                while (Pos < b.Length)
                {
                    if (IsWs(b[Pos])) Pos++;
                    else if (b[Pos] == '%') { while (Pos < b.Length && b[Pos] != 10 && b[Pos] != 13) Pos++; }
                    else break;
                }
            }

            string Token()
            {
                int s = Pos;
                while (Pos < b.Length && !IsWs(b[Pos]) && !IsDelim(b[Pos])) Pos++;
                return Encoding.Latin1.GetString(b, s, Pos - s);
            }

            /// <summary>Следующее слово равно w — пропустить его.</summary>
            public bool Word(string w)
            {
                int s = Pos;
                // The whole token must match, so "stream" does not match "streamX". On a mismatch
                // Pos is put back.
                if (Token() == w) return true;
                Pos = s;
                return false;
            }

            public object Value()
            {
                Ws();
                if (Pos >= b.Length) throw new Exception("файл PDF обрывается");
                byte c = b[Pos];
                // "<<" is checked before "<" so a dictionary is not read as a hex string.
                if (c == '<' && Pos + 1 < b.Length && b[Pos + 1] == '<')
                {
                    Pos += 2;
                    var d = new Dict();
                    for (;;)
                    {
                        Ws();
                        if (Pos + 1 < b.Length && b[Pos] == '>' && b[Pos + 1] == '>') { Pos += 2; return d; }
                        // Every key must be a name. A dictionary that reaches the end of the data
                        // without ">>" throws.
                        if (Pos >= b.Length || b[Pos] != '/') throw new Exception("ошибка в словаре PDF");
                        string k = (string)Value();
                        d.Add(new KeyValuePair<string, object>(k, Value()));
                    }
                }
                if (c == '<') return Hex();
                if (c == '(') return Literal();
                if (c == '[')
                {
                    Pos++;
                    var a = new List<object>();
                    for (;;)
                    {
                        Ws();
                        if (Pos < b.Length && b[Pos] == ']') { Pos++; return a; }
                        a.Add(Value());
                    }
                }
                // The name is kept raw with its slash, including any #xx sequences, and written
                // back the same way.
                if (c == '/') { Pos++; return "/" + Token(); }
                // A delimiter where a value should start (for example ')' or '>') throws. Token
                // would return an empty string there and the loop would never advance.
                if (IsDelim(c)) throw new Exception("ошибка в объекте PDF");
                string t = Token();
                // An integer is a reference only if it is followed by another integer and R. For
                // "12 0 R" a Ref is returned.
                if (int.TryParse(t, out int n))
                {
                    // «12 0 R» — ссылка
                    int s = Pos;
                    Ws();
                    string g = Token();
                    if (int.TryParse(g, out int gen)) { Ws(); if (Token() == "R") return new Ref { Num = n, Gen = gen }; }
                    // Not a reference, so the lookahead is undone. In "[1 2 3]" the value 1 is
                    // returned and 2 and 3 are read next.
                    Pos = s;
                }
                return t;
            }

            byte[] Hex()
            {
                Pos++;
                var ms = new MemoryStream();
                int hi = -1;
                while (Pos < b.Length && b[Pos] != '>')
                {
                    // Chars that are not hex digits, such as whitespace, are skipped.
                    int v = HexVal(b[Pos++]);
                    if (v < 0) continue;
                    if (hi < 0) hi = v; else { ms.WriteByte((byte)(hi * 16 + v)); hi = -1; }
                }
                Pos++;
                // An odd digit count pads the last digit with 0: <ABC> gives bytes AB C0.
                if (hi >= 0) ms.WriteByte((byte)(hi * 16));
                return ms.ToArray();
            }

            static int HexVal(byte c)
            {
                if (c >= '0' && c <= '9') return c - '0';
                if (c >= 'a' && c <= 'f') return c - 'a' + 10;
                if (c >= 'A' && c <= 'F') return c - 'A' + 10;
                return -1;
            }

            byte[] Literal()
            {
                Pos++;
                var ms = new MemoryStream();
                // depth counts unescaped parentheses, so (a(b)c) gives a(b)c.
                int depth = 1;
                while (Pos < b.Length)
                {
                    byte c = b[Pos++];
                    if (c == '\\' && Pos < b.Length)
                    {
                        byte e = b[Pos++];
                        switch (e)
                        {
                            case (byte)'n': ms.WriteByte(10); break;
                            case (byte)'r': ms.WriteByte(13); break;
                            case (byte)'t': ms.WriteByte(9); break;
                            case (byte)'b': ms.WriteByte(8); break;
                            case (byte)'f': ms.WriteByte(12); break;
                            // A backslash before a line end joins the lines and writes nothing.
                            case 13: if (Pos < b.Length && b[Pos] == 10) Pos++; break;   // перенос строки внутри строки
                            case 10: break;
                            default:
                                if (e >= '0' && e <= '7')
                                {
                                    int v = e - '0';
                                    // Up to three octal digits are read, so \101 gives 65 and \0
                                    // gives 0.
                                    for (int i = 0; i < 2 && Pos < b.Length && b[Pos] >= '0' && b[Pos] <= '7'; i++) v = v * 8 + (b[Pos++] - '0');
                                    ms.WriteByte((byte)v);
                                }
                                else ms.WriteByte(e);                                     // \( \) \\ и прочее — сам знак
                                break;
                        }
                        continue;
                    }
                    if (c == '(') depth++;
                    else if (c == ')' && --depth == 0) break;
                    if (c == 13) { if (Pos < b.Length && b[Pos] == 10) Pos++; c = 10; }   // конец строки в строке — всегда LF
                    ms.WriteByte(c);
                }
                return ms.ToArray();
            }

            /// <summary>Данные потока после слова stream: по /Length, а если он не прямой или не сходится — до endstream.</summary>
            public byte[] Stream(Dict d, string text)
            {
                // Exactly one line end after "stream" is skipped: CR, LF or CRLF.
                if (Pos < b.Length && b[Pos] == 13) Pos++;
                if (Pos < b.Length && b[Pos] == 10) Pos++;
                int start = Pos;
                // /Length is used only when it is a direct integer that fits in the file. An
                // indirect "5 0 R" arrives as a Ref and goes straight to the search below.
                if (d?.Get("/Length") is string ls && int.TryParse(ls, out int len) && len >= 0 && start + len <= b.Length)
                {
                    Pos = start + len;
                    Ws();
                    // The length is trusted only if endstream follows it after whitespace;
                    // otherwise the code falls back to the search.
                    if (Word("endstream")) return b.AsSpan(start, len).ToArray();
                }
                int e = text.IndexOf("endstream", start, StringComparison.Ordinal);
                if (e < 0) throw new Exception("поток без endstream");
                Pos = e + 9;
                int end = e;
                // The line end before endstream is not part of the data: "...data\r\nendstream"
                // gives "...data".
                if (end > start && b[end - 1] == 10) end--;
                if (end > start && b[end - 1] == 13) end--;
                return b.AsSpan(start, end - start).ToArray();
            }
        }
    }
}
