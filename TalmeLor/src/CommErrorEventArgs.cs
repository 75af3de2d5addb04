/*
 * Carries the details of one failed exchange: the result code, the bytes involved and the local
 * time at which the event data was created. The arrays are kept as given, not copied.
 */
using System;

namespace TalmeLor
{

    public class CommErrorEventArgs : EventArgs
    {
        DateTime timestamp;
        CommResult result;
        byte[] input;
        byte[] output;

        public DateTime Timestamp
        {
            get
            {
                return timestamp;
            }
        }

        public CommResult Result
        {
            get
            {
                return result;
            }
        }

        public byte[] Input
        {
            get
            {
                return input;
            }
        }

        public byte[] Output
        {
            get
            {
                return output;
            }
        }
        public CommErrorEventArgs(CommResult result, byte[] input, byte[] output)
        {
            this.timestamp = DateTime.Now;
            this.result = result;
            this.input = input;
            this.output = output;
        }



    }
}
