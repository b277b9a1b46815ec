// Scale stand-in: a TF3000 scale is a device, not rebuilt here. This program sits at the other end
// of the cable: it opens a pseudo-terminal, links its slave side as COMn in the ports folder
// ($TF3000_PORTS, or /tmp/tf3000-ports when that is unset, as the kernel32 stand-in reads it)
// and serves the master side. In loopback mode every byte that comes in goes back out, as a loopback plug does.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Scale
{
	public class TScale : IDisposable
	{
		[DllImport("libc", SetLastError = true)]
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
		private static extern int read(int fd, byte[] buffer, int count);

		[DllImport("libc")]
		private static extern int write(int fd, byte[] buffer, int count);

		[DllImport("libc")]
		private static extern int tcgetattr(int fd, byte[] termios);

		[DllImport("libc")]
		private static extern void cfmakeraw(byte[] termios);

		[DllImport("libc")]
		private static extern int tcsetattr(int fd, int action, byte[] termios);

		const int O_RDWR = 2;
		const int O_NOCTTY = 0x100;

		private int master;
		private int slave;
		private string link;
		private bool loopback;

		public TScale(string portName_, bool loopback_)
		{
			loopback = loopback_;
			master = posix_openpt(O_RDWR | O_NOCTTY);
			if((master < 0) || (grantpt(master) != 0) || (unlockpt(master) != 0))
				throw new Exception(" : TScale - no pseudo-terminal : ");
			string slaveName = Marshal.PtrToStringAnsi(ptsname(master));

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
			byte[] buffer = new byte[4096];
			int n;
			while((n = read(master, buffer, buffer.Length)) > 0)
				if(loopback)
					write(master, buffer, n);
			close(master);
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
