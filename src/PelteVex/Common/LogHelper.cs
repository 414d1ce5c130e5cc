/*
 * Routes site and system log records to a local datagram log service when one is reachable.
 * Otherwise it prints system messages to the console with a timestamp and drops site messages. The
 * static constructor decides reachability once, and both write methods rely on that decision.
 */
using System;
using System.IO;
using System.Text;

using SelvaBex;

namespace PelteVex.Common
{
	internal static class LogHelper
	{
		static readonly bool _haveLogService;
		static readonly RenveroMessageSender _logWriter;

		static unsafe LogHelper ()
		{
			// The service counts as present if its socket path exists. Failing that, it counts as
			// present if a probe datagram sent to the path succeeds.
			_haveLogService = File.Exists (RenveroSharedConstConfigure.RenveroLogServerSocketAddress);
			if (!_haveLogService) {
				byte [] buf = UnixSocketApis.CreateSockaddr_un (RenveroSharedConstConfigure.RenveroLogServerSocketAddress);
				int fd = UnixSocketApis.socket (UnixSocketApis.AF_LOCAL, UnixSocketApis.SOCK_DGRAM, 0);
				UnixSocketApis.SetSendTimeout (fd, 1000);

				// The probe is 2 stack bytes sent under the send timeout set above. Any result
				// other than -1 marks the service as reachable.
				byte* _b = stackalloc byte [2];
				fixed (byte* _bp = buf) {
					int ret = UnixSocketApis.sendto (fd, _b, 2, UnixSocketApis.MSG_NOSIGNAL, _bp, buf.Length);
					if (ret != -1) _haveLogService = true;
				}
				Libc.Close (fd);
			}
			_logWriter = new RenveroMessageSender ();
		}

		public static void WriteSiteLog (
			string sitename, string log)
		{
			if (!_haveLogService) return;

			byte [] content = Encoding.Default.GetBytes (log);
			// A record holds at most 65535 bytes of text, so a longer message is cut there.
			_logWriter.WriteSiteLog (sitename, content, (ushort) Math.Min (content.Length, ushort.MaxValue));
		}

		public static void WriteSystemLog (string log)
		{
			if (_haveLogService)
				_logWriter.WriteSystemLog (log);
			else {
				Console.WriteLine ("{0} {1}", DateTime.Now.ToString ("MM-dd HH:mm:ss"), log);
			}
		}
	}
}
