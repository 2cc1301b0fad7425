using System;
using System.Collections;

namespace MIMIC
{
	public class Node
	{
		public string m_sNodeName;
		public int m_iX;
		public int m_iY;
	}

	public class Busbar
	{
		public string m_sBusbarName;
		public ArrayList m_aNodes;
	}

	public class NodeFinder
	{
		private ArrayList m_aBusbars = new ArrayList();

		/* A piece is a busbar where two neighbouring rows of it share this many consecutive columns */
		private const int BUSBAR_MIN_LENGTH = 16;

		public ArrayList FindNodes(byte[,] aWallpaper, int iWidth, int iHeight, ref ArrayList aObjects, ArrayList aIcons, ArrayList aGroundSymbols, Triangle triangle, int iUpperLeftX, int iUpperLeftY)
		{
			ArrayList aNodes = new ArrayList();

			/* Leave out the pixels that the objects' icons cover, without changing the wallpaper */
			ArrayList aRects = new ArrayList();
			bool[,] aCovered = new bool[iWidth, iHeight];
			foreach(MIMICObject Object in aObjects)
			{
				int[] aRect = GetRectangle(Object, aIcons);
				aRects.Add(aRect);
				for(int iX = aRect[0]; iX < aRect[0] + aRect[2] && iX < iWidth; iX++)
					for(int iY = aRect[1]; iY < aRect[1] + aRect[3] && iY < iHeight; iY++)
						aCovered[iX, iY] = true;
			}

			/* Number the pieces of touching pixels (8 neighbours) in the order their first pixel is met */
			int[,] aPiece = new int[iWidth, iHeight];
			ArrayList aFirstPixels = new ArrayList();
			for(int iY = 0; iY < iHeight; iY++)
			{
				for(int iX = 0; iX < iWidth; iX++)
				{
					if(aWallpaper[iX, iY] != 1 || aCovered[iX, iY] || aPiece[iX, iY] != 0)
						continue;

					aFirstPixels.Add(new int[]{ iX, iY });
					aPiece[iX, iY] = aFirstPixels.Count;
					Stack stack = new Stack();
					stack.Push(new int[]{ iX, iY });
					while(stack.Count > 0)
					{
						int[] aPixel = (int[])stack.Pop();
						for(int iNX = aPixel[0] - 1; iNX <= aPixel[0] + 1; iNX++)
						{
							for(int iNY = aPixel[1] - 1; iNY <= aPixel[1] + 1; iNY++)
							{
								if(iNX < 0 || iNY < 0 || iNX >= iWidth || iNY >= iHeight)
									continue;
								if(aWallpaper[iNX, iNY] != 1 || aCovered[iNX, iNY] || aPiece[iNX, iNY] != 0)
									continue;
								aPiece[iNX, iNY] = aFirstPixels.Count;
								stack.Push(new int[]{ iNX, iNY });
							}
						}
					}
				}
			}
			int iPieces = aFirstPixels.Count;

			bool[] aIsBusbar = new bool[iPieces + 1];
			for(int iY = 0; iY < iHeight - 1; iY++)
			{
				int iRun = 0;
				for(int iX = 0; iX < iWidth; iX++)
				{
					int iP = aPiece[iX, iY];
					if(iP != 0 && aPiece[iX, iY + 1] == iP)
						iRun++;
					else
						iRun = 0;
					if(iRun >= BUSBAR_MIN_LENGTH)
						aIsBusbar[iP] = true;
				}
			}

			/* Pieces that need a node: touched by an object, or holding the triangle or a ground */
			bool[] aNeeded = new bool[iPieces + 1];
			ArrayList aTouchedPieces = new ArrayList();
			foreach(int[] aRect in aRects)
			{
				ArrayList aTouched = GetTouchedPieces(aPiece, iWidth, iHeight, aRect);
				foreach(int[] aTouch in aTouched)
					aNeeded[aTouch[0]] = true;
				aTouchedPieces.Add(aTouched);
			}
			if(triangle != null)
				aNeeded[aPiece[triangle.m_iPosX, triangle.m_iPosY]] = true;
			foreach(Ground ground in aGroundSymbols)
				aNeeded[aPiece[ground.m_iPosX, ground.m_iPosY]] = true;

			/* Name busbars and nodes in piece order */
			m_aBusbars = new ArrayList();
			Busbar[] aPieceBusbars = new Busbar[iPieces + 1];
			Node[] aPieceNodes = new Node[iPieces + 1];
			for(int iP = 1; iP <= iPieces; iP++)
			{
				if(aIsBusbar[iP])
				{
					Busbar busbar = new Busbar();
					busbar.m_sBusbarName = "Busbar" + (m_aBusbars.Count + 1);
					busbar.m_aNodes = new ArrayList();
					aPieceBusbars[iP] = busbar;
					m_aBusbars.Add(busbar);
				}
				else if(aNeeded[iP])
				{
					int[] aFirst = (int[])aFirstPixels[iP - 1];
					aPieceNodes[iP] = NewNode("N" + (aNodes.Count + 1), aFirst[0] + iUpperLeftX, aFirst[1] + iUpperLeftY);
					aNodes.Add(aPieceNodes[iP]);
				}
			}

			/* Give each object the nodes of the pieces it touches; a busbar gets a node of its own per object */
			for(int i = 0; i < aObjects.Count; i++)
			{
				MIMICObject Object = (MIMICObject)aObjects[i];
				foreach(int[] aTouch in (ArrayList)aTouchedPieces[i])
				{
					Busbar busbar = aPieceBusbars[aTouch[0]];
					if(busbar == null)
					{
						Object.m_aNodes.Add(aPieceNodes[aTouch[0]]);
						continue;
					}
					Node node = NewNode(busbar.m_sBusbarName + "/N" + (busbar.m_aNodes.Count + 1), aTouch[1] + iUpperLeftX, aTouch[2] + iUpperLeftY);
					busbar.m_aNodes.Add(node);
					Object.m_aNodes.Add(node);
				}
			}

			if(triangle != null)
				triangle.m_Node = aPieceNodes[aPiece[triangle.m_iPosX, triangle.m_iPosY]];

			/* Each ground adds a node of its own at its position, as SetGroundSymbols does */
			foreach(Ground ground in aGroundSymbols)
			{
				Node pieceNode = aPieceNodes[aPiece[ground.m_iPosX, ground.m_iPosY]];
				if(pieceNode != null)
					aNodes.Add(NewNode(pieceNode.m_sNodeName, ground.m_iPosX + iUpperLeftX, ground.m_iPosY + iUpperLeftY));
			}

			return aNodes;
		}

		public ArrayList GetBusbars()
		{
			return m_aBusbars;
		}

		private Node NewNode(string sNodeName, int iX, int iY)
		{
			Node node = new Node();
			node.m_sNodeName = sNodeName;
			node.m_iX = iX;
			node.m_iY = iY;
			return node;
		}

		private int[] GetRectangle(MIMICObject Object, ArrayList aIcons)
		{
			/* The rectangle of the object's open icon: x, y, width, height */
			for(int j = 0; j < aIcons.Count; j++)
			{
				MIMICIcon Icon = (MIMICIcon)aIcons[j];
				byte id = Icon.m_byIconID;

				/* An icon ID of 0 stands for the index, as in CheckIcons */
				if(id == 0)
					id = (byte)(j+1);

				if(id == Object.m_byOpenIcon)
					return new int[]{ Object.m_ui16PlaceX, Object.m_ui16PlaceY, Icon.m_byWidth, Icon.m_byHeight };
			}
			return new int[]{ Object.m_ui16PlaceX, Object.m_ui16PlaceY, 0, 0 };
		}

		private ArrayList GetTouchedPieces(int[,] aPiece, int iWidth, int iHeight, int[] aRect)
		{
			/* Scan the ring just outside the rectangle's sides, corners left out, rows top to bottom.
			 * Each touched piece is listed once as piece, x, y of the first pixel met.
			 */
			ArrayList aTouched = new ArrayList();
			int iX0 = aRect[0], iY0 = aRect[1], iX1 = aRect[0] + aRect[2], iY1 = aRect[1] + aRect[3];

			for(int iY = iY0 - 1; iY <= iY1; iY++)
			{
				for(int iX = iX0 - 1; iX <= iX1; iX++)
				{
					bool bRow = (iY == iY0 - 1 || iY == iY1) && iX >= iX0 && iX < iX1;
					bool bColumn = (iX == iX0 - 1 || iX == iX1) && iY >= iY0 && iY < iY1;
					if(!(bRow || bColumn) || iX < 0 || iY < 0 || iX >= iWidth || iY >= iHeight || aPiece[iX, iY] == 0)
						continue;

					bool bListed = false;
					foreach(int[] aTouch in aTouched)
						if(aTouch[0] == aPiece[iX, iY])
							bListed = true;
					if(!bListed)
						aTouched.Add(new int[]{ aPiece[iX, iY], iX, iY });
				}
			}
			return aTouched;
		}
	}
}
