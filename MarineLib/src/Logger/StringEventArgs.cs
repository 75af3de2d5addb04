using System;

namespace MarineLib.Logger
{
	/// <summary>
	/// Event data carrying one string.
	/// </summary>
	public class StringEventArgs : EventArgs
	{
		public string String {
			get { return str; }
		}

		private string str;

		public StringEventArgs(string str) {
			this.str = str;
		}
	}
}
