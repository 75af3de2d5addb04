/*
 * Holds the cached device configuration and the command channel that every command method in the
 * other part of this class sends through. The constructor and the CommInterface setter both give
 * the channel the same identifier.
 */
using TalmeLor;

namespace ProfilerLib.QuadProfiler
{
    public partial class QuadProfilerDevice
    {   
        private const int idleTimeMilliseconds = 100;

        private QuadProfilerConfiguration configuration = new QuadProfilerConfiguration();
        private CommInterface commInterface;

        public QuadProfilerConfiguration Configuration
        {
            get { return this.configuration; }
        }

        public CommInterface CommInterface
        {
            get { return commInterface; }
            set
            {
                // A null assignment is ignored, so the previous channel stays in place.
                if (value != null)
                {
                    this.commInterface = value;
                    commInterface.Identifier = "GQ";
                }
            }
        }
      
        public QuadProfilerDevice(UDPDevice udpDevice)
        {
            this.commInterface = new CommInterface(udpDevice);
            commInterface.Identifier = "GQ";
          
        }
    }
}
