/*
 * Holds two static helpers. Setup reports whether a per-user uninstall registry entry exists.
 * Pdfium declares the native PDFium entry points used to load, render, edit, build and save
 * documents, together with the callback structs that let PDFium read JPEG data from managed code
 * and hand saved bytes back to it. Init must run before other PDFium calls, and Sync is the shared
 * lock object for serializing PDFium use.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfEditor
{
    // Установка: проверка, установлена ли программа.
    internal static class Setup
    {
        /// <summary>
        /// Looked up under HKEY_CURRENT_USER, so installation is checked per user. Any registry
        /// error counts as not installed.
        /// </summary>
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CalmeVik";
        public static bool IsInstalled
        {
            get
            {
                try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallKey)) return k != null; }
                catch { return false; }
            }
        }
    }

    internal static class Pdfium   // PDF-библиотека (PDFium): открывание, листы, рисунок, сборка
    {
        /// <summary>
        /// Library name without an extension, resolved by the runtime's native library search.
        /// </summary>
        const string L = "pdfium";
        /// <summary>
        /// Set by Init so that FPDF_InitLibrary runs at most once per process.
        /// </summary>
        static bool inited;

        [DllImport(L)] static extern void FPDF_InitLibrary();
        /// <summary>
        /// The password is marshalled as an ANSI string. LoadMemPw binds the same entry point with
        /// a raw byte array, so a password can be passed in any byte encoding.
        /// </summary>
        [DllImport(L, CharSet = CharSet.Ansi)] public static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, UIntPtr size, string password);
        [DllImport(L, EntryPoint = "FPDF_LoadMemDocument64")] public static extern IntPtr LoadMemPw(IntPtr data, UIntPtr size, byte[] password);
        /// <summary>
        /// Returns the code of the last load failure, which ErrorText turns into a message.
        /// </summary>
        [DllImport(L)] public static extern uint FPDF_GetLastError();
        [DllImport(L)] public static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport(L)] public static extern int FPDF_GetPageCount(IntPtr doc);
        /// <summary>
        /// Two floats, width then height, in PDF points, matching PDFium's size struct field for
        /// field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SizeF2 { public float W; public float H; }
        [DllImport(L)] public static extern int FPDF_GetPageSizeByIndexF(IntPtr doc, int index, out SizeF2 size);
        [DllImport(L)] public static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport(L)] public static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(L)] public static extern IntPtr FPDFBitmap_CreateEx(int w, int h, int format, IntPtr scan0, int stride);
        [DllImport(L)] public static extern int FPDFBitmap_FillRect(IntPtr bmp, int left, int top, int w, int h, uint color);
        [DllImport(L)] public static extern void FPDFBitmap_Destroy(IntPtr bmp);
        [DllImport(L)] public static extern void FPDF_RenderPageBitmap(IntPtr bmp, IntPtr page, int x, int y, int w, int h, int rotate, int flags);
        /// <summary>
        /// Pages drawn with FPDF_FFLDraw are bracketed by FORM_OnAfterLoadPage after loading and
        /// FORM_OnBeforeClosePage before closing, within the lifetime of this environment.
        /// </summary>
        [DllImport(L)] public static extern IntPtr FPDFDOC_InitFormFillEnvironment(IntPtr doc, IntPtr info);
        [DllImport(L)] public static extern void FPDFDOC_ExitFormFillEnvironment(IntPtr form);
        [DllImport(L)] public static extern void FORM_OnAfterLoadPage(IntPtr page, IntPtr form);
        [DllImport(L)] public static extern void FORM_OnBeforeClosePage(IntPtr page, IntPtr form);
        [DllImport(L)] public static extern void FPDF_FFLDraw(IntPtr form, IntPtr bmp, IntPtr page, int x, int y, int w, int h, int rotate, int flags);
        [DllImport(L)] public static extern int FPDF_RenderPage(IntPtr hdc, IntPtr page, int x, int y, int w, int h, int rotate, int flags);
        [DllImport(L)] public static extern IntPtr FPDF_CreateNewDocument();
        [DllImport(L)] public static extern void FPDFPage_Delete(IntPtr doc, int index);
        [DllImport(L)] public static extern int FPDF_MovePages(IntPtr doc, int[] pages, uint len, int dest);
        [DllImport(L)] public static extern int FPDFPage_GetRotation(IntPtr page);
        [DllImport(L)] public static extern void FPDFPage_SetRotation(IntPtr page, int rotate);
        [DllImport(L)] public static extern int FPDF_ImportPagesByIndex(IntPtr dest, IntPtr src, int[] pages, uint len, int index);
        [DllImport(L)] public static extern IntPtr FPDFPage_New(IntPtr doc, int index, double w, double h);
        [DllImport(L)] public static extern IntPtr FPDFPageObj_NewImageObj(IntPtr doc);
        /// <summary>
        /// Loads JPEG bytes through the FileAccess callback rather than from a path. The struct is
        /// passed by ref, so its delegate is marshalled for the duration of the call.
        /// </summary>
        [DllImport(L)] public static extern int FPDFImageObj_LoadJpegFileInline(IntPtr[] pages, int count, IntPtr img, ref FileAccess fa);
        [DllImport(L)] public static extern int FPDFImageObj_SetMatrix(IntPtr img, double a, double b, double c, double d, double e, double f);
        [DllImport(L)] public static extern void FPDFPage_InsertObject(IntPtr page, IntPtr obj);
        [DllImport(L)] public static extern int FPDFPage_GenerateContent(IntPtr page);
        [DllImport(L)] public static extern int FPDF_SaveAsCopy(IntPtr doc, ref FileWrite fw, uint flags);

        /// <summary>
        /// Total length, a block reader called with a position and size, and an opaque Param handed
        /// back to it. The GetBlock delegate has to stay referenced on the managed side while
        /// PDFium may call it, or the garbage collector can reclaim it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FileAccess { public uint FileLen; public GetBlockFn GetBlock; public IntPtr Param; }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GetBlockFn(IntPtr param, uint pos, IntPtr buf, uint size);
        /// <summary>
        /// Version is set by the caller, and FPDF_SaveAsCopy calls WriteBlock once per chunk. The
        /// saved file is those chunks joined in call order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FileWrite { public int Version; public WriteBlockFn WriteBlock; }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int WriteBlockFn(IntPtr self, IntPtr data, uint size);

        /// <summary>
        /// Unsynchronized check-then-set, so it gives a single initialization when first called
        /// from one thread.
        /// </summary>
        public static void Init() { if (!inited) { FPDF_InitLibrary(); inited = true; } }
        /// <summary>
        /// Maps codes from FPDF_GetLastError to user messages. Any code outside 2 to 6 falls into
        /// the default branch, which appends the raw number to the unknown-error text.
        /// </summary>
        public static string ErrorText(uint e)
        {
            switch (e)
            {
                case 2: return "файл не найден или не открывается";
                case 3: return "это не PDF или файл повреждён";
                case 4: return "неверный пароль или файл защищён паролем";
                case 5: return "неподдерживаемая защита файла";
                case 6: return "ошибка на странице";
                default: return "неизвестная ошибка (" + e + ")";
            }
        }

        public static readonly object Sync = new object();   // PDFium не умеет открывать разные файлы одновременно: общий замок
    }
}
