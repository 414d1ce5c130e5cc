/*
 * Schedules items into 240 slots and hands them back one slot per call to GetAndStepNext, which
 * also advances the cursor. Add returns the slot index, which Remove needs to cancel an item
 * before its slot is taken.
 */
using System.Collections.Generic;

namespace SelvaBex
{
    /// <remarks>时间轮</remarks>
    public class TimeWheel<T>
    {
        const int MaxSteps = 240;

        readonly object _lckObj = new object();
        readonly IList<T>[] _pool = new List<T>[MaxSteps];
        int _currentIndex = 0;

        public TimeWheel()
        {
            for (int i = 0; i < _pool.Length; i++)
            {
                _pool[i] = new List<T>();
            }
        }

        /*
         * 加入时间轮
         */
        public int Add(T data, int step)
        {
            lock (_lckObj)
            {
                // Clamping to 1..239 keeps an item out of the current slot; with cursor 235 and
                // step 10 it lands in slot 5.
                if (step < 1) step = 1;
                if (step > 239) step = 239;
                int index = (_currentIndex + step) % MaxSteps;
                _pool[index].Add(data);
                return index;
            }
        }

        public IList<T> GetAndStepNext()
        {
            lock (_lckObj)
            {
                if (_pool[_currentIndex].Count < 1)
                {
                    _currentIndex = (_currentIndex + 1) % MaxSteps;
                    return null;
                }

                var ret = _pool[_currentIndex];
                // The caller receives the old list and owns it; later Adds go into the fresh list,
                // and Remove no longer reaches items already handed out.
                _pool[_currentIndex] = new List<T>();
                _currentIndex = (_currentIndex + 1) % MaxSteps;
                return ret;
            }
        }

        public void Remove(int tickIndex,T data)
        {
            if (tickIndex < 0 || tickIndex >= MaxSteps) return;
            lock (_lckObj)
            {
                if (!_pool[tickIndex].Contains(data)) return;
                _pool[tickIndex].Remove(data);
            }
        }

    }
}
