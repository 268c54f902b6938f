using System;
using System.Runtime.InteropServices;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        // Защита, заданная «Защитить паролем»; пока не задана — защита открытого файла.
        bool protSet;
        string protPw;
        int protPerm;

        /// <summary>Пароль на открытие, который ставит сохранение: null — без защиты, "" — только запреты.</summary>
        public string FilePassword
        {
            get
            {
                if (protSet) return protPw;
                // Снимки ToBytes сохраняют шифр файла, поэтому и после отмены он виден здесь.
                return Pf.FPDF_GetSecurityHandlerRevision(Doc) < 0 ? null : Password ?? "";
            }
        }

        /// <summary>Права /P, которые ставит сохранение.</summary>
        internal int Permissions
        {
            get
            {
                return protSet ? PdfCrypt.Norm(protPerm) : OwnPermissions;
            }
        }

        /// <summary>Права /P открытого файла: права пользователя, даже если файл открыт паролем владельца.</summary>
        int OwnPermissions => Pf.FPDF_GetSecurityHandlerRevision(Doc) < 0 ? PdfCrypt.All : PdfCrypt.Norm((int)(uint)Pf.FPDF_GetDocUserPermissions(Doc));

        /// <summary>Есть запреты (печать, копирование, правка).</summary>
        public bool Restricted { get { return Permissions != PdfCrypt.All; } }

        /// <summary>Байты без шифра и без запретов (для копии без защиты).</summary>
        public byte[] ToBytesNoSecurity()
        {
            BeforeSave();
            return SaveBytes(Doc, 3);             // FPDF_REMOVE_SECURITY
        }

        /// <summary>
        /// Защита для следующих сохранений: пароль на открытие и права /P
        /// (PdfCrypt.Print, Copy…; запрещённое — без своего бита).
        /// </summary>
        public void SetProtection(string password, int permissions)
        {
            protSet = true;
            protPw = password;
            protPerm = permissions;
            Modified = true;
        }

        partial void Protect(ref byte[] pdf)
        {
            string pw = FilePassword;
            if (pw == null) return;
            int perm = Permissions;
            if (PdfCrypt.IsEncrypted(pdf)) pdf = Plain(pdf);
            pdf = Lock(pdf, pw, perm);
        }

        // Пароль владельца случайный: запреты не снимет никто, кто знает только пароль на открытие.
        static byte[] Lock(byte[] pdf, string pw, int perm)
        {
            return PdfCrypt.Encrypt(pdf, pw, Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)), perm);
        }

        /// <summary>Байты, зашифрованные шифром этого файла (снимок PDFium), — без шифра.</summary>
        byte[] Plain(byte[] pdf)
        {
            IntPtr p = Marshal.AllocHGlobal(Math.Max(1, pdf.Length));
            try
            {
                Marshal.Copy(pdf, 0, p, pdf.Length);
                lock (Pdfium.Sync)
                {
                    IntPtr d = Password == null ? Pdfium.FPDF_LoadMemDocument64(p, (UIntPtr)pdf.Length, null)
                        : Pdfium.LoadMemPw(p, (UIntPtr)pdf.Length, Utf8z(Password));
                    if (d == IntPtr.Zero) throw new PasswordException(Password != null);
                    try { return SaveBytes(d, 3); }
                    finally { Pdfium.FPDF_CloseDocument(d); }
                }
            }
            finally { Marshal.FreeHGlobal(p); }
        }
    }

    internal static partial class Pf
    {
        [DllImport(L)] public static extern int FPDF_GetSecurityHandlerRevision(IntPtr doc);
        [DllImport(L)] public static extern ulong FPDF_GetDocUserPermissions(IntPtr doc);
    }
}
