using System;
using System.Drawing;
using System.Threading;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Terminal colour palette: 16 ANSI colours, then the 6x6x6 colour cube (16-231) and a grey
	/// ramp (232-255).
	/// </summary>
	public class TerminalPalette
	{
		private static int lastVersion;

		private static readonly TerminalPalette ansi = new TerminalPalette(new Color[]
		{
			Color.FromArgb(0, 0, 0), Color.FromArgb(128, 0, 0), Color.FromArgb(0, 128, 0), Color.FromArgb(128, 128, 0),
			Color.FromArgb(0, 0, 128), Color.FromArgb(128, 0, 128), Color.FromArgb(0, 128, 128), Color.FromArgb(192, 192, 192),
			Color.FromArgb(128, 128, 128), Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(255, 255, 0),
			Color.FromArgb(0, 0, 255), Color.FromArgb(255, 0, 255), Color.FromArgb(0, 255, 255), Color.FromArgb(255, 255, 255)
		});

		private readonly Color[] colors;

		private readonly int version;

		private TerminalPalette(Color[] baseColors)
		{
			this.colors = new Color[256];
			Array.Copy(baseColors, this.colors, 16);
			for (int i = 16; i < 232; i++)
			{
				int n = i - 16;
				this.colors[i] = Color.FromArgb(CubeLevel(n / 36), CubeLevel(n / 6 % 6), CubeLevel(n % 6));
			}
			for (int i = 232; i < 256; i++)
			{
				int level = 8 + (i - 232) * 10;
				this.colors[i] = Color.FromArgb(level, level, level);
			}
			this.version = Interlocked.Increment(ref lastVersion);
		}

		private static int CubeLevel(int step)
		{
			return step == 0 ? 0 : 55 + step * 40;
		}

		/// <summary>
		/// Gets the default ANSI palette.
		/// </summary>
		public static TerminalPalette Ansi
		{
			get { return ansi; }
		}

		/// <summary>
		/// Gets the colour of a palette index (0-255).
		/// </summary>
		public Color GetColor(int index)
		{
			if (index < 0 || index >= this.colors.Length)
				throw ExceptionTools.CreateArgumentOutOfRangeException("index", index, "Argument is out of range of valid values.");
			return this.colors[index];
		}

		/// <summary>
		/// Version stamp; screens rebuild their cached brushes when it differs.
		/// </summary>
		internal int R
		{
			get { return this.version; }
		}

		/// <summary>
		/// SGR parameter selecting a palette index as foreground or background colour.
		/// </summary>
		internal static string T(int index, bool fore)
		{
			if (index < 8)
				return ((fore ? 30 : 40) + index).ToString();
			if (index < 16)
				return ((fore ? 90 : 100) + index - 8).ToString();
			return (fore ? "38;5;" : "48;5;") + index;
		}
	}
}
