using System;
using System.IO;
using System.Text;

using SelvaBex;

namespace PelteVex.Common
{
	internal static class LogHelper
	{
		/// <summary>
		/// Chosen once per process; when false, site logs are dropped and system logs go to the
		/// console.
		/// </summary>
		static readonly bool _have_logservice;
		static readonly RenveroMessageSender _logwriter;

		static unsafe LogHelper ()
		{
			_have_logservice = File.Exists ("@jwslog_socket");
			if (!_have_logservice) {
				// A two-byte datagram to the log socket tests whether a listener exists; a
				// one-second send timeout keeps startup from blocking.
				byte [] buf = UnixSocketApis.CreateSockaddr_un ("@jwslog_socket");
				int fd = UnixSocketApis.socket (UnixSocketApis.AF_LOCAL, UnixSocketApis.SOCK_DGRAM, 0);
				UnixSocketApis.SetSendTimeout (fd, 1000);

				byte* _b = stackalloc byte [2];
				fixed (byte* _bp = buf) {
					int ret = UnixSocketApis.sendto (fd, _b, 2, UnixSocketApis.MSG_NOSIGNAL, _bp, buf.Length);
					if (ret != -1) _have_logservice = true;
				}
				Libc.Close (fd);
			}
			_logwriter = new RenveroMessageSender ();
		}

		public static void WriteSiteLog (
			string sitename, string log)
		{
			if (!_have_logservice) return;

			byte [] content = Encoding.Default.GetBytes (log);
			// A record holds at most 65535 bytes of text, so a longer message is cut there.
			_logwriter.WriteSiteLog (sitename, content, (ushort) Math.Min (content.Length, ushort.MaxValue));
		}

		public static void WriteSystemLog (string log)
		{
			if (_have_logservice)
				_logwriter.WriteSystemLog (log);
			else {
				Console.WriteLine ("{0} {1}", DateTime.Now.ToString ("MM-dd HH:mm:ss"), log);
			}
		}
	}
}
