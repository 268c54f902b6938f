/*
 * Lists the user's certificates that have private keys, signs native data parts as detached CMS
 * through Windows CryptoAPI, and checks such signatures against byte ranges of a file. Certs opens
 * either the personal system store or a PFX named by CPDF_TEST_PFX, and wraps each usable context
 * in a Cert through Make. Sign takes such a Cert with pointers to the data parts and passes them
 * to SignOnce. SignOnce builds the signed attributes in hand-written DER, marshals them into
 * CryptoAPI structures, and calls CryptSignMessage twice: once to get the size and once to fill
 * the output. Verify joins the file ranges, verifies them through CryptoAPI, fills a Check from
 * the signer certificate, reads the signing time, and then compares messageDigest with its own
 * hash.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PdfEditor;

/// <summary>
/// Detached PKCS#7 (CMS) через Windows CryptoAPI (crypt32 + advapi32).
/// CryptSignMessage сам выбирает провайдер по ключу сертификата, в том числе ГОСТовый
/// (КриптоПро CSP); в подписанные атрибуты добавляются время подписания и
/// signingCertificateV2. Проверка — CryptVerifyDetachedMessageSignature и сверка
/// messageDigest с хэшем диапазонов файла.
/// </summary>
internal static class Crypto {
    /// <summary>
    /// Encoding type shared by the signing parameters in SignOnce and the verification parameters
    /// in Verify.
    /// </summary>
    private const int Enc = 65537;

    // ---- CryptoAPI: хранилище сертификатов ----
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CertOpenSystemStore(IntPtr prov, string name);
    /// <summary>
    /// Each call releases the context given as prev, so a context kept beyond the next step of the
    /// loop has to be duplicated first, as Certs does.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    static extern IntPtr CertEnumCertificatesInStore(IntPtr store, IntPtr prev);
    [DllImport("crypt32.dll", SetLastError = true)]
    static extern IntPtr CertDuplicateCertificateContext(IntPtr ctx);
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern bool CertFreeCertificateContext(IntPtr ctx);
    [DllImport("crypt32.dll", SetLastError = true)]
    static extern bool CertCloseStore(IntPtr store, int flags);
    [DllImport("crypt32.dll", SetLastError = true)]
    static extern bool CertGetCertificateContextProperty(IntPtr ctx, int prop, IntPtr data, ref int size);
    /// <summary>
    /// Imports a PFX blob into a temporary store; Certs uses it only when the test variable is set.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    static extern IntPtr PFXImportCertStore(ref Blob pfx, [MarshalAs(UnmanagedType.LPWStr)] string pass, int flags);

    // ---- CryptoAPI: подпись ----
    [DllImport("crypt32.dll", SetLastError = true)]
    static extern bool CryptSignMessage(ref SignPara p, bool detached, int n, IntPtr[] data, int[] sizes, byte[] outBlob, ref int outSize);
    [DllImport("crypt32.dll", SetLastError = true)]
    static extern bool CryptVerifyDetachedMessageSignature(ref VerifyPara p, int signer, byte[] sig, int sigSize, int n, IntPtr[] data, int[] sizes, out IntPtr cert);

    // ---- CryptoAPI: хэши ГОСТ через провайдер ----
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptAcquireContext(out IntPtr prov, string container, string provider, int type, uint flags);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CryptReleaseContext(IntPtr prov, int flags);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CryptCreateHash(IntPtr prov, int alg, IntPtr key, int flags, out IntPtr hash);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CryptHashData(IntPtr hash, byte[] data, int len, int flags);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CryptGetHashParam(IntPtr hash, int param, byte[] data, ref int len, int flags);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CryptDestroyHash(IntPtr hash);

    /// <summary>
    /// Returns the installed CryptoPro CSP version text. It returns the word "установлен" when the
    /// provider is found but no version can be read, and null when nothing is found or the registry
    /// throws. The first version key that exists decides the result: its ProductVersion, else
    /// Version, else the placeholder. So the WOW6432Node path is read only when the first key is
    /// absent.
    /// </summary>
    public static string? CryptoProVersion() {
        try {
            // ключ с версией: обычный куст и куст 32-битных программ в 64-битном Windows
            foreach (string k in new[] {
                         @"SOFTWARE\Crypto Pro\Cryptography\CurrentVersion",
                         @"SOFTWARE\WOW6432Node\Crypto Pro\Cryptography\CurrentVersion" }) {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(k);
                if (key is not null) {
                    object? v = key.GetValue("ProductVersion") ?? key.GetValue("Version");
                    return v != null ? v.ToString() : "установлен";
                }
            }
            // провайдер зарегистрирован, даже если ключа версии нет
            using var t = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Defaults\Provider Types\Type 080");
            // Falls back to the registration entries for a provider type and for a named GOST 2012
            // provider; either one counts as installed.
            if (t is not null) return "установлен";
            using var p = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Defaults\Provider\Crypto-Pro GOST R 34.10-2012 Cryptographic Service Provider");
            if (p is not null) return "установлен";
        } catch { }
        return null;
    }

    /// <summary>
    /// Returns the value of one subject attribute, matching the label without case and removing
    /// surrounding quotes, or an empty string when the label is absent. Decoding with one attribute
    /// per line and no plus signs puts each attribute on its own line. So CN="Example" gives
    /// Example for key "CN". The first matching line wins.
    /// </summary>
    static string Rdn(X509Certificate2 c, string key) {
        foreach (string line in c.SubjectName.Decode(X500DistinguishedNameFlags.DoNotUsePlusSign | X500DistinguishedNameFlags.UseNewLines).Split('\n')) {
            string t = line.Trim('\r', ' ');
            int i = t.IndexOf('=');
            if (i > 0 && string.Equals(t[..i].Trim(), key, StringComparison.OrdinalIgnoreCase)) return t[(i + 1)..].Trim().Trim('"');
        }
        return "";
    }

    /// <summary>Контекст CryptoAPI → удобная данная для окна.</summary>
    static Cert Make(IntPtr ctx) {
        // Reads the pointer to the encoded certificate and its byte count from the CERT_CONTEXT
        // fields that follow the encoding type. Pointer-size offsets keep the reads aligned in
        // both 32-bit and 64-bit processes. The bytes are copied, so X does not depend on native
        // memory.
        IntPtr ptr = Marshal.ReadIntPtr(ctx, IntPtr.Size);
        int len = Marshal.ReadInt32(ctx, IntPtr.Size * 2);
        byte[] raw = new byte[len];
        Marshal.Copy(ptr, raw, 0, len);
        var x = new X509Certificate2(raw);
        // Ctx keeps the native context so signing later uses the same key; Fill releases it on the
        // verification path.
        var c = new Cert { Ctx = ctx, X = x };
        string sn = Rdn(x, "SN"), g = Rdn(x, "G"), cn = Rdn(x, "CN");
        // A personal certificate shows surname and given name: SN "A" with G "B" gives "A B".
        // Without SN, the common name stands in and G is ignored.
        c.Owner = sn.Length > 0 ? (sn + " " + g).Trim() : cn;
        c.Org = Rdn(x, "O");
        // When there is no surname and O repeats CN, the name is already shown as Owner, so Org is
        // cleared to avoid showing it twice.
        if (c.Org == cn && sn.Length == 0) c.Org = "";
        c.Title = Rdn(x, "T");
        // INN and SNILS are looked up first by their OID label and then by a textual label, since
        // the decoded name may use either form.
        c.Inn = Rdn(x, "OID.1.2.643.3.131.1.1"); if (c.Inn.Length == 0) c.Inn = Rdn(x, "ИНН");
        c.Snils = Rdn(x, "OID.1.2.643.100.3"); if (c.Snils.Length == 0) c.Snils = Rdn(x, "СНИЛС");
        c.Issuer = x.IssuerName.Name;
        // The simple issuer name replaces the full distinguished name only when it can be read and
        // is not empty.
        string iss = ""; try { iss = x.GetNameInfo(X509NameType.SimpleName, true); } catch { }
        if (iss.Length > 0) c.Issuer = iss;
        c.Serial = x.SerialNumber;
        c.From = x.NotBefore; c.To = x.NotAfter;
        c.KeyAlg = x.PublicKey.Oid.Value ?? "";
        // DigestFor maps any unlisted key OID, including an empty one, to SHA-256; Sign may later
        // overwrite Digest with SHA-1.
        c.Digest = DigestFor(c.KeyAlg);
        return c;
    }

    /// <summary>Хэш под алгоритм ключа — для провайдера.</summary>
    public static string DigestFor(string keyAlg) => keyAlg switch {
        "1.2.643.7.1.1.1.1" => "1.2.643.7.1.1.2.2", // GOST 2012 256
        "1.2.643.7.1.1.1.2" => "1.2.643.7.1.1.2.3", // GOST 2012 512
        "1.2.643.2.2.19" => "1.2.643.2.2.9",        // GOST 2001
        _ => "2.16.840.1.101.3.4.2.1", // RSA/прочие — SHA-256
    };

    /// <summary>Есть ли закрытый ключ в контексте (чужих не показывать).</summary>
    static bool HasKey(IntPtr ctx) {
        // Asks only for the size of property 2. The call succeeds with a nonzero size when the
        // property exists; Certs skips contexts where it does not.
        int n = 0;
        return CertGetCertificateContextProperty(ctx, 2, IntPtr.Zero, ref n) && n > 0;
    }

    /// <summary>
    /// With CPDF_TEST_PFX set, the value is split at ';': "a.pfx;pw" imports a.pfx with password
    /// pw, and a value without ';' uses an empty password. A store that cannot be opened gives an
    /// empty list.
    /// </summary>
    public static List<Cert> Certs() {
        var list = new List<Cert>();
        IntPtr store;
        // проверка без КриптоПро: путь к PFX (и пароль через ';') берётся из переменной среды
        string testPfx = Environment.GetEnvironmentVariable("CPDF_TEST_PFX");
        if (!string.IsNullOrEmpty(testPfx)) {
            string[] ts = testPfx.Split(';');
            byte[] pb = File.ReadAllBytes(ts[0]);
            // The PFX bytes are pinned only around the import call, which receives their address
            // through the Blob.
            var h = GCHandle.Alloc(pb, GCHandleType.Pinned);
            var pfxBlob = new Blob { Size = pb.Length, Data = h.AddrOfPinnedObject() };
            store = PFXImportCertStore(ref pfxBlob, ts.Length > 1 ? ts[1] : "", 0);
            h.Free();
        } else {
            store = CertOpenSystemStore(IntPtr.Zero, "MY");
        }

        if (store == IntPtr.Zero) return list;
        IntPtr ctx = IntPtr.Zero;
        // Passing the previous ctx back lets the enumeration release it, which is why every kept
        // entry is a duplicate.
        while ((ctx = CertEnumCertificatesInStore(store, ctx)) != IntPtr.Zero) {
            if (!HasKey(ctx)) continue;
            // A certificate that Make cannot parse is left out instead of failing the whole list.
            try { list.Add(Make(CertDuplicateCertificateContext(ctx))); }
            catch { /* не распознано — не показывать */ }
        }
        CertCloseStore(store, 0);
        // Each comparison is b against a, so true values and later dates sort first. The order is
        // currently valid first, then GOST keys, then the later NotAfter first.
        list.Sort((a, b) => {
            int c = b.Valid.CompareTo(a.Valid);
            if (c != 0) return c;
            c = b.Gost.CompareTo(a.Gost); // ГОСТ-ключи первыми — их держит КриптоПро
            return c != 0 ? c : b.To.CompareTo(a.To);
        });
        return list;
    }

    /// <summary>DER: tag + длина + содержимое.</summary>
    static byte[] Der(byte tag, params byte[][] parts) {
        // Builds one DER element from the concatenated parts with a definite length. Lengths under
        // 128 take one byte; larger ones take 0x81, 0x82 or 0x83 followed by one to three length
        // bytes. For 300 content bytes the header is the tag, 0x82, 0x01, 0x2C. Lengths up to
        // 2^24-1 are covered.
        int n = 0;
        foreach (var p in parts) n += p.Length;
        var m = new MemoryStream();
        m.WriteByte(tag);
        if (n < 128) m.WriteByte((byte)n);
        else if (n < 256) { m.WriteByte(0x81); m.WriteByte((byte)n); }
        else if (n < 65536) { m.WriteByte(0x82); m.WriteByte((byte)(n >> 8)); m.WriteByte((byte)n); }
        else { m.WriteByte(0x83); m.WriteByte((byte)(n >> 16)); m.WriteByte((byte)(n >> 8)); m.WriteByte((byte)n); }
        foreach (var p in parts) m.Write(p, 0, p.Length);
        return m.ToArray();
    }

    /// <summary>OID в DER-содержимом: первые два арки слиты (40*a+b), остальные — 7-битными группами.</summary>
    static byte[] OidDer(string oid) {
        // Every arc after the first two is written in base 128, high groups first, with bit 0x80
        // set on all but the last group. The stack reverses the groups, since the loop produces
        // them low first. For "1.2.643" this gives 0x2A for 1.2 and 0x85 0x03 for 643 (5*128+3),
        // wrapped as 06 03 2A 85 03.
        var arcs = oid.Split('.');
        var m = new MemoryStream();
        m.WriteByte((byte)(int.Parse(arcs[0]) * 40 + int.Parse(arcs[1])));
        for (int i = 2; i < arcs.Length; i++) {
            long v = long.Parse(arcs[i]);
            var stk = new Stack<byte>();
            stk.Push((byte)(v & 0x7F)); v >>= 7;
            while (v > 0) { stk.Push((byte)(0x80 | (v & 0x7F))); v >>= 7; }
            foreach (var b in stk) m.WriteByte(b);
        }
        return Der(0x06, m.ToArray());
    }

    /// <summary>
    /// Хэш данных: для SHA-256 и SHA-1 — SHA-256 средствами .NET, для ГОСТ Р 34.11 —
    /// через провайдер CryptoAPI; null, если подходящего провайдера нет.
    /// </summary>
    static byte[]? Hash(byte[] data, string digestOid) {
        if (digestOid == "2.16.840.1.101.3.4.2.1" || digestOid == "1.3.14.3.2.26")
            using (var sha = SHA256.Create()) return sha.ComputeHash(data);
        // Any other OID gets a provider hash id, and anything unlisted, including the GOST 2001
        // digest, uses the last id.
        int alg = digestOid switch {
            "1.2.643.7.1.1.2.2" => 0x8021, // Хэш256 (CALG_GR3411_2012_256)
            "1.2.643.7.1.1.2.3" => 0x8022, // Хэш512
            _ => 0x801E,                   // ГОСТ Р 34.11-94
        };
        // Tries two provider types in an order that depends on the digest. Any failed step moves
        // on to the next type, because continue leaves through both finally blocks, which destroy
        // the hash and release the context. Null comes back only after both types fail.
        foreach (int prov in digestOid == "1.2.643.7.1.1.2.3" ? new[] { 0x51, 0x50 }
            : digestOid == "1.2.643.2.2.9" ? new[] { 0x4B, 0x50 }
            : new[] { 0x50, 0x51 })
            if (CryptAcquireContext(out var ctx, null, null, prov, 0xF0000000))
                try {
                    if (!CryptCreateHash(ctx, alg, IntPtr.Zero, 0, out var h)) continue;
                    try {
                        if (!CryptHashData(h, data, data.Length, 0)) continue;
                        int len = 0;
                        // The first call with a null buffer only reports the hash length; the
                        // second call fills the buffer.
                        CryptGetHashParam(h, 2, null, ref len, 0);
                        var o = new byte[len];
                        if (CryptGetHashParam(h, 2, o, ref len, 0)) return o;
                    } finally { CryptDestroyHash(h); }
                } finally { CryptReleaseContext(ctx, 0); }
        return null;
    }

    /// <summary>
    /// Подпись через CryptoAPI (CryptSignMessage). С тестовым PFX (CPDF_TEST_PFX) —
    /// средствами .NET. Если провайдер отверг алгоритм хэша для не-ГОСТ ключа,
    /// подпись повторяется один раз с SHA-1.
    /// </summary>
    public static byte[] Sign(Cert c, IntPtr[] parts, int[] sizes, bool withTime) {
        // без контекста CryptoAPI, но с тестовым PFX — подпись самим .NET
        if (c.Ctx == IntPtr.Zero && System.Environment.GetEnvironmentVariable("CPDF_TEST_PFX") != null)
            return TestSign(parts, sizes);
        // Retries at most once. The first CryptoFail for a non-GOST key with one of the three
        // algorithm codes, and a digest that is not already SHA-1, switches Digest to SHA-1 and
        // loops; Digest stays changed on the Cert for later calls. Any other CryptoFail goes to
        // the next clause, which signs with the test PFX when the variable is set. Otherwise it
        // propagates, as do exceptions of other types.
        int attempt = 0;
        while (true) {
            try {
                return SignOnce(c, parts, sizes, withTime);
            } catch (CryptoFail e) when (attempt == 0 && !c.Gost
                                         && (e.Code == 0x80090008 || e.Code == 0x80091002 || e.Code == 0x80090027)
                                         && c.Digest != "1.3.14.3.2.26") {
                // провайдер не принял SHA-256 для этого ключа — повтор с SHA-1
                c.Digest = "1.3.14.3.2.26";
                attempt++;
            } catch (CryptoFail) when (System.Environment.GetEnvironmentVariable("CPDF_TEST_PFX") != null) {
                return TestSign(parts, sizes);
            }
        }
    }

    /// <summary>
    /// Copies every native part into one buffer, so parts[i] must have sizes[i] readable bytes. It
    /// signs the buffer detached with SHA-256 and a signing time, without signingCertificateV2. The
    /// PFX is read again from the path in the variable; the Cert given to Sign plays no part here.
    /// </summary>
    static byte[] TestSign(IntPtr[] parts, int[] sizes) {
        string[] ts = Environment.GetEnvironmentVariable("CPDF_TEST_PFX")!.Split(';');
        var cert = new X509Certificate2(ts[0], ts.Length > 1 ? ts[1] : "", X509KeyStorageFlags.Exportable);
        var all = new MemoryStream();
        for (int i = 0; i < parts.Length; i++) {
            var b = new byte[sizes[i]];
            Marshal.Copy(parts[i], b, 0, sizes[i]);
            all.Write(b, 0, b.Length);
        }
        var ci = new ContentInfo(all.ToArray());
        var signed = new SignedCms(ci, true);
        var s = new CmsSigner(cert) { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1") };
        s.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
        signed.ComputeSignature(s, true);
        return signed.Encode();
    }

    /// <summary>
    /// The parameter structures hold raw addresses, so every pinned array and native allocation is
    /// recorded in pins or free. They are released only in finally, after both CryptSignMessage
    /// calls.
    /// </summary>
    static byte[] SignOnce(Cert c, IntPtr[] parts, int[] sizes, bool withTime) {
            var free = new List<IntPtr>(); // нативная память, освобождается в finally
            var pins = new List<GCHandle>(); // закреплённые массивы, освобождаются в finally
            IntPtr Pin(byte[] b) { var h = GCHandle.Alloc(b, GCHandleType.Pinned); pins.Add(h); return h.AddrOfPinnedObject(); }
            IntPtr Ansi(string s) { var p = Marshal.StringToHGlobalAnsi(s); free.Add(p); return p; }
            try {
                // подписанные атрибуты CMS
                var attrs = new List<Attr>();
                if (withTime) {
                    // The signing time is written as DER UTCTime (tag 0x17), with a two-digit
                    // year: twelve digits followed by Z.
                    string timeStr = DateTime.UtcNow.ToString("yyMMddHHmmss") + "Z";
                    var t = Der(0x17, Encoding.ASCII.GetBytes(timeStr));
                    var tb = new Blob { Size = t.Length, Data = Pin(t) };
                    // CryptoAPI expects attribute values as an array of blobs. The Blob is
                    // serialized into a pinned byte array, and its Data still points to the pinned
                    // DER value.
                    attrs.Add(new Attr { Oid = Ansi("1.2.840.113549.1.9.5"), Count = 1, Values = Pin(StructBytes(tb)) });
                }
                // If no provider can hash the certificate with its digest, the
                // signingCertificateV2 attribute is left out and signing still proceeds.
                var dig = Hash(c.X.RawData, c.Digest);
                if (dig != null) {
                    // signingCertificateV2 = SEQUENCE{ SEQUENCE{ ESSCertIDv2{алгоритм (кроме SHA-256 по умолчанию), OCTET STRING{хэш сертификата}} } }
                    byte[] algId = c.Digest == "2.16.840.1.101.3.4.2.1" || c.Digest == "1.3.14.3.2.26" ? [] : Der(0x30, OidDer(c.Digest));
                    byte[] certId = algId.Length > 0 ? Der(0x30, algId, Der(0x04, dig)) : Der(0x30, Der(0x04, dig));
                    // Wraps the ESSCertIDv2 first in the certs SEQUENCE and then in the outer
                    // attribute SEQUENCE.
                    var sigCert = Der(0x30, Der(0x30, certId));
                    var bb = new Blob { Size = sigCert.Length, Data = Pin(sigCert) };
                    attrs.Add(new Attr { Oid = Ansi("1.2.840.113549.1.9.16.2.47"), Count = 1, Values = Pin(StructBytes(bb)) });
                }

                int astSize = Marshal.SizeOf(typeof(Attr));
                // At least one byte is allocated so that Auth is a valid pointer even when
                // AuthCount is zero.
                IntPtr attrsArr = Marshal.AllocHGlobal(Math.Max(1, astSize * attrs.Count));
                free.Add(attrsArr);
                // Each Attr is copied into the native array at offset i*astSize; its Oid and
                // Values fields remain pointers into memory released in finally.
                for (int i = 0; i < attrs.Count; i++) Marshal.StructureToPtr(attrs[i], new IntPtr(attrsArr.ToInt64() + i * astSize), false);
                // The signer's own context is the single certificate placed in the message.
                IntPtr certsArr = Marshal.AllocHGlobal(IntPtr.Size);
                free.Add(certsArr);
                Marshal.WriteIntPtr(certsArr, c.Ctx);

                // Fields not set here stay zero, so no CRLs, unsigned attributes or flags are
                // passed.
                var sp = new SignPara {
                    Size = Marshal.SizeOf(typeof(SignPara)),
                    Encoding = Enc,
                    Cert = c.Ctx,
                    Hash = new AlgId { Oid = Ansi(c.Digest) },
                    CertCount = 1, Certs = certsArr,
                    AuthCount = attrs.Count, Auth = attrsArr,
                };
                int sz = 0;
                // This call, with a null buffer, only reports the needed size; the same sp and
                // parts are reused so that the size fits what the second call writes.
                if (!CryptSignMessage(ref sp, true, parts.Length, parts, sizes, null, ref sz)) throw Fail("подпись не создана");
                var blob = new byte[sz];
                if (!CryptSignMessage(ref sp, true, parts.Length, parts, sizes, blob, ref sz)) throw Fail("подпись не создана");
                // второй вызов может вернуть меньший размер, чем первый
                if (sz < blob.Length) Array.Resize(ref blob, sz);
                return blob;
            } finally {
                // Unpinning happens only here, after CryptSignMessage has finished reading through
                // the stored addresses.
                foreach (var h in pins) h.Free();
                foreach (var p in free) Marshal.FreeHGlobal(p);
            }
    }

    /// <summary>
    /// Serializes a Blob into its native byte layout through a temporary HGlobal. Data is copied as
    /// a raw address, so its target must stay pinned while the bytes are used.
    /// </summary>
    static byte[] StructBytes(Blob b) {
        int sz = Marshal.SizeOf(typeof(Blob));
        var o = new byte[sz];
        IntPtr p = Marshal.AllocHGlobal(sz);
        try { Marshal.StructureToPtr(b, p, false); Marshal.Copy(p, o, 0, sz); }
        finally { Marshal.FreeHGlobal(p); }
        return o;
    }

    /// <summary>Провал подписи с кодом системы: понятный текст для известных кодов провайдера.</summary>
    static Exception Fail(string what) {
        // Reads the last Win32 error first, before any other interop call can replace it. The code
        // is kept as uint so that Sign can compare it with values above 0x80000000.
        int e = Marshal.GetLastWin32Error();
        return new CryptoFail(FailText(what, e), (uint)e);
    }
    sealed class CryptoFail(string m, uint code) : Exception(m) { public uint Code = code; }

    /// <summary>
    /// Known codes give a short reason after the operation name, e.g. "подпись не создана:
    /// отменено" for the cancel codes. Any other code gives the system message and the code in hex.
    /// </summary>
    static string FailText(string what, int e) {
        string reason = (uint)e switch {
            0x8009200B => "нет доступа к закрытому ключу (вставьте токен / флешку с ключом)",
            0x80090016 => "ключ не найден — вставьте носитель с ключом (Рутокен, eToken, флешку)",
            0x800704C7 or 0x80090010 or 0x8010006E => "отменено",
            0x80090008 or 0x80090027 or 0x80091002 => "алгоритм ГОСТ не поддерживается — нужен КриптоПро CSP",
            0x8009000D => "ключ не подходит к сертификату",
            0x8010000C => "носитель ключа не найден в считывателе",
            _ => $"{new Win32Exception(e).Message} (0x{e:X8})",
        };
        return what + ": " + reason;
    }

    /// <summary>Результат проверки одной подписи.</summary>
    public class Check {
        /// <summary>
        /// Ok ends true only when CryptoAPI accepted the signature and the digest comparison did
        /// not prove a mismatch; otherwise Error holds the reason.
        /// </summary>
        public bool Ok;
        public bool NoGost; // подпись по ГОСТ, а проверить нечем
        public string? Error;
        public string Owner;
        public string Org;
        public string Issuer;
        public string Serial;
        public string Kind;
        public string Where;
        public string Chain;
        /// <summary>
        /// Time stays null unless the signature carries a signing-time attribute; From and To come
        /// from the signer certificate.
        /// </summary>
        public DateTime? Time;
        public DateTime From, To;
        public bool Covered = true;
    }

    /// <summary>
    /// Проверка detached-подписи по склеенным диапазонам файла: CryptoAPI проверяет подпись,
    /// затем messageDigest сверяется с хэшем тех же данных.
    /// </summary>
    public static Check Verify(byte[] sig, List<KeyValuePair<long, long>> ranges, byte[] file) {
        // ranges holds (offset, length) pairs into file: (0,100) and (200,50) are joined into 150
        // bytes, which CryptoAPI checks as one detached part. A range outside file throws, and the
        // catch turns that into Ok false with the exception message.
        var r = new Check();
        var pins = new List<GCHandle>();
        try {
            long total = 0;
            foreach (var rg in ranges) total += rg.Value;
            var joined = new byte[total];
            long p = 0;
            foreach (var rg in ranges) { Array.Copy(file, rg.Key, joined, p, rg.Value); p += rg.Value; }
            var h = GCHandle.Alloc(joined, GCHandleType.Pinned); pins.Add(h);
            var datas = new[] { h.AddrOfPinnedObject() };
            var szs = new[] { joined.Length };

            var v = new VerifyPara { Size = Marshal.SizeOf(typeof(VerifyPara)), Encoding = Enc };
            // Signer index 0 limits the check to the first signer; cert receives a signer context
            // when CryptoAPI returns one.
            bool ok = CryptVerifyDetachedMessageSignature(ref v, 0, sig, sig.Length, 1, datas, szs, out var cert);
            // The error is captured right after the call, before Make or any other interop call
            // can overwrite it.
            int e = ok ? 0 : Marshal.GetLastWin32Error();

            // When CryptoAPI returned the signer, Make wraps it and Fill releases the context; if
            // Make throws, the context is released here instead. Without a returned context, the
            // certificate embedded in the CMS is read through .NET.
            if (cert != IntPtr.Zero) {
                try { Fill(r, Make(cert)); } catch { CertFreeCertificateContext(cert); }
            } else {
                FillFromCms(r, sig);
            }
            r.Ok = ok;
            if (!ok) {
                // The first code is reported as a changed file. The algorithm codes set NoGost,
                // which sets a missing GOST provider apart from an actual mismatch.
                switch ((uint)e) {
                    case 0x80090006:
                        r.Error = "подпись НЕ совпадает с документом — после подписания файл изменён";
                        break;
                    case 0x80090008:
                    case 0x80090027:
                    case 0x80091002:
                    case 0x80091004:
                        r.NoGost = true;
                        r.Error = "не проверить: подпись по ГОСТ, а КриптоПро CSP на этом компьютере не установлен";
                        break;
                    default:
                        r.Error = new Win32Exception(e).Message + $" (0x{e:X8})";
                        break;
                }
            }
            // The signing time is read whatever the outcome, so a failed check can still show it.
            ReadTime(r, sig);
            // дополнительно: messageDigest подписи против хэша диапазонов файла
            if (r.Ok) {
                long dataLen = 0; foreach (var rg in ranges) dataLen += rg.Value;
                var data = new byte[dataLen];
                long pos = 0;
                foreach (var rg in ranges) { Array.Copy(file, rg.Key, data, pos, rg.Value); pos += rg.Value; }
                // Only an explicit false overrides Ok; null, returned when the digest or the hash
                // is unavailable, leaves CryptoAPI's result standing.
                if (DigestMatches(sig, data) == false) {
                    r.Ok = false;
                    r.Error = "подпись НЕ совпадает с документом — после подписания файл изменён";
                }
            }
        } catch (Exception e) {
            r.Ok = false;
            r.Error = e.Message;
        } finally {
            foreach (var h in pins) h.Free();
        }
        return r;
    }

    /// <summary>messageDigest подписного атрибута против хэша ПДФ по ByteRange.</summary>
    static bool? DigestMatches(byte[] sig, byte[] data) {
        // Returns true or false only when both the signed messageDigest of the first signer and a
        // hash of data under its digest algorithm are available; any missing part or decode error
        // gives null. When there are several values, the last one read wins.
        try {
            var cms = new SignedCms();
            cms.Decode(sig);
            var si = cms.SignerInfos[0];
            byte[]? md = null;
            foreach (var a in si.SignedAttributes)
                if (a.Oid.Value == "1.2.840.113549.1.9.4")
                    foreach (var v in a.Values)
                        md = v is System.Security.Cryptography.Pkcs.Pkcs9MessageDigest m ? m.MessageDigest : null;
            if (md == null) return null;
            // Only these four hashes come from .NET. Any other OID goes to the provider and may
            // give null.
            byte[]? h = si.DigestAlgorithm.Value switch {
                "2.16.840.1.101.3.4.2.1" => SHA256.Create().ComputeHash(data),
                "2.16.840.1.101.3.4.2.2" => SHA384.Create().ComputeHash(data),
                "1.3.14.3.2.26" => SHA1.Create().ComputeHash(data),
                "2.16.840.1.101.3.4.2.3" => SHA512.Create().ComputeHash(data),
                _ => Hash(data, si.DigestAlgorithm.Value), // ГОСТ — провайдер, без КриптоПро нельзя
            };
            if (h == null) return null;
            // A length difference already means a mismatch, e.g. a 32-byte hash against a 64-byte
            // digest.
            if (h.Length != md.Length) return false;
            for (int i = 0; i < h.Length; i++) if (h[i] != md[i]) return false;
            return true;
        } catch { return null; }
    }

    /// <summary>
    /// Copies the display fields and builds a chain that ignores revocation and expiry, so an
    /// expired signer can still show a trusted chain. Only the first chain status message is shown.
    /// The native context is released last, so afterwards the Cert's Ctx no longer refers to a live
    /// context.
    /// </summary>
    static void Fill(Check r, Cert c) {
        r.Owner = c.Owner; r.Org = c.Org; r.Issuer = c.Issuer;
        r.Serial = c.Serial; r.From = c.From; r.To = c.To;
        try {
            var ch = new System.Security.Cryptography.X509Certificates.X509Chain();
            ch.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
            ch.ChainPolicy.VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.IgnoreNotTimeValid;
            bool built = ch.Build(c.X);
            r.Chain = built ? "цепочка до корневого сертификата УЦ — доверенная"
                              : "цепочка не подтверждена" + (ch.ChainStatus.Length > 0 ? ": " + ch.ChainStatus[0].StatusInformation.Trim() : "") + " (нужен корневой сертификат УЦ)";
        } catch { r.Chain = "цепочка не проверялась"; }
        CertFreeCertificateContext(c.Ctx);
    }

    /// <summary>Сертификат ПОДПИСНОГО ЛИЦА даже без КриптоПро — через .NET (SignedCms).</summary>
    static void FillFromCms(Check r, byte[] sig) {
        // Uses the same owner rule as Make, but Org is not cleared here when it repeats CN. A
        // decode failure leaves the fields unset.
        try {
            var cms = new SignedCms();
            cms.Decode(sig);
            if (cms.SignerInfos.Count > 0 && cms.SignerInfos[0].Certificate is { } crt) {
                r.Owner = Rdn(crt, "SN") is { Length: > 0 } sn ? (sn + " " + Rdn(crt, "G")).Trim() : Rdn(crt, "CN");
                r.Org = Rdn(crt, "O"); r.Serial = crt.SerialNumber; r.From = crt.NotBefore; r.To = crt.NotAfter;
                try { r.Issuer = crt.GetNameInfo(X509NameType.SimpleName, true); } catch { r.Issuer = crt.Issuer; }
            }
        } catch { }
    }

    /// <summary>Время подписания (атрибут signing-time), если оно есть в подписи.</summary>
    static void ReadTime(Check r, byte[] sig) {
        // Takes the signing time of the first signer and converts it to local time; if there are
        // several values the last one wins, and without the attribute Time stays null.
        try {
            var cms = new SignedCms();
            cms.Decode(sig);
            foreach (var a in cms.SignerInfos[0].SignedAttributes)
                if (a.Oid.Value == "1.2.840.113549.1.9.5")
                    foreach (var v in a.Values)
                        if (v is Pkcs9SigningTime st) r.Time = st.SigningTime.ToLocalTime();
        } catch { }
    }

    // crypt32
    [StructLayout(LayoutKind.Sequential)]
    struct Blob { public int Size; public IntPtr Data; }

    /// <summary>
    /// Mirrors CRYPT_ALGORITHM_IDENTIFIER: Oid points to an ANSI OID string, and Params stays
    /// empty.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct AlgId { public IntPtr Oid; public Blob Params; }

    /// <summary>
    /// Field order and types follow CRYPT_SIGN_MESSAGE_PARA, and Size is taken from the marshalled
    /// layout, so the fields cannot be reordered or dropped.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SignPara {
        public int Size;
        public int Encoding;
        public IntPtr Cert;
        public AlgId Hash;
        public IntPtr HashAux;
        public int CertCount;
        public IntPtr Certs;
        public int CrlCount;
        public IntPtr Crls;
        public int AuthCount;
        public IntPtr Auth;
        public int UnauthCount;
        public IntPtr Unauth;
        public int Flags;
        public int InnerType;
    }

    /// <summary>
    /// With Prov zero and no GetCert callback, CryptoAPI uses its default provider and takes the
    /// signer certificate from the message itself.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct VerifyPara { public int Size; public int Encoding; public IntPtr Prov, GetCert, Arg; }

    /// <summary>
    /// Mirrors CRYPT_ATTRIBUTE: an ANSI OID pointer, a value count, and a pointer to an array of
    /// blobs, one per value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Attr { public IntPtr Oid; public int Count; public IntPtr Values; }

    public class Cert {
        /// <summary>
        /// Native context; in Certs it is a duplicate, and Fill releases it after verification.
        /// </summary>
        public IntPtr Ctx;
        public X509Certificate2 X = null!;
        public string Owner, Org, Title, Inn, Snils;
        public string Issuer, Serial, KeyAlg, Digest;
        public DateTime From, To;
        /// <summary>
        /// GOST is decided from the prefix of the key OID alone.
        /// </summary>
        public bool Gost => KeyAlg.StartsWith("1.2.643");
        /// <summary>
        /// Compares the local current time with NotBefore and NotAfter, which X509Certificate2
        /// returns in local time; Certs sorts on this value.
        /// </summary>
        public bool Valid {
            get { var n = DateTime.Now; return n >= From && n <= To; }
        }
        /// <summary>
        /// Shows the owner, the organisation when it is present, and the expiry date as
        /// day.month.year.
        /// </summary>
        public override string ToString() => Owner + (Org.Length > 0 ? " · " + Org : "") + " · до " + To.ToString("dd.MM.yyyy");
    }
}
