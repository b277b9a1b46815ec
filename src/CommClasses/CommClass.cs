/*
 * Wraps a Win32 serial port handle through kernel32 calls for synchronous byte I/O. Callers fill
 * the settings with Initialize, which turns the enums into Win32 DCB codes and checks the
 * timeouts. Open then creates the handle, applies the read timeouts and the DCB, and can drive the
 * RTS and DTR lines. The single hComm field is the shared state: Read, GetByte, GetBytes and Write
 * throw while it is invalid, and CloseComm and FastVerifyPort reset it. GetBytes builds on
 * GetByte, which polls one byte at a time.
 */
using System;
using System.Runtime.InteropServices;
using Types;

namespace CommClass
{
	/// <summary>
	/// Yes selects the line-control variant in Open: the DTR and RTS enable bits go into the DCB,
	/// and after the state is applied RTS is cleared and DTR raised.
	/// </summary>
	public enum Kiddy {Yes=0, No=1};

	/// <summary>
	/// These numbers are not the Win32 stop-bit codes; Initialize translates them, so One (1)
	/// becomes 0 and OnePointFive (3) becomes 1.
	/// </summary>
	public enum StopBits{One=1, Two=2, OnePointFive=3};
	
	/// <summary>
	/// The only accepted size; Initialize turns it into a DCB byte size of 8.
	/// </summary>
	public enum ByteSize {sz8=0};

	/// <summary>
	/// Each value is the baud rate itself, so Initialize stores it with a plain cast.
	/// </summary>
	public enum COMSpeed {s19200=19200, s24000=24000, s26400=26400, s28800=28800, s31200=31200, s33600=33600};

	/// <summary>
	/// These values are not the Win32 parity codes; Initialize maps them, so Even (1) becomes 2 and
	/// Odd (2) becomes 1.
	/// </summary>
	public enum Parity{ None=0, Even=1, Odd=2, Mark=3,	Space=4};


	public class TCommClass
	{	
		const ushort PURGE_TXCLEAR			 = 0x0004; 
		const ushort PURGE_RXCLEAR			 = 0x0008; 
		const uint GENERIC_READ               = 0x80000000; 
		const uint GENERIC_WRITE              = 0x40000000; 
		const int OPEN_EXISTING              = 3; 
		const ushort DTR_CONTROL_DISABLE     = 0x00; 
		const ushort DTR_CONTROL_ENABLE      = 0x01; 
		const ushort RTS_CONTROL_ENABLE      = 0x01; 
		const ushort RTS_CONTROL_DISABLE     = 0x00;
		const ushort SETDTR        = 5; 
		const ushort CLRRTS       = 4; 		
		const int INVALID_HANDLE_VALUE = -1;
		

		struct COMMTIMEOUTS 
		{ 
			public int ReadIntervalTimeout; 
			public int ReadTotalTimeoutMultiplier; 
			public int ReadTotalTimeoutConstant; 
			public int WriteTotalTimeoutMultiplier; 
			public int WriteTotalTimeoutConstant; 
		} 

		/// <summary>
		/// Mirrors the Win32 DCB layout; flags packs its bitfields: bit 0 is binary mode, bit 1 is
		/// parity checking, bits 4-5 are DTR control and bits 12-13 are RTS control.
		/// </summary>
		public struct DCB 
		{ 
			public uint DCBlength; 
			public uint BaudRate; 
			public uint flags; 
			public ushort wReserved; 
			public ushort XonLim; 
			public ushort XoffLim; 
			public byte ByteSize; 
			public byte Parity; 
			public byte StopBits; 
			public byte XonChar; 
			public byte XoffChar; 
			public byte ErrorChar; 
			public byte EofChar; 
			public byte EvtChar; 
			public ushort wReserved1; 
		} 

		struct OVERLAPPED 
		{ 
			public int Internal; 
			public int InternalHigh; 
			public int Offset; 
			public int OffsetHigh; 
			public int hEvent; 
		} 

		[DllImport("kernel32.dll")]
		private static extern int CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode, int 
			lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile); 
		
		[DllImport("kernel32.dll")]
		private static extern bool GetCommState(int hFile, ref DCB lpDCB);

		[DllImport("kernel32.dll")]
		private static extern bool BuildCommDCB(string lpDef, ref DCB lpDCB);

		[DllImport("kernel32.dll")]
		private static extern bool SetCommState(int hFile, ref DCB lpDCB);

		[DllImport("kernel32.dll")]
		private static extern bool GetCommTimeouts(int hFile, ref COMMTIMEOUTS lpCommTimeouts); 

		[DllImport("kernel32.dll")]
		private static extern bool SetCommTimeouts(int hFile, ref COMMTIMEOUTS lpCommTimeouts); 

		[DllImport("kernel32.dll")]
		private static extern bool ReadFile(int hFile, byte[] lpBuffer, int nNumberOfBytesToRead, 
			ref int lpNumberOfBytesRead, int lpOverlapped); 
		
		[DllImport("kernel32.dll")]
		private static extern bool WriteFile(int hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, 
			ref int lpNumberOfBytesWritten, int lpOverlapped); 

		[DllImport("kernel32.dll")]
		private static extern bool CloseHandle(int hObject);

		[DllImport("kernel32.dll")]
		private static extern uint GetLastError();

		[DllImport("kernel32.dll")]
		internal static extern bool PurgeComm(int hFile, ushort dwFlags); 

		[DllImport("kernel32.dll")]
		internal static extern bool FlushFileBuffers(int hFile); 

		[DllImport("kernel32.dll")]
		internal static extern bool EscapeCommFunction(int hFile, ushort dwFunc);


		/// <summary>
		/// Win32 handle of the open port; INVALID_HANDLE_VALUE (-1) marks the closed state that the
		/// I/O methods check.
		/// </summary>
		private int hComm = INVALID_HANDLE_VALUE;
		public string sPortNum;
		public int baudRate;
		public byte byteSize;
		public byte parity;
		public byte stopBits;
		public int readTimeout;
		public int writeTimeout;
		public bool Opened =  false;
		public TCommClass()
		{	}

		/// <summary>
		/// Reads the current timeouts first so only the total write constant changes and the read
		/// settings survive.
		/// </summary>
		public void ChangeCommWRTimeOuts(int wrTimeOut_)
		{
			COMMTIMEOUTS timeouts_ = new COMMTIMEOUTS();
      
			GetCommTimeouts(hComm, ref timeouts_);
			timeouts_.WriteTotalTimeoutConstant = wrTimeOut_;
			SetCommTimeouts(hComm, ref timeouts_);
		}//ChangeCommWRTimeOuts()

		/// <summary>
		/// Multipliers are zeroed so total timeouts depend only on the constants and not on how
		/// many bytes are requested.
		/// </summary>
		public void ChangeCommTimeOuts(int rTotalConstant_, int rIntervalTimeOut_, int wrTimeOut_)
		{ 	COMMTIMEOUTS timeouts_ = new COMMTIMEOUTS();
      
			GetCommTimeouts(hComm, ref timeouts_);
			
			timeouts_.ReadTotalTimeoutConstant = rTotalConstant_;
			timeouts_.ReadTotalTimeoutMultiplier = 0;
			timeouts_.ReadIntervalTimeout = rIntervalTimeOut_;

			timeouts_.WriteTotalTimeoutMultiplier = 0;
			timeouts_.WriteTotalTimeoutConstant = wrTimeOut_;

			SetCommTimeouts(hComm, ref timeouts_);
		}//ChangeCommTimeouts()

		public void Open(Kiddy kiddy)
		{ 
			DCB dcb_ = new DCB();
			COMMTIMEOUTS timeouts_ = new COMMTIMEOUTS();

			// The \\.\ device prefix also lets names beyond COM9 open, so "COM10" becomes
			// \\.\COM10.
			string fileName_ = @"\\.\" + sPortNum;

			// Share mode 0 asks for exclusive access, so the call fails while another handle holds
			// the port.
			hComm = CreateFile(fileName_, GENERIC_READ|GENERIC_WRITE, 0, 0, OPEN_EXISTING, 0, 0);

			if (hComm == INVALID_HANDLE_VALUE)
				throw new System.ApplicationException(" : TCommClass->Open - Comm Port Can Not Be Opened : ");
			
			GetCommTimeouts(hComm, ref timeouts_);

			// With a zero multiplier a read waits at most readTimeout milliseconds in total;
			// ReadIntervalTimeout keeps whatever value the driver returned.
			timeouts_.ReadTotalTimeoutConstant = readTimeout;
			timeouts_.ReadTotalTimeoutMultiplier = 0;

			// A zero write multiplier and zero constant mean Win32 applies no total write timeout.
			timeouts_.WriteTotalTimeoutMultiplier = 0;
			timeouts_.WriteTotalTimeoutConstant = 0;
			

			SetCommTimeouts(hComm, ref timeouts_);

			GetCommState(hComm, ref dcb_);

			// SetCommState needs DCBlength to hold the struct size; flags is then rebuilt from
			// zero, so the driver's previous bits are discarded.
			dcb_.DCBlength = Convert.ToUInt32(Marshal.SizeOf(dcb_));
			dcb_.BaudRate = Convert.ToUInt32(baudRate);
			dcb_.flags = 0;

			if (kiddy == Kiddy.Yes)
			{
				// 0x10 sets DTR_CONTROL_ENABLE and 0x1000 sets RTS_CONTROL_ENABLE within their
				// bitfields.
				dcb_.flags |= 0x00010;
				dcb_.flags |= 0x01000;
			} 
   
			// Bit 0 is binary mode; bit 1 turns on parity checking whenever a parity other than
			// none (0) was chosen.
			dcb_.flags |= 1;  
			if (parity != 0)
				dcb_.flags |= 2;      
			dcb_.Parity = parity;
			
			dcb_.ByteSize = byteSize;
			dcb_.StopBits = stopBits;

			//-- Попытка установить настойки DCB порта
			if (!SetCommState(hComm, ref dcb_))
			{
				throw new System.ApplicationException(" : TCommClass->Open - Comm Port Can Not Be Opened : ");	
			}

			// Runs after SetCommState, which applies the enable bits set above, so the final line
			// state is RTS low and DTR high.
			if (kiddy == Kiddy.Yes)
			{
				EscapeCommFunction(hComm, CLRRTS);
				EscapeCommFunction(hComm, SETDTR);
			}
			
			// Set only after every step succeeded; an exception thrown earlier leaves it false.
			Opened = true;
		}//Open()


		/// <summary>
		/// A second call does nothing because the handle has been reset to INVALID_HANDLE_VALUE.
		/// </summary>
		public void CloseComm()
		{	
			if (hComm != INVALID_HANDLE_VALUE)
			{
				try
				{
					CloseHandle(hComm);
				}
				catch (Exception e)
				{
					throw new Exception(" : TCommClass.CloseComm exception - " + e.Message + " : ");
				}
				hComm = INVALID_HANDLE_VALUE;
				Opened = false;
			}//if
		}//CloseComm()

		public byte[] Read()
		{ 
			// One call returns at most 2048 bytes; whatever arrives before the read timeout is
			// copied into an array of exactly that length, which is empty when nothing came.
			byte[] readBuffer= new byte[2048];	
			byte[] result_;
			
			if (hComm != INVALID_HANDLE_VALUE)
			{
				int nBytesReaded = 0;
				ReadFile(hComm, readBuffer, 2048, ref nBytesReaded, 0);
				result_ = new byte[nBytesReaded];
				Array.Copy(readBuffer, result_, nBytesReaded);
			}
			else
			{
				throw new System.ApplicationException(" : TCommClass.Read - Comm Port Not Open : ");
			}//if
			return result_;
		}//Read()

		//---------------
		public byte GetByte(int delay_)
		{
			// delay_ counts polling attempts, not milliseconds: each attempt waits up to the port
			// read timeout plus a 1 ms sleep. With delay_ = 3 and no data, three reads run and
			// then the time-out exception is thrown; a delay_ of 0 or less still makes one
			// attempt.
			byte[] readBuffer = new byte[1];
			int delayCounter = 0;
			int nBytesRead = 0;

			if (hComm != INVALID_HANDLE_VALUE)
			{
				do
				{
					ReadFile(hComm, readBuffer, 1, ref nBytesRead, 0);
					//-- Если считан 1 байт - выходим и возвращаем его значение
						if (nBytesRead == 1)
							return readBuffer[0];	
					System.Threading.Thread.Sleep(1);  //- Ожидание ответа
					delayCounter ++;
				}
				while (delayCounter < delay_);
				
				throw new Exception(" : GetByte(int) - time out : ");
			}
			else
			{
				throw new Exception(" : GtByte(int) - INVALID_HANDLE_VALUE : ");
			}
		}//GetByte()

		
		//----------------
		public TByteList GetBytes(int bytesNum_, int delay_)
		{
			// Each byte gets its own delay_ budget, so the worst-case wait grows with bytesNum_;
			// on any failure the bytes already gathered are dropped and the error is rethrown with
			// the GetBytes message in front.
			TByteList byteList_ = new TByteList();
			try
			{
				for (int i= 0; i < bytesNum_;i ++)
				{
					byte b_ = this.GetByte(delay_);
					byteList_.Add(b_);
				}//for
			}
			catch (Exception ex)
			{
				throw new Exception(" : GetBytes(int, int) catch exception : " + ex.Message + " : ");
			}
			
			return byteList_;
		}//GetBytes()


			
		public void Write(byte[] WriteBytes)
		{ 
			int	nBytesWritten = 0; 
						
			// The whole array goes out in one WriteFile call; a null array throws when Length is
			// read.
			if (hComm != INVALID_HANDLE_VALUE)
				WriteFile(hComm, WriteBytes, WriteBytes.Length, ref nBytesWritten, 0);
			else
				throw new Exception(" : TCommPort.Write message - COM port not open : ");
		}//Write()
  

		public void Purge()
		{
			// Discards both the pending output and the unread input held in the driver buffers.
			PurgeComm(hComm, PURGE_TXCLEAR | PURGE_RXCLEAR);
		}//Purge()

		public void Flush()
		{
			// Asks Windows to write any buffered output to the device.
			FlushFileBuffers(hComm);
		}//Flush()

		/// <summary>
		/// Only stores settings; Open must follow before they reach the port.
		/// </summary>
		public void Initialize(string portName, COMSpeed baudRate_, Parity parity_,  ByteSize byteSize_, 
			StopBits stopBits_, int rTimeOut_, int  wTimeOut_)
		{
			sPortNum = portName;
			this.baudRate = (int)baudRate_;
			
			// Converts to the Win32 parity codes stored in the DCB: none 0, odd 1, even 2, mark 3,
			// space 4.
			switch (parity_)
			{
				case Parity.Even:
					this.parity = 2;
					break;
				case Parity.Mark:
					this.parity  = 3;
					break;
				case Parity.None:
					this.parity = 0;
					break;
				case Parity.Odd:
					this.parity = 1;
					break;
				case Parity.Space:
					this.parity = 4;
					break;
				default:
					throw new Exception(" : TCommClass->Initialize - Четность СОМ-порта указана некорректно : ");
			} //switch

			switch (byteSize_)
			{
				case ByteSize.sz8:
					this.byteSize = 8;
					break;
				default:
					throw new Exception(" : TCommClass->Initialize - Размер байта для СОМ-порта указан некорректно : ");
			}//switch

			// Win32 stop-bit codes: 0 for one, 1 for one and a half, 2 for two.
			switch (stopBits_)
			{
				case StopBits.One:
					this.stopBits = 0;
					break;
				case StopBits.OnePointFive:
					this.stopBits = 1;
					break;
				case StopBits.Two:
					this.stopBits = 2;
					break;
				default:
					throw new Exception(" : TCommClass->Initialize - Количество стоп-битов СОМ-порта указано некорректно : ");
			}//switch

			// Both timeouts must be below 2000 ms: 1999 and 500 pass, while 2000 for either throws
			// and keeps the old timeout values. Negative values pass the check.
			if ((rTimeOut_ < 2000) & (wTimeOut_ < 2000))
			{
				this.readTimeout  = rTimeOut_;
				this.writeTimeout = wTimeOut_;
			}//if
			else
				throw new Exception(" : TCommClass.Initialize - Timeout СОМ-порта указан некорректно : ");


		}//Initialize()

		/// <summary>
		/// Probes a port by opening and then closing it; true means CreateFile succeeded. It reuses
		/// hComm, so afterwards hComm is invalid, and on success Opened is false.
		/// </summary>
		public bool FastVerifyPort(string nCom)
		{
			string fileName_ = @"\\.\" + nCom;
	
			try
			{
				hComm = CreateFile(fileName_, GENERIC_READ|GENERIC_WRITE, 0, 0, OPEN_EXISTING, 0, 0);
				if (hComm == INVALID_HANDLE_VALUE)
					return false;
				else
				{
					CloseComm();
				}
			}//try
			catch
			{
				CloseComm();
				return false;
			}

			return true;

		}//FastVerifyPort
	}
}
