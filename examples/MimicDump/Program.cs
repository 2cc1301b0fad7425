/*
 * Main checks the argument count, lets MIMICDecoder.SetData unpack and decode the archive, then
 * prints the header version and each list the decoder exposes, in a fixed order. NodeNames turns
 * an ArrayList of Node into one line of names. The exit code is 2 for wrong usage, 1 when SetData
 * throws and 0 otherwise.
 */
using System;
using System.Collections;
using MIMIC;

namespace MimicDump
{
	public class Program
	{
		/* MimicDump ARFILE AREXE OBJECTTYPE: prints what MIMICDecoder reads from the archive */
		public static int Main(string[] args)
		{
			if(args.Length != 3)
			{
				Console.Error.WriteLine("usage: MimicDump ARFILE AREXE OBJECTTYPE");
				return 2;
			}

			MIMICDecoder decoder = new MIMICDecoder();
			try
			{
				// The three arguments go in this order: the archive, the ar executable, the object
				// type. Any exception ends the run with only its message printed.
				decoder.SetData(args[0], args[1], args[2]);
			}
			catch(Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}

			// Fixed-length text fields come back padded, so NUL and space padding is trimmed
			// before printing.
			Console.WriteLine("Version: " + decoder.GetHeader().m_sVersion.TrimEnd('\0', ' '));

			Console.WriteLine("Objects:");
			foreach(MIMICObject Object in decoder.GetObjects())
				Console.WriteLine("  ID " + Object.m_byIDMIMIC + ", type " + Object.m_byObjectType + ", at " + Object.m_ui16PlaceX + "," + Object.m_ui16PlaceY + ", nodes " + NodeNames(Object.m_aNodes));

			Console.WriteLine("Dynamic data objects:");
			foreach(MIMICDynDataObject Object in decoder.GetDynDataObjects())
				Console.WriteLine("  ID " + Object.m_byIDMIMIC + ", type " + Object.m_byObjectType + ", at " + Object.m_ui16PlaceX + "," + Object.m_ui16PlaceY);

			Console.WriteLine("Alarms:");
			foreach(MIMICAlarm Alarm in decoder.GetAlarms())
				Console.WriteLine("  green \"" + Alarm.m_sLedTextGreen.TrimEnd('\0', ' ') + "\", red \"" + Alarm.m_sLedTextRed.TrimEnd('\0', ' ') + "\"");

			Console.WriteLine("Icons:");
			foreach(MIMICIcon Icon in decoder.GetIcons())
				Console.WriteLine("  " + Icon.m_byWidth + " x " + Icon.m_byHeight);

			Console.WriteLine("Nodes:");
			foreach(Node node in decoder.GetNodes())
				Console.WriteLine("  " + node.m_sNodeName + " at " + node.m_iX + "," + node.m_iY);

			Console.WriteLine("Busbars:");
			foreach(Busbar busbar in decoder.GetBusbars())
				Console.WriteLine("  " + busbar.m_sBusbarName + ", nodes " + NodeNames(busbar.m_aNodes));

			Console.WriteLine("Ground symbols:");
			foreach(Ground ground in decoder.GetGroundSymbols())
				Console.WriteLine("  at " + ground.m_iPosX + "," + ground.m_iPosY + ", " + ground.m_eDirection);

			Triangle triangle = decoder.GetTriangleSymbol();
			// A triangle that was found can still have no node, for example when its position lies
			// on a busbar piece, which gets no node of its own.
			if(triangle != null)
				Console.WriteLine("Triangle: at " + triangle.m_iPosX + "," + triangle.m_iPosY + ", " + triangle.m_eDirection + ", node " + (triangle.m_Node == null ? "none" : triangle.m_Node.m_sNodeName));
			else
				Console.WriteLine("Triangle: none");
			return 0;
		}

		private static string NodeNames(ArrayList aNodes)
		{
			ArrayList aNames = new ArrayList();
			foreach(Node node in aNodes)
				aNames.Add(node.m_sNodeName);
			// Names are joined with single spaces, so an empty list prints as an empty string.
			return String.Join(" ", (string[])aNames.ToArray(typeof(string)));
		}
	}
}
