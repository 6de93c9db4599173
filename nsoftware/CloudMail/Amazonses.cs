using System;
using System.ComponentModel;
using System.Drawing.Design;
using Asn1Codec;

namespace nsoftware.CloudMail
{
	/// <summary>
	/// The Amazonses component: sends Amazon SES Query API requests (an action and its parameters) signed with
	/// Signature Version 4 (or Version 2 with the SignatureVersion setting) and reads the XML or JSON response.
	/// AWS errors are thrown as CloudMailException with the AWS error code at the start of the message.
	/// </summary>
	[LicenseProvider(typeof(AmazonsesExtraValues))]
	public class Amazonses : Component
	{
		private AwsRequestSigner signer;
		private Firewall firewall;
		private Proxy proxy;

		public Amazonses()
		{
			LicenseManager.Validate(typeof(Amazonses), this);
			signer = new AwsRequestSigner(new EventBridge(this), this);
			signer.SetServiceNameRaw("email");
			signer.SetRegion("us-east-1");
			signer.IndexOfApiVersion("2010-12-01");
			signer.IndexOfErrorCode("/ErrorResponse/Error/Code");
			signer.IndexOfErrorMessage("/ErrorResponse/Error/Message");
			signer.ApplyConfigString("SignatureVersion=4");
		}

		/// <summary>Fired for errors that occur outside a method call.</summary>
		public event EventHandler<AmazonsesErrorEventArgs> Error;

		/// <summary>Fired with log messages of the level set by the LogLevel setting.</summary>
		public event EventHandler<AmazonsesLogEventArgs> Log;

		/// <summary>Fired with the server's certificate during the TLS handshake; set Accept to trust it.</summary>
		public event EventHandler<AmazonsesSSLServerAuthenticationEventArgs> SSLServerAuthentication;

		/// <summary>Fired with the progress of the TLS connection.</summary>
		public event EventHandler<AmazonsesSSLStatusEventArgs> SSLStatus;

		/// <summary>The runtime licence key that the licence provider found for this component, if any.</summary>
		[Browsable(false)]
		public string RuntimeLicense { get; set; }

		/// <summary>Shows the component's About box at design time.</summary>
		[Editor(typeof(AboutAmazonsesTypeEditor), typeof(UITypeEditor))]
		public string About
		{
			get { return ""; }
			set { }
		}

		/// <summary>The AWS access key id the requests are signed for.</summary>
		[DefaultValue("")]
		public string AccessKey
		{
			get { return signer.GetAccessKeyId(); }
			set
			{
				try
				{
					signer.AppendAccessKeyId(value);
				}
				catch (ErrorCodeException e)
				{
					throw new CloudMailException(e);
				}
			}
		}

		/// <summary>The AWS secret access key the requests are signed with.</summary>
		[DefaultValue("")]
		public string SecretKey
		{
			get { return signer.GetSecretKey(); }
			set
			{
				try
				{
					signer.AppendSecretKey(value);
				}
				catch (ErrorCodeException e)
				{
					throw new CloudMailException(e);
				}
			}
		}

		/// <summary>
		/// The AWS region (e.g. us-east-1). Setting it also sets the endpoint to https://email.REGION.amazonaws.com/;
		/// the URL setting of Config points the requests elsewhere.
		/// </summary>
		[DefaultValue("us-east-1")]
		public string Region
		{
			get { return signer.GetRegion(); }
			set
			{
				try
				{
					signer.SetRegion(value);
				}
				catch (ErrorCodeException e)
				{
					throw new CloudMailException(e);
				}
			}
		}

		/// <summary>The firewall (tunnel or SOCKS proxy) the connection goes through.</summary>
		[Browsable(false)]
		public Firewall Firewall
		{
			get
			{
				if (firewall == null)
				{
					if (signer.GetFirewall() == null)
					{
						signer.SetFirewall(new FirewallSettings());
					}
					firewall = new Firewall(signer.GetFirewall());
				}
				return firewall;
			}
			set
			{
				firewall = value;
				signer.SetFirewall(value == null ? null : value.Unwrap());
			}
		}

		/// <summary>The HTTP proxy the requests go through.</summary>
		[Browsable(false)]
		public Proxy Proxy
		{
			get
			{
				if (proxy == null)
				{
					proxy = new Proxy();
					signer.SetProxy(proxy.Unwrap());
				}
				return proxy;
			}
			set
			{
				proxy = value;
				signer.SetProxy(value == null ? null : value.Unwrap());
			}
		}

		/// <summary>Seconds a request may take before it fails; 0 waits without limit.</summary>
		[DefaultValue(60)]
		public int Timeout
		{
			get { return signer.GetWaitCount(); }
			set
			{
				try
				{
					signer.SetWaitCount(value);
				}
				catch (ErrorCodeException e)
				{
					throw new CloudMailException(e);
				}
			}
		}

		/// <summary>
		/// Reads ("Name") or sets ("Name=Value") a configuration setting, e.g. URL (the endpoint), APIVersion,
		/// SignatureVersion (4 or 2), HTTPMethod, TransferredData, FullResponse, LogLevel, SSLEnabledProtocols.
		/// </summary>
		public string Config(string configurationString)
		{
			try
			{
				return signer.ApplyConfigString(configurationString);
			}
			catch (ErrorCodeException e)
			{
				throw new CloudMailException(e);
			}
		}

		/// <summary>
		/// Sends an Amazon SES Query API action with its parameters, each given as "Name=Value" with the value
		/// as plain text (it is percent-encoded here), e.g. SendCustomRequest("SendEmail", "Source=a@example.com",
		/// "Destination.ToAddresses.member.1=b@example.com", ...). The request is signed with AccessKey and
		/// SecretKey and sent to the endpoint. Returns the response body; GetResponseValue reads values from it.
		/// </summary>
		public string SendCustomRequest(string action, params string[] parameters)
		{
			try
			{
				DistinguishedNameReader query = new DistinguishedNameReader();
				signer.AppendQueryParam("Action", action, query);
				if (parameters != null)
				{
					foreach (string parameter in parameters)
					{
						int equals = parameter.IndexOf('=');
						if (equals > 0)
						{
							signer.AppendQueryParam(parameter.Substring(0, equals), parameter.Substring(equals + 1), query);
						}
					}
				}
				return signer.Send(signer.GetUrl() + "?" + query.G(), null, null);
			}
			catch (ErrorCodeException e)
			{
				throw new CloudMailException(e);
			}
		}

		/// <summary>
		/// A value of the last response: an XPath such as /GetSendQuotaResponse/GetSendQuotaResult/Max24HourSend
		/// for an XML response, a JSON path for a JSON one. Empty when the response has no such value.
		/// </summary>
		public string GetResponseValue(string path)
		{
			try
			{
				DistinguishedNameReader value = new DistinguishedNameReader();
				signer.ResolveValue(path, value);
				return value.G();
			}
			catch (ErrorCodeException e)
			{
				throw new CloudMailException(e);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && signer != null)
			{
				signer.Close();
				signer.Dispose(true);
			}
			base.Dispose(disposing);
		}

		/// <summary>Turns the engine's event calls into the component's events.</summary>
		private sealed class EventBridge : IEventSink
		{
			private readonly Amazonses owner;

			internal EventBridge(Amazonses owner)
			{
				this.owner = owner;
			}

			public void ReportDetail(int code, string description)
			{
				AmazonsesErrorEventArgs e = new AmazonsesErrorEventArgs();
				e._ErrorCode = code;
				e._Description = description;
				owner.Error?.Invoke(owner, e);
			}

			public void ReportResult(int logLevel, string message, string logType)
			{
				AmazonsesLogEventArgs e = new AmazonsesLogEventArgs();
				e._LogLevel = logLevel;
				e._Message = message;
				e._LogType = logType;
				owner.Log?.Invoke(owner, e);
			}

			public void FireSSLServerAuthentication(byte[] certificate, string subject, string issuer, string status, bool[] accept)
			{
				AmazonsesSSLServerAuthenticationEventArgs e = new AmazonsesSSLServerAuthenticationEventArgs();
				e._CertEncodedB = certificate;
				e._CertSubject = subject;
				e._CertIssuer = issuer;
				e._Status = status;
				e._Accept = accept[0];
				owner.SSLServerAuthentication?.Invoke(owner, e);
				accept[0] = e.Accept;
			}

			public void FireSSLStatus(string message)
			{
				AmazonsesSSLStatusEventArgs e = new AmazonsesSSLStatusEventArgs();
				e._Message = message;
				owner.SSLStatus?.Invoke(owner, e);
			}

			public void ReportError(int code, string description) { }
			public void ReportItem(string connectionEvent, int statusCode, string description) { }
			public void ReportNotice(int code, string description) { }
			public void ReportCount(int direction) { }
			public void ReportName(string field, string value) { }
			public void ReportFlags(string location, bool[] accept) { }
			public void ReportHeaders(string name, string value, string expires, string domain, string path, bool secure) { }
			public void ReportSize(string httpVersion, int statusCode, string description) { }
			public void ReportState(int direction) { }
			public void ReportChunk(int direction, long bytesTransferred, int percentDone, byte[] text) { }
		}
	}
}
