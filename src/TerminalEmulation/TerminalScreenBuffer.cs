/*
 * Keeps a grid of terminal cells for the shown screen, a second grid that is swapped in by XG, and
 * a scrollback history list of trimmed rows with the newest row at index 0. It applies writes,
 * cursor moves, scrolling, erasing, tab stops and buffer switches to these grids and repaints the
 * changed cell rectangles onto a TerminalGraphics surface through the MM overloads. Changes are
 * also mirrored to an optional IScreen, and the IScreenOwner is told through BH when history or
 * the view position changes. Shared state is guarded by syncRoot, and Monitor locks are
 * re-entrant, so helpers that lock again simply nest. Text selection spans screen and history
 * lines, and the content can be exported as text, ANSI, HTML or an image.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security;
using System.Text;

namespace Rebex.TerminalEmulation
{
	internal class TerminalScreenBuffer : IScreenModel, IScreenOperations
	{
		/// <summary>
		/// Sentinel for "no selection"; the code tests (int)selectionMode &lt; 0 for it, so it must
		/// stay negative and distinct from every real TextSelectionMode value.
		/// </summary>
		private const TextSelectionMode NoSelection = (TextSelectionMode)(-1);

		/// <summary>
		/// Cell size comes from the font, or is 1x1 when no font is given, so the pixel size equals
		/// the cell count. The old grids start as empty arrays with zero columns and rows, so the
		/// first ResizeBuffers copies nothing and never reaches its shrink path, which is why
		/// history can be created after it.
		/// </summary>
		public TerminalScreenBuffer(TerminalGraphics graphics, IScreen screen, IScreenOwner owner, int columns, int rows, TerminalFont font)
		{
			this.font = font;
			if (font != null)
			{
				this.cellWidth = font.Width;
				this.cellHeight = font.Height;
			}
			else
			{
				this.cellWidth = 1;
				this.cellHeight = 1;
			}
			this.graphics = graphics;
			this.pixelWidth = columns * this.cellWidth;
			this.pixelHeight = rows * this.cellHeight;
			this.graphics.Resize(this.pixelWidth, this.pixelHeight);
			this.isDummy = this.graphics.IsDummy;
			this.screen = screen;
			this.self = this;
			this.owner = owner;
			this.cursor = new Point(0, 0);
			this.brushes = new GdiSolidBrush[16];
			this.foreColor = 7;
			this.palette = TerminalPalette.Ansi;
			// ResetColors needs the palette assigned just above, and it also fills brushes[0],
			// which MM uses as its starting brush.
			this.ResetColors();
			this.selectionMode = NoSelection;
			this.clipRects = new Rectangle[4];
			this.tabStops = new List<int>();
			this.cells = new TerminalCell[0];
			this.alternateCells = new TerminalCell[0];
			this.ResizeBuffers(columns, rows);
			this.history = new ArrayList();
			this.cursorEnabled = true;
			this.historySize = 256;
			// Repaints every cell as a blank in the current colours, which at this point are fore
			// 7 on back 0.
			this.FillCells(0, 0, this.columns, this.rows);
			if (this.screen != null)
			{
				this.screen.Resize(columns, rows);
			}
		}

		private void DisposeBrushes()
		{
			for (int i = 0; i < this.brushes.Length; i++)
			{
				GdiSolidBrush brush = this.brushes[i];
				if (brush != null)
				{
					brush.Dispose();
					this.brushes[i] = null;
				}
			}
		}

		/// <summary>
		/// Releases the brush cache and the graphics surface under the lock and sets disposed,
		/// which turns CopyPixels, FillBackground and the drawing MM overload into no-ops. On a
		/// second call the disposed check skips releasing the brushes and graphics again.
		/// </summary>
		public void WK()
		{
			lock (this.syncRoot)
			{
				if (this.backgroundBrush != null)
					this.backgroundBrush.Dispose();

				if (this.disposed)
					return;

				this.DisposeBrushes();
				this.graphics.Dispose();
				this.disposed = true;
			}
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Stores the options and rebuilds the brush cache, recording options.SchemeVersion so that
		/// MM can detect later scheme changes. MM and TG read options without a null check, so this
		/// must run before text is written or cells are drawn to a real target.
		/// </summary>
		public void XK(TerminalOptions options)
		{
			lock (this.syncRoot)
			{
				this.options = options;
				this.ResetColors();
			}
		}

		/// <summary>
		/// Exposes the internal lock so callers can group several calls into one atomic step.
		/// </summary>
		public object PI
		{
			get
			{
				return this.syncRoot;
			}
		}

		/// <summary>
		/// The setter changes only the cell size; pixelWidth, pixelHeight and the graphics surface
		/// are recomputed from it on the next FL call.
		/// </summary>
		public TerminalFont YK
		{
			get
			{
				return this.font;
			}
			set
			{
				lock (this.syncRoot)
				{
					this.font = value;
					if (value != null)
					{
						this.cellWidth = this.font.Width;
						this.cellHeight = this.font.Height;
					}
					else
					{
						this.cellWidth = 1;
						this.cellHeight = 1;
					}
				}
			}
		}

		public int ZK
		{
			get
			{
				return this.cellWidth;
			}
		}

		public int AL
		{
			get
			{
				return this.cellHeight;
			}
		}

		public int BL
		{
			get
			{
				return this.pixelWidth;
			}
		}

		public int CL
		{
			get
			{
				return this.pixelHeight;
			}
		}

		public IScreen DL
		{
			get
			{
				return this.screen;
			}
			set
			{
				this.screen = value;
			}
		}

		public IScreenOwner QI
		{
			get
			{
				return this.owner;
			}
			set
			{
				this.owner = value;
			}
		}

		ScreenBufferMode IScreenOperations.BG
		{
			get { return this.bufferMode; }
		}

		/// <summary>
		/// Hides the cursor by repainting its cell without the highlight and records its position
		/// in savedCursor. Calls are not counted: one VI undoes any number of UI calls, and nothing
		/// happens while the cursor is disabled.
		/// </summary>
		void IScreenModel.UI()
		{
			lock (this.syncRoot)
			{
				if (this.cursorHidden)
				{
					return;
				}

				if (!this.cursorEnabled)
				{
					return;
				}

				this.HideCursorCell();
				this.cursorHidden = true;
				this.savedCursor = this.cursor;
			}
		}

		/// <summary>
		/// Clears the hidden flag and, when the cursor is enabled, repaints its cell through IM.
		/// </summary>
		void IScreenModel.VI()
		{
			lock (this.syncRoot)
			{
				if (!this.cursorHidden)
					return;

				this.cursorHidden = false;
				if (this.cursorEnabled)
					this.IM();
			}
		}

		/// <summary>
		/// Locks the view only while the live screen is shown (scrollOffset 0). While the view is
		/// locked, ScrollUp raises scrollOffset by one for each new line instead of moving pixels,
		/// so the displayed text stays still.
		/// </summary>
		void IScreenModel.WI()
		{
			lock (this.syncRoot)
			{
				if (!this.viewLocked && this.scrollOffset == 0)
				{
					this.viewLocked = true;
				}
			}
		}

		/// <summary>
		/// Unlocks the view and snaps back to the live screen. BH is called outside the lock and
		/// whenever a lock was released, even if ScrollView found nothing to move.
		/// </summary>
		void IScreenModel.XI()
		{
			lock (this.syncRoot)
			{
				if (!this.viewLocked)
					return;

				this.viewLocked = false;
				this.ScrollView(0);
			}
			this.owner.BH();
		}

		/// <summary>
		/// Builds a row of spaces with fixed colours (back 0, fore 7) and no attributes, whatever
		/// the current colours are. ResizeBuffers uses it as padding, and MM uses its first cell
		/// for history rows shorter than the screen.
		/// </summary>
		private static TerminalCell[] CreateBlankRow(int length)
		{
			TerminalCell blank = default(TerminalCell);
			blank.Character = ' ';
			blank.BackColor = 0;
			blank.ForeColor = 7;
			blank.Italic = false;
			blank.Underline = ConsoleUnderline.None;
			blank.Bold = false;
			blank.Blink = false;
			TerminalCell[] row = new TerminalCell[length];
			for (int i = 0; i < length; i++)
			{
				row[i] = blank;
			}
			return row;
		}

		void IScreenOperations.YG(ActionRequestEventArgs args)
		{
			this.owner.CH(args);
		}

		public event EventHandler FD;

		public event EventHandler GD;

		/// <summary>
		/// FD is raised before the change and GD after it, both outside the lock so handlers can
		/// call back in. The selection is cleared first because its coordinates would no longer
		/// match the new grid. BH runs only if rows were moved into or added to history.
		/// </summary>
		public void FL(int columns, int rows)
		{
			EventHandler resizing = this.FD;
			EventHandler resized = this.GD;
			if (resizing != null)
			{
				resizing(this, EventArgs.Empty);
			}
			bool historyChanged;
			lock (this.syncRoot)
			{
				this.ClearSelection();
				historyChanged = this.ResizeBuffers(columns, rows);
				this.pixelWidth = columns * this.cellWidth;
				this.pixelHeight = rows * this.cellHeight;
				this.graphics.Resize(this.pixelWidth, this.pixelHeight);
				if (this.screen != null)
				{
					this.screen.Resize(columns, rows);
				}
			}
			if (historyChanged)
			{
				this.owner.BH();
			}
			if (resized != null)
			{
				resized(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Returns false at once when the size is unchanged. When rows shrink, the bottom-most
		/// non-blank content is kept and the rows above it go to history. Example: 24 rows shrink
		/// to 20 with the last used row 22: copyRows 20, firstRow 3, rows 0..2 are inserted at
		/// history index 0 (row 2 ends up newest), and rows 3..22 become the new rows 0..19.
		/// </summary>
		private bool ResizeBuffers(int newColumns, int newRows)
		{
			if (this.columns == newColumns)
			{
				if (this.rows == newRows)
				{
					return false;
				}
			}
			// The scroll region is reset to the full new height, and scrollBottom is exclusive.
			this.scrollTop = 0;
			this.scrollBottom = newRows;
			TerminalCell[] newCells = new TerminalCell[newColumns * newRows];
			TerminalCell[] newAlternateCells = new TerminalCell[newColumns * newRows];
			this.blankRow = TerminalScreenBuffer.CreateBlankRow(newColumns);
			int copyColumns = Math.Min(newColumns, this.columns);
			int copyRows = Math.Min(newRows, this.rows);
			int lastUsedRow = 0;
			// Scans backwards for the last cell that is not a plain space on background 0. A fully
			// blank grid leaves lastUsedRow at 0, so firstRow is 0 and the top rows are kept.
			for (int i = this.cells.Length - 1; i >= 0; i--)
			{
				if (this.cells[i].Character != ' ' || this.cells[i].BackColor != 0)
				{
					lastUsedRow = i / this.columns;
					break;
				}
			}
			bool historyChanged = false;
			int firstRow = Math.Max(lastUsedRow - copyRows + 1, 0);
			// History receives rows only when the height shrinks; if it grows or stays the same,
			// copyRows equals the old row count.
			if (copyRows < this.rows)
			{
				for (int row = 0; row < firstRow; row++)
				{
					this.history.Insert(0, this.GetTrimmedRow(row));
					historyChanged = true;
				}
			}
			int target = 0;
			for (int row = firstRow; row < copyRows + firstRow; row++)
			{
				Array.Copy(this.cells, row * this.columns, newCells, target, copyColumns);
				Array.Copy(this.alternateCells, row * this.columns, newAlternateCells, target, copyColumns);
				// When widening, each copied row is padded on the right with blank cells.
				if (newColumns > copyColumns)
				{
					Array.Copy(this.blankRow, 0, newCells, target + copyColumns, newColumns - copyColumns);
					Array.Copy(this.blankRow, 0, newAlternateCells, target + copyColumns, newColumns - copyColumns);
				}
				target += newColumns;
			}
			// Starts at copyRows, so this loop runs only when rows are added; the new rows are
			// blank in both grids.
			int newRow = copyRows;
			while (newRow < newRows)
			{
				Array.Copy(this.blankRow, 0, newCells, target, newColumns);
				Array.Copy(this.blankRow, 0, newAlternateCells, target, newColumns);
				target += newColumns;
				// In alternate mode (ScreenBufferMode.B) history starts with a screen-sized block that XG pops.
				// Each added row needs a matching empty history entry to keep that block aligned
				// with rows.
				if (this.bufferMode == ScreenBufferMode.B)
				{
					this.history.Insert(0, new TerminalCell[0]);
					historyChanged = true;
				}
				newRow++;
			}
			// Must run before columns is updated, because AdjustTabStops compares newColumns
			// against the old width.
			this.AdjustTabStops(newColumns);
			// The cursor is clamped into the new grid but is not shifted by firstRow.
			this.cursor.X = Math.Min(this.cursor.X, newColumns - 1);
			this.cursor.Y = Math.Min(this.cursor.Y, newRows - 1);
			this.cells = newCells;
			this.alternateCells = newAlternateCells;
			this.columns = newColumns;
			this.rows = newRows;
			return historyChanged;
		}

		/// <summary>
		/// Keeps the sorted stop list consistent with the width. Widening adds a stop every 8
		/// columns after the last one, starting at 8 if the list is empty. Example: stops up to 72,
		/// width 80 to 100 adds 80, 88 and 96. Narrowing to 40 finds 40 at index 4 and removes it
		/// and every later stop, so a stop equal to the new width is also dropped.
		/// </summary>
		private void AdjustTabStops(int newColumns)
		{
			if (newColumns > this.columns)
			{
				int stop;
				if (this.tabStops.Count == 0)
				{
					stop = 8;
				}
				else
				{
					stop = this.tabStops[this.tabStops.Count - 1] + 8;
				}
				while (stop < newColumns)
				{
					this.tabStops.Add(stop);
					stop += 8;
				}
			}
			else if (newColumns < this.columns && this.tabStops.Count > 0)
			{
				int first = this.tabStops.BinarySearch(newColumns);
				if (first < 0)
				{
					first = ~first;
				}
				if (first == 0)
				{
					this.tabStops.Clear();
					return;
				}
				for (int i = this.tabStops.Count - 1; i >= first; i--)
				{
					this.tabStops.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Returns the first stop strictly to the right of the cursor, or columns when there is
		/// none. Example with stops [8,16]: cursor 5 gives ~0 - 1 = -1, so 8; cursor 8 is found at
		/// index 0, so 16; cursor 20 gives index 1, and no later stop exists, so columns. Binary
		/// search needs the list sorted, which ZG and AdjustTabStops keep.
		/// </summary>
		private int NextTabStop()
		{
			if (this.cursor.X >= this.columns)
			{
				return this.columns;
			}
			if (this.tabStops.Count == 0)
			{
				return this.columns;
			}
			int index = this.tabStops.BinarySearch(this.cursor.X);
			if (index < 0)
			{
				index = ~index - 1;
			}
			if (index + 1 < this.tabStops.Count)
			{
				return this.tabStops[index + 1];
			}
			return this.columns;
		}

		/// <summary>
		/// Null is rejected. Assigning the same palette instance does nothing; any other palette
		/// rebuilds the brush cache.
		/// </summary>
		public TerminalPalette JL
		{
			get
			{
				return this.palette;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				lock (this.syncRoot)
				{
					if (object.ReferenceEquals(this.palette, value))
					{
						return;
					}
					this.palette = value;
					this.ResetColors();
				}
			}
		}

		/// <summary>
		/// Records palette.R and options.SchemeVersion so that MM can detect a later change and
		/// call this again. All cached brushes are released, brush 0 is recreated at once because
		/// MM starts from it, and the cached erase colour is dropped.
		/// </summary>
		private void ResetColors()
		{
			this.paletteVersion = this.palette.R;
			this.DisposeBrushes();
			this.brushes[0] = new GdiSolidBrush(this.palette.GetColor(0));
			if (this.options != null)
			{
				this.schemeVersion = this.options.SchemeVersion;
			}
			this.cachedBackColor = null;
		}

		int IScreenOperations.CG
		{
			get
			{
				return this.foreColor;
			}
			set
			{
				this.foreColor = value;
			}
		}

		/// <summary>
		/// Setting a new background invalidates the cached erase colour that LL and FillBackground
		/// use.
		/// </summary>
		int IScreenOperations.DG
		{
			get
			{
				return this.backColor;
			}
			set
			{
				lock (this.syncRoot)
				{
					if (this.backColor == value)
					{
						return;
					}
					this.backColor = value;
					this.cachedBackColor = null;
				}
			}
		}

		/// <summary>
		/// Background colour used for erasing. With no options or the Color scheme it is the
		/// palette colour of backColor. Otherwise options.HB maps the current attributes and may
		/// change the background index. The result is cached until the background or palette
		/// changes.
		/// </summary>
		internal Color LL
		{
			get
			{
				if (this.cachedBackColor == null)
				{
					if (this.options == null || this.options.ColorScheme == ColorScheme.Color)
					{
						this.cachedBackColor = new Color?(this.palette.GetColor(this.backColor));
					}
					else
					{
						int fore = this.foreColor;
						int back = this.backColor;
						FontStyle fontStyle;
						this.options.HB(this.palette, this.italic, this.underline, this.intensity == TextIntensity.Bold, this.blinkMode != TextBlink.A, ref fore, ref back, out fontStyle);
						this.cachedBackColor = new Color?(this.palette.GetColor(back));
					}
				}
				return this.cachedBackColor.Value;
			}
		}

		ConsoleUnderline IScreenOperations.EG
		{
			get
			{
				return this.underline;
			}
			set
			{
				this.underline = value;
			}
		}

		TextIntensity IScreenOperations.FG
		{
			get
			{
				return this.intensity;
			}
			set
			{
				this.intensity = value;
			}
		}

		TextBlink IScreenOperations.GG
		{
			get
			{
				return this.blinkMode;
			}
			set
			{
				this.blinkMode = value;
			}
		}

		bool IScreenOperations.HG
		{
			get
			{
				return this.italic;
			}
			set
			{
				this.italic = value;
			}
		}

		/// <summary>
		/// True whenever mouse tracking is in any mode other than MouseTrackingMode.A.
		/// </summary>
		public bool ML
		{
			get
			{
				return this.currentMode != MouseTrackingMode.A;
			}
		}

		public MouseTrackingMode JG
		{
			get
			{
				return this.currentMode;
			}
		}

		MouseTrackingMode IScreenOperations.JG
		{
			get { return this.currentMode; }
			set { this.currentMode = value; }
		}

		int IScreenOperations.PG
		{
			get { return this.scrollTop; }
		}

		/// <summary>
		/// scrollBottom is exclusive, so this returns the last row inside the scroll region.
		/// </summary>
		int IScreenOperations.QG
		{
			get { return this.scrollBottom - 1; }
		}

		/// <summary>
		/// Sets the scroll region from inclusive row numbers. Example with 24 rows: RG(2,10) gives
		/// scrollTop 2 and scrollBottom 11. A negative top means row 0, and bottom -1 means the
		/// last row. It throws when bottom is at or past the row count, or when bottom is not above
		/// top unless bottom is -1.
		/// </summary>
		void IScreenOperations.RG(int top, int bottom)
		{
			lock (this.syncRoot)
			{
				if (bottom <= top)
				{
					if (bottom != -1)
					{
						throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Invalid scroll area.");
					}
				}
				if (bottom >= this.rows)
				{
					throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Invalid scroll area.");
				}
				if (top < 0)
				{
					this.scrollTop = 0;
				}
				else
				{
					this.scrollTop = top;
				}
				if (bottom < 0)
				{
					this.scrollBottom = this.rows;
				}
				else
				{
					this.scrollBottom = bottom + 1;
				}
			}
		}

		/// <summary>
		/// Number of history lines currently scrolled into view above the live screen.
		/// </summary>
		public int NL
		{
			get { return this.scrollOffset; }
		}

		/// <summary>
		/// Capped at historySize because in mode B the history also holds the stashed screen rows
		/// beyond that size.
		/// </summary>
		public int NI
		{
			get
			{
				lock (this.syncRoot)
				{
					return Math.Min(this.history.Count, this.historySize);
				}
			}
		}

		/// <summary>
		/// The setter first snaps the view back to the live screen, then trims the oldest entries
		/// beyond the new size. In mode B the limit grows by the row count so the stashed screen
		/// block survives. Example: size 100 with 24 rows in mode B and 150 entries leaves 124.
		/// </summary>
		public int OI
		{
			get
			{
				return this.historySize;
			}
			set
			{
				bool changed = false;
				lock (this.syncRoot)
				{
					changed = this.ScrollView(0);
					if (this.historySize != value)
					{
						this.historySize = value;
						int limit = this.historySize;
						if (this.bufferMode == ScreenBufferMode.B)
						{
							limit += this.rows;
						}
						if (this.history.Count > limit)
						{
							this.ClearSelection();
							this.history.RemoveRange(limit, this.history.Count - limit);
							changed = true;
						}
					}
				}
				if (changed)
				{
					this.owner.BH();
				}
			}
		}

		/// <summary>
		/// Turns a selection span in buffer lines (negative lines are history) into one-row
		/// rectangles in view coordinates by adding scrollOffset. Example in standard mode, start
		/// (5,2), end (3,4), 80 columns, offset 0: columns 5..79 of row 2, all of row 3, and 0..3
		/// of row 4. In block mode each row spans start.X..end.X. A reversed span adds nothing.
		/// </summary>
		private void AddSelectionRectangles(Point start, Point end, List<Rectangle> rectangles)
		{
			if (start.Y > end.Y || (start.Y == end.Y && start.X > end.X))
			{
				return;
			}
			for (int line = start.Y; line <= end.Y; line++)
			{
				int left;
				if (line == start.Y || this.selectionMode == TextSelectionMode.Block)
				{
					left = start.X;
				}
				else
				{
					left = 0;
				}
				int right;
				if (line == end.Y || this.selectionMode == TextSelectionMode.Block)
				{
					right = end.X + 1;
				}
				else
				{
					right = this.columns;
				}
				rectangles.Add(new Rectangle(left, line + this.scrollOffset, right - left, 1));
			}
		}

		/// <summary>
		/// Adds the rows of area that lie outside overlap, so a changed block selection repaints
		/// only cells whose state changed. The four bands are above, below, left of and right of
		/// the overlap. The top band starts at -historySize so history lines are covered. With no
		/// overlap the whole area is added. Location plus Size turns the rectangle back into an
		/// inclusive end point.
		/// </summary>
		private void AddBlockDifference(Rectangle area, Rectangle overlap, List<Rectangle> rectangles)
		{
			if (overlap.Width == 0 || overlap.Height == 0)
			{
				this.AddSelectionRectangles(area.Location, PointTools.A(area.Location, area.Size), rectangles);
				return;
			}
			this.clipRects[0] = new Rectangle(0, -this.historySize, this.columns, overlap.Top + this.historySize);
			this.clipRects[1] = new Rectangle(0, overlap.Bottom, this.columns, this.rows - overlap.Bottom);
			this.clipRects[2] = new Rectangle(0, overlap.Top, overlap.Left, overlap.Height);
			this.clipRects[3] = new Rectangle(overlap.Right, overlap.Top, this.columns - overlap.Right, overlap.Height + this.historySize);
			for (int i = 0; i < 4; i++)
			{
				Rectangle part = Rectangle.Intersect(this.clipRects[i], area);
				if (part.Width != 0)
				{
					if (part.Height != 0)
					{
						this.AddSelectionRectangles(part.Location, PointTools.A(part.Location, part.Size), rectangles);
					}
				}
			}
		}

		/// <summary>
		/// Renumbers the selection when the screen scrolls up by lines. Points are clamped at the
		/// oldest history line. Outside mode A, history is not fed, so points that were on screen
		/// stop at row 0. In standard mode a clamped point also moves to column 0. If the span
		/// collapses, the selection is dropped without a repaint.
		/// </summary>
		private void ShiftSelection(int lines)
		{
			if ((int)this.selectionMode < 0)
			{
				return;
			}
			int minStart = -this.history.Count;
			int minEnd = minStart;
			if (this.bufferMode != ScreenBufferMode.A)
			{
				if (this.selectionStart.Y >= 0)
				{
					minStart = 0;
				}
				if (this.selectionEnd.Y >= 0)
				{
					minEnd = 0;
				}
			}
			this.selectionStart.Y = this.selectionStart.Y - lines;
			this.selectionEnd.Y = this.selectionEnd.Y - lines;
			if (this.selectionStart.Y < minStart)
			{
				this.selectionStart.Y = minStart;
				if (this.selectionMode == TextSelectionMode.Standard)
				{
					this.selectionStart.X = 0;
				}
			}
			if (this.selectionEnd.Y < minEnd)
			{
				this.selectionEnd.Y = minEnd;
				if (this.selectionMode == TextSelectionMode.Standard)
				{
					this.selectionEnd.X = 0;
				}
			}
			if (this.selectionStart.Y > this.selectionEnd.Y || (this.selectionStart.Y == this.selectionEnd.Y && this.selectionStart.X >= this.selectionEnd.X))
			{
				this.selectionMode = NoSelection;
			}
		}

		/// <summary>
		/// The mode is reset before repainting so MM draws the old span as unselected.
		/// </summary>
		private void ClearSelection()
		{
			if ((int)this.selectionMode < 0)
			{
				return;
			}
			this.selectionMode = NoSelection;
			List<Rectangle> dirty = new List<Rectangle>();
			this.AddSelectionRectangles(this.selectionStart, this.selectionEnd, dirty);
			this.MM(dirty);
		}

		public TextSelectionMode SL
		{
			get
			{
				return this.selectionMode;
			}
		}

		/// <summary>
		/// Returns null when nothing is selected or nothing was collected. Screen rows are trimmed
		/// of trailing spaces here; history rows are already trimmed. A newline separates lines
		/// unless the last copied cell of a line is flagged IgnoreEndOfLine (a wrapped row); block
		/// mode always breaks lines.
		/// </summary>
		public string TL()
		{
			lock (this.syncRoot)
			{
				if ((int)this.selectionMode < 0)
				{
					return null;
				}
				StringBuilder text = new StringBuilder();
				int line = this.selectionStart.Y;
				bool ignoreEndOfLine = false;
				while (line <= this.selectionEnd.Y && line < this.rows)
				{
					int from;
					if (line == this.selectionStart.Y || this.selectionMode == TextSelectionMode.Block)
					{
						from = this.selectionStart.X;
					}
					else
					{
						from = 0;
					}
					int to;
					if (line == this.selectionEnd.Y || this.selectionMode == TextSelectionMode.Block)
					{
						to = this.selectionEnd.X;
					}
					else
					{
						to = this.columns - 1;
					}
					// Buffer line -1 is history[0], the newest history row, and -2 is history[1].
					if (line < 0)
					{
						int historyIndex = -line - 1;
						if (historyIndex < this.history.Count)
						{
							TerminalCell[] historyLine = (TerminalCell[])this.history[historyIndex];
							for (int column = from; column < historyLine.Length && column <= to; column++)
							{
								TerminalCell cell = historyLine[column];
								text.Append(cell.Character);
								ignoreEndOfLine = cell.IgnoreEndOfLine;
							}
						}
					}
					else
					{
						int offset = line * this.columns;
						int last = this.columns - 1;
						// Finds the last non-space cell so trailing blanks are not copied.
						while (last >= 0 && this.cells[offset + last].Character == ' ')
						{
							last--;
						}
						for (int column = from; column <= last && column <= to; column++)
						{
							TerminalCell cell = this.cells[offset + column];
							text.Append(cell.Character);
							ignoreEndOfLine = cell.IgnoreEndOfLine;
						}
					}
					line++;
					if (line <= this.selectionEnd.Y && (this.selectionMode == TextSelectionMode.Block || !ignoreEndOfLine))
					{
						text.Append('\n');
					}
				}
				if (text.Length == 0)
				{
					return null;
				}
				// Runs of trailing newlines are collapsed to one. Example: "ab\n\n\n" becomes
				// "ab\n" and then "ab\r\n" after the final Replace.
				bool endsWithNewLine = text[text.Length - 1] == '\n';
				while (text.Length > 0 && text[text.Length - 1] == '\n')
				{
					text.Length--;
				}
				if (endsWithNewLine)
				{
					text.Append('\n');
				}
				return text.ToString().Replace("\n", "\r\n");
			}
		}

		/// <summary>
		/// Classifies a cell for word selection: 0 for positions past the row, spaces, control
		/// characters and DEL; 2 for letters, digits, anything at or above U+0080 and the
		/// characters - . / _; 1 for other punctuation. VL extends a word while the class stays the
		/// same.
		/// </summary>
		private static int GetCharClass(TerminalCell[] line, int index)
		{
			if (index >= line.Length)
			{
				return 0;
			}
			char character = line[index].Character;
			if (character <= ' ' || character == '\u007f')
			{
				return 0;
			}
			if (character >= '\u0080')
			{
				return 2;
			}
			if (char.IsLetterOrDigit(character))
			{
				return 2;
			}
			switch (character)
			{
			case '-':
			case '.':
			case '/':
			case '_':
				return 2;
			}
			return 1;
		}

		/// <summary>
		/// Extends position to the edge of the word (SelectionUnit.C: line) containing it. Wrapped rows,
		/// flagged IgnoreEndOfLine on their last cell, are followed across into neighbouring
		/// history or screen rows while the class stays the same.
		/// </summary>
		public Point VL(Point position, SelectionUnit unit, bool backward)
		{
			lock (this.syncRoot)
			{
				switch (unit)
				{
				case SelectionUnit.A:
					return position;
				case SelectionUnit.C:
					return new Point(backward ? 0 : (this.columns - 1), position.Y);
				default:
				{
					// A position outside the screen, the history or the column range is returned
					// unchanged.
					if (position.Y < -this.history.Count || position.Y >= this.rows || position.X < 0 || position.X >= this.columns)
					{
						return position;
					}
					TerminalCell[] line;
					int offset;
					// A history row is its own array with offset 0. A screen row is a slice of the
					// flat cells array starting at Y * columns.
					if (position.Y < 0)
					{
						line = (TerminalCell[])this.history[-position.Y - 1];
						offset = 0;
					}
					else
					{
						line = this.cells;
						offset = position.Y * this.columns;
					}
					int charClass = TerminalScreenBuffer.GetCharClass(line, offset + position.X);
					Point result = position;
					if (backward)
					{
						for (int x = position.X; x >= 0; x--)
						{
							if (TerminalScreenBuffer.GetCharClass(line, offset + x) != charClass)
							{
								break;
							}
							result.X = x;
							if (x != 0)
							{
								continue;
							}
							// At column 0 of line result.Y, the line above is history[-result.Y]
							// (history[0] above screen row 0). The walk continues there only if
							// that row is full width, its last cell is flagged as wrapped and it
							// has the same class. The loop decrement then moves past the last
							// cell, which was already checked here.
							if (result.Y <= 0 && -result.Y < this.history.Count)
							{
								line = (TerminalCell[])this.history[-result.Y];
								int last = line.Length - 1;
								if (line.Length < this.columns || !line[last].IgnoreEndOfLine || TerminalScreenBuffer.GetCharClass(line, last) != charClass)
								{
									break;
								}
								x = this.columns - 1;
								result.Y = result.Y - 1;
								result.X = x;
							}
							else if (result.Y > 0 && line[offset - 1].IgnoreEndOfLine && TerminalScreenBuffer.GetCharClass(line, offset - 1) == charClass)
							{
								x = this.columns - 1;
								offset -= this.columns;
								result.Y = result.Y - 1;
								result.X = x;
							}
						}
					}
					else
					{
						for (int x = position.X; x < this.columns; x++)
						{
							if (TerminalScreenBuffer.GetCharClass(line, offset + x) != charClass)
							{
								break;
							}
							result.X = x;
							if (x != this.columns - 1)
							{
								continue;
							}
							// At the last column of a history line, the next newer line is
							// history[-Y-2], or screen row 0 when Y is -1. It is followed only
							// when this row is full width and flagged as wrapped. The loop
							// increment then skips cell 0, which was checked here.
							if (result.Y < 0)
							{
								if (line.Length < this.columns || !line[line.Length - 1].IgnoreEndOfLine)
								{
									break;
								}
								line = (result.Y == -1) ? this.cells : (TerminalCell[])this.history[-result.Y - 2];
								if (TerminalScreenBuffer.GetCharClass(line, 0) != charClass)
								{
									break;
								}
								x = 0;
								result.Y = result.Y + 1;
								result.X = x;
							}
							else if (result.Y < this.rows - 1 && line[offset + x].IgnoreEndOfLine && TerminalScreenBuffer.GetCharClass(line, offset + x + 1) == charClass)
							{
								offset += this.columns;
								x = 0;
								result.Y = result.Y + 1;
								result.X = x;
							}
						}
					}
					return result;
				}
				}
			}
		}

		/// <summary>
		/// Orders the endpoints, clamps X to 0..columns and Y to -NI..rows, and expands them with
		/// VL for word or line units. A standard selection with the A unit and equal endpoints
		/// becomes no selection. It then collects only the rectangles whose highlight changes and
		/// repaints them.
		/// </summary>
		public void WL(Point start, Point end, TextSelectionMode mode, SelectionUnit unit)
		{
			lock (this.syncRoot)
			{
				bool swap = false;
				// Block mode swaps only on X here; the min and max below put the Y values in
				// order.
				if (mode == TextSelectionMode.Block)
				{
					if (start.X > end.X)
					{
						swap = true;
					}
				}
				else if (start.Y > end.Y || (start.Y == end.Y && start.X > end.X))
				{
					swap = true;
				}
				if (swap)
				{
					Point temp = start;
					start = end;
					end = temp;
				}
				start = new Point(Math.Max(Math.Min(start.X, this.columns), 0), Math.Max(Math.Min(start.Y, this.rows), -this.NI));
				end = new Point(Math.Max(Math.Min(end.X, this.columns), 0), Math.Max(Math.Min(end.Y, this.rows), -this.NI));
				if (unit != SelectionUnit.A)
				{
					start = this.VL(start, unit, true);
					end = this.VL(end, unit, false);
				}
				else if (mode == TextSelectionMode.Standard && start == end)
				{
					mode = NoSelection;
				}
				if (mode == TextSelectionMode.Block)
				{
					Point topLeft = new Point(Math.Min(end.X, start.X), Math.Min(end.Y, start.Y));
					Point bottomRight = new Point(Math.Max(end.X, start.X), Math.Max(end.Y, start.Y));
					start = topLeft;
					end = bottomRight;
				}
				if (start != this.selectionStart || end != this.selectionEnd || mode != this.selectionMode)
				{
					List<Rectangle> dirty = new List<Rectangle>();
					if (this.selectionMode != mode)
					{
						if (mode != NoSelection)
						{
							this.AddSelectionRectangles(start, end, dirty);
						}
						if (this.selectionMode != NoSelection)
						{
							this.AddSelectionRectangles(this.selectionStart, this.selectionEnd, dirty);
						}
					}
					else if (this.selectionMode == TextSelectionMode.Standard)
					{
						// When the old and new standard spans do not overlap, both are repainted
						// in full. Otherwise only the pieces at each end that grew or shrank are
						// repainted. Example: old (0,2)-(10,2), new (0,2)-(15,2) repaints columns
						// 10..15 of row 2.
						if (start.Y > this.selectionEnd.Y || (start.Y == this.selectionEnd.Y && start.X >= this.selectionEnd.X) || end.Y < this.selectionStart.Y || (end.Y == this.selectionStart.Y && end.X <= this.selectionStart.X))
						{
							this.AddSelectionRectangles(this.selectionStart, this.selectionEnd, dirty);
							this.AddSelectionRectangles(start, end, dirty);
						}
						else
						{
							if (start.Y < this.selectionStart.Y || (start.Y == this.selectionStart.Y && start.X < this.selectionStart.X))
							{
								this.AddSelectionRectangles(start, this.selectionStart, dirty);
							}
							if (end.Y > this.selectionEnd.Y || (end.Y == this.selectionEnd.Y && end.X > this.selectionEnd.X))
							{
								this.AddSelectionRectangles(this.selectionEnd, end, dirty);
							}
							if (end.Y < this.selectionEnd.Y || (end.Y == this.selectionEnd.Y && end.X < this.selectionEnd.X))
							{
								this.AddSelectionRectangles(end, this.selectionEnd, dirty);
							}
							if (start.Y > this.selectionStart.Y || (start.Y == this.selectionStart.Y && start.X > this.selectionStart.X))
							{
								this.AddSelectionRectangles(this.selectionStart, start, dirty);
							}
						}
					}
					else if (this.selectionMode == TextSelectionMode.Block)
					{
						// Rectangles are built as end minus start; AddBlockDifference adds the
						// size back to recover the inclusive end point.
						Rectangle oldArea = new Rectangle(this.selectionStart.X, this.selectionStart.Y, this.selectionEnd.X - this.selectionStart.X, this.selectionEnd.Y - this.selectionStart.Y);
						Rectangle newArea = new Rectangle(start.X, start.Y, end.X - start.X, end.Y - start.Y);
						Rectangle overlap = Rectangle.Intersect(oldArea, newArea);
						this.AddBlockDifference(oldArea, overlap, dirty);
						this.AddBlockDifference(newArea, overlap, dirty);
					}
					this.selectionMode = mode;
					this.selectionStart = start;
					this.selectionEnd = end;
					this.MM(dirty);
				}
			}
		}

		/// <summary>
		/// Scrolls the view back by offset history lines (0 is the live screen) and calls BH
		/// outside the lock if the offset moved.
		/// </summary>
		public void XL(int offset)
		{
			bool changed = false;
			lock (this.syncRoot)
			{
				changed = this.ScrollView(offset);
			}
			if (changed)
			{
				this.owner.BH();
			}
		}

		/// <summary>
		/// Clamps the offset to 0..history.Count and returns whether it changed. A positive delta
		/// moves toward the live screen. Example with 24 rows and offset 10 going to 7: delta is 3,
		/// the pixels of rows 3..23 move to row 0, and the bottom 3 rows are repainted. A move of a
		/// screen height or more repaints everything.
		/// </summary>
		private bool ScrollView(int offset)
		{
			lock (this.syncRoot)
			{
				offset = Math.Min(Math.Max(offset, 0), this.history.Count);
				if (this.scrollOffset == offset)
				{
					return false;
				}
				int delta = this.scrollOffset - offset;
				this.scrollOffset = offset;
				if (Math.Abs(delta) >= this.rows)
				{
					this.MM(0, 0, this.columns, this.rows);
				}
				else if (delta > 0)
				{
					this.CopyPixels(0, delta, this.columns, this.rows - delta, 0, 0);
					this.MM(0, this.rows - delta, this.columns, delta);
				}
				else
				{
					this.CopyPixels(0, 0, this.columns, this.rows + delta, 0, -delta);
					this.MM(0, 0, this.columns, -delta);
				}
				return true;
			}
		}

		/// <summary>
		/// Converts cell units to pixels and asks the graphics to copy. Each rectangle that
		/// QueryRegion returns is rounded outward to whole cells and repainted. Example with
		/// 8-pixel-wide cells: pixels 10..29 give left cell 1 and (29 / 8) + 1 - 1 = 3 cells, so
		/// cells 1..3.
		/// </summary>
		private void CopyPixels(int x, int y, int width, int height, int targetX, int targetY)
		{
			if (this.isDummy)
			{
				return;
			}
			if (this.disposed)
			{
				return;
			}
			x *= this.cellWidth;
			y *= this.cellHeight;
			width *= this.cellWidth;
			height *= this.cellHeight;
			targetX *= this.cellWidth;
			targetY *= this.cellHeight;
			foreach (Rectangle rectangle in this.graphics.QueryRegion(x, y, width, height, targetX, targetY))
			{
				int left = rectangle.Left / this.cellWidth;
				int top = rectangle.Top / this.cellHeight;
				int cellsWide = (rectangle.Right - 1) / this.cellWidth + 1 - left;
				int cellsHigh = (rectangle.Bottom - 1) / this.cellHeight + 1 - top;
				this.MM(this.graphics, this.font, left, top, cellsWide, cellsHigh);
			}
		}

		/// <summary>
		/// Paints cells with LL. One brush is kept and replaced only when the erase colour changes.
		/// </summary>
		private void FillBackground(int x, int y, int width, int height)
		{
			if (this.isDummy)
			{
				return;
			}
			if (this.disposed)
			{
				return;
			}
			Color color = this.LL;
			if (this.backgroundBrush == null)
			{
				this.backgroundBrush = new GdiSolidBrush(color);
			}
			else if (this.backgroundBrush.Color != color)
			{
				this.backgroundBrush.Dispose();
				this.backgroundBrush = new GdiSolidBrush(color);
			}
			x *= this.cellWidth;
			y *= this.cellHeight;
			width *= this.cellWidth;
			height *= this.cellHeight;
			this.graphics.Fill(this.backgroundBrush, x, y, width, height);
		}

		/// <summary>
		/// Copies through a temporary buffer, so overlapping source and target rectangles move
		/// correctly. Only the screen grid is touched.
		/// </summary>
		private void MoveCells(int x, int y, int width, int height, int targetX, int targetY)
		{
			TerminalCell[] buffer = new TerminalCell[width * height];
			for (int i = 0; i < height; i++)
			{
				Array.Copy(this.cells, (i + y) * this.columns + x, buffer, i * width, width);
			}
			for (int j = 0; j < height; j++)
			{
				Array.Copy(buffer, j * width, this.cells, (j + targetY) * this.columns + targetX, width);
			}
		}

		/// <summary>
		/// Unlike CreateBlankRow, blanks here take the current fore and back colours, so erased
		/// areas keep the active background.
		/// </summary>
		private void FillCells(int x, int y, int width, int height)
		{
			TerminalCell blank = default(TerminalCell);
			blank.Character = ' ';
			blank.BackColor = this.backColor;
			blank.ForeColor = this.foreColor;
			blank.Italic = false;
			blank.Underline = ConsoleUnderline.None;
			blank.Bold = false;
			blank.Blink = false;
			int index = y * this.columns + x;
			for (int i = 0; i < height; i++)
			{
				for (int j = 0; j < width; j++)
				{
					this.cells[index + j] = blank;
				}
				index += this.columns;
			}
		}

		/// <summary>
		/// Rejects negative origins, empty sizes and rectangles that extend past the grid; callers
		/// return silently on false.
		/// </summary>
		private bool IsValidArea(int x, int y, int width, int height)
		{
			if (x < 0 || y < 0 || width <= 0 || height <= 0)
			{
				return false;
			}
			int right = x + width;
			if (right > this.columns)
			{
				return false;
			}
			int bottom = y + height;
			return bottom <= this.rows;
		}

		/// <summary>
		/// Mirrors the erase to the IScreen in the current colours first, then clears the grid and
		/// the surface.
		/// </summary>
		void IScreenOperations.UG(int x, int y, int width, int height)
		{
			if (this.screen != null)
			{
				this.screen.SetColor(this.foreColor, this.backColor);
				this.screen.Clear(x, y, width, height);
			}
			this.ClearArea(x, y, width, height);
		}

		private void ClearArea(int x, int y, int width, int height)
		{
			lock (this.syncRoot)
			{
				if (!this.IsValidArea(x, y, width, height))
				{
					return;
				}
				this.ClearSelection();
				this.FillCells(x, y, width, height);
				// Cell rows map to view rows by adding scrollOffset; rows pushed below the view
				// are clipped by the surface.
				this.FillBackground(x, y + this.scrollOffset, width, height);
				this.IM();
			}
		}

		/// <summary>
		/// Clears the parts of area (the move source) not covered by overlap (the move target) by
		/// cutting the screen into four bands around the overlap. When cleared is not null, each
		/// piece is recorded so the IScreen mirror can clear the same rectangles.
		/// </summary>
		private void ClearAreaExcept(Rectangle area, Rectangle overlap, List<Rectangle> cleared)
		{
			if (overlap.Width == 0 || overlap.Height == 0)
			{
				this.ClearArea(area.X, area.Y, area.Width, area.Height);
				return;
			}
			this.clipRects[0] = new Rectangle(0, 0, this.columns, overlap.Top);
			this.clipRects[1] = new Rectangle(0, overlap.Bottom, this.columns, this.rows - overlap.Bottom);
			this.clipRects[2] = new Rectangle(0, overlap.Top, overlap.Left, overlap.Height);
			this.clipRects[3] = new Rectangle(overlap.Right, overlap.Top, this.columns - overlap.Right, overlap.Height);
			for (int i = 0; i < 4; i++)
			{
				Rectangle part = Rectangle.Intersect(this.clipRects[i], area);
				if (part.Width != 0)
				{
					if (part.Height != 0)
					{
						if (cleared != null)
						{
							cleared.Add(part);
						}
						this.ClearArea(part.X, part.Y, part.Width, part.Height);
					}
				}
			}
		}

		/// <summary>
		/// Moves a rectangle of cells. Both source and target must lie inside the grid, or nothing
		/// happens. The grid is updated first and then the pixels are copied at view position. The
		/// vacated part of the source is cleared, and the cursor is redrawn. The IScreen copy and
		/// clears happen after the lock is released.
		/// </summary>
		void IScreenOperations.VG(int sourceX, int sourceY, int width, int height, int targetX, int targetY)
		{
			List<Rectangle> cleared = null;
			if (this.screen != null)
			{
				cleared = new List<Rectangle>();
			}
			lock (this.syncRoot)
			{
				if (!this.IsValidArea(sourceX, sourceY, width, height))
				{
					return;
				}
				if (!this.IsValidArea(targetX, targetY, width, height))
				{
					return;
				}
				this.ClearSelection();
				Rectangle source = new Rectangle(sourceX, sourceY, width, height);
				Rectangle target = new Rectangle(targetX, targetY, width, height);
				Rectangle overlap = Rectangle.Intersect(source, target);
				this.HideCursorCell();
				this.MoveCells(sourceX, sourceY, width, height, targetX, targetY);
				if (this.scrollOffset > 0)
				{
					// Rows still visible below the history lines. Example: 24 rows, offset 4,
					// source rows 10..21 and target rows 9..20: visibleRows 20 and hiddenRows
					// min(22 - 20, 12) = 2, so 10 rows of pixels are copied and the last 2 target
					// rows are repainted. If no screen rows are visible, nothing is drawn.
					int visibleRows = this.rows - this.scrollOffset;
					if (visibleRows > 0)
					{
						int hiddenRows = Math.Min(Math.Max(0, Math.Max(source.Bottom, target.Bottom) - visibleRows), height);
						if (hiddenRows < height)
						{
							this.CopyPixels(sourceX, sourceY + this.scrollOffset, width, height - hiddenRows, targetX, targetY + this.scrollOffset);
						}
						if (hiddenRows > 0)
						{
							this.MM(targetX, targetY + this.scrollOffset + height - hiddenRows, width, hiddenRows);
						}
					}
				}
				else
				{
					this.CopyPixels(sourceX, sourceY + this.scrollOffset, width, height, targetX, targetY + this.scrollOffset);
				}
				this.ClearAreaExcept(source, overlap, cleared);
				this.IM();
			}
			if (this.screen != null)
			{
				this.screen.SetColor(this.foreColor, this.backColor);
				this.screen.Copy(sourceX, sourceY, targetX, targetY, width, height);
				foreach (Rectangle rectangle in cleared)
				{
					this.screen.Clear(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
				}
			}
		}

		/// <summary>
		/// A fills the test pattern, B removes the stop at the cursor column, C removes every stop,
		/// and D adds a stop at the cursor column at its sorted place, skipping duplicates. Any
		/// other value throws.
		/// </summary>
		void IScreenOperations.ZG(LWB feature)
		{
			lock (this.syncRoot)
			{
				switch (feature)
				{
				case LWB.A:
					this.FillTestPattern(feature);
					break;
				case LWB.B:
					if (this.tabStops.Count > 0)
					{
						int index = this.tabStops.BinarySearch(this.cursor.X);
						if (index >= 0)
						{
							this.tabStops.RemoveAt(index);
						}
					}
					break;
				case LWB.C:
					this.tabStops.Clear();
					break;
				case LWB.D:
					if (this.tabStops.Count == 0)
					{
						this.tabStops.Add(this.cursor.X);
					}
					else
					{
						int index = this.tabStops.BinarySearch(this.cursor.X);
						if (index < 0)
						{
							this.tabStops.Insert(~index, this.cursor.X);
						}
					}
					break;
				default:
					throw ExceptionTools.CreateArgumentOutOfRangeException("feature", feature, "Argument is out of range of valid values.");
				}
			}
		}

		/// <summary>
		/// Fills every cell with 'E' in colour 7 on the default background, then repaints and
		/// mirrors the whole screen.
		/// </summary>
		private void FillTestPattern(LWB feature)
		{
			lock (this.syncRoot)
			{
				this.ClearSelection();
				if (feature != LWB.A)
				{
					throw ExceptionTools.CreateArgumentOutOfRangeException("feature", feature, "Argument is out of range of valid values.");
				}
				TerminalCell cell = default(TerminalCell);
				cell.Character = 'E';
				cell.ForeColor = 7;
				for (int i = 0; i < this.cells.Length; i++)
				{
					this.cells[i] = cell;
				}
				this.MM(0, 0, this.columns, this.rows);
				this.WriteToScreen(0, 0, this.columns, this.rows);
			}
		}

		/// <summary>
		/// Copies a screen row up to its last cell that is not a plain space on background 0.
		/// Example: "ab" followed by blanks gives a two-cell array, and a fully blank row gives an
		/// empty array.
		/// </summary>
		private TerminalCell[] GetTrimmedRow(int row)
		{
			int offset = row * this.columns;
			for (int i = this.columns - 1; i >= 0; i--)
			{
				if (this.cells[offset + i].Character != ' ' || this.cells[offset + i].BackColor != 0)
				{
					TerminalCell[] line = new TerminalCell[i + 1];
					Array.Copy(this.cells, offset, line, 0, i + 1);
					return line;
				}
			}
			return new TerminalCell[0];
		}

		/// <summary>
		/// Index 0 is the newest history row; out-of-range indexes return null.
		/// </summary>
		TerminalCell[] IScreenModel.SI(int index)
		{
			if (index < 0 || index >= this.history.Count)
			{
				return null;
			}
			return (TerminalCell[])this.history[index];
		}

		/// <summary>
		/// Appends every character from column to the end of the row, then pads with spaces when
		/// length exceeds that count. Example: 80 columns, column 75, length 10 gives 5 cells and 5
		/// spaces. A smaller length does not shorten the output.
		/// </summary>
		void IScreenModel.TI(int row, int column, int length, StringBuilder builder)
		{
			lock (this.syncRoot)
			{
				int offset = row * this.columns + column;
				int available = this.columns - column;
				for (int i = 0; i < available; i++)
				{
					builder.Append(this.cells[offset + i].Character);
				}
				if (length > available)
				{
					builder.Append("".PadRight(length - available, ' '));
				}
			}
		}

		/// <summary>
		/// With a partial scroll region it moves the region's rows up one through VG, which clears
		/// the region's bottom row, and returns false without touching history. For a full-screen
		/// scroll it shifts the grid, blanks the bottom row, mirrors the scroll, and then handles
		/// the view in one of three ways: locked, live, or scrolled back.
		/// </summary>
		private bool ScrollUp()
		{
			if (this.scrollTop != 0 || this.scrollBottom != this.rows)
			{
				this.self.VG(0, this.scrollTop + 1, this.columns, this.scrollBottom - this.scrollTop - 1, 0, this.scrollTop);
				return false;
			}
			bool historyChanged = false;
			// Only the primary buffer (ScreenBufferMode.A) feeds history. The top row is trimmed and stored
			// newest-first at index 0. The list is then cut back to historySize, so historySize 0
			// keeps none.
			if (this.bufferMode == ScreenBufferMode.A)
			{
				int count = this.history.Count;
				if (this.historySize > 0)
				{
					this.history.Insert(0, this.GetTrimmedRow(0));
				}
				// Example with historySize 256: 256 entries plus the new row make 257, so one
				// oldest row is cut.
				if (this.history.Count >= this.historySize)
				{
					this.history.RemoveRange(this.historySize, this.history.Count - this.historySize);
				}
				// Once history is full its count stays the same, so a scroll then reports no
				// change to the owner.
				if (count != this.history.Count)
				{
					historyChanged = true;
				}
			}
			this.MoveCells(0, 1, this.columns, this.rows - 1, 0, 0);
			this.FillCells(0, this.rows - 1, this.columns, 1);
			if (this.screen != null)
			{
				this.screen.SetColor(this.foreColor, this.backColor);
				this.screen.Scroll(1);
			}
			// A locked view shifts its offset with the content, so no pixels move and the owner is
			// not told.
			if (this.viewLocked)
			{
				this.scrollOffset++;
				this.ShiftSelection(1);
				historyChanged = false;
			}
			else if (this.scrollOffset == 0)
			{
				this.ShiftSelection(1);
				this.CopyPixels(0, 1, this.columns, this.rows - 1, 0, 0);
				this.FillBackground(0, this.rows - 1, this.columns, 1);
				this.IM();
			}
			else
			{
				if (this.bufferMode == ScreenBufferMode.A)
				{
					// In mode A a scrolled-back view follows its lines by raising the offset until
					// it reaches historySize. After that the displayed pixels are shifted instead.
					if (this.scrollOffset < this.historySize)
					{
						this.scrollOffset++;
						historyChanged = true;
					}
					else
					{
						this.CopyPixels(0, 1, this.columns, this.rows - 1, 0, 0);
					}
				}
				this.ShiftSelection(1);
			}
			return historyChanged;
		}

		/// <summary>
		/// Mode C first saves the screen rows to history, with the bottom row newest and trailing
		/// blank rows dropped; this path does not trim to historySize. Every mode then homes the
		/// cursor and clears the screen. Mode B also wipes history and returns to the live view. BH
		/// is raised outside the lock unless the view is locked.
		/// </summary>
		void IScreenOperations.WG(ScreenEraseMode mode)
		{
			bool historyChanged = false;
			lock (this.syncRoot)
			{
				int count = this.history.Count;
				if (mode == ScreenEraseMode.C)
				{
					List<TerminalCell[]> lines = new List<TerminalCell[]>();
					for (int row = 0; row < this.rows; row++)
					{
						lines.Insert(0, this.GetTrimmedRow(row));
					}
					int emptyLines = 0;
					while (emptyLines < lines.Count && lines[emptyLines].Length == 0)
					{
						emptyLines++;
					}
					lines.RemoveRange(0, emptyLines);
					this.history.InsertRange(0, lines);
				}
				this.self.SG(0, 0);
				this.self.UG(0, 0, this.columns, this.rows);
				if (mode == ScreenEraseMode.B)
				{
					this.ClearSelection();
					this.history.Clear();
					historyChanged = this.ScrollView(0);
				}
				historyChanged |= (count != this.history.Count);
			}
			if (historyChanged && !this.viewLocked)
			{
				this.owner.BH();
			}
		}

		/// <summary>
		/// Does nothing when the mode is already active, and ignores modes other than A and B.
		/// Entering B pushes every screen row into history, with the bottom row newest. Entering A
		/// removes that many rows from the front again, which keeps the block aligned. The grids
		/// are then swapped, optionally cleared, repainted in full and mirrored.
		/// </summary>
		void IScreenOperations.XG(ScreenBufferMode mode, bool clear)
		{
			bool historyChanged = false;
			lock (this.syncRoot)
			{
				if (this.bufferMode == mode)
				{
					return;
				}
				switch (mode)
				{
				case ScreenBufferMode.A:
				case ScreenBufferMode.B:
					this.ClearSelection();
					if (this.scrollOffset != 0)
					{
						this.scrollOffset = 0;
						historyChanged = true;
					}
					if (mode == ScreenBufferMode.B)
					{
						// The owner is told about the history change only when history.Count is
						// below historySize - 1, or when the view offset was reset.
						if (this.history.Count < this.historySize - 1)
						{
							historyChanged = true;
						}
						for (int row = 0; row < this.rows; row++)
						{
							this.history.Insert(0, this.GetTrimmedRow(row));
						}
					}
					else
					{
						this.history.RemoveRange(0, Math.Min(this.rows, this.history.Count));
						if (this.history.Count < this.historySize - 1)
						{
							historyChanged = true;
						}
					}
					TerminalCell[] swap = this.cells;
					this.cells = this.alternateCells;
					this.alternateCells = swap;
					this.bufferMode = mode;
					if (clear)
					{
						this.FillCells(0, 0, this.columns, this.rows);
					}
					this.MM(0, 0, this.columns, this.rows);
					if (this.screen != null)
					{
						if (clear)
						{
							this.screen.SetColor(this.foreColor, this.backColor);
							this.screen.Clear(0, 0, this.columns, this.rows);
						}
						else
						{
							this.WriteToScreen(0, 0, this.columns, this.rows);
						}
					}
					break;
				default:
					return;
				}
			}
			if (historyChanged)
			{
				this.owner.BH();
			}
		}

		/// <summary>
		/// Raw cursor column. It can equal columns after the last column is written with auto-wrap
		/// on, which means a wrap is pending.
		/// </summary>
		int IScreenOperations.MG
		{
			get
			{
				return this.cursor.X;
			}
		}

		/// <summary>
		/// The same column clamped to the last real cell, for callers that need a valid index.
		/// </summary>
		int IScreenOperations.NG
		{
			get
			{
				lock (this.syncRoot)
				{
					return Math.Min(this.cursor.X, this.columns - 1);
				}
			}
		}

		int IScreenOperations.OG
		{
			get
			{
				return this.cursor.Y;
			}
		}

		bool IScreenOperations.IG
		{
			get
			{
				return this.cursorEnabled;
			}
			// The cursor cell is repainted only when the value actually changes and the cursor is
			// not hidden.
			set
			{
				lock (this.syncRoot)
				{
					bool redraw = false;
					if (this.cursorEnabled != value)
					{
						redraw = !this.cursorHidden;
					}
					this.cursorEnabled = value;
					if (redraw)
					{
						this.MM(this.cursor.X, this.cursor.Y + this.scrollOffset, 1, 1);
					}
				}
			}
		}

		/// <summary>
		/// Sets cursorHidden only for the repaint, so MM draws the cell without the highlight, then
		/// restores the flag. The cursor stays logically shown. Nothing is drawn while a wrap is
		/// pending, because no cell exists at that column.
		/// </summary>
		private void HideCursorCell()
		{
			if (!this.cursorEnabled)
			{
				return;
			}
			if (this.cursorHidden)
			{
				return;
			}
			if (this.cursor.X >= this.columns)
			{
				return;
			}
			bool hidden = this.cursorHidden;
			this.cursorHidden = true;
			this.MM(this.cursor.X, this.cursor.Y + this.scrollOffset, 1, 1);
			this.cursorHidden = hidden;
		}

		/// <summary>
		/// Draws the cursor cell at its view row, which is the cursor row plus scrollOffset.
		/// </summary>
		public void IM()
		{
			if (!this.cursorEnabled)
			{
				return;
			}
			if (this.cursorHidden)
			{
				return;
			}
			this.MM(this.cursor.X, this.cursor.Y + this.scrollOffset, 1, 1);
		}

		public int LG
		{
			get
			{
				return this.rows;
			}
		}

		public int KG
		{
			get { return this.columns; }
		}

		/// <summary>
		/// Returns the live cell array, not a copy, so readers see later writes.
		/// </summary>
		TerminalCell[] IScreenModel.RI
		{
			get
			{
				return this.cells;
			}
		}

		/// <summary>
		/// Clamps the cursor into the grid and repaints the old and new cells when the cursor is
		/// shown.
		/// </summary>
		void IScreenOperations.SG(int x, int y)
		{
			lock (this.syncRoot)
			{
				int oldX = this.cursor.X;
				int oldY = this.cursor.Y;
				this.cursor.X = Math.Max(Math.Min(x, this.columns - 1), 0);
				this.cursor.Y = Math.Max(Math.Min(y, this.rows - 1), 0);
				if (this.cursorEnabled)
				{
					if (!this.cursorHidden)
					{
						this.MM(oldX, oldY + this.scrollOffset, 1, 1);
						this.MM(this.cursor.X, this.cursor.Y + this.scrollOffset, 1, 1);
					}
				}
			}
		}

		void IScreenOperations.TG(char character)
		{
			this.self.TG(character.ToString());
		}

		/// <summary>
		/// Writes text at the cursor with the current attributes, which are captured once into the
		/// cell template below. Changed cells on the cursor row are tracked as a span from
		/// dirtyStart to dirtyEnd and flushed through UpdateLine whenever the row changes and at
		/// the end. When the cursor is visible, the span starts at the cursor cell so it gets
		/// repainted. Otherwise the span starts empty, with dirtyEnd one below dirtyStart.
		/// </summary>
		void IScreenModel.TG(string text)
		{
			bool historyChanged = false;
			lock (this.syncRoot)
			{
				bool cursorVisible;
				if (this.cursorEnabled)
				{
					cursorVisible = !this.cursorHidden;
				}
				else
				{
					cursorVisible = false;
				}
				int dirtyStart = this.cursor.X;
				int dirtyEnd = this.cursor.X;
				if (!cursorVisible)
				{
					dirtyEnd--;
				}
				TerminalCell cell = default(TerminalCell);
				cell.BackColor = this.backColor;
				cell.ForeColor = this.foreColor;
				cell.Italic = this.italic;
				cell.Underline = this.underline;
				cell.Bold = (this.intensity == TextIntensity.Bold);
				cell.Blink = (this.blinkMode != TextBlink.A);
				for (int i = 0; i < text.Length; i++)
				{
					char c = text[i];
					bool lineBreak = false;
					switch (c)
					{
					// Backspace moves left and DEL also blanks the cell it lands on. At column 0,
					// when the options allow backspace wrap, the pending span is flushed and the
					// cursor moves to the last column of the row above.
					case '\b':
					case '\u007f':
						if (this.cursor.X > 0)
						{
							this.cursor.X--;
							if (c == '\u007f')
							{
								cell.Character = ' ';
								cell.IgnoreEndOfLine = false;
								this.cells[this.cursor.Y * this.columns + this.cursor.X] = cell;
							}
							dirtyStart = Math.Min(dirtyStart, this.cursor.X);
						}
						else if (this.cursor.Y > 0 && this.options.IsBackspaceWrap)
						{
							if (dirtyEnd >= dirtyStart)
							{
								this.UpdateLine(dirtyStart, this.cursor.Y, dirtyEnd - dirtyStart + 1);
							}
							dirtyEnd = (dirtyStart = this.columns - 1);
							if (!cursorVisible)
							{
								dirtyEnd--;
							}
							this.cursor.Y--;
							this.cursor.X = this.columns - 1;
							if (c == '\u007f')
							{
								cell.Character = ' ';
								cell.IgnoreEndOfLine = false;
								this.cells[this.cursor.Y * this.columns + this.cursor.X] = cell;
							}
						}
						break;
					case '\n':
					case '\r':
						lineBreak = true;
						break;
					case '\t':
					{
						// A cursor at columns means a wrap was pending before the tab. If the next
						// stop is the line end, DosWrap forces a line break; without a pending
						// wrap or without auto-wrap the cursor stops on the last column.
						bool pendingWrap = this.cursor.X >= this.columns;
						this.cursor.X = this.NextTabStop();
						if (this.cursor.X >= this.columns)
						{
							if (this.options.IsDosWrap)
							{
								lineBreak = true;
								break;
							}
							if (!pendingWrap || !this.options.IsAutoWrap)
							{
								this.cursor.X = this.columns - 1;
							}
							else
							{
								if (this.cursor.X > this.columns)
								{
									lineBreak = true;
								}
								break;
							}
						}
						dirtyEnd = Math.Max(dirtyEnd, this.cursor.X);
						break;
					}
					default:
					{
						// Control characters not handled above are stored as spaces.
						if (c < ' ')
						{
							c = ' ';
						}
						// With a wrap pending, the line break runs first and i-- makes the loop
						// process this same character again on the new row.
						if (this.cursor.X >= this.columns)
						{
							i--;
							lineBreak = true;
							break;
						}
						cell.Character = c;
						cell.IgnoreEndOfLine = false;
						int index = this.cursor.Y * this.columns + this.cursor.X;
						int column = this.cursor.X;
						if (cursorVisible)
						{
							dirtyEnd = Math.Max(dirtyEnd, this.cursor.X + 1);
						}
						else if (dirtyEnd < column)
						{
							if (c == ' ')
							{
								TerminalCell previous = this.cells[index];
								if (previous.Character == c && cell.BackColor == previous.BackColor)
								{
									column = dirtyEnd;
								}
							}
							dirtyEnd = column;
						}
						this.cells[index] = cell;
						this.cursor.X++;
						// Without auto-wrap the cursor stays on the last column, so the next
						// character overwrites it. With auto-wrap the cursor rests at columns as a
						// pending wrap, unless DosWrap breaks the line at once.
						if (this.cursor.X >= this.columns)
						{
							if (!this.options.IsAutoWrap)
							{
								this.cursor.X = this.columns - 1;
							}
							else if (this.cursor.X > this.columns || this.options.IsDosWrap)
							{
								lineBreak = true;
							}
						}
						break;
					}
					}
					if (!lineBreak)
					{
						continue;
					}
					// Every break except a bare line feed returns to column 0. Every break except
					// a carriage return flags the row's last cell IgnoreEndOfLine, which selection
					// and word search treat as a wrapped row. A line feed without a pending wrap
					// keeps the column.
					bool wrapPending = this.cursor.X >= this.columns;
					if (c != '\n' || wrapPending)
					{
						if (c != '\r')
						{
							this.cells[this.cursor.Y * this.columns + this.columns - 1].IgnoreEndOfLine = true;
						}
						this.cursor.X = 0;
					}
					int row = this.cursor.Y;
					if (c != '\r')
					{
						int nextRow = row + 1;
						// Reaching the bottom of the scroll region flushes the row and scrolls the
						// region up, leaving the cursor on the same row. A cursor below the region
						// is held at the last screen row instead.
						if (nextRow == this.scrollBottom)
						{
							if (dirtyEnd >= dirtyStart)
							{
								this.UpdateLine(dirtyStart, row, dirtyEnd - dirtyStart + 1);
							}
							this.HideCursorCell();
							historyChanged |= this.ScrollUp();
							dirtyStart = (dirtyEnd = this.cursor.X);
							if (!cursorVisible)
							{
								dirtyEnd--;
							}
							continue;
						}
						if (nextRow >= this.rows)
						{
							this.cursor.Y = this.rows - 1;
						}
						else
						{
							this.cursor.Y = nextRow;
						}
					}
					if (dirtyEnd >= dirtyStart)
					{
						this.UpdateLine(dirtyStart, row, dirtyEnd - dirtyStart + 1);
					}
					dirtyStart = (dirtyEnd = this.cursor.X);
					if (!cursorVisible)
					{
						dirtyEnd--;
					}
				}
				if (dirtyEnd >= dirtyStart)
				{
					this.UpdateLine(dirtyStart, this.cursor.Y, dirtyEnd - dirtyStart + 1);
				}
			}
			// BH runs outside the lock, and is skipped while the view is locked.
			if (historyChanged && !this.viewLocked)
			{
				this.owner.BH();
			}
		}

		/// <summary>
		/// Renders the rows currently in view, including scrolled-in history, into a new bitmap
		/// sized for imageFont. The caller owns and must dispose the bitmap.
		/// </summary>
		[SecuritySafeCritical]
		public Bitmap JM(TerminalFont imageFont)
		{
			lock (this.syncRoot)
			{
				Bitmap bitmap = new Bitmap(this.columns * imageFont.Width, this.rows * imageFont.Height);
				using (TerminalGraphics imageGraphics = TerminalGraphics.Create(bitmap))
				{
					this.MM(imageGraphics, imageFont, 0, 0, this.columns, this.rows);
				}
				return bitmap;
			}
		}

		private void WriteToScreen(int x, int y, int width, int height)
		{
			if (this.screen == null)
			{
				return;
			}
			if (y < 0 || y >= this.rows || width <= 0 || height <= 0)
			{
				return;
			}
			for (int i = 0; i < height; i++)
			{
				this.WriteToScreen(x, y + i, width);
			}
		}

		/// <summary>
		/// Sends one row to the IScreen in runs of equal fore and back colour, one SetColor and
		/// Write per run, and clips width at the row end. Example: "ab" in 7/0 followed by "cd" in
		/// 1/0 writes "ab" at x and then "cd" at x+2.
		/// </summary>
		private void WriteToScreen(int x, int y, int width)
		{
			if (this.screen == null)
			{
				return;
			}
			if (y < 0 || y >= this.rows || width <= 0)
			{
				return;
			}
			if (x + width > this.columns)
			{
				width = this.columns - x;
			}
			int fore = -1;
			int back = -1;
			StringBuilder run = new StringBuilder();
			int index = y * this.columns + x;
			for (int i = 0; i < width; i++)
			{
				TerminalCell cell = this.cells[index];
				if (fore != cell.ForeColor || back != cell.BackColor)
				{
					if (i > 0)
					{
						this.screen.SetColor(fore, back);
						this.screen.Write(x, y, run.ToString());
						x += run.Length;
						run.Length = 0;
					}
					fore = cell.ForeColor;
					back = cell.BackColor;
				}
				run.Append(cell.Character);
				index++;
			}
			this.screen.SetColor(fore, back);
			this.screen.Write(x, y, run.ToString());
		}

		/// <summary>
		/// y is a screen row. The IScreen receives it unshifted, while the surface draws it at y
		/// plus scrollOffset.
		/// </summary>
		private void UpdateLine(int x, int y, int width)
		{
			if (this.screen != null)
			{
				this.WriteToScreen(x, y, width);
			}
			if (this.isDummy)
			{
				return;
			}
			this.MM(this.graphics, this.font, x, y + this.scrollOffset, width, 1);
		}

		/// <summary>
		/// Coordinates here are view cells: screen row r is drawn at r + scrollOffset, and the rows
		/// above it show history.
		/// </summary>
		public void MM(int x, int y, int width, int height)
		{
			if (this.isDummy)
			{
				return;
			}
			this.MM(this.graphics, this.font, x, y, width, height);
		}

		public void MM(IEnumerable<Rectangle> rectangles)
		{
			if (this.isDummy)
			{
				return;
			}
			foreach (Rectangle rectangle in rectangles)
			{
				this.MM(this.graphics, this.font, rectangle.Left, rectangle.Top, rectangle.Width, rectangle.Height);
			}
		}

		/// <summary>
		/// Draws view cells onto target with drawFont. Rows outside the view are filled with the
		/// default background. A negative cell index selects a history row. Consecutive equal
		/// spaces are filled as one rectangle, and other cells are drawn one by one with the cursor
		/// or selection colours applied.
		/// </summary>
		[SecuritySafeCritical]
		public void MM(TerminalGraphics target, TerminalFont drawFont, int x, int y, int width, int height)
		{
			if (target.IsDummy)
			{
				return;
			}
			if (drawFont == null)
			{
				throw new InvalidOperationException("Font not specified.");
			}
			lock (this.syncRoot)
			{
				if (this.disposed)
				{
					return;
				}
				// Rebuilds the brush cache when the palette or the colour scheme version changed
				// since the last ResetColors.
				if (this.palette.R != this.paletteVersion || this.options.SchemeVersion != this.schemeVersion)
				{
					this.ResetColors();
				}
				GdiSolidBrush defaultBrush = this.brushes[0];
				// With a non-Color scheme, the default background comes from options.HB applied to
				// default attributes rather than from palette index 0.
				if (this.options.ColorScheme != ColorScheme.Color)
				{
					int defaultFore = 0;
					int defaultBack = 0;
					FontStyle defaultStyle;
					this.options.HB(this.palette, false, ConsoleUnderline.None, false, false, ref defaultFore, ref defaultBack, out defaultStyle);
					if (defaultBack < 16)
					{
						if (this.brushes[defaultBack] == null)
						{
							this.brushes[defaultBack] = new GdiSolidBrush(this.palette.GetColor(defaultBack));
						}
						defaultBrush = this.brushes[defaultBack];
					}
				}
				int currentBack = 0;
				GdiSolidBrush backBrush = this.brushes[0];
				int currentFore = 0;
				GdiSolidBrush foreBrush = this.brushes[0];
				try
				{
					drawFont.StartUnmanagedDrawing();
					int charWidth = drawFont.Width;
					int charHeight = drawFont.Height;
					// Maps the first view row to a buffer index. Example with 80 columns and
					// scrollOffset 2: view row 0 gives index -160, so history (159 / 80) = 1, and
					// view row 1 gives -80, so history[0].
					int index = (y - this.scrollOffset) * this.columns + x;
					int row = y;
					for (int i = 0; i < height; i++)
					{
						int column = x;
						if (row < 0 || row >= this.rows)
						{
							int top = row * charHeight;
							if (top >= this.pixelHeight)
							{
								break;
							}
							int bottom = top + charHeight;
							if (bottom >= 0)
							{
								target.Fill(defaultBrush, column * charWidth, top, width * charWidth, charHeight);
							}
						}
						else
						{
							TerminalCell[] historyLine = null;
							if (index < 0)
							{
								int historyIndex = (-index - 1) / this.columns;
								if (historyIndex < this.history.Count)
								{
									historyLine = (TerminalCell[])this.history[historyIndex];
								}
								else
								{
									historyLine = new TerminalCell[0];
								}
							}
							bool cursorRow = this.cursorEnabled && !this.cursorHidden && row == this.cursor.Y + this.scrollOffset;
							int selectionFrom = this.columns;
							int selectionTo = -1;
							int line = row - this.scrollOffset;
							if ((int)this.selectionMode >= 0 && this.selectionStart.Y <= line && line <= this.selectionEnd.Y)
							{
								if (line == this.selectionStart.Y || this.selectionMode == TextSelectionMode.Block)
								{
									selectionFrom = this.selectionStart.X;
								}
								else
								{
									selectionFrom = 0;
								}
								if (line == this.selectionEnd.Y || this.selectionMode == TextSelectionMode.Block)
								{
									selectionTo = this.selectionEnd.X + 1;
								}
								else
								{
									selectionTo = this.columns;
								}
							}
							for (int j = 0; j < width; j++)
							{
								if (column < 0)
								{
									target.Fill(defaultBrush, column * charWidth, row * charHeight, Math.Min(width, -column) * charWidth, charHeight);
									j = -column;
									if (j >= width)
									{
										continue;
									}
								}
								FontStyle style;
								TerminalCell cell;
								if (index >= 0)
								{
									if (column >= this.columns)
									{
										target.Fill(defaultBrush, column * charWidth, row * charHeight, (width - j) * charWidth, charHeight);
										continue;
									}
									cell = this.cells[index + j];
								}
								else if (column >= historyLine.Length)
								{
									cell = this.blankRow[0];
								}
								else
								{
									cell = historyLine[column];
								}
								int fore = cell.ForeColor;
								int back = cell.BackColor;
								if (this.options.ColorScheme == ColorScheme.Color)
								{
									style = this.options.GB(cell.Italic, cell.Underline, cell.Bold, cell.Blink);
								}
								else
								{
									this.options.HB(this.palette, cell.Italic, cell.Underline, cell.Bold, cell.Blink, ref fore, ref back, out style);
								}
								bool isCursor = false;
								bool isSelected = false;
								if (cursorRow && column == this.cursor.X)
								{
									isCursor = true;
									// The owner decides the cursor colours by rewriting fore and
									// back.
									this.owner.EH(ref fore, ref back);
								}
								else if (column >= selectionFrom && column < selectionTo)
								{
									// Selected cells swap foreground and background. If the two
									// then match, the background becomes 7; if the new foreground
									// is 7, the background becomes 0, so the text stays readable.
									int swap = fore;
									fore = back;
									back = swap;
									if (fore == back)
									{
										back = 7;
									}
									else if (fore == 7)
									{
										back = 0;
									}
									isSelected = true;
								}
								// Palette indices below 16 use brushes cached in the brushes array
								// across calls. Higher indices get a temporary brush that is
								// disposed when the colour changes and in the finally block.
								if (currentBack != back)
								{
									if (currentBack >= 16)
									{
										backBrush.Dispose();
									}
									if (back >= 16)
									{
										backBrush = new GdiSolidBrush(this.palette.GetColor(back));
									}
									else
									{
										if (this.brushes[back] == null)
										{
											this.brushes[back] = new GdiSolidBrush(this.palette.GetColor(back));
										}
										backBrush = this.brushes[back];
									}
									currentBack = back;
								}
								char character = cell.Character;
								// Extends a run of spaces while the underline, blink and
								// background stay the same. The run stops at the cursor cell, a
								// selection edge, the requested width or the row end. Example:
								// five equal blank cells with no cursor or selection inside become
								// one 5-cell fill.
								if (!isCursor && character == ' ' && (style & (FontStyle.Underline | FontStyle.Strikeout)) == 0)
								{
									int run;
									for (run = 1; column + run < this.columns; run++)
									{
										if (j + run >= width)
										{
											break;
										}
										if (row == this.cursor.Y + this.scrollOffset && column + run == this.cursor.X)
										{
											break;
										}
										if (isSelected)
										{
											if (column + run >= selectionTo)
											{
												break;
											}
										}
										else if (column + run < selectionTo && column + run >= selectionFrom)
										{
											break;
										}
										TerminalCell next;
										if (index >= 0)
										{
											next = this.cells[index + j + run];
										}
										else if (column + run >= historyLine.Length)
										{
											next = this.blankRow[0];
										}
										else
										{
											next = historyLine[column + run];
										}
										if (next.Character != character || next.Underline != cell.Underline || next.Blink != cell.Blink || next.BackColor != cell.BackColor)
										{
											break;
										}
									}
									target.Fill(backBrush, column * charWidth, row * charHeight, run * charWidth, charHeight);
									column += run;
									j += run - 1;
								}
								else
								{
									if (currentFore != fore)
									{
										if (currentFore >= 16)
										{
											foreBrush.Dispose();
										}
										if (fore >= 16)
										{
											foreBrush = new GdiSolidBrush(this.palette.GetColor(fore));
										}
										else
										{
											if (this.brushes[fore] == null)
											{
												this.brushes[fore] = new GdiSolidBrush(this.palette.GetColor(fore));
											}
											foreBrush = this.brushes[fore];
										}
										currentFore = fore;
									}
									if (this.disposed)
									{
										return;
									}
									target.Draw(character, column * charWidth, row * charHeight, drawFont, style, foreBrush, backBrush);
									column++;
								}
							}
						}
						index += this.columns;
						row++;
					}
				}
				finally
				{
					// Runs even after an early return on dispose, so the target's cache is flushed
					// and any temporary brush above index 15 is released.
					target.FlushCache();
					if (currentFore >= 16)
					{
						foreBrush.Dispose();
					}
					if (currentBack >= 16)
					{
						backBrush.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Builds a list of history rows (newest first) and then inserts each screen row at index
		/// 0, so walking the list backwards prints the oldest history row first and the bottom
		/// screen row last. Characters below space are written as spaces. Screen rows keep their
		/// trailing blanks, and history rows are already trimmed. The writer is flushed but not
		/// disposed, so output stays open for the caller.
		/// </summary>
		private void SaveText(Stream output, TerminalCell[] screenCells, bool includeHistory)
		{
			lock (this.syncRoot)
			{
				if (output == null)
				{
					throw new ArgumentNullException("output");
				}
				if (screenCells == null)
				{
					throw new ArgumentNullException("cells");
				}
				StreamWriter writer = new StreamWriter(output);
				ArrayList lines = new ArrayList();
				if (includeHistory)
				{
					lines.AddRange(this.history);
				}
				int column = 0;
				TerminalCell[] line = new TerminalCell[this.columns];
				for (int i = 0; i < screenCells.Length; i++)
				{
					if (column >= this.columns)
					{
						lines.Insert(0, line);
						column = 0;
						line = new TerminalCell[this.columns];
					}
					line[column] = screenCells[i];
					column++;
				}
				lines.Insert(0, line);
				for (int j = lines.Count - 1; j >= 0; j--)
				{
					TerminalCell[] lineCells = (TerminalCell[])lines[j];
					for (int k = 0; k < lineCells.Length; k++)
					{
						char character = lineCells[k].Character;
						writer.Write((character < ' ') ? ' ' : character);
					}
					writer.WriteLine();
				}
				writer.Flush();
			}
		}

		/// <summary>
		/// Orders lines as SaveText does. An optional leading sequence carries the column and row
		/// counts. Before each cell, a single escape sequence lists the palette codes from
		/// TerminalPalette.T for a changed background or foreground and a code for a changed
		/// underline. Colours are reset to -1 at each line end so every line restates them, while
		/// the underline state carries across lines.
		/// </summary>
		private void SaveAnsi(Stream output, TerminalCell[] screenCells, bool includeHistory, bool includeResolution)
		{
			lock (this.syncRoot)
			{
				if (output == null)
				{
					throw new ArgumentNullException("output");
				}
				if (screenCells == null)
				{
					throw new ArgumentNullException("cells");
				}
				StreamWriter writer = new StreamWriter(output);
				if (includeResolution)
				{
					writer.Write("\u001b[{0}$|\u001b[{1}*|", this.columns, this.rows);
				}
				ArrayList lines = new ArrayList();
				if (includeHistory)
				{
					lines.AddRange(this.history);
				}
				int column = 0;
				TerminalCell[] line = new TerminalCell[this.columns];
				for (int i = 0; i < screenCells.Length; i++)
				{
					if (column >= this.columns)
					{
						lines.Insert(0, line);
						column = 0;
						line = new TerminalCell[this.columns];
					}
					line[column] = screenCells[i];
					column++;
				}
				lines.Insert(0, line);
				ArrayList codes = new ArrayList();
				int lastBack = -1;
				int lastFore = -1;
				ConsoleUnderline currentUnderline = ConsoleUnderline.None;
				for (int j = lines.Count - 1; j >= 0; j--)
				{
					TerminalCell[] lineCells = (TerminalCell[])lines[j];
					for (int k = 0; k < lineCells.Length; k++)
					{
						if (lastBack != lineCells[k].BackColor)
						{
							lastBack = lineCells[k].BackColor;
							codes.Add(TerminalPalette.T(lastBack, false));
						}
						if (lastFore != lineCells[k].ForeColor)
						{
							lastFore = lineCells[k].ForeColor;
							codes.Add(TerminalPalette.T(lastFore, true));
						}
						if (currentUnderline != lineCells[k].Underline)
						{
							currentUnderline = lineCells[k].Underline;
							switch (currentUnderline)
							{
							case ConsoleUnderline.None:
								codes.Add(24);
								break;
							case ConsoleUnderline.Single:
								codes.Add(4);
								break;
							case ConsoleUnderline.Double:
								codes.Add(21);
								break;
							}
						}
						if (codes.Count > 0)
						{
							writer.Write("\u001b[{0}", codes[0]);
							for (int l = 1; l < codes.Count; l++)
							{
								writer.Write(";{0}", codes[l]);
							}
							writer.Write("m");
							codes.Clear();
						}
						char character = lineCells[k].Character;
						writer.Write((character < ' ') ? ' ' : character);
					}
					if (j == 0)
					{
						writer.Write("\u001b[m");
					}
					else
					{
						// Lines other than the last get the fixed trailer, a backspace when the
						// line is not empty, and CRLF.
						writer.Write("\u001b[m{0}\r\n", (lineCells.Length != 0) ? "\b" : "");
					}
					lastBack = (lastFore = -1);
				}
				writer.Flush();
			}
		}

		/// <summary>
		/// Writes an XHTML page with the same line order as SaveText. The first cell, and every
		/// later change of foreground or background, closes any open underline tag and opens a span
		/// with the palette RGB colours as hex. Underline changes open or close u tags. Characters
		/// up to space become &amp;nbsp;, and the four markup characters become numeric entities.
		/// </summary>
		private void SaveHtml(Stream output, TerminalCell[] screenCells, bool includeHistory)
		{
			lock (this.syncRoot)
			{
				if (output == null)
				{
					throw new ArgumentNullException("output");
				}
				if (screenCells == null)
				{
					throw new ArgumentNullException("cells");
				}
				StreamWriter writer = new StreamWriter(output);
				writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
				writer.WriteLine("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
				writer.WriteLine("<html xmlns=\"http://www.w3.org/1999/xhtml\">");
				writer.WriteLine("<head>");
				writer.WriteLine("<title>Terminal</title>");
				writer.WriteLine("</head>");
				writer.WriteLine("<body style=\"font-family: courier new; font-size: 11pt\">");
				writer.WriteLine();
				ArrayList lines = new ArrayList();
				if (includeHistory)
				{
					lines.AddRange(this.history);
				}
				int column = 0;
				TerminalCell[] line = new TerminalCell[this.columns];
				for (int i = 0; i < screenCells.Length; i++)
				{
					if (column >= this.columns)
					{
						lines.Insert(0, line);
						column = 0;
						line = new TerminalCell[this.columns];
					}
					line[column] = screenCells[i];
					column++;
				}
				lines.Insert(0, line);
				bool first = true;
				int lastBack = 0;
				int lastFore = 0;
				ConsoleUnderline currentUnderline = ConsoleUnderline.None;
				for (int j = lines.Count - 1; j >= 0; j--)
				{
					TerminalCell[] lineCells = (TerminalCell[])lines[j];
					for (int k = 0; k < lineCells.Length; k++)
					{
						if (lastBack != lineCells[k].BackColor || lastFore != lineCells[k].ForeColor || first)
						{
							lastBack = lineCells[k].BackColor;
							lastFore = lineCells[k].ForeColor;
							if (!first)
							{
								if (currentUnderline != ConsoleUnderline.None)
								{
									currentUnderline = ConsoleUnderline.None;
									writer.Write("</u>");
								}
								writer.Write("</span>");
							}
							Color foreground = this.palette.GetColor(lastFore);
							Color background = this.palette.GetColor(lastBack);
							writer.Write("<span style=\"background-color: #{0:x2}{1:x2}{2:x2}; color: #{3:x2}{4:x2}{5:x2}\">", new object[]
							{
								background.R,
								background.G,
								background.B,
								foreground.R,
								foreground.G,
								foreground.B
							});
						}
						if (currentUnderline != lineCells[k].Underline || first)
						{
							if (!first && currentUnderline != ConsoleUnderline.None)
							{
								writer.Write("</u>");
							}
							currentUnderline = lineCells[k].Underline;
							if (currentUnderline != ConsoleUnderline.None)
							{
								writer.Write("<u>");
							}
						}
						char character = lineCells[k].Character;
						if (character <= ' ')
						{
							writer.Write("&nbsp;");
						}
						else if (character == '"' || character == '&' || character == '<' || character == '>')
						{
							writer.Write("&#{0};", (int)character);
						}
						else
						{
							writer.Write(character);
						}
						if (first)
						{
							first = false;
						}
					}
					writer.WriteLine("<br />");
				}
				writer.WriteLine("</span>");
				writer.WriteLine();
				writer.WriteLine("</body>");
				writer.WriteLine("</html>");
				writer.Flush();
			}
		}

		[SecuritySafeCritical]
		private void SaveImage(Stream output, TerminalFont imageFont, ImageFormat format)
		{
			// The bitmap comes from JM and is disposed once it has been saved.
			using (Bitmap bitmap = this.JM(imageFont))
			{
				bitmap.Save(output, format);
			}
		}

		/// <summary>
		/// Grid A is the cells array and grid B is alternateCells. Only the text, HTML and ANSI
		/// formats read that grid; image formats render the current view through JM. Unless
		/// DoNotHideCursor is set, the cursor flag is cleared for the capture and restored in the
		/// finally block.
		/// </summary>
		[SecuritySafeCritical]
		public void RM(Stream output, TerminalCaptureFormat format, TerminalCaptureOptions captureOptions, TerminalFont imageFont, TerminalCaptureBuffer buffer)
		{
			lock (this.syncRoot)
			{
				if (output == null)
				{
					throw new ArgumentNullException("output");
				}
				TerminalCell[] source;
				switch (buffer)
				{
				case TerminalCaptureBuffer.A:
					source = this.cells;
					break;
				case TerminalCaptureBuffer.B:
					source = this.alternateCells;
					break;
				default:
					throw ExceptionTools.CreateArgumentOutOfRangeException("buffer", buffer, "Argument is out of range of valid values.");
				}
				bool hidden = this.cursorHidden;
				try
				{
					if ((captureOptions & TerminalCaptureOptions.DoNotHideCursor) == 0)
					{
						this.cursorHidden = true;
					}
					bool includeHistory = (captureOptions & TerminalCaptureOptions.SaveHistory) != 0;
					switch (format)
					{
					case TerminalCaptureFormat.Text:
						this.SaveText(output, source, includeHistory);
						break;
					case TerminalCaptureFormat.Html:
						this.SaveHtml(output, source, includeHistory);
						break;
					case TerminalCaptureFormat.Ansi:
						this.SaveAnsi(output, source, includeHistory, (captureOptions & TerminalCaptureOptions.SaveTerminalResolution) != 0);
						break;
					case TerminalCaptureFormat.Png:
						this.SaveImage(output, imageFont, ImageFormat.Png);
						break;
					case TerminalCaptureFormat.Jpeg:
						this.SaveImage(output, imageFont, ImageFormat.Jpeg);
						break;
					case TerminalCaptureFormat.Gif:
						this.SaveImage(output, imageFont, ImageFormat.Gif);
						break;
					case TerminalCaptureFormat.Bmp:
						this.SaveImage(output, imageFont, ImageFormat.Bmp);
						break;
					case TerminalCaptureFormat.Tiff:
						this.SaveImage(output, imageFont, ImageFormat.Tiff);
						break;
					default:
						throw ExceptionTools.CreateArgumentOutOfRangeException("format", format, "Unknown capture format.");
					}
				}
				finally
				{
					this.cursorHidden = hidden;
				}
			}
		}

		/// <summary>
		/// Flushes the graphics and parks the IScreen cursor at 0,0, hidden.
		/// </summary>
		void IScreenModel.YI()
		{
			this.graphics.Flush();
			if (this.screen != null)
			{
				this.screen.SetCursorPosition(0, 0, false);
			}
		}

		/// <summary>
		/// Shows the IScreen cursor at its position, or hides it at 0,0 when it is disabled or a
		/// wrap is pending, then tells the graphics to finish.
		/// </summary>
		void IScreenModel.ZI()
		{
			if (this.screen != null)
			{
				int x = this.cursor.X;
				int y = this.cursor.Y;
				bool visible = this.cursorEnabled;
				if (x >= this.columns)
				{
					visible = false;
				}
				if (!visible)
				{
					x = 0;
					y = 0;
				}
				this.screen.SetCursorPosition(x, y, visible);
			}
			this.graphics.Finish();
		}

		private readonly TerminalGraphics graphics;

		private readonly bool isDummy;

		private int pixelWidth;

		private int pixelHeight;

		/// <summary>
		/// This same object typed as IScreenModel, used to call members that are implemented
		/// explicitly.
		/// </summary>
		private readonly IScreenModel self;

		private IScreen screen;

		private IScreenOwner owner;

		private TerminalOptions options;

		private int columns;

		private int rows;

		private int scrollTop;

		/// <summary>
		/// Exclusive bottom of the scroll region; QG reports it minus one.
		/// </summary>
		private int scrollBottom;

		/// <summary>
		/// History lines scrolled into view; view row equals buffer row plus this value.
		/// </summary>
		private int scrollOffset;

		private TerminalCell[] cells;

		private TerminalCell[] alternateCells;

		private ScreenBufferMode bufferMode;

		/// <summary>
		/// Rows of TerminalCell[] with the newest at index 0. In mode B the front also holds one
		/// entry per screen row.
		/// </summary>
		private readonly ArrayList history;

		private int historySize;

		private TerminalCell[] blankRow;

		private Point cursor;

		private bool cursorEnabled;

		private Point savedCursor;

		private bool cursorHidden;

		/// <summary>
		/// Set by WI while at the live view; ScrollUp then grows scrollOffset instead of moving
		/// pixels.
		/// </summary>
		private bool viewLocked;

		private MouseTrackingMode currentMode;

		private TextSelectionMode selectionMode;

		private Point selectionStart;

		private Point selectionEnd;

		private bool disposed;

		private List<int> tabStops;

		private int foreColor;

		private int backColor;

		private Color? cachedBackColor;

		private GdiSolidBrush backgroundBrush;

		private int schemeVersion;

		private int paletteVersion;

		private ConsoleUnderline underline;

		private TextIntensity intensity;

		private TextBlink blinkMode;

		private bool italic;

		private TerminalFont font;

		private int cellWidth;

		private int cellHeight;

		/// <summary>
		/// Scratch array for the four bands around an overlap, reused by AddBlockDifference and
		/// ClearAreaExcept.
		/// </summary>
		private Rectangle[] clipRects;

		private TerminalPalette palette;

		/// <summary>
		/// Cache of brushes for palette indices 0 to 15, filled as needed by MM and emptied by
		/// ResetColors.
		/// </summary>
		private GdiSolidBrush[] brushes;

		private readonly object syncRoot = new object();
	}
}
