namespace LorraRio.Data
{
	// Values of the DIA database's sample fields
	public class DataDef
	{
		// ANALYSISHEADER.Status: what the element values of a sample are
		public enum SmplStatus
		{
			/// <summary>
			/// TranslateUnits treats Conc..SSEMITRSD as the valid range, so new members must stay
			/// inside it or that check must change.
			/// </summary>
			Conc,
			Corrected_Intensity,
			Stdized_Intensity,
			Intensity_Ratio,
			Raw_Intensity,
			Channel_Conc,
			Stdized_Conc,
			Ref_Intensity,
			SSEMITRSD
		}

		// ANALYSISHEADER.Type: a single burn, the average of its singles, their standard deviation or RSD
		public enum SmplType
		{
			Single = 0,
			Average = 1,
			Std = 2,
			RelStd = 3
		}
	}
}
