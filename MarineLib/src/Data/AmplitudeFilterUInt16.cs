/*
 * Runs the wrapped swath's own filter first when it is a filter, then sets each 16-bit sample
 * strictly below minAmplitude to 0; with a minimum of 100, 99 becomes 0 and 100 stays.
 */
using System;

namespace MarineLib.Data
{
	public class AmplitudeFilterUInt16 : BaseSwathFilter<UInt16>
	{
		private ushort minAmplitude;

		public AmplitudeFilterUInt16(BaseSwath<UInt16> baseSwath, ushort minAmplitude) : base(baseSwath)
		{			
			this.minAmplitude = minAmplitude;
		}
				
		public override void ApplyFilter()
		{
			if(baseSwath as BaseSwathFilter<UInt16> != null)
			{
				((BaseSwathFilter<UInt16>)baseSwath).ApplyFilter();
			}

			for(int i = 0; i < Data.Length; i++)
			{
				if(Data[i] < minAmplitude)
				{
					Data[i] = 0;
				}
			}		
		}
	}
}
