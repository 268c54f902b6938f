/*
 * Writes a ZIP archive by hand and spools image bytes to disk for a Word export. WordMedia appends
 * each image to one temporary file and records its offset, length and CRC. Entries added with
 * AddSpool point into that spool, so the WordMedia must stay undisposed until WriteTo has copied
 * them. WriteTo emits local headers with data in Add order, then the central directory, then the
 * end record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PdfEditor
{
    class WordOptions
    {
        public int Layout;
        public List<int> Pages;            // null — все
        public bool PageBreaks = true;     // с разрывами страниц
        public bool Tables = true;         // с таблицами
        public bool Images = true;         // с картинками
    }

    class WordResult
    {
        public int Pages, Paragraphs, Tables, Images, ScanPages, FramePages;
    }

    class WordMedia : IDisposable
    {
        public readonly List<string> Names = new List<string>();
        private FileStream fs;                                  // картинки — во временном файле
        private readonly List<long> off = new List<long>(), len = new List<long>();
        private readonly List<uint> crc = new List<uint>();
        public int Count { get { return Names.Count; } }
        public void Add(string name, byte[] data)
        {
            if (fs == null)
            {
                string p = Path.Combine(Path.GetTempPath(), "cpdf-word-" + Guid.NewGuid().ToString("N") + ".tmp");
                // Created on first Add; DeleteOnClose removes the file when the stream is
                // disposed, and CreateNew with a random name never opens an existing file.
                fs = new FileStream(p, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.DeleteOnClose);
            }
            // Seeks to the end because CopyTo may have moved the position; index k's offset is
            // where its bytes begin.
            fs.Seek(0, SeekOrigin.End);
            off.Add(fs.Position);
            fs.Write(data, 0, data.Length);
            len.Add(data.Length);
            crc.Add(MiniZip.Crc(data));
            Names.Add(name);
        }
        public long Length(int k) { return len[k]; }
        public uint Crc(int k) { return crc[k]; }
        public void CopyTo(int k, Stream dst)
        {
            fs.Flush();
            fs.Position = off[k];
            byte[] buf = new byte[64 * 1024];
            long n = len[k];
            while (n > 0)
            {
                int r = fs.Read(buf, 0, (int)Math.Min(buf.Length, n));
                // A read that ends before len[k] bytes means the spool is shorter than recorded.
                if (r <= 0) throw new IOException("временный файл картинок оборвался");
                dst.Write(buf, 0, r);
                n -= r;
            }
        }
        public void Dispose() { if (fs != null) { fs.Dispose(); fs = null; } }
    }

    /// <summary>Минимальный ZIP (CRC-32, deflate по желанию).</summary>
    class MiniZip
    {
        /// <summary>
        /// An entry holds bytes in Packed or points into a spool through Src and SrcIdx; Off is
        /// filled in by WriteTo.
        /// </summary>
        class E { public string Name; public byte[] Data, Packed; public uint Crc; public bool Deflated; public long Off; public long RawLen, PackLen; public WordMedia Src; public int SrcIdx; }
        private readonly List<E> items = new List<E>();
        private static uint[] table;
        internal static uint Crc(byte[] d)
        {
            // Standard CRC-32 with the reflected polynomial 0xEDB88320, table built on first use;
            // with the initial and final XOR, "123456789" yields 0xCBF43926.
            if (table == null) { table = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; table[n] = c; } }
            uint h = 0xFFFFFFFFu;
            foreach (byte b in d) h = table[(h ^ b) & 0xFF] ^ (h >> 8);
            return h ^ 0xFFFFFFFFu;
        }
        public void Add(string name, byte[] data) { Add(name, data, true); }
        /// <summary>deflate=false — запись без сжатия.</summary>
        public void Add(string name, byte[] data, bool deflate)
        {
            E e = new E { Name = name, Data = data, Crc = Crc(data), Deflated = deflate };
            if (deflate)
            {
                using (MemoryStream m = new MemoryStream())
                {
                    // leaveOpen keeps m usable after the deflater is disposed, and disposing it
                    // first writes the final block before ToArray.
                    using (DeflateStream ds = new DeflateStream(m, CompressionMode.Compress, true)) ds.Write(data, 0, data.Length);
                    e.Packed = m.ToArray();
                }
                // Compression that does not shrink the data is dropped: a 10-byte input that
                // deflates to 12 bytes is stored raw.
                if (e.Packed.Length >= data.Length) { e.Deflated = false; e.Packed = data; }
            }
            else e.Packed = data;
            e.RawLen = data.Length;
            e.PackLen = e.Packed.Length;
            items.Add(e);
        }
        /// <summary>Запись без распаковки в памяти: байты из файла-спула, CRC — из учтённого при его записи списка.</summary>
        public void AddSpool(string name, WordMedia m, int k)
        {
            // Stored uncompressed; the bytes are read from the spool only during WriteTo.
            items.Add(new E { Name = name, Crc = m.Crc(k), Deflated = false, RawLen = m.Length(k), PackLen = m.Length(k), Src = m, SrcIdx = k });
        }
        private static void U16(Stream s, int v) { s.WriteByte((byte)v); s.WriteByte((byte)(v >> 8)); }
        private static void U32(Stream s, uint v) { s.WriteByte((byte)v); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 24)); }
        public byte[] ToArray() { using (MemoryStream m = new MemoryStream()) { WriteTo(m); return m.ToArray(); } }
        public void WriteTo(Stream ms)
        {
            // Offsets are counted from the starting position, so the archive may begin mid-stream.
            long start = ms.Position;
            foreach (E e in items)
            {
                e.Off = ms.Position - start;
                byte[] nm = Encoding.UTF8.GetBytes(e.Name);
                // Local header: version needed 20, method 8 (deflate) or 0 (stored), then fixed
                // time and date fields.
                U32(ms, 0x04034b50); U16(ms, 20); U16(ms, 0x0800); U16(ms, e.Deflated ? 8 : 0); U16(ms, 0); U16(ms, 0x21);   // флаг 0x0800 — имя в UTF-8
                // Sizes use 32-bit fields and the name length 16 bits; no extra field.
                U32(ms, e.Crc); U32(ms, (uint)e.PackLen); U32(ms, (uint)e.RawLen); U16(ms, nm.Length); U16(ms, 0);
                ms.Write(nm, 0, nm.Length);
                if (e.Src != null) e.Src.CopyTo(e.SrcIdx, ms);
                else ms.Write(e.Packed, 0, e.Packed.Length);
            }
            long cd = ms.Position - start;
            foreach (E e in items)
            {
                byte[] nm = Encoding.UTF8.GetBytes(e.Name);
                // The central directory repeats each header, adds version made by, zero comment,
                // disk and attribute fields, and the local header offset.
                U32(ms, 0x02014b50); U16(ms, 20); U16(ms, 20); U16(ms, 0x0800); U16(ms, e.Deflated ? 8 : 0); U16(ms, 0); U16(ms, 0x21);
                U32(ms, e.Crc); U32(ms, (uint)e.PackLen); U32(ms, (uint)e.RawLen); U16(ms, nm.Length); U16(ms, 0); U16(ms, 0); U16(ms, 0); U16(ms, 0);
                U32(ms, 0); U32(ms, (uint)e.Off);
                ms.Write(nm, 0, nm.Length);
            }
            long cdLen = ms.Position - start - cd;
            // End record: disk numbers 0, entry counts in 16-bit fields, directory size and
            // offset, no comment.
            U32(ms, 0x06054b50); U16(ms, 0); U16(ms, 0); U16(ms, items.Count); U16(ms, items.Count); U32(ms, (uint)cdLen); U32(ms, (uint)cd); U16(ms, 0);
        }
    }
}
