/*
 * Tests password protection at two levels. Through the window it covers opening an encrypted file
 * and the protect and unlock commands; directly it uses PdfDoc and PdfCrypt. Encrypted inputs come
 * either from PdfDoc.SetProtection, via Protected, or from the qpdf command, and qpdf, pdfinfo and
 * pdftotext then read the outputs independently. The lower-level tests recompute the revision 6
 * key material from the /U, /O, /UE, /OE and /Perms entries and decrypt every string and stream of
 * an encrypted file, so output that only PDFium itself can read still fails here.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PdfEditor;

namespace Calmevik.Tests;

/// <summary>Защита: открыть по паролю, «Защитить паролем», «Снять защиту», шифр AES-256 (проверка — и qpdf/poppler).</summary>
public class ProtectTests
{
    /// <summary>
    /// Saves a one-page file, encrypts it with SetProtection and overwrites the same path. The new
    /// bytes are written only after the PdfDoc that read f has been disposed.
    /// </summary>
    static string Protected(string name, string pw, int perm, params string[] lines)
    {
        var f = TestPdf.Save(name, new Pg(595, 842, 0, lines));
        byte[] b;
        using (var d = new PdfDoc(f)) { d.SetProtection(pw, perm); b = d.ToFileBytes(); }
        File.WriteAllBytes(f, b);
        return f;
    }

    /// <summary>
    /// Waits for an owned window that differs from old, so a dialog that reopens after a wrong
    /// password is told apart from the first one. It returns the newest owned window.
    /// </summary>
    static async Task<Window> Next(Win w, Window old)
    {
        await Win.Until(() => w.W.OwnedWindows.Count > 0 && w.W.OwnedWindows[^1] != old);
        return w.W.OwnedWindows[^1];
    }

    static byte[] Hex(string s) => Convert.FromHexString(s);
    /// <summary>
    /// Empty third argument for the user-password hashes; the owner hashes pass the full 48-byte /U
    /// value there instead.
    /// </summary>
    static readonly byte[] No = Array.Empty<byte>();

    [AvaloniaFact]
    public async Task OpenAsksPasswordAgainWhenWrongAndCancelStops()
    {
        var f = Protected("open.pdf", "верный", PdfCrypt.All, "раз");
        var f2 = Protected("cancel.pdf", "x", PdfCrypt.All, "два");
        var w = new Win();
        // Not awaited, because OpenFile waits for the password dialog; the second argument is
        // passed as null.
        var t = w.Run("OpenFile", f, null!);
        var dlg = await w.Dialog();
        // The first prompt must not carry the wrong-password message.
        Assert.DoesNotContain("Пароль не подошёл", Win.Texts(dlg));
        Win.All<TextBox>(dlg).First().Text = "неверный";
        await Win.Press(dlg, "Открыть");
        // A wrong password opens a new dialog, distinct from dlg, with the error text.
        var dlg2 = await Next(w, dlg);
        Assert.Contains("Пароль не подошёл", Win.Texts(dlg2));
        Win.All<TextBox>(dlg2).First().Text = "верный";
        await Win.Press(dlg2, "Открыть");
        await Win.Until(() => t.IsCompleted);
        await w.Settle();
        Assert.Equal("верный", w.Doc.Password);
        var first = w.Cur;

        // Cancelling the prompt for the second file ends OpenFile without replacing the current
        // document, so Cur must stay the same object.
        t = w.Run("OpenFile", f2, null!);
        await Win.Press(await Next(w, dlg2), "Отмена");
        await Win.Until(() => t.IsCompleted);
        Assert.Same(first, w.Cur);
    }

    [AvaloniaFact]
    public async Task ProtectPdfSavesFileThatOpensOnlyWithPassword()
    {
        var f = TestPdf.Save("protect.pdf", new Pg(595, 842, 0, "Секретная строка"));
        var w = await Win.Opened(f);
        var t = w.Run("ProtectPdf");
        var dlg = await w.Dialog();
        var boxes = Win.All<TextBox>(dlg).ToList();
        boxes[0].Text = "пароль 1"; boxes[1].Text = "другой";
        // Every permission box is ticked except the one whose label mentions copying. The qpdf
        // report below shows that a ticked box denies its right: printing and modifying are not
        // allowed, while extraction stays allowed.
        foreach (var c in Win.All<CheckBox>(dlg)) c.IsChecked = !((string)c.Content!).Contains("копирование");
        await Win.Press(dlg, "Защитить");
        // Mismatched passwords keep the dialog open with a message. The same boxes are then
        // corrected and the button is pressed again.
        Assert.Contains("Пароли не совпадают", Win.Texts(dlg));
        boxes[1].Text = "пароль 1";
        await Win.Press(dlg, "Защитить");
        await Win.Until(() => t.IsCompleted);
        await w.Settle();
        // The protect command writes the file itself, so the document is left unmodified
        // afterwards.
        Assert.False(w.Doc.Modified);

        // Without a password PdfDoc throws PasswordException, and Wrong is false because no
        // password was tried at all.
        Assert.False(Assert.Throws<PasswordException>(() => new PdfDoc(f)).Wrong);
        // pdfinfo must also fail without a password.
        Assert.NotEqual(0, TestPdf.Sh("pdfinfo", f).code);
        var (code, enc) = TestPdf.Sh("qpdf", "--show-encryption", "--password=пароль 1", f);
        Assert.Equal(0, code);
        // R = 6 with AESv3 is the AES-256 handler. The permission lines match the boxes ticked
        // above.
        foreach (var s in new[] { "R = 6", "file encryption method: AESv3", "print high resolution: not allowed",
                                  "modify other: not allowed", "modify annotations: not allowed", "extract for any purpose: allowed" })
            Assert.Contains(s, enc);
        // qpdf --check verifies the whole file structure when opened with the user password.
        Assert.Equal(0, TestPdf.Sh("qpdf", "--check", "--password=пароль 1", f).code);
        Assert.Contains("Секретная строка", TestPdf.Sh("pdftotext", "-upw", "пароль 1", f, "-").text);
    }

    [AvaloniaFact]
    public async Task UnlockPdfSaysWhenNothingToRemoveAndCopiesWithoutProtection()
    {
        var f = TestPdf.Save("plain.pdf", new Pg(595, 842, 0, "открыто"));
        var w = new Win(f);
        await Win.Until(() => w.Cur != null);
        // An unprotected file has nothing to remove, so the tool shows a message and completes
        // once it is dismissed.
        var t = w.Run("UnlockPdf");
        var dlg = await w.Dialog();
        Assert.Contains("снимать нечего", Win.Texts(dlg));
        await Win.Press(dlg, "Понятно");
        await Win.Until(() => t.IsCompleted);

        // Защищённый: окно спрашивает, куда сохранить (в безголовом тесте выбора нет) и пишет ToBytesNoSecurity.
        var p = Protected("locked.pdf", "ключ", PdfCrypt.All & ~PdfCrypt.Copy, "закрыто");
        await w.Open(p);
        var pd = await w.Dialog();
        Win.All<TextBox>(pd).First().Text = "ключ";
        await Win.Press(pd, "Открыть");
        // Waits for the locked file itself, because plain.pdf stays current until the new open
        // finishes.
        await Win.Until(() => w.Cur!.Path == p);
        await w.Settle();
        // This time the command is awaited directly; it must end with no owned window left open.
        await w.Run("UnlockPdf");
        Assert.Empty(w.W.OwnedWindows);
        var bytes = await w.Get<CalmeVik.Linux.PdfThread>("pdf").Run(() => w.Doc.ToBytesNoSecurity());
        var copy = Path.Combine(TestPdf.Dir, "unlocked.pdf");
        File.WriteAllBytes(copy, bytes);
        // The expected text includes pdfinfo's exact padding after the label.
        Assert.Contains("Encrypted:       no", TestPdf.Sh("pdfinfo", copy).text);
    }

    [Fact]
    public void SavingFileOpenedWithPasswordKeepsItsProtection()
    {
        var f = TestPdf.Save("foreign.pdf", new Pg(595, 842, 0, "чужой"));
        var enc = Path.Combine(TestPdf.Dir, "foreign-enc.pdf");
        // qpdf encrypts with different user and owner passwords and denies printing and
        // modification, so /P carries restrictions.
        Assert.Equal(0, TestPdf.Sh("qpdf", "--encrypt", "польз", "влад", "256", "--print=none", "--modify=none", "--", f, enc).code);
        // P captures the /P integer that qpdf --show-encryption prints, including an optional
        // minus sign, as text.
        string P(string file, string pw) => Regex.Match(TestPdf.Sh("qpdf", "--show-encryption", "--password=" + pw, file).text, @"P = (-?\d+)").Groups[1].Value;
        // Both the user and the owner password must give the same result on save.
        foreach (var pw in new[] { "польз", "влад" })
        {
            using var d = new PdfDoc(enc, pw);
            Assert.Equal(pw, d.FilePassword);
            Assert.True(d.Restricted);                   // права пользователя, даже с паролем владельца
            d.Load(d.ToBytes());                         // снимок отмены открывается тем же паролем
            var outp = Path.Combine(TestPdf.Dir, "kept.pdf");
            File.WriteAllBytes(outp, d.ToFileBytes());
            // The saved copy keeps the original /P whichever password opened it. qpdf treats the
            // supplied password as the user password, so opening with the owner password does not
            // lift restrictions on save.
            Assert.Equal(P(enc, "польз"), P(outp, pw));
            Assert.Contains("Supplied password is user password", TestPdf.Sh("qpdf", "--show-encryption", "--password=" + pw, outp).text);
        }
        using var plain = new PdfDoc(f);
        var b = plain.ToBytes();
        Assert.Same(b, plain.ToFileBytes(b));          // без защиты — те же байты (горячая папка на это опирается)
    }

    [Fact]
    public void PropertiesOfFileOpenedWithPasswordAreSavedReadableAndProtected()
    {
        var enc = Path.Combine(TestPdf.Dir, "info-enc.pdf");
        Assert.Equal(0, TestPdf.Sh("qpdf", "--encrypt", "secret", "owner", "256", "--", TestPdf.Save("info.pdf", new Pg(595, 842, 0, "x")), enc).code);
        using var d = new PdfDoc(enc, "secret");
        // A snapshot taken before SetInfo, used below as the undo state.
        var snap = d.ToBytes();
        d.SetInfo(new Dictionary<string, string> { ["Title"] = "Договор № 5", ["Keywords"] = "уголь, склад" });
        // Writes back over the encrypted file this document was opened from.
        File.WriteAllBytes(enc, d.ToFileBytes());
        var info = TestPdf.Sh("pdfinfo", "-upw", "secret", "-enc", "UTF-8", enc).text;
        // With the user password the new properties must read back, Creator must be PDFium, and
        // the file must still be AES-256 encrypted.
        foreach (var s in new[] { "Title:           Договор № 5", "Keywords:        уголь, склад", "Creator:         PDFium", "AES-256" })
            Assert.Contains(s, info);
        // Without the password pdfinfo must fail, so the properties are not readable in the clear.
        Assert.NotEqual(0, TestPdf.Sh("pdfinfo", enc).code);
        using (var back = new PdfDoc(enc, "secret")) Assert.Equal("Договор № 5", back.GetInfo("Title"));
        d.Load(snap);                                  // Ctrl+Z
        Assert.Equal("", d.GetInfo("Title"));
    }

    [Fact]
    public void KeyDerivationMatchesQpdfAndOwnFile()
    {
        // Алгоритм 2.B против файла, зашифрованного qpdf
        var f = TestPdf.Save("kdf.pdf", new Pg(300, 300, 0, "x"));
        var q = Path.Combine(TestPdf.Dir, "kdf-q.pdf");
        Assert.Equal(0, TestPdf.Sh("qpdf", "--encrypt", "пароль", "владелец", "256", "--", f, q).code);
        // Latin-1 maps each byte to one char, so the hex entries can be matched in the raw file
        // and character offsets equal byte offsets.
        var qt = Encoding.Latin1.GetString(File.ReadAllBytes(q));
        // In revision 6, /U and /O are 48 bytes, or 96 hex digits: a 32-byte hash, an 8-byte
        // validation salt and an 8-byte key salt.
        byte[] qu = Hex(Regex.Match(qt, @"/U\s*<(\w{96})>").Groups[1].Value), qo = Hex(Regex.Match(qt, @"/O\s*<(\w{96})>").Groups[1].Value);
        // Hashing the password with the validation salt must reproduce the first 32 bytes. The
        // owner hash also mixes in the full /U, which is why qu is the third argument below.
        Assert.Equal(qu[..32], PdfCrypt.Hash(PdfCrypt.Pw("пароль"), qu[32..40], No));
        Assert.Equal(qo[..32], PdfCrypt.Hash(PdfCrypt.Pw("владелец"), qo[32..40], qu));

        // Свой файл: /U /O /UE /OE /Perms /P сходятся, ключ из пароля пользователя и владельца один
        var e = PdfCrypt.Encrypt(TestPdf.Bytes(new Pg(300, 300, 0, "y")), "пароль", "владелец", PdfCrypt.All & ~PdfCrypt.Copy);
        var t = Encoding.Latin1.GetString(e);
        string V(string k) => Regex.Match(t, "/" + k + @" <(\w+)>").Groups[1].Value;
        byte[] u = Hex(V("U")), o = Hex(V("O"));
        Assert.Equal(u[..32], PdfCrypt.Hash(PdfCrypt.Pw("пароль"), u[32..40], No));
        // A one-letter change in the password must change the hash, so the equality above is not
        // trivially true.
        Assert.NotEqual(u[..32], PdfCrypt.Hash(PdfCrypt.Pw("пароли"), u[32..40], No));
        Assert.Equal(o[..32], PdfCrypt.Hash(PdfCrypt.Pw("владелец"), o[32..40], u));
        using var aes = Aes.Create();
        // The hash with the key salt (bytes 40 to 48) is the AES key that unwraps /UE. CBC with a
        // zero IV and no padding yields the 32-byte file key.
        aes.Key = PdfCrypt.Hash(PdfCrypt.Pw("пароль"), u[40..48], No);
        var key = aes.DecryptCbc(Hex(V("UE")), new byte[16], PaddingMode.None);
        // Unwrapping /OE with the owner-side key must give the same file key, so either password
        // opens the file.
        aes.Key = PdfCrypt.Hash(PdfCrypt.Pw("владелец"), o[40..48], u);
        Assert.Equal(key, aes.DecryptCbc(Hex(V("OE")), new byte[16], PaddingMode.None));
        aes.Key = key;
        // /Perms is one 16-byte block decrypted with the file key in ECB mode. Its first four
        // bytes, read as Int32, must equal /P, and bytes 8 to 11 are compared as text.
        var perms = aes.DecryptEcb(Hex(V("Perms")), PaddingMode.None);
        int p = int.Parse(Regex.Match(t, @"/P (-?\d+)").Groups[1].Value);
        Assert.Equal(unchecked((int)0xFFFFFFEC), p);     // всё, кроме копирования (бит 5)
        Assert.Equal(p, BitConverter.ToInt32(perms, 0));
        Assert.Equal("Tadb", Encoding.ASCII.GetString(perms, 8, 4));
        // The encryption dictionary must declare V 5, R 6 and a 256-bit length, with one AESV3
        // crypt filter used for both streams and strings, in exactly this spacing.
        Assert.Contains("/V 5 /R 6 /Length 256 /CF << /StdCF << /AuthEvent /DocOpen /CFM /AESV3 /Length 32 >> >> /StmF /StdCF /StrF /StdCF", t);
    }

    [Fact]
    public void EveryStringAndStreamIsEncryptedAndTrailerHasIdAndEncrypt()
    {
        var plain = TestPdf.Bytes(new Pg(300, 300, 0, "строка"), new Pg(300, 300, 0, "ещё"));
        // The user password is empty, so the file key can be derived below from "" alone.
        var e = PdfCrypt.Encrypt(plain, "", "владелец", PdfCrypt.All);
        var t = Encoding.Latin1.GetString(e);
        // The file must end right after startxref and its offset; the pattern is anchored at the
        // end of the text.
        int xref = int.Parse(Regex.Match(t, @"startxref\n(\d+)\n%%EOF\n$").Groups[1].Value);
        // The xref at that offset must be one subsection starting at object 0, followed by a
        // trailer with /Size, /Root, /Info, a two-part /ID and /Encrypt in this order. Groups: 1
        // is the count, 2 the entries, 3 /Size, 4 and 5 the IDs, and 6 the /Encrypt object number.
        var m = Regex.Match(t.Substring(xref), @"^xref\n0 (\d+)\n((?:\d{10} \d{5} [nf] \n)+)trailer\n<< /Size (\d+) /Root \d+ 0 R /Info \d+ 0 R /ID \[ <(\w{32})> <(\w{32})> \] /Encrypt (\d+) 0 R >>\n");
        Assert.True(m.Success, t.Substring(xref));
        // The subsection count must equal /Size, so every object number has an entry.
        Assert.Equal(m.Groups[1].Value, m.Groups[3].Value);
        var ids = Regex.Match(Encoding.Latin1.GetString(plain), @"/ID\s*\[\s*<(\w+)>\s*<(\w+)>");
        Assert.Equal(ids.Groups[1].Value, m.Groups[4].Value);    // /ID как у файла, не шифруется
        Assert.Equal(ids.Groups[2].Value, m.Groups[5].Value);
        int encObj = int.Parse(m.Groups[6].Value);

        var entries = m.Groups[2].Value.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        using var aes = Aes.Create();
        var eu = Hex(Regex.Match(t, @"/U <(\w+)>").Groups[1].Value);
        // aes.Key first holds the key-salt hash of the empty password, then the /UE value
        // unwrapped with it. That is the file key used for every object below.
        aes.Key = PdfCrypt.Hash(PdfCrypt.Pw(""), eu[40..48], No);
        aes.Key = aes.DecryptCbc(Hex(Regex.Match(t, @"/UE <(\w+)>").Groups[1].Value), new byte[16], PaddingMode.None);
        // Each encrypted string or stream is a 16-byte IV followed by at least one PKCS#7-padded
        // block, so its length is a multiple of 16 and at least 32.
        byte[] Dec(byte[] d) { Assert.True(d.Length >= 32 && d.Length % 16 == 0); return aes.DecryptCbc(d[16..], d[..16], PaddingMode.PKCS7); }
        int streams = 0, strings = 0;
        var texts = new List<string>();
        // Entry 0 heads the free list and is skipped; free entries, which end in "f ", are skipped
        // too.
        for (int n = 1; n < entries.Length; n++)
        {
            if (!entries[n].EndsWith("n ")) continue;
            // The first ten digits of an entry are the byte offset, and the object there must
            // start with its own number and generation 0.
            int off = int.Parse(entries[n][..10]);
            Assert.StartsWith(n + " 0 obj\n", t.Substring(off));
            // The writer puts each object's dictionary on the single line after the obj header; ls
            // to le spans that line.
            int ls = t.IndexOf('\n', off) + 1, le = t.IndexOf('\n', ls);
            string dict = t.Substring(ls, le - ls);
            // The /Encrypt dictionary is not encrypted, so it is skipped once its offset has been
            // checked.
            if (n == encObj) continue;
            Assert.DoesNotContain("(", dict);                          // литералов нет: все строки — шифр
            // Every hex string in the dictionary is decrypted; the plain texts are collected for
            // the check at the end.
            foreach (Match s in Regex.Matches(dict, @"<(\w+)>")) { texts.Add(Encoding.Latin1.GetString(Dec(Hex(s.Groups[1].Value)))); strings++; }
            // A stream follows only when the dictionary line is directly followed by the stream
            // keyword, and its /Length counts the encrypted bytes.
            if (t.Substring(le, 8) == "\nstream\n")
            {
                int len = int.Parse(Regex.Match(dict, @"/Length (\d+)").Groups[1].Value);
                Assert.Equal("\nendstream\nendobj\n", t.Substring(le + 8 + len, 18));
                var data = Dec(e[(le + 8)..(le + 8 + len)]);
                // The decrypted data must occur in the source, past offset 0, but nowhere in the
                // output, so each stream is the source stream encrypted and never appears in the
                // clear.
                Assert.True(plain.AsSpan().IndexOf(data) > 0 && e.AsSpan().IndexOf(data) < 0);   // шифр потока исходного файла
                streams++;
            }
        }
        Assert.True(streams >= 4 && strings >= 2, streams + " " + strings);
        // One decrypted string must equal "PDFium", so info strings are encrypted as well.
        Assert.Contains("PDFium", texts);
    }
}
