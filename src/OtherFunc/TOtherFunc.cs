using System;

namespace OtherFunc
{
	public class TOtherFunc
	{
		//-- CRC-16/ARC (полином 0x8005, отражённый 0xA001, начальное значение 0) первых len_ байтов.
		public static ushort GetCRC16(byte[] arr_, int len_)
		{
			ushort crc = 0;
			// len_ must not exceed arr_.Length; callers pass Length - 2 to leave out the CRC
			// bytes.
			for(int i = 0; i < len_; i++)
			{
				crc ^= arr_[i];
				for(int j = 0; j < 8; j++)
					crc = (ushort)(((crc & 1) != 0) ? ((crc >> 1) ^ 0xA001) : (crc >> 1));
			}
			return crc;
		}

		//-- Слово из двух байтов, первый - старший.
		public static ushort GetWord(byte hi_, byte lo_)
		{
			// GetWord(0xE2, 0x04) is 0xE204, 57860, and Get2ByteFromWord gives E2 04 back.
			return (ushort)((hi_ << 8) | lo_);
		}

		//-- Два байта слова, старший первым.
		public static byte[] Get2ByteFromWord(ushort word_)
		{
			return new byte[]{(byte)(word_ >> 8), (byte)word_};
		}

		//-- Установлен ли бит bit_ (0 - младший).
		public static bool CheckBit(byte b_, int bit_)
		{
			return (b_ & (1 << bit_)) != 0;
		}
	}
}
