/*
 * Checks TMNP5 packing against a fixed packed form and both DeCompress overloads, the CRC-16 check
 * value, and that Initialize rejects either timeout at 2000.
 */
using System;
using System.Collections;
using System.Text;
using Xunit;
using CommClass;
using HiLevelIO;
using OtherFunc;

public class TMNP5Tests
{
	static byte[] ToBytes(ArrayList list_)
	{
		return (byte[])list_.ToArray(typeof(byte));
	}

	[Fact]
	public void CompressAndBothDeCompressFormsRoundTrip()
	{
		ArrayList table = new ArrayList();
		for(int i = 0; i < 300; i++)
			table.Add((byte)7);			// два отрезка: 3 + 250 и 3 + 44
		table.AddRange(new byte[]{1, 1, 2, 0, 0, 0});	// пара, одиночный байт, тройка в хвосте
		byte[] plain = ToBytes(table);

		ArrayList packed = TMNP5.Compress(table);

		// 300 sevens give 7,7,7 and a count of 250 (253 bytes), then 7,7,7 and 44 for the
		// remaining 47. The pair and the single byte pass through, and the three zeros get a count
		// of 0.
		Assert.Equal(new byte[]{7, 7, 7, 250, 7, 7, 7, 44, 1, 1, 2, 0, 0, 0, 0}, ToBytes(packed));
		Assert.Equal(plain, TMNP5.DeCompress(ToBytes(packed)));
		Assert.Equal(plain, ToBytes(TMNP5.DeCompress(packed)));
		// Three zeros at the end still take a count byte of 0, so four bytes pack into five.
		Assert.Equal(new byte[]{5, 0, 0, 0, 0}, ToBytes(TMNP5.Compress(new ArrayList(new byte[]{5, 0, 0, 0}))));
	}

	[Fact]
	public void DeCompressRefusesTripleWithoutCount()
	{
		byte[] broken = {5, 0, 0, 0};
		// Three equal bytes with no count after them are expected to throw from both overloads.
		Assert.Contains("Обрыв", Assert.Throws<Exception>(() => TMNP5.DeCompress(broken)).Message);
		Assert.Contains("Обрыв", Assert.Throws<Exception>(() => TMNP5.DeCompress(new ArrayList(broken))).Message);
	}

	[Fact]
	public void Crc16CheckValue()
	{
		// 0xBB3D is the standard CRC-16/ARC check value for the nine ASCII digits.
		Assert.Equal(0xBB3D, TOtherFunc.GetCRC16(Encoding.ASCII.GetBytes("123456789"), 9));
	}

	[Fact]
	public void InitializeRefusesTimeoutsOf2000()
	{
		TCommClass comm = new TCommClass();
		Assert.Contains("Timeout", Assert.Throws<Exception>(() => comm.Initialize("COM1", COMSpeed.s19200, Parity.None, ByteSize.sz8, StopBits.One, 2000, 1)).Message);
		Assert.Contains("Timeout", Assert.Throws<Exception>(() => comm.Initialize("COM1", COMSpeed.s19200, Parity.None, ByteSize.sz8, StopBits.One, 1, 2000)).Message);
	}
}
