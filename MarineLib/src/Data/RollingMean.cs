using System;
using System.Collections.Generic;

namespace MarineLib.Data
{
    /// <summary>
    /// Mean of the last length values pushed (of all of them while fewer have been pushed).
    /// </summary>
    public class RollingMean<T> where T : IConvertible
    {
        private int length;
        private Queue<T> values = new Queue<T>();
        private double sum;

        /// <summary>
        /// The mean converted back to T (rounded to nearest for integer types); default(T)
        /// before anything is pushed.
        /// </summary>
        public T Mean
        {
            get
            {
                if (values.Count == 0)
                    return default(T);

                return (T)Convert.ChangeType(sum / values.Count, typeof(T));
            }
        }

        public RollingMean(int length)
        {
            this.length = length;
        }

        public void Push(T value)
        {
            values.Enqueue(value);
            sum += value.ToDouble(null);

            while (values.Count > length)
            {
                sum -= values.Dequeue().ToDouble(null);
            }
        }
    }
}
