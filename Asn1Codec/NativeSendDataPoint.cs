namespace Asn1Codec
{
	/// <summary>
	/// Data behind the public AmazonSESSendDataPoint: Amazon SES sending statistics for one 15-minute interval.
	/// </summary>
	internal class NativeSendDataPoint
	{
		private long bounces;
		private long complaints;
		private long deliveryAttempts;
		private long rejects;
		private string timestamp = "";

		public NativeSendDataPoint()
		{
		}

		public NativeSendDataPoint(long bounces, long complaints, long deliveryAttempts, long rejects, string timestamp)
		{
			this.bounces = bounces;
			this.complaints = complaints;
			this.deliveryAttempts = deliveryAttempts;
			this.rejects = rejects;
			this.timestamp = timestamp ?? "";
		}

		/// <summary> Number of emails that bounced. </summary>
		public long F()
		{
			return bounces;
		}

		/// <summary> Number of unwanted emails that recipients reported. </summary>
		public long s()
		{
			return complaints;
		}

		/// <summary> Number of emails that were sent. </summary>
		public long U()
		{
			return deliveryAttempts;
		}

		/// <summary> Number of emails rejected by Amazon SES. </summary>
		public long h()
		{
			return rejects;
		}

		/// <summary> Time of the data point. </summary>
		public string t()
		{
			return timestamp;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
