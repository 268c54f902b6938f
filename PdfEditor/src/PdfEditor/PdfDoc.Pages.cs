using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        /// <summary>Повернуть листы на delta градусов (кратно 90) по часовой стрелке.</summary>
        public void Rotate(int[] pages, int delta)
        {
            foreach (int i in pages)
            {
                IntPtr pg = Pdfium.FPDF_LoadPage(Doc, i);
                if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
                int r = Pdfium.FPDFPage_GetRotation(pg) + delta / 90;
                Pdfium.FPDFPage_SetRotation(pg, ((r % 4) + 4) % 4);
                Pdfium.FPDF_ClosePage(pg);
            }
            ReadPages();
        }

        /// <summary>Удалить листы (номера с нуля, в любом порядке).</summary>
        public void Delete(int[] pages)
        {
            var del = new List<int>(new SortedSet<int>(pages));
            // с конца: номера ещё не удалённых листов не сдвигаются
            for (int k = del.Count - 1; k >= 0; k--) Pdfium.FPDFPage_Delete(Doc, del[k]);
            ReadPages();
        }

        /// <summary>Переставить листы: после правки они стоят подряд, в данном порядке, первый — под номером dest.</summary>
        public bool Move(int[] pages, int dest)
        {
            bool ok = Pdfium.FPDF_MovePages(Doc, pages, (uint)pages.Length, dest) != 0;
            ReadPages();
            return ok;
        }

        /// <summary>Пустой лист w×h пунктов под номером at.</summary>
        public void InsertBlank(int at, float w, float h)
        {
            IntPtr pg = Pdfium.FPDFPage_New(Doc, at, w, h);
            if (pg == IntPtr.Zero) throw new Exception("пустая страница не вставилась");
            Pdfium.FPDF_ClosePage(pg);
            ReadPages();
        }

        /// <summary>Вставить все листы файла под номером at; вернуть их число.</summary>
        public int Insert(string path, int at)
        {
            return Import(System.IO.File.ReadAllBytes(path), at);
        }

        /// <summary>Листы PDF из байтов — в документ под номером at; число вставленных листов.</summary>
        int Import(byte[] data, int at)
        {
            using (var src = new PdfDoc(null, data))
            {
                try
                {
                    if (Pdfium.FPDF_ImportPagesByIndex(Doc, src.Doc, null, 0, at) == 0) throw new Exception("страницы не вставились");
                    return src.Count;
                }
                finally { ReadPages(); }
            }
        }

        /// <summary>Записать листы pages новым файлом PDF; документ остаётся как был.</summary>
        public void Extract(int[] pages, string path)
        {
            WriteFileSafe(path, PagesBytes(pages));
        }

        /// <summary>Новый PDF из листов pages (в их порядке).</summary>
        byte[] PagesBytes(int[] pages)
        {
            BeforeSave();
            IntPtr nd = Pdfium.FPDF_CreateNewDocument();
            try
            {
                if (Pdfium.FPDF_ImportPagesByIndex(nd, Doc, pages, (uint)pages.Length, 0) == 0) throw new Exception("страницы не скопировались");
                return SaveBytes(nd);
            }
            finally { Pdfium.FPDF_CloseDocument(nd); }
        }
    }
}
