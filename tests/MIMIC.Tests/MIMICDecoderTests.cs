/*
 * Tests MIMICDecoder on mimic.bin streams built by MimicBuilder, on the message of each
 * consistency check, on decoding from a real ar archive with cleanup of its Temp folder and open
 * files, and on a mimic built by hand from node names. The archive tests start /usr/bin/ar and
 * read /proc/self/fd, so they need a Linux host with ar installed.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using MIMIC;
using Xunit;

namespace MIMIC.Tests
{
	public class MIMICDecoderTests
	{
		[Fact]
		public void SetDataStream_ReadsHeaderAndRecords()
		{
			MimicBuilder builder = new MimicBuilder();
			builder.m_ui16MaxBitms = 12;
			builder.Object(1, 31, 10, 20);
			builder.Object(2, 3, 30, 20);
			builder.DynData(5, 2, 40, 50);
			builder.Alarm("green", "red");
			builder.Icon(0, 7, 10);
			builder.Icon(0, 7, 10);
			builder.Icon(0, 8, 3);

			MIMICDecoder decoder = builder.Decode();

			MIMICHeader header = decoder.GetHeader();
			Assert.StartsWith("MIMIC 1.0", header.m_sVersion);
			// The header counts both object records, yet only the type 31 record appears in
			// GetObjects below.
			Assert.Equal(new byte[]{ 3, 2, 3, 1, 1, 1 }, new byte[]{ header.m_byConfVers, header.m_byObjAmount, header.m_byIconAmount, header.m_byDynAmount, header.m_byAlarmAmount, header.m_byDisplayType });
			MIMICObject Object = (MIMICObject)Assert.Single(decoder.GetObjects());
			Assert.Equal(new int[]{ 1, 31, 10, 20 }, new int[]{ Object.m_byIDMIMIC, Object.m_byObjectType, Object.m_ui16PlaceX, Object.m_ui16PlaceY });
			MIMICDynDataObject dyn = (MIMICDynDataObject)Assert.Single(decoder.GetDynDataObjects());
			// Height 8 and width 30 are the constant bytes that MimicBuilder.DynData writes.
			Assert.Equal(new int[]{ 5, 2, 40, 50, 8, 30 }, new int[]{ dyn.m_byIDMIMIC, dyn.m_byObjectType, dyn.m_ui16PlaceX, dyn.m_ui16PlaceY, dyn.m_byHeight, dyn.m_byWidth });
			MIMICAlarm alarm = (MIMICAlarm)Assert.Single(decoder.GetAlarms());
			// Alarm texts keep their NUL padding to 16 characters.
			Assert.Equal("green".PadRight(16, '\0'), alarm.m_sLedTextGreen);
			Assert.Equal("red".PadRight(16, '\0'), alarm.m_sLedTextRed);
			Assert.Equal(3, decoder.GetIcons().Count);
			MIMICIcon icon = (MIMICIcon)decoder.GetIcons()[2];
			// The bitmap length follows m_ui16MaxBitms (12), not the icon's width and height.
			Assert.Equal(new int[]{ 8, 3, 12 }, new int[]{ icon.m_byWidth, icon.m_byHeight, icon.m_aIcon.Length });
		}

		[Theory]
		[InlineData("wallpaper", "Wrong wallpaper size")]
		[InlineData("objects", "Objects don't have unique IDs")]
		[InlineData("dyndata", "Dyndataobjects don't have unique IDs")]
		[InlineData("missing", "Needed icon not found")]
		[InlineData("close", "Open and close icons not the same size")]
		[InlineData("undefined", "Icons not the same size")]
		[InlineData("onoff", null)]
		public void SetDataStream_Checks(string sCase, string sMessage)
		{
			MimicBuilder builder = new MimicBuilder();
			if(sCase == "wallpaper")
				builder.m_ui16WallpaperSize = 2559;
			// Icons 1, 2 and 4 are 7x10 and icon 3 is 5x5, so each case changes one number to
			// break one rule. The close case sets close icon 3 against open icon 1. The undefined
			// case uses type 1, whose undefined icons 3 and 4 differ; with type 32 the same pair
			// passes.
			builder.Object(1, (byte)(sCase == "undefined" ? 1 : 32), 10, 10, 1, (byte)(sCase == "close" ? 3 : 2), 3, 4);
			builder.Object((byte)(sCase == "objects" ? 1 : 2), 31, 30, 10, (byte)(sCase == "missing" ? 9 : 1), 2, 1, 2);
			builder.DynData(1, 1, 0, 0);
			builder.DynData((byte)(sCase == "dyndata" ? 1 : 2), 1, 0, 0);
			builder.Icon(0, 7, 10);
			builder.Icon(0, 7, 10);
			builder.Icon(0, 5, 5);
			builder.Icon(0, 7, 10);

			// Record.Exception returns null when nothing is thrown, so the onoff case expects a
			// null message.
			Exception e = Record.Exception(() => builder.Decode());

			Assert.Equal(sMessage, e?.Message);
		}

		[Fact]
		public void SetDataArchive_DecodesMimicAndRemovesTemp()
		{
			string sDir = Directory.CreateTempSubdirectory().FullName;
			string sARFile = MimicBuilder.Archive(sDir, MimicBuilder.Feeder().ToArray(), "REF543");

			MIMICDecoder decoder = new MIMICDecoder();
			decoder.SetData(sARFile, "/usr/bin/ar", "REF543");

			Assert.Equal(new int[]{ 1, 2, 3 }, decoder.GetObjects().Cast<MIMICObject>().Select(o => (int)o.m_byIDMIMIC));
			Assert.Equal(0, OpenFiles(sDir));
			// The Temp folder that the decode creates under archive is gone afterwards, while a
			// folder made beforehand is left in place.
			Assert.False(Directory.Exists(Path.Combine(sDir, "archive", "Temp")));

			Directory.CreateDirectory(Path.Combine(sDir, "archive", "Temp"));
			new MIMICDecoder().SetData(sARFile, "/usr/bin/ar", "REF543");
			Assert.True(Directory.Exists(Path.Combine(sDir, "archive", "Temp")));
		}

		/// <summary>
		/// The last log gives mimic.bin only 9 bytes, which ends in the wallpaper size check.
		/// </summary>
		[Theory]
		[InlineData("RET543", "/usr/bin/ar", null, "incompatibleIEDTypes")]
		[InlineData("REF543", "/no/such/ar", null, "Couldn't unpack ar file")]
		[InlineData("REF543", "/usr/bin/ar", "no entries here\r\n", "Ar file doesn't contain files")]
		[InlineData("REF543", "/usr/bin/ar", "\\A\\relay.cfg,1\r\n\\A\\mimic.bin,9\r\n", "Wrong wallpaper size")]
		public void SetDataArchive_Errors(string sObjType, string sAR_EXE, string sLog, string sMessage)
		{
			string sDir = Directory.CreateTempSubdirectory().FullName;
			string sARFile = MimicBuilder.Archive(sDir, MimicBuilder.Feeder().ToArray(), "REF543", sLog);

			// Assert.Throws needs the exact type Exception, and each failing case must still leave
			// no file under the folder open.
			Exception e = Assert.Throws<Exception>(() => new MIMICDecoder().SetData(sARFile, sAR_EXE, sObjType));

			Assert.Equal(sMessage, e.Message);
			Assert.Equal(0, OpenFiles(sDir));
		}

		/* Files under sDir that this process still holds open */
		private static int OpenFiles(string sDir)
		{
			// Each /proc/self/fd entry links to the file its descriptor holds open. An entry with
			// no link target counts as no match.
			return new DirectoryInfo("/proc/self/fd").GetFileSystemInfos().Count(fd => (fd.LinkTarget ?? "").StartsWith(sDir));
		}

		[Fact]
		public void BuildingByHand_SharesNodesByName()
		{
			MIMICDecoder decoder = new MIMICDecoder();
			decoder.AddObject(1, 31, 0, 0, new ArrayList{ "Busbar1/N1", "N1" });
			decoder.AddObject(2, 32, 0, 0, new ArrayList{ "N1", "N2" });
			decoder.AddBusbar("B1", new ArrayList{ "N2" });
			decoder.SetTriangleSymbol(5, 6, "N2", Direction.Down);
			decoder.SetGroundSymbols(7, 8, "N1", Direction.Up);

			MIMICObject first = (MIMICObject)decoder.GetObjects()[0];
			MIMICObject second = (MIMICObject)decoder.GetObjects()[1];
			Assert.Same(first.m_aNodes[1], second.m_aNodes[0]);
			// The ground adds a second N1 node at its own position, and the first object's
			// Busbar1/N1 name is not listed among the nodes.
			Assert.Equal(new[]{ "N1", "N2", "N1" }, MimicBuilder.Names(decoder.GetNodes()));
			Assert.Equal(new[]{ "B1/N2" }, MimicBuilder.Names(((Busbar)Assert.Single(decoder.GetBusbars())).m_aNodes));
			Assert.Same(second.m_aNodes[1], decoder.GetTriangleSymbol().m_Node);
			Node ground = (Node)decoder.GetNodes()[2];
			Assert.Equal(new[]{ 7, 8 }, new[]{ ground.m_iX, ground.m_iY });
			Assert.Equal(Direction.Up, ((Ground)Assert.Single(decoder.GetGroundSymbols())).m_eDirection);
		}
	}
}
