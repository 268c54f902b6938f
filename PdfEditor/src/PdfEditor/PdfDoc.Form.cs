using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        IntPtr form;              // FPDF_FORMHANDLE — среда заполнения форм PDFium, пока открыт документ
        IntPtr formInfo;          // FPDF_FORMFILLINFO в неуправляемой памяти: PDFium держит на неё указатель до выхода
        IntPtr formPg;            // лист, где идёт ввод: на нём живут фокус поля и набранный текст
        int formPgNo = -1;

        const int FormInfoSize = 64 * 8;   // с запасом: версия и ~35 указателей на обработчики, пустые все, кроме FFI_GetPage
        Pf.GetPageFn getPage;             // живёт, пока жив документ: PDFium зовёт его до выхода из среды форм

        partial void OnOpened()
        {
            lock (Pdfium.Sync) if (fontInfo == IntPtr.Zero) SetFontInfo();
            if (Pf.FPDF_GetFormType(Doc) == 0) return;                    // полей формы нет
            formInfo = Marshal.AllocHGlobal(FormInfoSize);
            for (int i = 0; i < FormInfoSize; i += 8) Marshal.WriteInt64(formInfo, i, 0);
            Marshal.WriteInt32(formInfo, 0, 1);                            // version 1; JavaScript выключен (m_pJsPlatform пуст)
            // FFI_GetPage: по нему PDFium находит поле листа ввода и перерисовывает его вид, записав значение. Без него,
            // стоило листу нарисоваться без фокуса (DrawForm грузит и закрывает лист), в файл шло новое /V при старом виде.
            getPage = (self, d, i) => i == formPgNo ? formPg : IntPtr.Zero;
            Marshal.WriteIntPtr(formInfo, 9 * 8, Marshal.GetFunctionPointerForDelegate(getPage));
            form = Pdfium.FPDFDOC_InitFormFillEnvironment(Doc, formInfo);
            if (form == IntPtr.Zero) { Marshal.FreeHGlobal(formInfo); formInfo = IntPtr.Zero; }
        }

        partial void OnClosing()
        {
            if (form == IntPtr.Zero) return;
            ClosePageOfForm();
            Pdfium.FPDFDOC_ExitFormFillEnvironment(form);
            form = IntPtr.Zero;
            Marshal.FreeHGlobal(formInfo); formInfo = IntPtr.Zero;
        }

        void ClosePageOfForm()
        {
            if (formPg == IntPtr.Zero) return;
            Pf.FORM_ForceToKillFocus(form);
            Pdfium.FORM_OnBeforeClosePage(formPg, form);
            Pdfium.FPDF_ClosePage(formPg);
            formPg = IntPtr.Zero; formPgNo = -1;
        }

        /// <summary>Есть ли в документе поля формы (виджеты на листах).</summary>
        public bool HasForm
        {
            get
            {
                if (form == IntPtr.Zero) return false;
                for (int p = 0; p < Count; p++)
                {
                    IntPtr pg = Pdfium.FPDF_LoadPage(Doc, p);
                    if (pg == IntPtr.Zero) continue;
                    try
                    {
                        for (int i = 0; i < Pf.FPDFPage_GetAnnotCount(pg); i++)
                        {
                            IntPtr a = Pf.FPDFPage_GetAnnot(pg, i);
                            if (a == IntPtr.Zero) continue;
                            int st = Pf.FPDFAnnot_GetSubtype(a);
                            Pf.FPDFPage_CloseAnnot(a);
                            if (st == 20) return true;                    // FPDF_ANNOT_WIDGET
                        }
                    }
                    finally { Pdfium.FPDF_ClosePage(pg); }
                }
                return false;
            }
        }

        /// <summary>Мышь в форме: kind 1 — нажатие, 2 — отпускание, 3 — двойной щелчок; pt — экранные пункты.</summary>
        public void FormMouse(int page, PointF pt, int kind, Keys mods)
        {
            if (form == IntPtr.Zero) return;
            if (page != formPgNo)
            {
                ClosePageOfForm();
                formPg = Pdfium.FPDF_LoadPage(Doc, page);
                if (formPg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
                formPgNo = page;
                Pdfium.FORM_OnAfterLoadPage(formPg, form);
            }
            var u = Map(formPg).ToUser(pt.X, pt.Y);
            int m = Mods(mods);
            if (kind == 1) { Pf.FORM_OnMouseMove(form, formPg, m, u.X, u.Y); Pf.FORM_OnLButtonDown(form, formPg, m, u.X, u.Y); }
            else if (kind == 2) Pf.FORM_OnLButtonUp(form, formPg, m, u.X, u.Y);
            else if (kind == 3) Pf.FORM_OnLButtonDoubleClick(form, formPg, m, u.X, u.Y);
        }

        /// <summary>
        /// Служебная клавиша (код виртуальной клавиши Windows). Backspace и Enter, как в Windows, идут ещё
        /// и символом: PDFium стирает и завершает ввод в поле по символу.
        /// </summary>
        public void FormKey(int vk, Keys mods)
        {
            if (formPg == IntPtr.Zero) return;
            int m = Mods(mods);
            Pf.FORM_OnKeyDown(form, formPg, vk, m);
            if (vk == 8 || vk == 13) Pf.FORM_OnChar(form, formPg, vk, m);
            Pf.FORM_OnKeyUp(form, formPg, vk, m);
        }

        public void FormChar(char c, Keys mods)
        {
            if (formPg == IntPtr.Zero) return;
            Pf.FORM_OnChar(form, formPg, c, Mods(mods));
        }

        /// <summary>Вставить текст вместо выделенного в поле.</summary>
        public void FormPaste(string text)
        {
            if (formPg == IntPtr.Zero || string.IsNullOrEmpty(text)) return;
            Pf.FORM_ReplaceSelection(form, formPg, Wide(text));
        }

        /// <summary>Выделенный текст поля или пустая строка.</summary>
        public string FormSelected()
        {
            if (formPg == IntPtr.Zero) return "";
            ulong n = Pf.FORM_GetSelectedText(form, formPg, null, 0);
            if (n <= 2) return "";
            var b = new byte[n];
            Pf.FORM_GetSelectedText(form, formPg, b, n);
            return Encoding.Unicode.GetString(b, 0, (int)n - 2);
        }

        public void FormSelectAll()
        {
            if (formPg != IntPtr.Zero) Pf.FORM_SelectAllText(form, formPg);
        }

        /// <summary>Записать набранное в поле (значение и вид поля) — перед сохранением и при выходе из формы.</summary>
        public void FormCommit()
        {
            if (form != IntPtr.Zero) Pf.FORM_ForceToKillFocus(form);
        }

        /// <summary>
        /// Поля поверх картинки листа. Лист, где идёт ввод, рисуется с листа ввода: набранное ещё не в значении поля.
        /// </summary>
        partial void DrawForm(IntPtr bmp, IntPtr page, int w, int h)
        {
            if (form == IntPtr.Zero) return;
            IntPtr pg = IsFormPage(page) ? formPg : page;
            if (pg == page) Pdfium.FORM_OnAfterLoadPage(page, form);
            Pdfium.FPDF_FFLDraw(form, bmp, pg, 0, 0, w, h, 0, 0x01);      // FPDF_ANNOT
            if (pg == page) Pdfium.FORM_OnBeforeClosePage(page, form);
        }

        /// <summary>
        /// Тот же ли это лист, что лист ввода. Номера листа у FPDF_PAGE нет: сверяем поле в фокусе —
        /// под тем же номером аннотации на листе то же имя поля и та же рамка.
        /// </summary>
        bool IsFormPage(IntPtr page)
        {
            if (formPg == IntPtr.Zero) return false;
            if (page == formPg) return true;
            int no; IntPtr fa;
            if (Pf.FORM_GetFocusedAnnot(form, out no, out fa) == 0 || fa == IntPtr.Zero) return false;
            try
            {
                if (no != formPgNo) return false;
                int i = Pf.FPDFPage_GetAnnotIndex(formPg, fa);
                if (i < 0 || i >= Pf.FPDFPage_GetAnnotCount(page)) return false;
                IntPtr a = Pf.FPDFPage_GetAnnot(page, i);
                if (a == IntPtr.Zero) return false;
                try
                {
                    Pf.FS_RECTF r1, r2;
                    return Pf.FPDFAnnot_GetRect(fa, out r1) != 0 && Pf.FPDFAnnot_GetRect(a, out r2) != 0
                        && r1.Equals(r2) && FieldName(fa) == FieldName(a);
                }
                finally { Pf.FPDFPage_CloseAnnot(a); }
            }
            finally { Pf.FPDFPage_CloseAnnot(fa); }
        }

        string FieldName(IntPtr annot)
        {
            ulong n = Pf.FPDFAnnot_GetFormFieldName(form, annot, null, 0);
            if (n <= 2) return "";
            var b = new byte[n];
            Pf.FPDFAnnot_GetFormFieldName(form, annot, b, n);
            return Encoding.Unicode.GetString(b, 0, (int)n - 2);
        }

        /*
         * Шрифты системы для PDFium. Кириллицу в поле со шрифтом без неё PDFium пишет добавленным шрифтом
         * системы под именем без пробелов («DejaVuSerif»), а рисуя, ищет шрифт по этому имени, не находит
         * «DejaVu Serif» — и буквы не видны ни при вводе, ни после. Обёртка над штатным поиском PDFium:
         * шрифт не нашёлся — ещё раз с пробелами между словами имени.
         */
        static IntPtr fontInfo, fontDef;
        static Pf.MapFontFn defMap;
        static readonly List<Delegate> fontFns = new List<Delegate>();   // живут, пока жив PDFium

        static void SetFontInfo()
        {
            fontDef = Pf.FPDF_GetDefaultSystemFontInfo();
            if (fontDef == IntPtr.Zero) return;
            IntPtr Fn(int slot) { return Marshal.ReadIntPtr(fontDef, 8 * slot); }
            defMap = Marshal.GetDelegateForFunctionPointer<Pf.MapFontFn>(Fn(3));
            var en = Marshal.GetDelegateForFunctionPointer<Pf.EnumFontsFn>(Fn(2));
            var get = Marshal.GetDelegateForFunctionPointer<Pf.GetFontFn>(Fn(4));
            var data = Marshal.GetDelegateForFunctionPointer<Pf.GetFontDataFn>(Fn(5));
            var name = Marshal.GetDelegateForFunctionPointer<Pf.GetFaceNameFn>(Fn(6));
            var cs = Marshal.GetDelegateForFunctionPointer<Pf.GetFontCharsetFn>(Fn(7));
            var del = Marshal.GetDelegateForFunctionPointer<Pf.DeleteFontFn>(Fn(8));
            var fns = new Delegate[]
            {
                new Pf.ReleaseFn(self => { }),
                new Pf.EnumFontsFn((self, mapper) => en(fontDef, mapper)),
                new Pf.MapFontFn(MapFont),
                new Pf.GetFontFn((self, face) => get(fontDef, face)),
                new Pf.GetFontDataFn((self, f, table, b, size) => data(fontDef, f, table, b, size)),
                new Pf.GetFaceNameFn((self, f, b, size) => name(fontDef, f, b, size)),
                new Pf.GetFontCharsetFn((self, f) => cs(fontDef, f)),
                new Pf.DeleteFontFn((self, f) => del(fontDef, f)),
            };
            fontFns.AddRange(fns);
            IntPtr fi = Marshal.AllocHGlobal(8 * (fns.Length + 1));
            Marshal.WriteInt64(fi, 0, 0);
            Marshal.WriteInt32(fi, 0, Marshal.ReadInt32(fontDef));                   // version
            for (int i = 0; i < fns.Length; i++) Marshal.WriteIntPtr(fi, 8 * (i + 1), Marshal.GetFunctionPointerForDelegate(fns[i]));
            Pf.FPDF_SetSystemFontInfo(fi);
            fontInfo = fi;
        }

        static IntPtr MapFont(IntPtr self, int weight, int italic, int charset, int pitch, IntPtr face, IntPtr exact)
        {
            IntPtr r = defMap(fontDef, weight, italic, charset, pitch, face, exact);
            string f = face == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(face);
            if (r != IntPtr.Zero || f == null) return r;
            // Где слова имени: перед заглавной после строчной («DejaVu|Serif», «Deja|Vu»). Пробуем пробелы во всех сочетаниях.
            var at = new List<int>();
            for (int i = 1; i < f.Length && at.Count < 4; i++) if (char.IsLower(f[i - 1]) && char.IsUpper(f[i])) at.Add(i);
            for (int mask = 1; mask < 1 << at.Count && r == IntPtr.Zero; mask++)
            {
                var sb = new StringBuilder(f);
                for (int k = at.Count - 1; k >= 0; k--) if ((mask & 1 << k) != 0) sb.Insert(at[k], ' ');
                IntPtr s = Marshal.StringToCoTaskMemUTF8(sb.ToString());
                try { r = defMap(fontDef, weight, italic, charset, pitch, s, exact); }
                finally { Marshal.FreeCoTaskMem(s); }
            }
            return r;
        }

        /// <summary>Keys → флаги FWL_EVENTFLAG PDFium.</summary>
        static int Mods(Keys k)
        {
            int m = 0;
            if ((k & Keys.Shift) != 0) m |= 1;
            if ((k & Keys.Control) != 0) m |= 2;
            if ((k & Keys.Alt) != 0) m |= 4;
            return m;
        }
    }

    internal static partial class Pf
    {
        [DllImport(L)] public static extern int FPDF_GetFormType(IntPtr doc);
        [DllImport(L)] public static extern int FORM_OnMouseMove(IntPtr form, IntPtr page, int mods, double x, double y);
        [DllImport(L)] public static extern int FORM_OnLButtonDown(IntPtr form, IntPtr page, int mods, double x, double y);
        [DllImport(L)] public static extern int FORM_OnLButtonUp(IntPtr form, IntPtr page, int mods, double x, double y);
        [DllImport(L)] public static extern int FORM_OnLButtonDoubleClick(IntPtr form, IntPtr page, int mods, double x, double y);
        [DllImport(L)] public static extern int FORM_OnKeyDown(IntPtr form, IntPtr page, int vk, int mods);
        [DllImport(L)] public static extern int FORM_OnKeyUp(IntPtr form, IntPtr page, int vk, int mods);
        [DllImport(L)] public static extern int FORM_OnChar(IntPtr form, IntPtr page, int ch, int mods);
        [DllImport(L)] public static extern void FORM_ReplaceSelection(IntPtr form, IntPtr page, byte[] text);
        [DllImport(L)] public static extern ulong FORM_GetSelectedText(IntPtr form, IntPtr page, byte[] buf, ulong len);
        [DllImport(L)] public static extern int FORM_SelectAllText(IntPtr form, IntPtr page);
        [DllImport(L)] public static extern int FORM_ForceToKillFocus(IntPtr form);
        [DllImport(L)] public static extern int FORM_GetFocusedAnnot(IntPtr form, out int page, out IntPtr annot);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr GetPageFn(IntPtr self, IntPtr doc, int index);
        [DllImport(L)] public static extern IntPtr FPDF_GetDefaultSystemFontInfo();
        [DllImport(L)] public static extern void FPDF_SetSystemFontInfo(IntPtr info);
        // FPDF_SYSFONTINFO: обработчики по порядку полей структуры (C unsigned long — 64 бита)
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ReleaseFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void EnumFontsFn(IntPtr self, IntPtr mapper);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr MapFontFn(IntPtr self, int weight, int italic, int charset, int pitch, IntPtr face, IntPtr exact);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr GetFontFn(IntPtr self, IntPtr face);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate ulong GetFontDataFn(IntPtr self, IntPtr font, uint table, IntPtr buf, ulong size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate ulong GetFaceNameFn(IntPtr self, IntPtr font, IntPtr buf, ulong size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int GetFontCharsetFn(IntPtr self, IntPtr font);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void DeleteFontFn(IntPtr self, IntPtr font);
        [DllImport(L)] public static extern ulong FPDFAnnot_GetFormFieldName(IntPtr form, IntPtr annot, byte[] buf, ulong len);
    }
}
