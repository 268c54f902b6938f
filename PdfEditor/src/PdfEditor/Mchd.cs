/*
 * Loads an XML power of attorney into flat fields, then builds stamp and summary lines from them
 * and checks them against a signing certificate. Read takes each value from the first non-blank
 * attribute among alternative schema names anywhere in the tree. It parses dates in a few fixed
 * formats and picks up a detached signature file lying next to the XML. Values left empty or null
 * make the matching step in Check pass rather than warn. The static Current field can hold one
 * loaded instance.
 */
using System.Xml;

namespace PdfEditor;
internal class Mchd {
		// машиночитаемая доверенность — разбирает XML.
		// Атрибуты ищутся по нескольким именам схемы; что не нашли —
		// та строка для проверки пропускается.
		public string Number = "";
		public DateTime? Issued;
		public DateTime? Until;
		public string OrgName = "";
		public string OrgInn = "";
		public string RepFio = "";
		public string RepInn = "";
		public string RepSnils = "";
		public string Path;
		public string SigPath;

		/// строка для штампа
		public string StampText {
			get {
				// A dash replaces an empty Number, and each date fragment is appended only when
				// that date was parsed, so the text can shrink to just the number.
				var s = new System.Text.StringBuilder("Доверенность № " + (Number.Length > 0 ? Number : "—"));
				if (Issued != null) s.Append(" от " + Issued.Value.ToString("dd.MM.yyyy"));
				if (Until != null) s.Append(", до " + Until.Value.ToString("dd.MM.yyyy"));
				return s.ToString();
			}
		}

		/// <summary>
		/// Tries the exact formats in order on the trimmed text, then falls back to a general
		/// invariant-culture parse. Empty input or no match gives null, which makes Check skip that
		/// date.
		/// </summary>
		static DateTime? Date(string s) {
			if (string.IsNullOrEmpty(s)) return null;
			var inv = System.Globalization.CultureInfo.InvariantCulture;
			DateTime d;
			foreach (var fmt in new[] { "yyyy-MM-dd", "dd.MM.yyyy", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssK" })
				if (DateTime.TryParseExact(s.Trim(), fmt, inv, System.Globalization.DateTimeStyles.None, out d)) return d;
			if (DateTime.TryParse(s, inv, System.Globalization.DateTimeStyles.None, out d)) return d;
			return null;
		}

		public static Mchd Read(string path) {
			// DTD processing is prohibited and no resolver is set on either the document or the
			// reader, so external entities and references are not fetched. A malformed file throws
			// out of Read.
			var doc = new XmlDocument(); doc.XmlResolver = null; using (var rd = XmlReader.Create(path, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) doc.Load(rd);
			var m = new Mchd { Path = path };
			// For each extension it first tries appending to the full name (x.xml.sig), then
			// replacing the extension (x.sig). .sig is tried before .p7s, and the first existing
			// file wins.
			foreach (var ext in new[] { ".sig", ".p7s" }) {
				var p = path + ext;
				if (File.Exists(p)) { m.SigPath = p; break; }
				p = System.IO.Path.ChangeExtension(path, ext);
				if (File.Exists(p)) { m.SigPath = p; break; }
			}
			// значение атрибута по любому из имён схемы
			Func<string[], string> attr = names => {
				foreach (var n in names) {
					// XPath //@name searches the whole document, so the first match in document
					// order wins whichever element holds it. A blank value falls through to the
					// next name.
					var a = doc.SelectSingleNode("//@" + n);
					if (a != null && a.Value.Trim().Length > 0) return a.Value.Trim();
				}
				return "";
			};
			m.Number = attr(new[] { "НомДовер", "ЕдНомДовер", "НомДов", "ВнНомДовер" });
			m.Issued = Date(attr(new[] { "ДатаВыдДовер", "ДатаВыдДов", "ДатаВыд" }));
			m.Until = Date(attr(new[] { "СрокДейст", "ДатаКонДовер", "ДатаКонДов", "ДатаОконч" }));
			m.OrgName = attr(new[] { "НаимОрг", "НаимОргПолн", "НаимОргСокр" });
			m.OrgInn = attr(new[] { "ИННЮЛ" });
			// представитель — узел «...Пред.../ФИО» с его ИНН и СНИЛС
			foreach (XmlNode n in doc.SelectNodes("//*")) {
				// Any element whose local name contains the substring is a candidate. The first
				// one with a descendant ФИО element decides, and the loop ends there.
				if (n.LocalName.IndexOf("Пред", StringComparison.Ordinal) < 0) continue;
				var fio = n.SelectSingleNode(".//*[local-name()='ФИО']");
				if (fio == null || fio.Attributes == null) continue;
				Func<string, string> fa = k => fio.Attributes[k] != null ? fio.Attributes[k].Value.Trim() : "";
				m.RepFio = (fa("Фамилия") + " " + fa("Имя") + " " + fa("Отчество")).Trim();
				// INN and SNILS are read from the element that directly contains ФИО, not from the
				// candidate element. If that element has no attributes, the name is kept and both
				// stay empty.
				var owner = fio.ParentNode;
				if (owner == null || owner.Attributes == null) break;
				if (owner.Attributes["ИННФЛ"] != null) m.RepInn = owner.Attributes["ИННФЛ"].Value.Trim();
				if (owner.Attributes["СНИЛС"] != null) m.RepSnils = owner.Attributes["СНИЛС"].Value.Trim();
				break;
			}
			// The file is rejected only when both the number and the representative's name are
			// missing. Either one alone is enough to accept it.
			if (m.Number.Length == 0 && m.RepFio.Length == 0) throw new Exception("это не машиночитаемая доверенность (нет номера и представителя)");
			return m;
		}

		/// <summary>
		/// Lowercases, folds ё to е and keeps only letters and digits, so «Пётр И.» becomes
		/// «петри». This way spacing and punctuation never affect a comparison.
		/// </summary>
		static string Norm(string s) {
			var sb = new System.Text.StringBuilder();
			foreach (var ch in (s ?? "").ToLowerInvariant().Replace('ё', 'е')) if (char.IsLetterOrDigit(ch)) sb.Append(ch);
			return sb.ToString();
		}

		/// проверки на подписании (список замечаний)
		public List<string> Check(Crypto.Cert c) {
			var w = new List<string>();
			// Comparison is by local calendar day, so the Until day itself still counts as valid.
			var now = System.DateTime.Now;
			if (Until != null && now.Date > Until.Value.Date) w.Add("срок доверенности истёк " + Until.Value.ToString("dd.MM.yyyy"));
			if (Issued != null && now.Date < Issued.Value.Date) w.Add("доверенность начинает действовать " + Issued.Value.ToString("dd.MM.yyyy"));
			if (c != null) {
				// The names match if either normalised string contains the other, so a certificate
				// owner with extra words still matches. An empty RepFio always counts as a match.
				bool same = RepFio.Length == 0 || Norm(c.Owner).Contains(Norm(RepFio)) || Norm(RepFio).Contains(Norm(c.Owner));
				// INN is a raw substring test on the certificate value. A missing INN on either
				// side passes.
				bool inn = RepInn.Length == 0 || string.IsNullOrEmpty(c.Inn) || c.Inn.Contains(RepInn);
				bool snils = RepSnils.Length == 0 || string.IsNullOrEmpty(c.Snils) || Norm(c.Snils) == Norm(RepSnils);
				// At most one identity warning is added, and a name mismatch hides any INN or
				// SNILS mismatch.
				if (!same) w.Add("доверенность выдана на «" + RepFio + "», а сертификат — «" + c.Owner + "»");
				else if (!inn || !snils) w.Add("ИНН или СНИЛС представителя в доверенности не совпадают с сертификатом");
			}
			// This warning depends only on whether Read found a signature file, not on the
			// certificate.
			if (SigPath == null) w.Add("рядом нет файла подписи доверенности (.sig) — получатель может не принять МЧД без подписи доверителя");
			return w;
		}

		/// сводка по доверенности
		public string Summary {
			get {
				return StampText + (OrgName.Length > 0 ? "\nДоверитель: " + OrgName + (OrgInn.Length > 0 ? ", ИНН " + OrgInn : "") : "")
					+ (RepFio.Length > 0 ? "\nПредставитель: " + RepFio : "");
			}
		}

		public static Mchd Current;
}
