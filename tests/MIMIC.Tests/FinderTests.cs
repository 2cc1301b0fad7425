/*
 * Draws wallpapers with MimicBuilder and decodes them to test SymbolFinder and NodeFinder. The
 * cases are exact symbol matches in each direction, near misses, node and busbar naming for the
 * feeder drawing with and without an upper-left offset, and a one-pixel line that must not count
 * as a busbar.
 */
using System;
using System.Collections;
using System.Linq;
using MIMIC;
using Xunit;

namespace MIMIC.Tests
{
	public class FinderTests
	{
		[Fact]
		public void SymbolFinder_FindsGroundsInFourDirectionsAndTriangle()
		{
			MimicBuilder builder = new MimicBuilder();
			builder.DrawPattern(10, 10, "XXXXXXX", ".......", ".XXXXX.", ".......", "..XXX..");
			builder.DrawPattern(30, 10, "..XXX..", ".......", ".XXXXX.", ".......", "XXXXXXX");
			builder.DrawPattern(50, 10, "....X", "..X.X", "X.X.X", "X.X.X", "X.X.X", "..X.X", "....X");
			builder.DrawPattern(70, 10, "X....", "X.X..", "X.X.X", "X.X.X", "X.X.X", "X.X..", "X....");
			builder.DrawPattern(10, 40, "...X", "..XX", ".XXX", "XXXX", ".XXX", "..XX", "...X");

			MIMICDecoder decoder = builder.Decode();

			// Each position is the middle of the edge facing the line. The upside-down ground at
			// 30,10 is 5 rows tall, so Up gives 30+3, 10+4 = 33,14. The left-pointing one at 50,10
			// gives 50+4, 10+3 = 54,13.
			Assert.Equal(new[]{ "13,10,Down", "33,14,Up", "54,13,Left", "70,13,Right" },
				decoder.GetGroundSymbols().Cast<Ground>().Select(g => g.m_iPosX + "," + g.m_iPosY + "," + g.m_eDirection));
			Triangle triangle = decoder.GetTriangleSymbol();
			Assert.Equal("13,43,Left", triangle.m_iPosX + "," + triangle.m_iPosY + "," + triangle.m_eDirection);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void SymbolFinder_NearMissOrEmptyFindsNothing(bool bNearMiss)
		{
			MimicBuilder builder = new MimicBuilder();
			if(bNearMiss)
			{
				// Each pattern differs from the real one by a single pixel, and a match must be
				// exact in every cell, set or unset.
				builder.DrawPattern(10, 10, "XXXXXXX", "...X...", ".XXXXX.", ".......", "..XXX..");
				builder.DrawPattern(30, 10, "XXXXXXX", ".XXXXX.", "..X.X..", "...X...");
			}

			MIMICDecoder decoder = builder.Decode();

			Assert.Empty(decoder.GetGroundSymbols());
			Assert.Null(decoder.GetTriangleSymbol());
		}

		[Theory]
		[InlineData(0, 0)]
		[InlineData(5, 7)]
		public void NodeFinder_JoinsFeederObjects(int iOffsetX, int iOffsetY)
		{
			MIMICDecoder decoder = new MIMICDecoder();
			decoder.SetUpperLeftCoordinate(iOffsetX, iOffsetY);
			decoder.SetData(new System.IO.MemoryStream(MimicBuilder.Feeder().ToArray()));

			ArrayList aObjects = decoder.GetObjects();
			Assert.Equal(new[]{ "Busbar1/N1", "N1" }, MimicBuilder.Names(((MIMICObject)aObjects[0]).m_aNodes));
			Assert.Equal(new[]{ "N1", "N2" }, MimicBuilder.Names(((MIMICObject)aObjects[1]).m_aNodes));
			Assert.Equal(new[]{ "N2", "N3" }, MimicBuilder.Names(((MIMICObject)aObjects[2]).m_aNodes));
			// Nodes are numbered in piece order, not object order. The line under object 1 starts
			// piece 2 at 60,30, which becomes N1. The ground at 80,95 repeats N3 with its own
			// position.
			Assert.Equal(new[]{ "N1 60,30", "N2 60,50", "N3 80,90", "N3 80,95" },
				decoder.GetNodes().Cast<Node>().Select(n => n.m_sNodeName + " " + (n.m_iX - iOffsetX) + "," + (n.m_iY - iOffsetY)));
			Busbar busbar = (Busbar)Assert.Single(decoder.GetBusbars());
			Node busbarNode = (Node)Assert.Single(busbar.m_aNodes);
			Assert.Equal("Busbar1/N1 60,19", busbarNode.m_sNodeName + " " + (busbarNode.m_iX - iOffsetX) + "," + (busbarNode.m_iY - iOffsetY));
			Assert.Same(((MIMICObject)aObjects[1]).m_aNodes[1], decoder.GetTriangleSymbol().m_Node);
		}

		[Fact]
		public void NodeFinder_ThinLineIsNoBusbar()
		{
			MimicBuilder builder = new MimicBuilder();
			// The line is one row tall, so no two neighbouring rows of one piece share columns,
			// and even 81 columns make no busbar.
			builder.Draw(20, 10, 81, 1);
			builder.Draw(60, 11, 1, 9);
			builder.Object(1, 32, 57, 20);
			builder.Icon(0, 7, 10);
			builder.Icon(0, 7, 10);
			builder.Icon(0, 7, 10);

			MIMICDecoder decoder = builder.Decode();

			Assert.Empty(decoder.GetBusbars());
			Assert.Equal(new[]{ "N1" }, MimicBuilder.Names(((MIMICObject)decoder.GetObjects()[0]).m_aNodes));
		}
	}
}
