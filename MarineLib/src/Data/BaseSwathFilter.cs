/*
 * Wraps a swath and takes its data array reference at construction, so subclass ApplyFilter calls
 * change the wrapped swath's samples in place.
 */
using System;

namespace MarineLib.Data
{    
    public abstract class BaseSwathFilter<T> : BaseSwath<T> where T : IConvertible
    {
        public BaseSwathFilter(BaseSwath<T> baseSwath)
        {
            this.baseSwath = baseSwath;
            this.Data = baseSwath.Data;
        }

        protected BaseSwath<T> baseSwath;
        public abstract void ApplyFilter();
    }
}
