/*
 * Exchanges table read and write requests with a device over a serial link. CHiLevelIO builds
 * framed packets of command words, an optional length and compressed data, and a CRC16 trailer.
 * TIOClass sends them and reads back a frame whose header gives the data length, and TMNP5
 * run-length compresses outgoing data and expands incoming data. Each ReadTable_500 or
 * WriteTable_500 call writes through TIOClass.Write and reads one frame with Read_500 into the
 * shared inArray. It then either interprets a 9-byte receipt or strips the 6-byte header and
 * 2-byte CRC and decompresses the rest into atsArr. Open must succeed before any exchange.
 */
using System;
using System.Collections;
using System.Text;
using Types;
using OtherFunc;

namespace HiLevelIO
{
	public class CHiLevelIO
	{
		/// <summary>
		/// The names of these members are compared as strings in the ReadTable_500 and
		/// WriteTable_500 switch statements, so renaming one breaks those case labels.
		/// </summary>
		private enum E_Err_Receipt
		{
			Packet_Trashed,
			CRC_Err,
			Incorrect_Command,
			Busy,
			UNKNOWN_ERROR
		};

		private TIOClass ioClass;

		/// <summary>
		/// Holds the payload of the last exchange: decompressed response data after a read, the
		/// compressed outgoing data during a write, or an empty array once a write is acknowledged.
		/// </summary>
		public byte[] atsArr;  // масив АТС


		#region Общие функции

		public CHiLevelIO()
		{
			ioClass = new TIOClass();
		}


		public bool comOpen
		{
			get{return ioClass.comOpen;}
		}

		/// <summary>
		/// Returns an empty string on success and the exception message on failure instead of
		/// throwing; Purge and Flush run right after the port opens.
		/// </summary>
		public string Open(string portName_, TypeOfConnect typeOfConnect_, CommClass.COMSpeed comSpeed_)
		{
			string sResult = "";

			try
			{
				ioClass.Initialize(portName_, comSpeed_, typeOfConnect_, CommClass.Kiddy.No);

				ioClass.syncComm.Purge();
				ioClass.syncComm.Flush();
			}
			catch(Exception ex)
			{
				sResult = ex.Message;
			}

			return sResult;

		}

		public void Close()
		{
			if(ioClass.typeOfConnect == TypeOfConnect.SyncComm)
				ioClass.syncComm.CloseComm();
		}


		private bool VerifyPort(string nCom)
		{
			bool bResult = true;

			if(Open(nCom, TypeOfConnect.SyncComm, CommClass.COMSpeed.s19200) != "")
				bResult = false;
			else
				Close();

			return bResult;
		}

		public TStringList GetCOMPortList()
		{
			return ioClass.GetCOMPortList();
		}
		#endregion


		#region проверка принятой строки

		/// <summary>
		/// Computes CRC16 over all bytes but the last two and compares it with the word formed from
		/// those two bytes; the array needs at least two bytes.
		/// </summary>
		private bool CheckCRC(byte[] atsArr_)
		{
			return (TOtherFunc.GetCRC16(atsArr_, atsArr_.Length-2) == TOtherFunc.GetWord(atsArr_[atsArr_.Length - 2], atsArr_[atsArr_.Length - 1]));
		}


		private int CheckErr(byte[] arr_)
		{
			if((arr_[0] == this.ioClass.inArray[0])&
				(arr_[1] == this.ioClass.inArray[1])&
				(arr_[2] == this.ioClass.inArray[2])&
				(arr_[3] == this.ioClass.inArray[3]))
			{
				return 0;
			}
			else
			{
				// квитанция об ошибке
				if(TOtherFunc.CheckBit(this.ioClass.inArray[6], 7))
					return -1; // буфер занят, обращаться позднее
				else
					return -2; // была получена неизвестная квитанция
			}
		}


		private int CheckLengthCRCAndPause(int len_)
		{
			if(TOtherFunc.GetWord(this.ioClass.inArray[4], this.ioClass.inArray[5]) == (len_-8))
			{
				if(CheckCRC(this.atsArr))
					return 1; // пакет получен правильный, компрессию распаковывать, паузу перед следующим обращением выдержать
				else
					return -2; // неправильное CRC
			}
			else
				return -1; // длина пакета неправильная
		}

		#endregion


		private void DecompressATSArr()
		{
			atsArr = TMNP5.DeCompress(atsArr);
		}


		#region низкоуровневые функции работы с прибором
		private string GetBitStrFromByte(byte b_)
		{
			string result = "";
			for(int i = 0;  i < 8;i++)
				if(TOtherFunc.CheckBit(b_, 7 - i))
					result += "1";
				else
					result += "0";

			return result;
		}



		/// <summary>
		/// A reply counts as an error receipt when its first two bytes, combined into one word by
		/// GetWord, equal this fixed marker; other 9-byte replies are treated as acknowledgements
		/// or data.
		/// </summary>
		private bool IsError(byte[] arr_)
		{
			return TOtherFunc.GetWord(arr_[0], arr_[1]) == 57860;
		}


		/// <summary>
		/// Returns exactly one entry, taken from byte 6 of the receipt. A value of exactly 0x80
		/// means Busy; otherwise bits 0, 1 and 2 are tested in that order and only the first set
		/// one is reported, so 0x81 yields Packet_Trashed and 0x06 yields CRC_Err. With none of
		/// those bits set, the entry is UNKNOWN_ERROR plus the byte value, which matches no case
		/// label in the callers.
		/// </summary>
		private TStringList GetError(byte[] arr_)
		{
			TStringList strings = new TStringList();

			byte b = arr_[6];
			if(b == 0x80)
			{
				strings.Add(E_Err_Receipt.Busy.ToString());
				return strings;	// больше битов нах не нужно смотреть
			}


			if(TOtherFunc.CheckBit(b, 0))
				strings.Add(E_Err_Receipt.Packet_Trashed.ToString());
			else if(TOtherFunc.CheckBit(b, 1))
				strings.Add(E_Err_Receipt.CRC_Err.ToString());
			else if(TOtherFunc.CheckBit(b, 2))
				strings.Add(E_Err_Receipt.Incorrect_Command.ToString());
			else
				strings.Add(E_Err_Receipt.UNKNOWN_ERROR + " код - " + b.ToString());

			return strings;
		}


		/// <summary>
		/// Sends an 8-byte request: command words in bytes 0–3, bytes 4–5 left zero, and a CRC16 of
		/// bytes 0–5 in bytes 6–7. A reply that is longer than 9 bytes, or a 9-byte reply that is
		/// not an error receipt, has its header and CRC dropped and the rest decompressed into
		/// atsArr. Error receipts either throw, resend once (Incorrect_Command), or wait for
		/// another frame without resending (Busy).
		/// </summary>
		public void ReadTable_500(ushort commandPart1_, ushort commandPart2_)
		{
			ushort crcx=0;
			byte[] command = new byte[8];

			Array.Copy(TOtherFunc.Get2ByteFromWord(commandPart1_), 0, command, 0, 2);
			Array.Copy(TOtherFunc.Get2ByteFromWord(commandPart2_), 0, command, 2, 2);

			// теперь у нас 4х байтная последовательность готова для посылки ...  теперь нужно добавить CRC
			crcx = TOtherFunc.GetCRC16(command, command.Length-2);
			
			Array.Copy(TOtherFunc.Get2ByteFromWord(crcx), 0, command, command.Length - 2, 2);

			// послали запрос
			TStringList strList;
			// Counts Incorrect_Command receipts: the first one triggers a resend and the second
			// one throws.
			int totalErrors = 0;
			// Cleared only on a Busy receipt, so the next pass reads again without writing the
			// request a second time.
			bool sendRequest = true;
			for(;;)
			{
				if(sendRequest)
					ioClass.Write(command, command.Length);
				sendRequest = true;

				int readedLength;

				try
				{
					readedLength = ioClass.Read_500();
				}
				catch(Exception ex)
				{
					// Wraps any Read_500 failure, including its own CRC check, with both command
					// words in hex so the failing request can be identified.
					throw new Exception(" : CHiLevelIO.ReadTable.Read (" + commandPart1_.ToString("X") + "  " + commandPart2_.ToString("X") + " : " + ex.Message + " : ");
				}

				// проверили CRC
				if(!CheckCRC(ioClass.inArray))
				{
					throw new Exception(" : CHiLevelIO.ReadTable.Read (" + commandPart1_.ToString("X") + "  " + commandPart2_.ToString("X") + " : получен пакет с неправильной CRC. Получено " + ioClass.inArray.Length.ToString() + " байтов. : ");
				}

				// если записать и прочитать таблицу то можно определить пришел ответ или квитанция
				if(ioClass.inArray.Length == 9)	// если 9 то пришла квитанция
				{
					if(IsError(ioClass.inArray))
					{
						strList = this.GetError(ioClass.inArray);

						if(strList.Count > 0)
						{
							switch(strList[0])
							{
								case "Packet_Trashed":
									throw new Exception(" : CHiLevelIO.ReadTable ф-ция GetError вернула : " + strList[0] + " : ");

								case "CRC_Err":
									throw new Exception(" : CHiLevelIO.ReadTable ф-ция GetError вернула : " + strList[0] + " : ");

								case "Incorrect_Command":
									if(totalErrors >= 1)
										throw new Exception(" : CHiLevelIO.ReadTable ф-ция GetError вернула : " + strList[0] + " : ");
									else
									{
										totalErrors++;
										// Continue leaves sendRequest true, so the same request is
										// written again.
										continue;
									}

								case "Busy":	// прибор занят, ждём следующий пакет без повторного запроса
									sendRequest = false;
									continue;

								default:
									throw new Exception(" : CHiLevelIO.ReadTable ф-ция GetError вернула непонятный рез-т: " + strList[0] + " : ");
							}
						}
						else
							throw new Exception(" : CHiLevelIO.ReadTable.GetError : Получена квитанция об ошибке, не содержащая ошибок. : ");
					}
					else
					{
						// выделить ядро ответа
						this.atsArr = new byte[this.ioClass.inArray.Length - 8];
						// Data starts after the 6-byte header and excludes the 2-byte CRC, hence
						// the length minus 8. A one-byte body comes back from DeCompress
						// unchanged, because inputs of three bytes or fewer pass through.
						Array.Copy(ioClass.inArray, 6,  atsArr, 0, atsArr.Length);

						this.atsArr = TMNP5.DeCompress(this.atsArr);
					}
				}
				else	// иначе пришел ответ
				{
					// выделить ядро ответа
					this.atsArr = new byte[this.ioClass.inArray.Length - 8];
					Array.Copy(ioClass.inArray, 6,  atsArr, 0, atsArr.Length);

					this.atsArr = TMNP5.DeCompress(this.atsArr);
				}

				// Every path reaching this line has filled atsArr; the loop repeats only through
				// the continue statements above.
				return; // цикл не крутим
			}// for(;;)


		}

		/// <summary>
		/// Round-trips atsArr through an ArrayList because TMNP5.Compress works on ArrayList
		/// elements, which it casts back to byte.
		/// </summary>
		private void CompressATSArr()
		{
			ArrayList arrClass = new ArrayList();

			arrClass.AddRange(atsArr);

			ArrayList compArr = TMNP5.Compress(arrClass);

			// сознать тупо массив и запихнуть туда 
			this.atsArr = new byte[compArr.Count];

			for(int i = 0; i < this.atsArr.Length; i++)
				this.atsArr[i] = (byte)compArr[i];
		}




		/// <summary>
		/// Builds one packet: 4 command bytes, a 2-byte length of the compressed data, the
		/// compressed data, then a CRC16 of everything before it. For example, 10 input bytes that
		/// compress to 6 give a 14-byte packet. A 9-byte reply is either an error receipt or an
		/// acknowledgement; a longer reply is unpacked like a read.
		/// </summary>
		public void WriteTable_500(ushort commandPart1_, ushort commandPart2_, byte[] atsArr_)
		{
			// теперь нужно сжать массив
			int readedLength;
			ushort crcx;
			// Shared by Packet_Trashed and Incorrect_Command receipts. Either kind resends while
			// fewer than two retries have been used, so a third such receipt of either kind
			// throws.
			int totalErrors = 0;

			string strTmp = commandPart1_.ToString("X") + " " + commandPart2_.ToString("X");

			byte[] command = new byte[4];

			this.atsArr = atsArr_;

			CompressATSArr();

			Array.Copy(TOtherFunc.Get2ByteFromWord(commandPart1_), 0, command, 0, 2);
			Array.Copy(TOtherFunc.Get2ByteFromWord(commandPart2_), 0, command, 2, 2);

			// Convert.ToUInt16 throws OverflowException when the compressed data is longer than
			// 65535 bytes, rather than truncating.
			ushort dataLengthLower2Bytes = Convert.ToUInt16(atsArr.Length);

			byte[] commandStr = new byte[command.Length + 2 + atsArr.Length + 2];	// + 2еще считаем длину данных - 2байта и + 2 это CRC

			Array.Copy(command, 0, commandStr, 0, command.Length);
			Array.Copy(TOtherFunc.Get2ByteFromWord(dataLengthLower2Bytes), 0, commandStr, command.Length, 2);
			Array.Copy(atsArr, 0, commandStr, command.Length + 2, atsArr.Length);

			crcx = TOtherFunc.GetCRC16(commandStr, commandStr.Length - 2);
			
			// запихнули CRC в конец
			Array.Copy(TOtherFunc.Get2ByteFromWord(crcx), 0, commandStr, commandStr.Length - 2, 2);

			TStringList strList;	// list для хранения получаемых назад строк	
									// послали запрос
			bool sendRequest = true;
			for(;;)
			{
				if(sendRequest)
					ioClass.Write(commandStr);
				sendRequest = true;

				// ждем ответа
				try
				{
					readedLength = ioClass.Read_500();
				}
				catch(Exception ex)
				{
					throw new Exception(" : CHiLevelIO.WriteTable_500 ( " + strTmp +  " ) : " + ex.Message + " : ");
				}

				// Busy receipts do not add to totalErrors.
				if(readedLength == 9)
				{
					// проверяем ответку
					if(this.IsError(this.ioClass.inArray))
					{
						strList = this.GetError(this.ioClass.inArray);	// выдернули искомы 

						switch(strList[0])
						{
							case "Packet_Trashed":
								if(totalErrors < 2)
								{
									totalErrors++;
									continue;
								}
								throw new Exception(" : CHiLevelIO.WriteTable ф-ция GetError вернула : " + strList[0] + " : ");

							case "CRC_Err":
								throw new Exception(" : CHiLevelIO.WriteTable ф-ция GetError вернула : " + strList[0] + " : ");

							case "Incorrect_Command":
								if(totalErrors >= 2)
									throw new Exception(" : CHiLevelIO.WriteTable ф-ция GetError вернула : " + strList[0] + " : ");
								else
								{
									totalErrors++;
									continue;
								}
							case "Busy":	// прибор занят, ждём следующий пакет без повторного запроса
								sendRequest = false;
								continue;
						}	// switch(strList[0])
						throw new Exception(" : CHiLevelIO.WriteTable ф-ция GetError вернула непонятный рез-т: " + strList[0] + " : ");
					}
					else // врят ли
					{
						// The acknowledgement must echo the four command bytes of the request;
						// atsArr is then emptied so no stale payload remains.
						if((commandStr[0] == this.ioClass.inArray[0])&
							(commandStr[1] == this.ioClass.inArray[1])&
							(commandStr[2] == this.ioClass.inArray[2])&
							(commandStr[3] == this.ioClass.inArray[3]))
						{
							// значит все ок - данные записались правильно
							this.atsArr = new byte[0];
							return;
						}
						else
						{
							throw new Exception(" : CHiLevelIO.WriteTable принята в качестве квитанции о записи непонятная последовательность - " + BitConverter.ToString(ioClass.inArray) + " : ");
						}
					}

				}
				else if(readedLength > 9)
				{
					// что то полезное есть в ответке

					// выделить ядро ответа
					this.atsArr = new byte[this.ioClass.inArray.Length - command.Length - 2 - 2];
					// The header length of 6 is command.Length plus the 2-byte length field, so
					// the body size equals the frame length minus 8, the same extraction as in
					// ReadTable_500.
					Array.Copy(ioClass.inArray, 6,  atsArr, 0, atsArr.Length);

					atsArr = TMNP5.DeCompress(atsArr);
				}
				else
					throw new Exception(" : CHiLevelIO.WriteTable_500 ( " + strTmp +  " ) : непонятная ситуация. Абсолютно непонятная. : ");

				return; 
			}// for(;;)


		}

		#endregion

	}




	/// <summary>
	/// Run-length coding shared by both directions. Three equal bytes are followed by a count byte
	/// giving how many more copies follow, and all other bytes are stored literally.
	/// </summary>
	public class TMNP5
	{
		/// <summary>
		/// Runs are capped at 3 + 250 bytes, and a longer run restarts as a new run. For example,
		/// 260 equal bytes a encode as a,a,a,250,a,a,a,4. Exactly three equal bytes still get a
		/// count of 0, and an empty list returns an empty list.
		/// </summary>
		public static  ArrayList Compress(ArrayList arr)
		{
			ArrayList compArr = new ArrayList();
			
			int i;
			// теперь нужно сжать массив
			int arrSz = arr.Count;
			if(arrSz == 0)
				return compArr;

			byte curByte = 0;
			byte count;

			i = 0;
			while(i < arrSz)
			{

				// Fewer than three remaining bytes cannot start a run, so the else branch appends
				// them literally.
				if((i+2) < arrSz)
				{
					if( ((byte)arr[i] == ((byte)arr[i+1]) && ((byte)arr[i+1] == (byte)arr[i+2])))
					{
						curByte = (byte)arr[i];
						compArr.AddRange(arr.GetRange(i, 3));
						count = 0;
						i += 3;
						while(i < arrSz && curByte == ((byte)arr[i]))
						{
							count++;
							i++;
							if((count == 250) | (i >= arrSz))
								break;
						}

						compArr.Add(count);
					}
					else
					{
						compArr.Add(arr[i]);
						i++;
					}
				}
				else
				{
					compArr.AddRange(arr.GetRange(i, arrSz - i));
					break;
				}
			}// while(i < arrSz)

			return compArr;

		}


		#region private TMNP5.decompArr, перезаписываемый, очищается, но НЕ создаётся и не уничтожается
		/// <summary>
		/// Shared across all DeCompress(byte[]) calls and overwritten each time. Results are copied
		/// out, so callers never hold this buffer, and no packet may expand beyond its 3072 bytes.
		/// </summary>
		private static byte[] decompArr = new byte[3072];
		#endregion


		/// <summary>
		/// Throws before any write that would pass the end of decompArr, so an oversized packet
		/// raises this exception instead of an index error.
		/// </summary>
		private static void CheckDecompCapacity(int requiredCount_)
		{
			if(requiredCount_ > decompArr.Length)
				throw new Exception(" : TMNP5.DeCompress - Распакованный пакет превышает " + decompArr.Length.ToString() + " байтов. : ");
		}


		/// <summary>
		/// Inputs of three bytes or fewer are returned as the same array. For example, a,a,a,2,b
		/// expands to a,a,a,a,a,b: the triple is copied, the count byte 2 adds two more a, and b is
		/// taken literally in the tail branch.
		/// </summary>
		public static byte[] DeCompress(byte[] arr_)
		{
			int arrSz = arr_.Length;

			if(arrSz <= 3)
				return arr_;

			int i = 0;
			int decompressArrayCount = 0;
			byte repeatCount;
			while(i < arrSz)
			{
				// A run needs its count byte at i+3, so this branch runs only while at least four
				// bytes remain.
				if((i+3) < arrSz)
				{
					if((arr_[i] == arr_[i+1]) && (arr_[i+1] == arr_[i+2]))
					{
						// если есть три подряд одинаковых, то дальше сжатие которое нужно расжать
						repeatCount = arr_[i+3];
						CheckDecompCapacity(decompressArrayCount + 3 + repeatCount);
						Array.Copy(arr_, i, decompArr, decompressArrayCount, 3);
						decompressArrayCount += 3;
						for(int j = 0; j < repeatCount; j++)
						{
							decompArr[decompressArrayCount] = arr_[i];
							decompressArrayCount++;
						}

						i += 4;		// 3 байта + 1 байт - количество повторений
					}
					else if(arr_[i] == arr_[i+1])
					{
						// всютакже записываем так как есть
						CheckDecompCapacity(decompressArrayCount + 2);
						// Two equal bytes that are not followed by a third are literal and are
						// taken together.
						decompArr[decompressArrayCount] = arr_[i];
						decompressArrayCount++;
						decompArr[decompressArrayCount] = arr_[i+1];
						decompressArrayCount++;
						i += 2;		// добавили 2 байта
					}
					else
					{
						CheckDecompCapacity(decompressArrayCount + 1);
						decompArr[decompressArrayCount] = arr_[i];
						decompressArrayCount++;
						i += 1;		// добавили 1 байт
					}
				}	// if((i+3) < arrSz)
				else
				{
					// When three bytes are left and all are equal, they form a run whose count
					// byte is missing, so the packet is treated as cut off. Two or one remaining
					// bytes are always literal.
					if(((i+2) < arrSz) )
					{
						if(arr_[i] == arr_[i+1] && (arr_[i+1] == arr_[i+2]))
							throw new Exception(" : TMNP5.DeCompress - Обрыв сжатого пакета. : ");
						else
						{
							// если есть не три последних одинаковых, то просто добавляем последние байты подряд
							CheckDecompCapacity(decompressArrayCount + (arrSz - i));
							Array.Copy(arr_, i, decompArr, decompressArrayCount, arrSz - i);
							decompressArrayCount += (arrSz - i);

							byte[] arr2 = new byte[decompressArrayCount];

							Array.Copy(decompArr, 0, arr2, 0, decompressArrayCount);

							return arr2;
						}
					}
					else
					{
						// если есть не три последних одинаковых, то просто добавляем последние байты подряд
						CheckDecompCapacity(decompressArrayCount + (arrSz - i));
						Array.Copy(arr_, i, decompArr, decompressArrayCount, arrSz - i);
						decompressArrayCount += (arrSz - i);


						byte[] arr2 = new byte[decompressArrayCount];

						Array.Copy(decompArr, 0, arr2, 0, decompressArrayCount);

						return arr2;
					}
				}
			}// while

			// Reached only when a run's count byte is the last input byte, so no literal tail
			// remains to trigger the early returns.
			byte[] arr3 = new byte[decompressArrayCount];

			Array.Copy(decompArr, 0, arr3, 0, decompressArrayCount);

			return arr3;
		}



		/// <summary>
		/// Uses the same format as the byte[] overload but builds a new list with no size limit;
		/// short inputs are returned as the same list instance.
		/// </summary>
		public static ArrayList DeCompress(ArrayList arr)
		{
			int arrSz = arr.Count;

			if(arrSz <= 3)
				return arr;

			ArrayList pomBuf = new ArrayList();
			int i = 0;
			byte repeatCount;
			while(i < arrSz)
			{
				if((i+3) < arrSz)
				{
					if((byte)arr[i] == (byte)arr[i+1] && ((byte)arr[i+1] == (byte)arr[i+2]))
					{
						pomBuf.AddRange(arr.GetRange(i, 3));	// 3т элем(байта)
						repeatCount = (byte)arr[i+3];	// элемент сжатый - сколько раза его повторить
						for(int j = 0; j < repeatCount; j++)
							pomBuf.Add(arr[i]);

						i += 4;		// 3 байта + 1 байт - количество повторений
					}
					else if((byte)arr[i] == (byte)arr[i+1])
					{
						// всютакже записываем так как есть
						pomBuf.Add(arr[i]);
						pomBuf.Add(arr[i+1]);
						i += 2;		// добавили 2 байта
					}
					else
					{
						pomBuf.Add(arr[i]);	// добавили сразу байт
						i++;		// добавили 1 байт
					}

				}
				else
				{
					// Same cut-off check: three remaining equal elements would lack their count.
					if(((i+2) < arrSz) && ((byte)arr[i] == (byte)arr[i+1]) && ((byte)arr[i+1] == (byte)arr[i+2]))
						throw new Exception(" : TMNP5.DeCompress - Обрыв сжатого пакета. : ");

					// если есть не три последних одинаковых, то просто добавляем последние байты подряд
					pomBuf.AddRange(arr.GetRange(i, arrSz-i));
					return pomBuf;
				}

			}// while

			return pomBuf;
		}

	}




	/// <summary>
	/// Wraps one CommClass.TCommClass port; Read_500 stores each validated frame in inArray for
	/// CHiLevelIO to parse.
	/// </summary>
	public class TIOClass
	{
		public TypeOfConnect typeOfConnect;

		public CommClass.TCommClass syncComm;

		/// <summary>
		/// Set only after Read_500 passes its CRC check, so a failed read leaves the previous frame
		/// in place.
		/// </summary>
		public byte[] inArray;
		public byte[] outArray;



		#region Общие mp35 функции
		public TIOClass()
		{
			// Запихнули в класс входной разъем
			syncComm = new CommClass.TCommClass();
		}

		public bool comOpen
		{
			get{return syncComm.Opened;}
		}

		public void Close()
		{
			if(this.typeOfConnect == TypeOfConnect.AsyncComm)
				throw new Exception(" : TIOClass.CloseComm : error, async operation used! : ");

			try
			{
				this.syncComm.CloseComm();
			}
			catch(Exception ex)
			{
				throw new Exception(" : TIOClass.Close exception : " + ex.Message + " : ");
			}
		}


		/// <summary>
		/// Accepts only synchronous connections and configures the port with no parity, 8 data bits
		/// and one stop bit before opening it. Open failures are rethrown with a TIOClass prefix,
		/// and the method returns 0 when it does not throw.
		/// </summary>
		public int Initialize(string portName_, CommClass.COMSpeed comSpeed_, TypeOfConnect typeOfConnect_, CommClass.Kiddy kiddy_)
		{
			if(typeOfConnect_ == TypeOfConnect.AsyncComm)
				throw new Exception(" : TIOClass.Initialize : error, async operation used! : ");

			this.syncComm.Initialize(portName_, comSpeed_, CommClass.Parity.None, CommClass.ByteSize.sz8, CommClass.StopBits.One, 1, 500);
			
			try
			{
				this.syncComm.Open(kiddy_);
			}
			catch(Exception ex)
			{
				throw new Exception(" : TIOClass.Initialize excpetuion : " + ex.Message + " : ");
			}

			return 0;
		}

		/// <summary>
		/// Closes the port first if it is open, and reports false instead of throwing when
		/// FastVerifyPort fails.
		/// </summary>
		public bool VerifyPort(string nCom)
		{
			if(syncComm.Opened)
				syncComm.CloseComm();

			try
			{
				if(syncComm.FastVerifyPort(nCom))
					return true;
				else
					return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Closes the current port, then probes the names COM0 through COM254 one by one and keeps
		/// those that VerifyPort accepts.
		/// </summary>
		public TStringList GetCOMPortList()
		{
			TStringList stringsList = new TStringList();
			Close();

			for (int i = 0; i < 255; i++)
			{
				string cStr = "COM" + i.ToString();

				if(VerifyPort(cStr))
					stringsList.Add(cStr);
			}

			return stringsList;
		}
		#endregion



		/// <summary>
		/// Sends a single zero byte and expects a zero byte back. If the first read fails, the port
		/// is purged and the exchange is tried once more; arr[0] is still zero then, because the
		/// failed GetByte never assigned it. Any other reply byte returns false.
		/// </summary>
		public bool PingComm_VAS()
		{
			byte[] arr = new byte[1];

			arr[0] = 0x00;

			Write(arr);

			System.Threading.Thread.Sleep(1);

			syncComm.Flush();

			System.Threading.Thread.Sleep(10);

			try
			{
				arr[0] = syncComm.GetByte(500); // ответ прибора не получен - error
			}
			catch
			{
				try
				{
					syncComm.Purge();
					Write(arr);

					System.Threading.Thread.Sleep(10);

					syncComm.Flush();

					System.Threading.Thread.Sleep(10);

					arr[0] = syncComm.GetByte(500);
				}
				catch
				{
					return false;
				}
			}

			if(arr[0] == 0x00)
				return true;
			else
				return false;
		}


		/// <summary>
		/// Sends only the first len bytes of arr; a len larger than arr.Length makes Array.Copy
		/// throw.
		/// </summary>
		public void Write(byte[] arr, int len)
		{
			if(this.typeOfConnect == TypeOfConnect.AsyncComm)
				throw new Exception(" : TIOClass.Write - error, async operation used! : ");

			syncComm.Purge();

			byte[] arrTmp = new byte[len];

			Array.Copy(arr, 0 ,arrTmp, 0, len);

			syncComm.Write(arrTmp);
			
			syncComm.Flush();
		}
		public void Write(byte[] arr_)
		{
			if(this.typeOfConnect == TypeOfConnect.AsyncComm)
				throw new Exception(" : TIOClass.Write - error, async operation used! : ");

			syncComm.Purge();
			syncComm.Write(arr_);
			syncComm.Flush();
		}


		/// <summary>
		/// Reads a 6-byte header whose last two bytes give the data length, then that many bytes
		/// plus a 2-byte CRC, and checks CRC16 over everything but the CRC. Returns the full frame
		/// length, data length + 8; a header length of 1 gives 9, the receipt size the callers test
		/// for.
		/// </summary>
		public int Read_500()
		{
			TByteList ar = new TByteList();

			if(this.typeOfConnect == TypeOfConnect.AsyncComm)
				throw new Exception(" : TIOClass.Read - error, async operation used! : ");

			ar.Clear();



			// читаем заголовок
			try
			{
				ar = syncComm.GetBytes(6, 1000);
			}
			catch(Exception ex)
			{
				throw new Exception(" : Function TIOClass.Read() - reading first 6 bytes - " + ex.Message + " : ");
			}

			// Header bytes 4 and 5 form the length word.
			int lenAll = TOtherFunc.GetWord(ar[ar.Count - 2], ar[ar.Count - 1]);


			// дочитываем всё
			try
			{
				ar.AddRange(syncComm.GetBytes(lenAll + 2, 500));	// + 2 для CRC
			}
			catch(Exception ex)
			{
				string s = BitConverter.ToString(ar.GetRange());
				throw new Exception(" : Function TIOClass.Read(). First 6 bytes - " + s + "  reading final " + (lenAll + 2).ToString() + " bytes - " + ex.Message + " : ");
			}

			// теперь проверить CRC и отправить в CHiLevelIO

			ushort CRC_out = TOtherFunc.GetCRC16(ar.GetRange(), ar.Count - 2);	// проверка crc

			ushort CRC_in = TOtherFunc.GetWord(ar[ar.Count - 2], ar[ar.Count - 2 + 1]);

			if(CRC_in != CRC_out)
				throw new Exception(" : Function TIOClass.Read() - CRC error. Incoming CRC = " + CRC_in.ToString("X2") + "  Our CRC = "  + CRC_out.ToString("X2") + " : ");

			inArray = ar.GetRange();

			return ar.Count;
		}



		/// <summary>
		/// Reads a frame made of a leading length byte (0–255 data bytes), the data, and a trailing
		/// checksum byte that is consumed but not compared.
		/// </summary>
		public TByteList Read_VAS()
		{
			TByteList rcvList = new TByteList();
			int bytes;


			try
			{
				bytes = syncComm.GetByte(500);  
			}
			catch(Exception ex)
			{
				throw new Exception(" : TIOClass.Read_MP35 length-byte exception - " + ex.Message + " : ");
			}

			for ( int i = 0;  i < bytes;  i++)
			{
				byte b;
				
				try
				{
					b = syncComm.GetByte(500);  
				}
				catch(Exception ex)
				{
					throw new Exception(" : TIOClass.Read_MP35 data-byte exception - " + ex.Message + " : ");
				}
				
				rcvList.Add(b);
			}

			try
			{
				syncComm.GetByte(500);  // вычитываем байтсуммы
			}
			catch(Exception ex)
			{
				throw new Exception(" : TIOClass.Read_MP35 chekc sum byte exception - " + ex.Message + " : ");
			}

			return rcvList;
		}

		/// <summary>
		/// Reads the same frame as Read_VAS, but the checksum must equal the byte sum of the data,
		/// wrapping at 256. For example, data F0, 20 (hex) needs the checksum 10.
		/// </summary>
		public byte[] Read_VAS_ByteArr()
		{
			TByteList rcvList= new TByteList();
			int bytes;
			int i;


			try
			{
				bytes = syncComm.GetByte(500);  
			}
			catch(Exception ex)
			{
				throw new Exception(" : TIOClass.Read_VAS_ByteArr length-byte exception - " + ex.Message + " : ");
			}


			byte b;

			for (i = 0;  i < bytes;  i++)
			{
				try
				{
					b = syncComm.GetByte(500);  
				}
				catch(Exception ex)
				{
					throw new Exception(" : TIOClass.Read_VAS_ByteArr data-byte exception - " + ex.Message + " : ");
				}

				rcvList.Add(b);
			}

			

			byte crcVAS;

			try
			{
				crcVAS = syncComm.GetByte(500);
			}
			catch(Exception ex)
			{
				throw new Exception(" : TIOClass.Read_VAS_ByteArr chekc sum byte exception - " + ex.Message + " : ");
			}


			byte crcTmp = 0;

			// Теперь проверим CRC - байтсумму...
			for(i = 0; i < rcvList.Count; i++)
				crcTmp += (byte)rcvList[i];

			if(crcTmp != crcVAS)
				throw new Exception(" : TIOClass.Read_VAS_ByteArr() exception - CRC error : ");

			return rcvList.GetRange();
		}



		//возвращает флаг удачи при чтении пустого пакета - нужно для не пустых по логике и сути функций 
		public bool Read_VAS_EmptyPacket()
		{
			// Consumes a length byte and a checksum byte without looking at their values; any read
			// failure returns false.
			try
			{
				syncComm.GetByte(500);  // длина
				syncComm.GetByte(500);
			}
			catch
			{
				return false;
			}


			return true;
		}




		/// <summary>
		/// Reads one byte with the same timeout argument as the other single-byte reads.
		/// </summary>
		public byte GetByte()
		{
			return syncComm.GetByte(500);
		}



	}





}
