namespace Asn1Codec
{
	/// <summary>
	/// Data behind the public AmazonSESIdentity: an Amazon SES identity (email address or domain) with its
	/// notification and verification attributes.
	/// </summary>
	internal class SESIdentityData
	{
		private string name = "";
		private int attributesType;
		private string notificationBounceTopic = "";
		private string notificationComplaintTopic = "";
		private bool notificationForwardingEnabled;
		private string verificationStatus = "";
		private string verificationToken = "";

		public SESIdentityData()
		{
		}

		public SESIdentityData(string name, int attributesType, string notificationBounceTopic, string notificationComplaintTopic, bool notificationForwardingEnabled, string verificationStatus, string verificationToken)
		{
			this.name = name ?? "";
			this.attributesType = attributesType;
			this.notificationBounceTopic = notificationBounceTopic ?? "";
			this.notificationComplaintTopic = notificationComplaintTopic ?? "";
			this.notificationForwardingEnabled = notificationForwardingEnabled;
			this.verificationStatus = verificationStatus ?? "";
			this.verificationToken = verificationToken ?? "";
		}

		public int GetAttributesType()
		{
			return attributesType;
		}

		public string GetName()
		{
			return name;
		}

		public string GetNotificationBounceTopic()
		{
			return notificationBounceTopic;
		}

		public string GetNotificationComplaintTopic()
		{
			return notificationComplaintTopic;
		}

		public bool GetNotificationForwardingEnabled()
		{
			return notificationForwardingEnabled;
		}

		public string GetVerificationStatus()
		{
			return verificationStatus;
		}

		public string GetVerificationToken()
		{
			return verificationToken;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
