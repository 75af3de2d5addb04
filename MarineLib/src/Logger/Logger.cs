/*
 * Process-wide log text held in a StringBuilder and reached through Instance. WriteLine prefixes a
 * time stamp, appends under a lock on the builder, and then raises LogUpdated with only the new
 * line and PropertyChanged for Text. It then trims old text when the buffer grows too large.
 * Events fire on the writer's thread, outside the lock.
 */
using System;
using System.Text;
using System.ComponentModel;

namespace MarineLib.Logger
{
	/// <summary>
	/// Singleton pattern
	/// </summary>
	public class Logger : INotifyPropertyChanged
	{
        /// <summary>
        /// Sizes are in characters. Once the length exceeds 1,048,576, the first 65,535 are
        /// dropped: for example, 1,048,600 becomes 983,065.
        /// </summary>
        private int maxBufferLength = 1024 * 1024 * 1; // 1MB
        private int bufferClipSize = 65535; // 64KB
		protected virtual void OnLogUpdated(StringEventArgs args)
        {
			EventHandler<StringEventArgs> handler = LogUpdated;
			if (handler != null) {
				handler(this, args);
			}
		}

        protected virtual void OnLogResized()
        {
            EventHandler handler = LogResized;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

		private static Logger instance;
		private StringBuilder strBuffer;

		public string Text {
			get { return strBuffer.ToString(); }
		 }

		public event EventHandler<StringEventArgs> LogUpdated;
        public event EventHandler LogResized;

		private Logger() {
			strBuffer = new StringBuilder();
		}

		/// <summary>
		/// Gets the log in string format.
		/// </summary>
		/// <returns>The ToString of the stringbuilder.</returns>
		public string GetLog() {
			String ret;
			lock (strBuffer) {
				ret = strBuffer.ToString();
			}
			return ret;
		}

		public static Logger Instance {
			get {
				if (instance == null) {
					instance = new Logger();
				}

				return instance;
			}
		}

		public void WriteLine(string line) {
			string str = DateTime.Now.ToString("HH:mm:ss") + " " + line + Environment.NewLine;

			lock (strBuffer) {
				strBuffer.Append(str);
			}

			// Listeners get just the appended line, with its time stamp and newline, so they can
			// append instead of reloading.
			OnLogUpdated(new StringEventArgs(str));
			OnPropertyChanged("Text");


            ManageBufferSize();
		}

        private void ManageBufferSize() {
            bool resized = false;

            lock (strBuffer)
            {
                if (strBuffer.Length > maxBufferLength) {
                    // The cut is at a fixed count, so the log may then begin mid-line; LogResized
                    // tells viewers to reload the whole text.
                    strBuffer.Remove(0, bufferClipSize);
                    resized = true;
                }
            }

            if (resized) {
                OnLogResized();
            }
        }

		protected void OnPropertyChanged(string propertyName) {
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		public event PropertyChangedEventHandler PropertyChanged;
	}

}
