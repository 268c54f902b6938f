using System.Drawing;

namespace PdfEditor;
internal class PObj {
		public int Index;        // порядок в потоке
		public int Type;         // 1 текст, 2 фигура/штрих, 3 картинка, 5 блок
		public RectangleF Box;   // на экранной странице, пункты
		public string Text;
		public string Font;
		public float Size;       // кегль
		public bool Embedded;
		public bool Bold, Italic;
		public bool Hidden;      // текст прозрачен (невидимый слой OCR)
		public bool Detected;
		public string Label;     // «ИНН», «дата», …
		public bool Under;                    // перекрыт более поздним элементом
		public int SegId;                     // 0 — не слитый, иначе единый id объединения (выделяем и правим вместе)
		public List<int> Parts;               // для объединения — детекции-участники
		public Color Color = Color.Black;     // цвет текста
		public float HueLo = -1f, HueHi = -1f, Base = float.NaN; // ожидаемый оттенок и базовая линия
		/// <summary>
		/// Detected objects show their Label. Unlisted Type values show "объект".
		/// </summary>
		public string Kind => Detected ? Label : (Type == 1 ? "текст" : Type == 3 ? "картинка" : Type == 5 ? "блок (форма)" : Type == 2 ? "линия / фигура" : "объект");
}
