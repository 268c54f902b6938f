namespace CalmeVik.Linux;

/// <summary>Инструмент правки, включённый на листе.</summary>
internal enum ETool { None, Text, Line, Mark, Note, Erase, Redact, Form, Place }
