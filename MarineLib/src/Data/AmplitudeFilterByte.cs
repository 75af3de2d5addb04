/*
 * Runs the wrapped swath's own filter first when it is a filter, then sets every byte sample in
 * the shared data array that is below minAmplitude to 0.
 */
namespace MarineLib.Data
{
	public class AmplitudeFilterByte : BaseSwathFilter<byte>
	{
		private byte minAmplitude;

		public AmplitudeFilterByte(BaseSwath<byte> baseSwath, byte minAmplitude) : base(baseSwath)
		{			
			this.minAmplitude = minAmplitude;
		}
				
		public override void ApplyFilter()
		{
			if(baseSwath as BaseSwathFilter<byte> != null)
			{
				((BaseSwathFilter<byte>)baseSwath).ApplyFilter();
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
