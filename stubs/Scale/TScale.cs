// Scale stand-in: a TF3000 scale is a device, not rebuilt here. This program sits at the other end
// of the cable: it opens a pseudo-terminal, links its slave side as COMn in the ports folder
// ($TF3000_PORTS, or /tmp/tf3000-ports when that is unset, as the kernel32 stand-in reads it)
// and serves the master side. By default it answers the "500" table protocol as CHiLevelIO speaks it,
// from tables kept in memory while it runs; in loopback mode every byte that comes in goes back out,
// as a loopback plug does.
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using HiLevelIO;
using OtherFunc;

namespace Scale
{
	public class TScale : IDisposable
	{
		[DllImport("libc")]
		private static extern int posix_openpt(int flags);

		[DllImport("libc")]
		private static extern int grantpt(int fd);

		[DllImport("libc")]
		private static extern int unlockpt(int fd);

		[DllImport("libc")]
		private static extern IntPtr ptsname(int fd);

		[DllImport("libc")]
		private static extern int open(string path, int flags);

		[DllImport("libc")]
		private static extern int close(int fd);

		[DllImport("libc")]
		private static extern int tcgetattr(int fd, byte[] termios);

		[DllImport("libc")]
		private static extern void cfmakeraw(byte[] termios);

		[DllImport("libc")]
		private static extern int tcsetattr(int fd, int action, byte[] termios);

		const int O_RDWR = 2;
		const int O_NOCTTY = 0x100;

		//-- ошибки квитанции: бит 0 - Packet_Trashed, бит 1 - CRC_Err, бит 2 - Incorrect_Command
		const byte PACKET_TRASHED = 0x01;
		const byte CRC_ERR = 0x02;
		const byte INCORRECT_COMMAND = 0x04;

		private FileStream line;
		private int slave;
		private Hashtable tables = new Hashtable();
		private string link;
		private bool loopback;

		public TScale(string portName_, bool loopback_)
		{
			loopback = loopback_;
			int master = posix_openpt(O_RDWR | O_NOCTTY);
			if((master < 0) || (grantpt(master) != 0) || (unlockpt(master) != 0))
				throw new Exception(" : TScale - no pseudo-terminal : ");
			string slaveName = Marshal.PtrToStringAnsi(ptsname(master));
			line = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);

			//-- свой конец линии держим открытым, чтобы закрытие порта библиотекой не обрывало линию
			slave = open(slaveName, O_RDWR | O_NOCTTY);
			byte[] termios = new byte[256];
			tcgetattr(slave, termios);
			cfmakeraw(termios);
			tcsetattr(slave, 0, termios);

			string folder = Environment.GetEnvironmentVariable("TF3000_PORTS") ?? "/tmp/tf3000-ports";
			Directory.CreateDirectory(folder);
			link = Path.Combine(folder, portName_);
			File.Delete(link);
			File.CreateSymbolicLink(link, slaveName);

			new Thread(Serve){IsBackground = true}.Start();
		}

		private void Serve()
		{
			byte[] buffer = new byte[65536 + 8];
			try
			{
				for(;;)
				{
					if(loopback)
					{
						int n = line.Read(buffer, 0, buffer.Length);
						if(n == 0)
							break;
						line.Write(buffer, 0, n);
					}
					else
					{
						line.ReadExactly(buffer, 0, 6);
						int dataLength = TOtherFunc.GetWord(buffer[4], buffer[5]);
						line.ReadExactly(buffer, 6, dataLength + 2);
						Answer(buffer, dataLength);
					}
				}
			}
			catch(IOException)
			{	}	// линия оборвана
			line.Close();
		}//Serve()

		//-- Ответ на пакет: слово 1, слово 2, длина данных, данные, CRC.
		private void Answer(byte[] request_, int dataLength_)
		{
			int length = dataLength_ + 8;
			string key = TOtherFunc.GetWord(request_[0], request_[1]) + " " + TOtherFunc.GetWord(request_[2], request_[3]);

			if(TOtherFunc.GetCRC16(request_, length - 2) != TOtherFunc.GetWord(request_[length - 2], request_[length - 1]))
				Error(request_, CRC_ERR);
			else if(dataLength_ > 0)
			{
				//-- запись таблицы
				byte[] data = new byte[dataLength_];
				Array.Copy(request_, 6, data, 0, dataLength_);
				try
				{
					tables[key] = TMNP5.DeCompress(data);
				}
				catch(Exception)
				{
					Error(request_, PACKET_TRASHED);
					return;
				}
				Send(request_, new byte[]{0});
			}
			else if(tables.ContainsKey(key))
				Send(request_, (byte[])TMNP5.Compress(new ArrayList((byte[])tables[key])).ToArray(typeof(byte)));
			else
				Error(request_, INCORRECT_COMMAND);
		}//Answer()

		//-- Квитанция об ошибке: слово 57860 (E2 04), слово 2 запроса, байт ошибки.
		private void Error(byte[] request_, byte error_)
		{
			Send(new byte[]{0xE2, 0x04, request_[2], request_[3]}, new byte[]{error_});
		}

		private void Send(byte[] head_, byte[] data_)
		{
			byte[] packet = new byte[data_.Length + 8];
			Array.Copy(head_, packet, 4);
			Array.Copy(TOtherFunc.Get2ByteFromWord((ushort)data_.Length), 0, packet, 4, 2);
			data_.CopyTo(packet, 6);
			Array.Copy(TOtherFunc.Get2ByteFromWord(TOtherFunc.GetCRC16(packet, packet.Length - 2)), 0, packet, packet.Length - 2, 2);
			line.Write(packet, 0, packet.Length);
		}

		public void Dispose()
		{
			File.Delete(link);
			close(slave);
		}

		public static void Main(string[] args)
		{
			if(args.Length < 1)
			{
				Console.WriteLine("usage: Scale COMn [--loopback]");
				return;
			}
			TScale scale = new TScale(args[0], Array.IndexOf(args, "--loopback") >= 0);
			Console.WriteLine(args[0] + " -> " + scale.link);
			using(PosixSignalRegistration.Create(PosixSignal.SIGINT, delegate { scale.Dispose(); }))
			using(PosixSignalRegistration.Create(PosixSignal.SIGTERM, delegate { scale.Dispose(); }))
				Thread.Sleep(Timeout.Infinite);
		}
	}//TScale
}
