/*
 * Decodes a MIMIC binary: a fixed header with a packed wallpaper bitmap, followed by runs of
 * object, dynamic data, alarm and icon records, each tagged by a 16-bit ID. SetData(string,
 * string, string) copies an ar archive and a given AR.EXE into a Temp folder beside the archive
 * and runs AR.EXE there. It then finds the mimic.bin offset in the archive's .log listing and
 * hands the positioned stream to SetData(Stream). SetData(Stream) fills the decoder's lists and
 * checks ID uniqueness and icon references. It then passes the wallpaper to SymbolFinder and
 * NodeFinder, whose results replace the ground, triangle, node, busbar and object collections. The
 * Add and Set methods build the same collections by hand, sharing Node instances by name through
 * m_aNodes, so a later SetData(Stream) overwrites much of what they built; the remaining classes
 * are plain field holders.
 */
using System;
using System.Collections;
using System.IO;
using System.Diagnostics;

namespace MIMIC
{
	/// <summary>
	/// Holds one decoded MIMIC and everything derived from it; the record lists are never cleared,
	/// so repeated SetData calls accumulate records while the node, symbol and busbar collections
	/// are replaced.
	/// </summary>
	public class MIMICDecoder
	{
		/* MIMIC-file specific */
		private byte[,] m_aWallpaper = null;

		private MIMICHeader m_Header = null;
		private ArrayList m_aMIMICObjects = null;				/* Array of MIMIC objects */
		/// <summary>
		/// Objects whose type is outside the accepted list in SetData(Stream) land here and take no
		/// part in CheckIDs, CheckIcons or node finding.
		/// </summary>
		private ArrayList m_aMIMICUnknownObjects = null;
		private ArrayList m_aMIMICDynDataObjects = null;		/* Array of MIMIC dynamic data lables */
		private ArrayList m_aMIMICAlarms = null;				/* Array of MIMIC alarms */
		private ArrayList m_aMIMICIcons = null;					/* Array of MIMIC icons */
		/// <summary>
		/// The 32 bits after the last record: the ushort that ended the icon loop is the low half
		/// and the next ushort the high half.
		/// </summary>
		private uint m_ui32Reserved = 0;

		private ArrayList m_aGroundSymbols = null;
		private Triangle m_TriangleSymbol = null;

		/// <summary>
		/// Nodes shared by name: AddObject and SetTriangleSymbol look here before creating a node,
		/// and SetData(Stream) replaces the whole list with NodeFinder's result.
		/// </summary>
		private ArrayList m_aNodes = null;
		private ArrayList m_aBusbars = null;

		/* Constants */
		private const int MIMIC_OBJECT_ID = 0x101;
		/// <summary>
		/// SetData(Stream) expects the record runs in the order object, dynamic data, alarm, icon,
		/// which is not numeric order of these IDs.
		/// </summary>
		private const int MIMIC_DYNDATAOBJ_ID = 0x103;
		private const int MIMIC_ALARM_ID = 0x104;
		private const int MIMIC_ICON_ID = 0x102;

		private const int OBJECTS_MAX_AMOUNT = 40;
		private const int DYNDATAOBJECTS_MAX_AMOUNT = 40;
		private const int ALARMS_MAX_AMOUNT = 40;
		private const int ICONS_MAX_AMOUNT = 40;

		/// <summary>
		/// Types 0x1F to 0x22 (31 to 34) form the range whose undefined icons are not size-checked
		/// in CheckIcons.
		/// </summary>
		private const int ON_OFF_TYPE_MIN = 0x1F;
		private const int ON_OFF_TYPE_MAX = 0x22;

		/// <summary>
		/// 128 groups of 160 bits need 128 × 20 = 2560 packed bytes, matching
		/// MIMICHeader.WALLPAPER_SIZE.
		/// </summary>
		private const int WALLPAPER_WIDTH = 128;
		private const int WALLPAPER_HEIGHT = 160;

		private bool m_bTempFolderExisted = false;

		private int m_iUpperLeftX = 0;
		private int m_iUpperLeftY = 0;

		/* Constructor */
		public MIMICDecoder()
		{
			m_Header = new MIMICHeader();

			// Lists start empty rather than null, so the getters and Add methods work before
			// anything is decoded.
			m_aMIMICObjects = new ArrayList();
			m_aMIMICUnknownObjects = new ArrayList();
			m_aMIMICDynDataObjects = new ArrayList();
			m_aMIMICAlarms = new ArrayList();
			m_aMIMICIcons = new ArrayList();

			m_aGroundSymbols = new ArrayList();
			m_aNodes = new ArrayList();
			m_aBusbars = new ArrayList();
		}

		/// <summary>
		/// Must be called before SetData, because the values are read only when FindNodes runs.
		/// </summary>
		public void SetUpperLeftCoordinate(int iX, int iY)
		{
			m_iUpperLeftX = iX;
			m_iUpperLeftY = iY;
		}

		public void SetData(string sARFile, string sAR_EXE, string sObjectTypeName)
		{
			/* This function takes the ar-file, and unpacks it. 
			 * It scans the ar-file for .log files so SetData(Stream) knows where to start reading the mimic.bin
			 */ 
			ArrayList arFilesTable = new ArrayList();

			string sTempfolder;

			int iStartIndex = 0;
			int iSizeOfMimic = 0;

			// An empty string is UnpackARFile's failure signal; it has already removed any folder
			// it created.
			sTempfolder = UnpackARFile(sARFile, sAR_EXE);
			if(sTempfolder == "")
			{
				throw new Exception("Couldn't unpack ar file");
			}

			// The copy of the archive inside Temp is scanned, and its .log sibling supplies the
			// member offsets.
			ReadARFileReferences(Path.Combine(sTempfolder,Path.GetFileName(sARFile)), sObjectTypeName, ref arFilesTable);
  
			if(arFilesTable.Count == 0)
				throw new Exception("Ar file doesn't contain files");

			// Each row is [dir, file, offset, size]; the first mimic.bin row wins, though one at
			// offset 0 leaves iStartIndex zero, so a later mimic.bin row can still replace it.
			foreach(string[] table in arFilesTable)
			{
				if(table[1].ToLower() == "mimic.bin" && iStartIndex == 0)
				{
					iStartIndex = int.Parse(table[2]);
					iSizeOfMimic = int.Parse(table[3]);
				}
				
			}

			// The file opened is <archive name>.bin in Temp; e.g. if the .log lists a 120-byte
			// member before mimic.bin, reading starts at byte 120.
			using(StreamReader sr = new StreamReader(Path.Combine(sTempfolder,Path.GetFileNameWithoutExtension(sARFile)+".bin")))
			{
				/* Goto position where in mimic.bin that is the MIMIC-file only content. */
				sr.BaseStream.Seek(iStartIndex,SeekOrigin.Begin);

				/* Interpret result file to objects */
				SetData(sr.BaseStream);
			}

			// Deletion errors are ignored, a folder that existed before unpacking is left in
			// place, and any exception thrown earlier in this method skips the deletion entirely.
			try
			{
				if(!m_bTempFolderExisted)
					Directory.Delete(sTempfolder,true);
			}
			catch
			{}
		}

		/// <summary>
		/// Rejects the archive if any OBJTYPE line names another object type, then builds the
		/// member table from the matching .log file.
		/// </summary>
		private void ReadARFileReferences(string sARFile, string sObjectTypeName, ref ArrayList arFilesTable)
		{
			string[] sBinFiles;

			string sFilename = sARFile;

			// A missing path that is not a .txt falls back to the first *.bin in the same folder;
			// with none there the call fails with "renamedAR".
			if(!File.Exists(sFilename) && Path.GetExtension(sFilename) != ".txt")
			{
				sBinFiles = Directory.GetFiles(Directory.GetParent(sFilename).FullName, "*.bin");

				if(sBinFiles.Length > 0)
					sFilename = sBinFiles[0];
				else
					throw new Exception("renamedAR");
			}

			using(StreamReader srObjects = new StreamReader(sFilename))
			{
				string sLine;
 
				while((sLine = srObjects.ReadLine()) != null)
				{
					// Characters 10 to 12, just after "OBJTYPE = ", must match the first three
					// letters of sObjectTypeName case-insensitively; PadRight(13) keeps Substring
					// in range for 10- to 12-character lines, and sObjectTypeName needs at least
					// three characters.
					if(sLine.ToUpper().IndexOf("OBJTYPE") >= 0)
						if((sLine.Length > 9) && !sLine.ToUpper().PadRight(13).Substring(10, 3).Equals(sObjectTypeName.ToUpper().Substring(0, 3))) // OBJTYPE =
						{
							srObjects.Close();
							throw new Exception("incompatibleIEDTypes");
						}
				}
				srObjects.Close();
			}

			// Member sizes come from a .log file with the same base name beside the scanned file.
			sFilename = Path.Combine(Path.GetDirectoryName(sFilename),Path.GetFileNameWithoutExtension(sFilename)+".log");
			using(StreamReader srOffsets = new StreamReader(sFilename))
			{
				string sLine;
				string[] sRow;
				string sDir, sFile;
				int iSize;
				int iOffset = 0;

				while((sLine = srOffsets.ReadLine()) != null)
				{
					sRow = sLine.Split(',');
					// Only lines with exactly one comma and a non-empty size are used; int.Parse
					// throws on a non-numeric size.
					if(sRow.Length != 2 || sRow[1].Length <= 0)
						continue;
					iSize = int.Parse(sRow[1]);
					// Example: "pkg\sub\mimic.bin,5000" gives file "mimic.bin" and dir
					// "sub\mimic.bin", since the join starts after the first segment and runs to
					// the end.
					sRow = sRow[0].Split('\\');
					sFile = sRow[sRow.Length - 1];
					sDir = String.Join("\\",sRow, 1, sRow.Length - 1);

					string[] tableRow = new string[]{
														sDir,
														sFile,
														iOffset.ToString(),
														iSize.ToString()
													};
					arFilesTable.Add(tableRow);
					// Offsets are running totals of earlier sizes, e.g. sizes 120 and 5000 give
					// offsets 0 and 120.
					iOffset += iSize;
				}
				srOffsets.Close();
			}
		}

		/// <summary>
		/// Returns the Temp folder after extraction, or an empty string on any failure after
		/// deleting the folder if it created it.
		/// </summary>
		private string UnpackARFile(string sARFile, string sAR_EXE)
		{
			string sTempfolder;


			/* Create/Check Temp folder */
			sTempfolder = Path.Combine(Path.GetDirectoryName(sARFile),"Temp");
			// m_bTempFolderExisted is recorded here and later decides whether SetData or this
			// method may delete the folder.
			if(Directory.Exists(sTempfolder))
				m_bTempFolderExisted = true;
			else
				m_bTempFolderExisted = false;
			// CreateDirectory is outside the try, so a failure here propagates as an exception
			// instead of returning an empty string.
			if(!m_bTempFolderExisted)
				Directory.CreateDirectory(sTempfolder);

			/* Copy files to Temp folder */
			try
			{
				// Both copies overwrite, so files left by an earlier run in the same folder are
				// replaced.
				File.Copy(sARFile, Path.Combine(sTempfolder, Path.GetFileName(sARFile)),true);

				File.Copy(sAR_EXE,Path.Combine(sTempfolder,"AR.EXE"),true);

				/* Run ar.exe */
				Process arProcess = new Process();
				// The archive is named relative to Temp, which works because Temp is set as the
				// working directory below.
				string sArg = " x \"" + Path.GetFileName(sARFile) + "\"";

				arProcess.StartInfo.FileName = Path.Combine(sTempfolder,"AR.EXE");
				arProcess.StartInfo.CreateNoWindow = true;
				arProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				arProcess.StartInfo.Arguments = sArg;
				arProcess.StartInfo.WorkingDirectory = sTempfolder;


				arProcess.Start();

				// Blocks until AR.EXE exits, with no timeout.
				arProcess.WaitForExit();
				arProcess.Close();

				/* Check result */
				string sPrj = Path.Combine(sTempfolder,Path.GetFileNameWithoutExtension(Path.GetFileName(sARFile)) + ".prj");
 
				// A .prj file with the archive's base name present after the run counts as
				// failure.
				if(File.Exists(sPrj))
				{
					/* Ar.exe failed */
					try
					{
						if(!m_bTempFolderExisted)
							Directory.Delete(sTempfolder,true);
					}
					catch
					{}
					return "";
				}
			}
			catch(Exception)
			{
				/* Ar.exe failed */
				try
				{
					if(!m_bTempFolderExisted)
						Directory.Delete(sTempfolder,true);
				}
				catch
				{}
				return "";
			}
			return sTempfolder;
		}

		public void SetData(Stream stream)
		{
			/* This function is to decode the mimic.bin file that is a part of an ar-file 
			 */

			/* open the BinaryReader */
			BinaryReader Reader = new BinaryReader(stream);

			// Must come first: the header supplies m_ui16MaxBitms, which SetIconData uses as the
			// icon bitmap length.
			SetHeaderData(Reader);

			// BinaryReader reads little-endian, so an object record begins with the bytes 0x01
			// 0x01.
			ushort iRecordID = Reader.ReadUInt16();

			while (iRecordID == MIMIC_OBJECT_ID)
			{
				MIMICObject Object = new MIMICObject();

				SetObjectData(Object, Reader);
				/* Add all wanted MIMIC-objects in this list */
				switch(Object.m_byObjectType)
				{
					// Accepted types are 1, 2, 11 to 15, 21 to 28, 31 to 34 (the on/off range) and
					// 41 to 42.
					case 1:
					case 2:
					case 11:
					case 12:
					case 13:
					case 14:
					case 15:
					case 21:
					case 22:
					case 23:
					case 24:
					case 25:
					case 26:
					case 27:
					case 28:
					case ON_OFF_TYPE_MIN:
					case 32:
					case 33:
					case ON_OFF_TYPE_MAX:
					case 41:
					case 42:
						/* These objects will be added to the array */
						m_aMIMICObjects.Add(Object);
						break;
					default:
						/* All other objects will be saved in the unknown objects list */
						m_aMIMICUnknownObjects.Add(Object);
						break;
				}
				iRecordID = Reader.ReadUInt16();
			}

			// A run may be empty: if the ID after the objects is already 0x104, this loop is
			// skipped and alarms are read next.
			while(iRecordID == MIMIC_DYNDATAOBJ_ID)
			{
				MIMICDynDataObject Object = new MIMICDynDataObject();

				SetDynDataObjectData(Object, Reader);

				m_aMIMICDynDataObjects.Add(Object);

				iRecordID = Reader.ReadUInt16();
			}

			while(iRecordID == MIMIC_ALARM_ID)
			{
				MIMICAlarm Alarm = new MIMICAlarm();

				SetAlarmData(Alarm, Reader);

				m_aMIMICAlarms.Add(Alarm);

				iRecordID = Reader.ReadUInt16();
			}

			// An ID arriving out of order ends all remaining loops and is stored as part of
			// m_ui32Reserved instead of being read as a record.
			while(iRecordID == MIMIC_ICON_ID)
			{
				MIMICIcon Icon = new MIMICIcon();

				SetIconData(Icon, Reader);

				m_aMIMICIcons.Add(Icon);

				iRecordID = Reader.ReadUInt16();
			}

			// Example: final ushorts 0x1234 then 0xABCD give m_ui32Reserved = 0xABCD1234.
			m_ui32Reserved = iRecordID;
			m_ui32Reserved |= (uint)Reader.ReadUInt16() << 16;


			// The checks run before the finders, so duplicate IDs or missing icons throw before
			// any nodes are built.
			CheckIDs();
			CheckIcons();

			SymbolFinder  sf = new SymbolFinder();
			// Overwrites the ground list and triangle, discarding any set earlier by
			// SetGroundSymbols or SetTriangleSymbol.
			sf.FindSymbols(m_aWallpaper, WALLPAPER_WIDTH, WALLPAPER_HEIGHT, out m_aGroundSymbols, out m_TriangleSymbol);

			NodeFinder nf  = new NodeFinder();
			// The object list goes in by ref and can be replaced, and the returned nodes replace
			// m_aNodes.
			m_aNodes = nf.FindNodes(m_aWallpaper, WALLPAPER_WIDTH, WALLPAPER_HEIGHT, ref m_aMIMICObjects, m_aMIMICIcons, m_aGroundSymbols, m_TriangleSymbol, m_iUpperLeftX, m_iUpperLeftY);
			// Busbars come from the same NodeFinder instance, so this must follow FindNodes.
			m_aBusbars = nf.GetBusbars();
		}

		/// <summary>
		/// Reads the 2976-byte header: 400 version bytes, six single bytes, MaxBitms, the size
		/// check, the row count, 2560 wallpaper bytes and two reserved ushorts.
		/// </summary>
		private void SetHeaderData(BinaryReader Reader)
		{
			System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();

			m_Header.m_sVersion = encoding.GetString(Reader.ReadBytes(m_Header.GetVersionTextSize()));

			m_Header.m_byConfVers = Reader.ReadByte();
			m_Header.m_byObjAmount = Reader.ReadByte();
			m_Header.m_byIconAmount = Reader.ReadByte();
			m_Header.m_byDynAmount = Reader.ReadByte();
			m_Header.m_byAlarmAmount = Reader.ReadByte();
			m_Header.m_byDisplayType = Reader.ReadByte();
			m_Header.m_ui16MaxBitms = Reader.ReadUInt16();

			// The stored size must equal 2560; it is only compared, and the read below uses the
			// header's default length.
			if(Reader.ReadUInt16() !=  m_Header.GetWallpaperSize())
			{
				throw new Exception("Wrong wallpaper size");
			}

			m_Header.m_ui16Rows = Reader.ReadUInt16();
			m_Header.m_aWallpaper = Reader.ReadBytes(m_Header.m_ui16WallpaperSize);
			m_Header.m_ui16Reserved = Reader.ReadUInt16();
			m_Header.m_ui16Reserved2 = Reader.ReadUInt16();

			/* Make rows to column */

			byte[,] aWallpaper = new byte[WALLPAPER_HEIGHT,WALLPAPER_WIDTH];
			
			// Bits are taken most significant first: byte j + i*20 fills positions j*8 to j*8+7 of
			// group i, e.g. byte 21 = 0x80 sets position 8 of group 1.
			for(int i = 0 ; i < WALLPAPER_WIDTH ; i++)
			{				
				for(int j = 0 ; j < 20 ; j++)
				{
					for(int k = 0; k < 8; k++)
					{
						byte slice = m_Header.m_aWallpaper[j+(i*20)];

						slice >>= 7 - k;
						slice &= 0x01;

						aWallpaper[j*8+k,i] = slice;
					}
				}
			}

			/* Rotate array 90 degrees */
			m_aWallpaper = new byte[WALLPAPER_WIDTH,WALLPAPER_HEIGHT];
			// Transposing the [160,128] buffer gives m_aWallpaper[i, j*8+k], so groups and bits
			// keep the order in which they are stored.
			for(int i = 0; i < WALLPAPER_WIDTH; i++)
				for(int j = 0; j < WALLPAPER_HEIGHT; j++)
					m_aWallpaper[i,j] = aWallpaper[j,i];
		}

		/// <summary>
		/// Reads the 18 bytes after an object ID; m_ui16ID is set to the constant, not read.
		/// </summary>
		private void SetObjectData(MIMICObject Object, BinaryReader Reader)
		{
			Object.m_ui16ID = MIMIC_OBJECT_ID;
			Object.m_byIDMIMIC = Reader.ReadByte();
			Object.m_byPriority = Reader.ReadByte();
			Object.m_byObjectType = Reader.ReadByte();
			Object.m_ui16PlaceX = Reader.ReadUInt16();
			Object.m_ui16PlaceY = Reader.ReadUInt16();
			Object.m_byOpenIcon = Reader.ReadByte();
			Object.m_byCloseIcon = Reader.ReadByte();
			Object.m_byUndefinedIcon1 = Reader.ReadByte();
			Object.m_byUndefinedIcon2 = Reader.ReadByte();
			Object.m_byIDConnect = Reader.ReadByte();
			Object.m_byOpenLedInd = Reader.ReadByte();
			Object.m_byCloseLedInd = Reader.ReadByte();
			Object.m_ui16Reserved = Reader.ReadUInt16();
			Object.m_ui16Reserved2 = Reader.ReadUInt16();
		}

		/// <summary>
		/// Reads the 12 bytes after a dynamic data ID.
		/// </summary>
		private void SetDynDataObjectData(MIMICDynDataObject Object, BinaryReader Reader)
		{
			Object.m_ui16ID = MIMIC_DYNDATAOBJ_ID;
			Object.m_byIDMIMIC = Reader.ReadByte();
			Object.m_byObjectType = Reader.ReadByte();
			Object.m_ui16PlaceX = Reader.ReadUInt16();
			Object.m_ui16PlaceY = Reader.ReadUInt16();
			Object.m_byHeight = Reader.ReadByte();
			Object.m_byWidth = Reader.ReadByte();
			Object.m_ui16Reserved = Reader.ReadUInt16();
			Object.m_ui16Reserved2 = Reader.ReadUInt16();
		}

		/// <summary>
		/// Reads 37 bytes: LED mode, 16-byte green text, 16-byte red text, two colours and a
		/// reserved ushort; the texts are not trimmed.
		/// </summary>
		private void SetAlarmData(MIMICAlarm Alarm, BinaryReader Reader)
		{
			Alarm.m_ui16ID = MIMIC_ALARM_ID;
			Alarm.m_byLedMode = Reader.ReadByte();

			System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();

			Alarm.m_sLedTextGreen = encoding.GetString(Reader.ReadBytes(Alarm.GetAlarmTextSize()));

			Alarm.m_sLedTextRed = encoding.GetString(Reader.ReadBytes(Alarm.GetAlarmTextSize()));

			Alarm.m_byOffColor = Reader.ReadByte();
			Alarm.m_byOnColor = Reader.ReadByte();
			Alarm.m_ui16Reserved = Reader.ReadUInt16();
		}

		/// <summary>
		/// Reads 4 bytes, a bitmap of the header's m_ui16MaxBitms bytes whatever m_bySize holds,
		/// then 4 reserved bytes.
		/// </summary>
		private void SetIconData(MIMICIcon Icon, BinaryReader Reader)
		{
			Icon.m_ui16ID = MIMIC_ICON_ID;
			Icon.m_byIconID = Reader.ReadByte();
			Icon.m_byHeight = Reader.ReadByte();
			Icon.m_byWidth = Reader.ReadByte();
			Icon.m_bySize = Reader.ReadByte();

			Icon.m_aIcon = Reader.ReadBytes(m_Header.m_ui16MaxBitms);

			Icon.m_ui16Reserved = Reader.ReadUInt16();
			Icon.m_ui16Reserved2 = Reader.ReadUInt16();
		}

		/// <summary>
		/// Only accepted objects and dynamic data objects are checked; the unknown list is not.
		/// </summary>
		private void CheckIDs()
		{
			/* Check that only one object has the same id */
			ArrayList idList = new ArrayList();

			for (int i = 0; i < m_aMIMICObjects.Count; i++)
				idList.Add(((MIMICObject)m_aMIMICObjects[i]).m_byIDMIMIC);

			// Sorting makes duplicates adjacent, e.g. IDs 5, 3, 5 sort to 3, 5, 5 and throw; empty
			// and single-entry lists pass.
			idList.Sort(0, idList.Count, null);

			for (int i = 0; i < idList.Count - 1; i++)
			{
				if ((byte)(idList[i]) == (byte)(idList[i+1]))
				{
					/* Objects don't have unique IDs */
					throw new Exception("Objects don't have unique IDs");
				}
			}

			/* Check that only one dynamic data object has the same id */
			idList.Clear();
			for (int i = 0; i < m_aMIMICDynDataObjects.Count; i++)
				idList.Add(((MIMICDynDataObject)m_aMIMICDynDataObjects[i]).m_byIDMIMIC);

			idList.Sort(0, idList.Count, null);

			for (int i = 0; i < idList.Count - 1; i++)
			{
				if ((byte)(idList[i]) == (byte)(idList[i+1]))
				{
					/* Dynamic data objects don't have unique IDs */
					throw new Exception("Dyndataobjects don't have unique IDs");
				}
			}
		}

		/// <summary>
		/// For each accepted object, finds its open, close and two undefined icons and compares
		/// their sizes, throwing on the first problem.
		/// </summary>
		private void CheckIcons()
		{
			/* Check that the needed icons are available (based on object specs) */
			for(int i = 0; i < m_aMIMICObjects.Count; i ++)
			{
				MIMICObject Object = (MIMICObject)m_aMIMICObjects[i];

				byte byOpenIcon		= Object.m_byOpenIcon;
				byte byCloseIcon	= Object.m_byCloseIcon;
				byte byUndefIcon1	= Object.m_byUndefinedIcon1;
				byte byUndefIcon2	= Object.m_byUndefinedIcon2;

				byte byOpenHeight	= 0;
				byte byOpenWidth	= 0;
				byte byCloseHeight	= 0;
				byte byCloseWidth	= 0;
				byte byUndefHeight1	= 0;
				byte byUndefWidth1	= 0;
				byte byUndefHeight2	= 0;
				byte byUndefWidth2	= 0;

				bool bOpenFound		= false;
				bool bCloseFound	= false;
				bool bUndefFound1	= false;
				bool bUndefFound2	= false;

				for(int j = 0; j < m_aMIMICIcons.Count; j++)
				{
					MIMICIcon Icon = (MIMICIcon)m_aMIMICIcons[j];
					byte id = Icon.m_byIconID;

					/* Configuration files don't seem to have that field filled in but rely on the 
					 * index. So filling it in here.
					 */ 
					if(id == 0)
						id = (byte)(j+1);

					// Example: a third icon stored with ID 0 is matched as icon 3.
					if(id == byOpenIcon)
					{
						bOpenFound = true;
						byOpenHeight = Icon.m_byHeight;
						byOpenWidth = Icon.m_byWidth;
					}

					if(id == byCloseIcon)
					{
						bCloseFound = true;
						byCloseHeight = Icon.m_byHeight;
						byCloseWidth = Icon.m_byWidth;
					}

					if(id == byUndefIcon1)
					{
						bUndefFound1 = true;
						byUndefHeight1 = Icon.m_byHeight;
						byUndefWidth1 = Icon.m_byWidth;
					}

					if(id == byUndefIcon2)
					{
						bUndefFound2 = true;
						byUndefHeight2 = Icon.m_byHeight;
						byUndefWidth2 = Icon.m_byWidth;
					}
					// The scan stops once all four are found; if several icons share an ID, the
					// last one seen before then supplies the size.
					if(bOpenFound && bCloseFound && bUndefFound1 && bUndefFound2)
						break;
				}

				/* Check that all icons was found */
				if(!bOpenFound || !bCloseFound || !bUndefFound1 || !bUndefFound2)
				{
					throw new Exception("Needed icon not found");
				}

				// Open and close sizes must match for every object type.
				if(byOpenHeight != byCloseHeight || byOpenWidth != byCloseWidth)
				{
					throw new Exception("Open and close icons not the same size");
				}

				// Types 31 to 34 skip the undefined-icon size comparison but still need those
				// icons to exist.
				if(Object.m_byObjectType >= ON_OFF_TYPE_MIN && Object.m_byObjectType <= ON_OFF_TYPE_MAX)
				{
					/* The objects Breaker, Disconnector and Switch don't have undefined icons, but use open and close icons as undefined icons */
				}
				else
				if(byOpenHeight != byUndefHeight1
					|| byOpenHeight != byUndefHeight2
					|| byOpenWidth != byUndefWidth1
					|| byOpenWidth != byUndefWidth2)
				{
					throw new Exception("Icons not the same size");
				}
			}
		}


		/* Function to access header variable and its properties */
		public MIMICHeader GetHeader()
		{
			// The getters return the decoder's own instances, so changes made by callers affect
			// later decoding and Add calls.
			return m_Header;
		}

		/* Functions to access the object variables */
		public ArrayList GetObjects()
		{
			/* Return the Objects array */
			return m_aMIMICObjects;
		}

		/// <summary>
		/// With no attributes passed, the object keeps the empty Hashtable from its constructor.
		/// </summary>
		public void AddObject(ushort iID, byte bType, ushort iPlaceX, ushort iPlaceY, ArrayList aNodeNames)
		{
			AddObject(iID, bType, null, iPlaceX, iPlaceY, aNodeNames);
		}

		/// <summary>
		/// Builds an object by hand: m_ui16ID takes iID rather than 0x101, and no ID or icon checks
		/// run.
		/// </summary>
		public void AddObject(ushort iID, byte bType, Hashtable hAttributes, ushort iPlaceX, ushort iPlaceY, ArrayList aNodeNames)
		{
			MIMICObject miObject = new MIMICObject();

			miObject.m_ui16ID = iID;
			miObject.m_byObjectType = bType;
			miObject.m_ui16PlaceX = iPlaceX;
			miObject.m_ui16PlaceY = iPlaceY;
			// Hashtable.Clone is shallow, so keys and values stay shared with the caller's table.
			if(hAttributes != null)
				miObject.m_hAttributes = (Hashtable)hAttributes.Clone();

			if(aNodeNames != null)
			{
				foreach(string sNodeName in aNodeNames)
				{
					/* Check if node name already exists in node list */ 
					bool bExists = false;
					foreach(Node exNode in m_aNodes)
					{
						if(exNode.m_sNodeName == sNodeName)
						{
							bExists = true;
							miObject.m_aNodes.Add(exNode);
							break;
						}
					}

					if(!bExists)
					{
						/* Create new node first */
						Node newNode = new Node();
						newNode.m_sNodeName = sNodeName;
						miObject.m_aNodes.Add(newNode);
						// Names of at least 8 characters starting with "Busbar" stay on the object
						// but are not registered, so each object using one gets its own Node;
						// "Busbar1/A" is not registered, "Busbar1" (7 characters) is.
						if(!(sNodeName.Length >= 8 && sNodeName.Substring(0,6) == "Busbar"))
							m_aNodes.Add(newNode);
					}
				}
			}

			m_aMIMICObjects.Add(miObject);
		}

		/* Function to access the DynDataObject variables */
		public ArrayList GetDynDataObjects()
		{
			/* Return the DynDataObjects array */
			return m_aMIMICDynDataObjects;
		}

		/* Functions to access the alarm variables */
		public ArrayList GetAlarms()
		{
			/* Return the alarms array */
			return m_aMIMICAlarms;
		}

		public ArrayList GetIcons()
		{
			/* Return the icons array */
			return m_aMIMICIcons;
		}

		public ArrayList GetNodes()
		{
			return m_aNodes;
		}

		public ArrayList GetBusbars()
		{
			return m_aBusbars;
		}

		/// <summary>
		/// Nodes are named busbar/node, e.g. "BB1" and "N1" give "BB1/N1"; they are new instances,
		/// not added to m_aNodes and not linked to object nodes of the same name.
		/// </summary>
		public void AddBusbar(string sName, ArrayList aNodeNames)
		{
			Busbar busbar = new Busbar();
			busbar.m_sBusbarName = sName;
			busbar.m_aNodes = new ArrayList();
			if(aNodeNames != null)
			{
				foreach(string sNodeName in aNodeNames)
				{
					Node node = new Node();
					node.m_sNodeName = sName+"/"+sNodeName;
					busbar.m_aNodes.Add(node);
				}
			}
			// Recreated if a previous assignment left the list null.
			if(m_aBusbars == null)
				m_aBusbars = new ArrayList();
			m_aBusbars.Add(busbar);
		}

		public Triangle GetTriangleSymbol()
		{
			return m_TriangleSymbol;
		}

		/// <summary>
		/// Replaces any earlier triangle; its node is reused by name or created and registered in
		/// m_aNodes.
		/// </summary>
		public void SetTriangleSymbol(int iPlaceX, int iPlaceY, string sNodeName, Direction dir)
		{
			Triangle triangle = new Triangle(iPlaceX, iPlaceY, dir);

			/* Check if node name already exists in node list */ 
			bool bExists = false;
			foreach(Node exNode in m_aNodes)
			{
				if(exNode.m_sNodeName == sNodeName)
				{
					bExists = true;
					triangle.m_Node = exNode;
					break;
				}
			}

			if(!bExists)
			{
				/* Create new node first */
				Node newNode = new Node();
				newNode.m_sNodeName = sNodeName;
				triangle.m_Node = newNode;
				m_aNodes.Add(newNode);
			}

			m_TriangleSymbol = triangle;
		}

		public ArrayList GetGroundSymbols()
		{
			return m_aGroundSymbols;
		}

		/// <summary>
		/// Unlike the other setters, always registers a new node with the given position, even when
		/// the name exists; the Ground keeps no link to that node.
		/// </summary>
		public void SetGroundSymbols(int iPlaceX, int iPlaceY, string sNodeName, Direction dir)
		{
			Ground ground = new Ground(iPlaceX, iPlaceY, dir);

			Node newNode = new Node();
			newNode.m_sNodeName = sNodeName;
			newNode.m_iX = iPlaceX;
			newNode.m_iY = iPlaceY;
			m_aNodes.Add(newNode);
			m_aGroundSymbols.Add(ground);
		}
	}

	/* MIMIC-classes */

	public class MIMICHeader
	{
		/// <summary>
		/// Length of the ASCII version text at the start of the header.
		/// </summary>
		public const int VERSION_TEXTSIZE = 400;
		public const ushort WALLPAPER_SIZE = 160*16;

		public string m_sVersion = "";
		public byte m_byConfVers = 0;
		public byte m_byObjAmount = 0;
		public byte m_byIconAmount = 0;
		public byte m_byDynAmount = 0;
		public byte m_byAlarmAmount = 0;
		public byte m_byDisplayType = 0;
		/// <summary>
		/// Bitmap byte count read for every icon.
		/// </summary>
		public ushort m_ui16MaxBitms = 0;
		/// <summary>
		/// SetHeaderData uses this as the wallpaper read length, and nothing changes it from the
		/// default.
		/// </summary>
		public ushort m_ui16WallpaperSize = MIMICHeader.WALLPAPER_SIZE;
		public ushort m_ui16Rows = 0;
		public byte[] m_aWallpaper;
		public ushort m_ui16Reserved = 0;
		public ushort m_ui16Reserved2 = 0;

		/* Constructor */
		public MIMICHeader()
		{
		}

		public int GetVersionTextSize()
		{
			return VERSION_TEXTSIZE;
		}

		public ushort GetWallpaperSize()
		{
			return WALLPAPER_SIZE;
		}

	}

	/// <summary>
	/// One decoded or hand-built object; each instance starts with its own empty node list and
	/// attribute table.
	/// </summary>
	public class MIMICObject
	{
		public ushort m_ui16ID = 0;
		public Hashtable m_hAttributes = new Hashtable();
		public ArrayList m_aNodes;
		public byte m_byIDMIMIC = 0;
		public byte m_byPriority = 0;
		public byte m_byObjectType = 0;
		public ushort m_ui16PlaceX = 0;
		public ushort m_ui16PlaceY = 0;
		public byte m_byOpenIcon = 0;
		public byte m_byCloseIcon = 0;
		public byte m_byUndefinedIcon1 = 0;
		public byte m_byUndefinedIcon2 = 0;
		public byte m_byIDConnect = 0;
		public byte m_byOpenLedInd = 0;
		public byte m_byCloseLedInd = 0;
		public ushort m_ui16Reserved = 0;
		public ushort m_ui16Reserved2 = 0;

		/* Constructor */
		public MIMICObject()
		{
			m_aNodes = new ArrayList();
		}
	}

	public class MIMICDynDataObject
	{
		public ushort m_ui16ID = 0;
		public byte m_byIDMIMIC = 0;
		public byte m_byObjectType = 0;
		public ushort m_ui16PlaceX = 0;
		public ushort m_ui16PlaceY = 0;
		public byte m_byHeight = 0;
		public byte m_byWidth = 0;
		public ushort m_ui16Reserved = 0;
		public ushort m_ui16Reserved2 = 0;
		
		/* Constructor */
		public MIMICDynDataObject()
		{
		}
	}

	public class MIMICAlarm
	{
		/// <summary>
		/// Each LED text is a fixed 16 bytes.
		/// </summary>
		private const int MIMIC_ALARM_TEXTSIZE = 16;
		public ushort m_ui16ID = 0;
		public byte m_byLedMode = 0;
		public string m_sLedTextGreen = "";
		public string m_sLedTextRed = "";
		public byte m_byOffColor = 0;
		public byte m_byOnColor = 0;
		public ushort m_ui16Reserved = 0;
		
		/* Constructor */
		public MIMICAlarm()
		{
		}

		public int GetAlarmTextSize()
		{
			return MIMIC_ALARM_TEXTSIZE;
		}
	}

	public class MIMICIcon
	{
		public ushort m_ui16ID = 0;
		public byte m_byIconID = 0;
		public byte m_byHeight = 0;
		public byte m_byWidth = 0;
		public byte m_bySize = 0;
		/// <summary>
		/// Length equals the header's m_ui16MaxBitms.
		/// </summary>
		public byte[] m_aIcon;
		public ushort m_ui16Reserved = 0;
		public ushort m_ui16Reserved2 = 0;

		/* Constructor */
		public MIMICIcon()
		{
		}
	}

	public class Ground
	{
		public int m_iPosX;
		public int m_iPosY;
		public Direction m_eDirection;

		public Ground(int iXpos, int iYpos, Direction eDirection)
		{
			m_iPosX = iXpos;
			m_iPosY = iYpos;
			m_eDirection = eDirection;
		}
	}

	public class Triangle
	{
		public int m_iPosX;
		public int m_iPosY;
		public Direction m_eDirection;
		/// <summary>
		/// Null until SetTriangleSymbol assigns a node.
		/// </summary>
		public Node m_Node;

		public Triangle(int iXpos, int iYpos, Direction eDirection)
		{
			m_iPosX = iXpos;
			m_iPosY = iYpos;
			m_eDirection = eDirection;
			m_Node = null;
		}
	}
}
