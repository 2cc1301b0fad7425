/*
 * Builds mimic.bin byte images and ar archives for the tests. Draw and DrawPattern paint a 128 by
 * 160 wallpaper, while Object, DynData, Alarm and Icon append records to one in-memory writer and
 * count them. ToArray wraps the records in a header and the packed wallpaper, so the counts it
 * writes come from the calls made before it. Feeder and Archive supply the shared drawing and its
 * archive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MIMIC;

namespace MIMIC.Tests
{
	/* Writes mimic.bin streams and ar archives for the tests. Records must be added in file order:
	 * objects, dynamic data objects, alarms, icons.
	 */
	public class MimicBuilder
	{
		/// <summary>
		/// Indexed [x, y], with 128 columns and 160 rows; each cell is 0 or 1.
		/// </summary>
		public byte[,] m_aWallpaper = new byte[128, 160];
		/// <summary>
		/// This is the declared wallpaper length. 128 columns of 20 bytes make 2560, and ToArray
		/// always writes that many bytes, whatever this field says.
		/// </summary>
		public ushort m_ui16WallpaperSize = 2560;
		/// <summary>
		/// The number of bitmap bytes per icon record; it is written in the header and as each
		/// icon's all-zero bitmap.
		/// </summary>
		public ushort m_ui16MaxBitms = 10;
		private MemoryStream m_Records = new MemoryStream();
		private BinaryWriter m_Writer;
		/// <summary>
		/// Counts of objects, dynamic data objects, alarms and icons, in that order. ToArray writes
		/// them as single bytes, so 256 records would count as 0.
		/// </summary>
		private int[] m_aCounts = new int[4];

		public MimicBuilder()
		{
			m_Writer = new BinaryWriter(m_Records);
		}

		public void Draw(int iX, int iY, int iWidth, int iHeight)
		{
			for(int x = iX; x < iX + iWidth; x++)
				for(int y = iY; y < iY + iHeight; y++)
					m_aWallpaper[x, y] = 1;
		}

		public void DrawPattern(int iX, int iY, params string[] aRows)
		{
			for(int y = 0; y < aRows.Length; y++)
				for(int x = 0; x < aRows[y].Length; x++)
					m_aWallpaper[iX + x, iY + y] = (byte)(aRows[y][x] == 'X' ? 1 : 0);
		}

		public void Object(byte byID, byte byType, ushort iX, ushort iY, byte byOpen = 1, byte byClose = 2, byte byUndef1 = 3, byte byUndef2 = 3)
		{
			m_Writer.Write((ushort)0x101);
			m_Writer.Write(new byte[]{ byID, 0, byType });
			m_Writer.Write(iX);
			m_Writer.Write(iY);
			// The ushort coordinates are written little-endian, and seven zero bytes fill the
			// record after the four icon numbers.
			m_Writer.Write(new byte[]{ byOpen, byClose, byUndef1, byUndef2, 0, 0, 0, 0, 0, 0, 0 });
			m_aCounts[0]++;
		}

		public void DynData(byte byID, byte byType, ushort iX, ushort iY)
		{
			m_Writer.Write((ushort)0x103);
			m_Writer.Write(new byte[]{ byID, byType });
			m_Writer.Write(iX);
			m_Writer.Write(iY);
			m_Writer.Write(new byte[]{ 8, 30, 0, 0, 0, 0 });
			m_aCounts[1]++;
		}

		public void Alarm(string sGreen, string sRed)
		{
			m_Writer.Write((ushort)0x104);
			m_Writer.Write((byte)1);
			// PadRight does not cut a longer text, so each text must fit in 16 characters to keep
			// the record length.
			m_Writer.Write(Encoding.ASCII.GetBytes(sGreen.PadRight(16, '\0') + sRed.PadRight(16, '\0')));
			m_Writer.Write(new byte[]{ 0, 1, 0, 0 });
			m_aCounts[2]++;
		}

		public void Icon(byte byID, byte byWidth, byte byHeight)
		{
			m_Writer.Write((ushort)0x102);
			m_Writer.Write(new byte[]{ byID, byHeight, byWidth, byHeight });
			m_Writer.Write(new byte[m_ui16MaxBitms]);
			m_Writer.Write(new byte[4]);
			m_aCounts[3]++;
		}

		public byte[] ToArray()
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(Encoding.ASCII.GetBytes("MIMIC 1.0".PadRight(400, '\0')));
			// Header byte order: configuration version 3, objects, icons, dynamic data objects,
			// alarms, then display type 1.
			writer.Write(new byte[]{ 3, (byte)m_aCounts[0], (byte)m_aCounts[3], (byte)m_aCounts[1], (byte)m_aCounts[2], 1 });
			writer.Write(m_ui16MaxBitms);
			writer.Write(m_ui16WallpaperSize);
			writer.Write((ushort)160);
			/* 20 bytes per column, 8 rows a byte, most significant bit first */
			for(int x = 0; x < 128; x++)
				for(int j = 0; j < 20; j++)
				{
					byte bySlice = 0;
					for(int k = 0; k < 8; k++)
						bySlice |= (byte)(m_aWallpaper[x, j * 8 + k] << (7 - k));
					writer.Write(bySlice);
				}
			writer.Write(new byte[4]);
			writer.Write(m_Records.ToArray());
			writer.Write(new byte[4]);
			return stream.ToArray();
		}

		public static string[] Names(ArrayList aNodes)
		{
			return aNodes.Cast<Node>().Select(node => node.m_sNodeName).ToArray();
		}

		public MIMICDecoder Decode()
		{
			MIMICDecoder decoder = new MIMICDecoder();
			decoder.SetData(new MemoryStream(ToArray()));
			return decoder;
		}

		/* The wallpaper of examples/feeder.ar: a busbar, a disconnector and a breaker below it, an earth
		 * switch on a branch with a ground under it, and a triangle at the end of the feeder line.
		 */
		public static MimicBuilder Feeder()
		{
			MimicBuilder builder = new MimicBuilder();
			builder.Draw(20, 10, 81, 2);
			builder.Draw(60, 12, 1, 8);
			builder.Draw(60, 30, 1, 10);
			builder.Draw(57, 40, 7, 10);
			builder.Draw(60, 50, 1, 50);
			builder.Draw(61, 70, 20, 1);
			builder.Draw(80, 71, 1, 9);
			builder.Draw(80, 90, 1, 5);
			builder.DrawPattern(77, 95, "XXXXXXX", ".......", ".XXXXX.", ".......", "..XXX..");
			builder.DrawPattern(57, 100, "XXXXXXX", ".XXXXX.", "..XXX..", "...X...");
			builder.Object(1, 32, 57, 20);
			builder.Object(2, 31, 57, 40);
			builder.Object(3, 33, 77, 80);
			builder.DynData(1, 1, 90, 40);
			builder.Alarm("CB closed", "CB open");
			builder.Icon(0, 7, 10);
			builder.Icon(0, 7, 10);
			builder.Icon(0, 7, 10);
			return builder;
		}

		/* An ar archive NAME.ar in its own folder holding NAME.bin (the config, then mimic.bin) and NAME.log */
		public static string Archive(string sDir, byte[] aMimic, string sObjType, string sLog = null)
		{
			byte[] aConfig = Encoding.ASCII.GetBytes("OBJTYPE = " + sObjType + "\r\n");
			if(sLog == null)
				sLog = "\\CONFIG\\relay.cfg," + aConfig.Length + "\r\n\\MIMIC\\mimic.bin," + aMimic.Length + "\r\n";
			Directory.CreateDirectory(Path.Combine(sDir, "archive"));
			List<byte> aBin = new List<byte>(aConfig);
			aBin.AddRange(aMimic);
			File.WriteAllBytes(Path.Combine(sDir, "feeder.bin"), aBin.ToArray());
			File.WriteAllText(Path.Combine(sDir, "feeder.log"), sLog);
			ProcessStartInfo info = new ProcessStartInfo("/usr/bin/ar", "rc archive/feeder.ar feeder.bin feeder.log");
			info.WorkingDirectory = sDir;
			// WaitForExit ensures the archive exists before its path is returned; ar must be
			// present at /usr/bin/ar.
			Process.Start(info).WaitForExit();
			return Path.Combine(sDir, "archive", "feeder.ar");
		}
	}
}
