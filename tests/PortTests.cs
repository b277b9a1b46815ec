/*
 * Runs the port layers against a TScale in loopback mode, which echoes every byte back. Each test
 * links its own port name and checks opening and closing, the port list, and raw and VAS-framed
 * exchanges.
 */
using System;
using System.Linq;
using Xunit;
using CommClass;
using HiLevelIO;
using Scale;

//-- стенд весов и TMNP5.decompArr общие: тесты идут по одному
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PortTests
{
	[Fact]
	public void OpenAndCloseAPort()
	{
		CHiLevelIO hiLevelIO = new CHiLevelIO();
		using(new TScale("COM201", true))
		{
			Assert.Equal("", hiLevelIO.Open("COM201", TypeOfConnect.SyncComm, COMSpeed.s19200));
			Assert.True(hiLevelIO.comOpen);
			hiLevelIO.Close();
			Assert.False(hiLevelIO.comOpen);
		}

		// Leaving the using block deletes the scale's link, so opening the same name again is
		// expected to fail and leave comOpen false.
		CHiLevelIO absent = new CHiLevelIO();
		Assert.Contains("Comm Port Can Not Be Opened", absent.Open("COM201", TypeOfConnect.SyncComm, COMSpeed.s19200));
		Assert.False(absent.comOpen);
	}

	[Fact]
	public void GetCOMPortListHoldsTheOpenablePorts()
	{
		using(new TScale("COM202", true))
		{
			string[] ports = new CHiLevelIO().GetCOMPortList().Cast<string>().ToArray();
			Assert.Contains("COM202", ports);
			// No test links COM203, so it must not be listed.
			Assert.DoesNotContain("COM203", ports);
		}
	}

	[Fact]
	public void VASExchangeOnTheLoopback()
	{
		using(new TScale("COM204", true))
		{
			TIOClass ioClass = new TIOClass();
			ioClass.Initialize("COM204", COMSpeed.s19200, TypeOfConnect.SyncComm, Kiddy.No);

			Assert.True(ioClass.PingComm_VAS());
			ioClass.Write(new byte[]{3, 1, 2, 250, 253});	// длина, данные, байтсумма
			// The echoed frame carries 1 + 2 + 250 = 253 as its sum, which matches, so only the
			// three data bytes come back.
			Assert.Equal(new byte[]{1, 2, 250}, ioClass.Read_VAS_ByteArr());
			ioClass.Write(new byte[]{1, 5, 6});
			// The frame's single data byte is 5 but its sum byte is 6, so the read is expected to
			// fail with a CRC error.
			Assert.Contains("CRC error", Assert.Throws<Exception>(() => ioClass.Read_VAS_ByteArr()).Message);
			Assert.False(ioClass.Read_VAS_EmptyPacket());
			ioClass.Close();
		}
	}

	[Fact]
	public void RawPortWritesAndReads()
	{
		using(new TScale("COM205", true))
		{
			TCommClass comm = new TCommClass();
			comm.Initialize("COM205", COMSpeed.s19200, Parity.Even, ByteSize.sz8, StopBits.Two, 300, 300);
			comm.Open(Kiddy.Yes);
			comm.Write(new byte[]{0x10, 0x20, 0x30});
			Assert.Equal(new byte[]{0x10, 0x20, 0x30}, comm.Read());
			comm.CloseComm();
			// After CloseComm, a write is expected to throw instead of sending.
			Assert.Contains("COM port not open", Assert.Throws<Exception>(() => comm.Write(new byte[]{0x10})).Message);
		}
	}
}
