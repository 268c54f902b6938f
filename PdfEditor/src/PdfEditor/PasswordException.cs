namespace PdfEditor;
/// запароленный документ: wrong=true — введён неверный пароль, false — нужен пароль
internal class PasswordException : Exception { public bool Wrong; public PasswordException(bool wrong) : base(wrong ? "неверный пароль" : "файл защищён паролем") { Wrong = wrong; } }
