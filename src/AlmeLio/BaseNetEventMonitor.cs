/*
 * Common contract for socket event engines: one-shot read or write waits with a callback, clearing
 * and closing. PollEventTimeout is true when a nonzero wait-start stamp in seconds lies more than
 * 8 seconds back; e.g. stamp 1000 and now 1010 give 10, so true.
 */
namespace AlmeLio
{
    internal abstract class BaseNetEventMonitor
    {
        protected long PollEventStartTimeSec = 0;
        internal bool PollEventTimeout
        {
            get
            {
                long lastChecktimeSec = System.Threading.Interlocked.Read(ref PollEventStartTimeSec);
                if (0 == lastChecktimeSec) return false;
                long t = SelvaBex.RenveroFuncs.NowTimeSecUtc - lastChecktimeSec;
                if (t > 8 && (t < 100000000L)) return true;
                return false;
            }
        }
        internal abstract bool ListenSocketEvent(int fd, SOCKEVENT requestEvent, SocketEventCallbackFunc cbfunc, object usrObject = null, uint timeout_sec = 30);
        internal abstract void ClearEvent(int fd);
        internal abstract void Close();
    }

}
