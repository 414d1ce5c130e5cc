namespace AlmeLio
{
    internal sealed partial class KqueueNetDataMonitor
    {
        /// <summary>
        /// Adds a one-shot read or write filter for fd.
        /// </summary>
        private unsafe bool Register(int fd, SOCKEVENT eve)
        {
            _kevent change = new _kevent
            {
                ident = (System.UIntPtr)(uint)fd,
                filter = (short)(eve == SOCKEVENT.CanWrite ? EV_FILTER.EVFILT_WRITE : EV_FILTER.EVFILT_READ),
                flags = (ushort)(EV_CTL.EV_ADD | EV_CTL.EV_ONESHOT),
            };
            return Kevent(_kqueueId, &change, 1, null, 0, null) == 0;
        }

        /// <summary>
        /// Removes both filters of fd; one that was not added is refused by the kernel and ignored.
        /// </summary>
        private unsafe void UnRegister(int fd)
        {
            _kevent change = new _kevent { ident = (System.UIntPtr)(uint)fd, flags = (ushort)EV_CTL.EV_DELETE };
            change.filter = (short)EV_FILTER.EVFILT_READ;
            Kevent(_kqueueId, &change, 1, null, 0, null);
            change.filter = (short)EV_FILTER.EVFILT_WRITE;
            Kevent(_kqueueId, &change, 1, null, 0, null);
        }
    }
}
