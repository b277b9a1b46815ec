/*
 * Drives CHiLevelIO against a TScale that answers the table protocol. The scale unpacks each
 * written table into memory, keyed by both words, and packs it again when it is read.
 */
using System;
using Xunit;
using CommClass;
using HiLevelIO;
using Scale;

public class TableTests
{
	[Fact]
	public void WriteTableThenReadItBack()
	{
		byte[] table1 = {9, 4, 4, 4, 4, 4, 4, 1, 1, 2, 0, 0, 0};	// отрезок, пара, тройка нулей в хвосте
		byte[] table2 = {8, 7};
		using(new TScale("COM211", false))
		{
			CHiLevelIO hiLevelIO = new CHiLevelIO();
			Assert.Equal("", hiLevelIO.Open("COM211", TypeOfConnect.SyncComm, COMSpeed.s19200));

			// Both tables share the first word but differ in the second, so they are stored under
			// separate keys and each one reads back intact.
			hiLevelIO.WriteTable_500(0x10, 1, table1);
			hiLevelIO.WriteTable_500(0x10, 2, table2);
			hiLevelIO.ReadTable_500(0x10, 1);
			Assert.Equal(table1, hiLevelIO.atsArr);
			hiLevelIO.ReadTable_500(0x10, 2);
			Assert.Equal(table2, hiLevelIO.atsArr);

			//-- таблица больше буфера весов (3072 байта) не распаковывается
			Assert.Contains("Packet_Trashed", Assert.Throws<Exception>(() => hiLevelIO.WriteTable_500(0x10, 3, new byte[4000])).Message);
			hiLevelIO.Close();
		}
	}

	[Fact]
	public void ReadTableNeverWrittenIsIncorrectCommand()
	{
		using(new TScale("COM212", false))
		{
			CHiLevelIO hiLevelIO = new CHiLevelIO();
			hiLevelIO.Open("COM212", TypeOfConnect.SyncComm, COMSpeed.s19200);
			// The scale answers a read of a key that was never written with an error receipt,
			// which the call is expected to raise as Incorrect_Command.
			Assert.Contains("Incorrect_Command", Assert.Throws<Exception>(() => hiLevelIO.ReadTable_500(0x20, 1)).Message);
			hiLevelIO.Close();
		}
	}
}
