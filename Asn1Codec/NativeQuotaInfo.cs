namespace Asn1Codec
{
	/// <summary>
	/// Data behind the public AmazonSESQuotaInfo: the Amazon SES sending quota (maximum sends per second,
	/// maximum sends per 24 hours, and the number sent in the last 24 hours).
	/// </summary>
	internal class NativeQuotaInfo
	{
		private string maxPerSecond = "";
		private string maxPer24Hours = "";
		private string sentLast24Hours = "";

		public NativeQuotaInfo()
		{
		}

		public NativeQuotaInfo(string maxPerSecond, string maxPer24Hours, string sentLast24Hours)
		{
			this.maxPerSecond = maxPerSecond ?? "";
			this.maxPer24Hours = maxPer24Hours ?? "";
			this.sentLast24Hours = sentLast24Hours ?? "";
		}

		public string GetMaxPerSecond()
		{
			return maxPerSecond;
		}

		public string GetMaxPer24Hours()
		{
			return maxPer24Hours;
		}

		public string GetSentLast24Hours()
		{
			return sentLast24Hours;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
