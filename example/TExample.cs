// Writes a table to the scale on a COM port and reads it back:
// Example COMn word1 word2 bytes (the words and the bytes in hex)
using System;
using HiLevelIO;

public class TExample
{
	public static int Main(string[] args)
	{
		if(args.Length < 4)
		{
			Console.WriteLine("usage: Example COMn word1 word2 bytes");
			// Exit codes: 2 for usage, 1 when the port or the exchange fails, 0 on success.
			return 2;
		}

		CHiLevelIO hiLevelIO = new CHiLevelIO();

		//-- список портов закрывает открытый порт, поэтому он раньше Open
		Console.WriteLine("COM ports: " + string.Join(" ", (string[])new System.Collections.ArrayList(hiLevelIO.GetCOMPortList()).ToArray(typeof(string))));

		string error = hiLevelIO.Open(args[0], TypeOfConnect.SyncComm, CommClass.COMSpeed.s19200);
		if(error != "")
		{
			Console.WriteLine(error);
			return 1;
		}

		try
		{
			// Hex words over FFFF and odd-length byte strings throw here and end with code 1; the
			// finally still closes the port.
			ushort word1 = Convert.ToUInt16(args[1], 16);
			ushort word2 = Convert.ToUInt16(args[2], 16);
			hiLevelIO.WriteTable_500(word1, word2, Convert.FromHexString(args[3]));
			hiLevelIO.ReadTable_500(word1, word2);
			Console.WriteLine("table " + word1.ToString("X") + " " + word2.ToString("X") + ": " + BitConverter.ToString(hiLevelIO.atsArr));
		}
		catch(Exception ex)
		{
			Console.WriteLine(ex.Message);
			return 1;
		}
		finally
		{
			hiLevelIO.Close();
		}
		return 0;
	}
}
