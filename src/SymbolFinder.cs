using System;
using System.Collections;

namespace MIMIC
{
	/* The way a symbol points, from the side where its line meets it towards its tip */
	public enum Direction
	{
		Up,
		Down,
		Left,
		Right
	}

	public class SymbolFinder
	{
		/* Patterns drawn pointing down, 'X' for a set pixel */
		private static readonly string[] GROUND_PATTERN = new string[]{
																	   "XXXXXXX",
																	   ".......",
																	   ".XXXXX.",
																	   ".......",
																	   "..XXX.."
																   };
		private static readonly string[] TRIANGLE_PATTERN = new string[]{
																		 "XXXXXXX",
																		 ".XXXXX.",
																		 "..XXX..",
																		 "...X..."
																	 };
		private static readonly Direction[] SEARCH_ORDER = new Direction[]{ Direction.Down, Direction.Up, Direction.Left, Direction.Right };

		public void FindSymbols(byte[,] aWallpaper, int iWidth, int iHeight, out ArrayList aGroundSymbols, out Triangle triangle)
		{
			aGroundSymbols = new ArrayList();
			triangle = null;

			/* Try every upper-left corner, rows top to bottom, each row left to right */
			for(int iY = 0; iY < iHeight; iY++)
			{
				for(int iX = 0; iX < iWidth; iX++)
				{
					foreach(Direction dir in SEARCH_ORDER)
					{
						int iPosX, iPosY;

						if(Matches(aWallpaper, iWidth, iHeight, GROUND_PATTERN, iX, iY, dir, out iPosX, out iPosY))
							aGroundSymbols.Add(new Ground(iPosX, iPosY, dir));

						if(triangle == null && Matches(aWallpaper, iWidth, iHeight, TRIANGLE_PATTERN, iX, iY, dir, out iPosX, out iPosY))
							triangle = new Triangle(iPosX, iPosY, dir);
					}
				}
			}
		}

		private bool Matches(byte[,] aWallpaper, int iWidth, int iHeight, string[] aPattern, int iX0, int iY0, Direction dir, out int iPosX, out int iPosY)
		{
			int iRows = aPattern.Length;
			int iCols = aPattern[0].Length;
			bool bVertical = (dir == Direction.Down || dir == Direction.Up);
			int iBoxWidth = bVertical ? iCols : iRows;
			int iBoxHeight = bVertical ? iRows : iCols;

			/* The position is the middle pixel of the widest row or column, where the line meets the symbol */
			switch(dir)
			{
				case Direction.Down:
					iPosX = iX0 + iCols / 2;
					iPosY = iY0;
					break;
				case Direction.Up:
					iPosX = iX0 + iCols / 2;
					iPosY = iY0 + iRows - 1;
					break;
				case Direction.Right:
					iPosX = iX0;
					iPosY = iY0 + iCols / 2;
					break;
				default:
					iPosX = iX0 + iRows - 1;
					iPosY = iY0 + iCols / 2;
					break;
			}

			if(iX0 + iBoxWidth > iWidth || iY0 + iBoxHeight > iHeight)
				return false;

			for(int iBoxX = 0; iBoxX < iBoxWidth; iBoxX++)
			{
				for(int iBoxY = 0; iBoxY < iBoxHeight; iBoxY++)
				{
					/* Map the box cell to the pattern's row and column */
					int iRow, iCol;
					switch(dir)
					{
						case Direction.Down:
							iRow = iBoxY;
							iCol = iBoxX;
							break;
						case Direction.Up:
							iRow = iRows - 1 - iBoxY;
							iCol = iBoxX;
							break;
						case Direction.Right:
							iRow = iBoxX;
							iCol = iBoxY;
							break;
						default:
							iRow = iRows - 1 - iBoxX;
							iCol = iBoxY;
							break;
					}

					byte byExpected = (byte)(aPattern[iRow][iCol] == 'X' ? 1 : 0);
					if(aWallpaper[iX0 + iBoxX, iY0 + iBoxY] != byExpected)
						return false;
				}
			}
			return true;
		}
	}
}
