namespace SelvaBex
{
    public static class IdBuilder
    {
        public static int AllocId()
        {
            int n = System.Threading.Interlocked.Increment(ref _id);
            if (n < MAX_ID) return n;
            // Only the caller winning _resetLock resets to MIN_ID; every caller still returns its own
            // n.
            if (System.Threading.Interlocked.CompareExchange(ref _resetLock,1,0)==0)
            {
                System.Threading.Interlocked.Exchange(ref _id, MIN_ID);
                System.Threading.Interlocked.Exchange(ref _resetLock, 0);
            }
            return n;
        }
        const int MIN_ID = 8;
        const int MAX_ID = 2147453647;
        static int _id = MIN_ID, _resetLock = 0;
    }
}
