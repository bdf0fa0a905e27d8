using System;
using System.Drawing;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Describes the font family, size and styles of a <see cref="TerminalFont"/>.
	/// </summary>
	public class TerminalFontInfo
	{
		private const string MeasureText = "WMH";

		/// <summary>
		/// Initializes a new instance describing the generic monospace family at 10 points.
		/// </summary>
		public TerminalFontInfo() : this(FontFamily.GenericMonospace, 10f)
		{
		}

		/// <summary>
		/// Initializes a new instance with the given family and size, and the bold and italic
		/// styles the family has.
		/// </summary>
		public TerminalFontInfo(FontFamily family, float emSize)
		{
			if (family == null)
				throw new ArgumentNullException("family");
			Family = family;
			FontSize = emSize;
			if (family.IsStyleAvailable(FontStyle.Bold))
				Styles |= TerminalFontStyles.Bold;
			if (family.IsStyleAvailable(FontStyle.Italic))
				Styles |= TerminalFontStyles.Italic;
		}

		/// <summary>Font family.</summary>
		public FontFamily Family { get; set; }

		/// <summary>Size in points.</summary>
		public float FontSize { get; set; }

		/// <summary>Styles loaded beside the regular one.</summary>
		public TerminalFontStyles Styles { get; set; }

		/// <summary>
		/// Cell adjustments for this family: the spacing added to a character measured with the
		/// default string format (it removes the padding that format adds, since glyphs are drawn
		/// typographically), the scale, and the offset of the text origin.
		/// </summary>
		internal void J(out SizeF spacing, out SizeF scale, out Point drawOffset)
		{
			using (Font font = new Font(Family, FontSize, FontStyle.Regular))
			using (Bitmap bitmap = new Bitmap(1, 1))
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				SizeF measured = g.MeasureString(MeasureText, font);
				SizeF typographic = g.MeasureString(MeasureText, font, PointF.Empty, StringFormat.GenericTypographic);
				spacing = new SizeF((typographic.Width - measured.Width) / MeasureText.Length, 0f);
			}
			scale = new SizeF(1f, 1f);
			drawOffset = Point.Empty;
		}
	}
}
