using System;
using System.ComponentModel;

namespace nsoftware.CloudMail {
  // The event args for the Error event.
	public class AmazonsesErrorEventArgs : EventArgs {
    /// <summary>
    /// Charset is internal and starts null; no public member exposes it.
    /// </summary>
    internal string Charset = null;

  // The error code reported by the service provider.
    public int ErrorCode {
      get { return _ErrorCode; }
    }
    internal int _ErrorCode = 0;
  // A description of the error.
    public string Description {
      get { return _Description; }
    }
    internal string _Description = null;

    public AmazonsesErrorEventArgs() {
    }
	}
  // The event args for the IdentityList event.
	public class AmazonsesIdentityListEventArgs : EventArgs {
    internal string Charset = null;

  // The identity.
    public string Identity {
      get { return _Identity; }
    }
    internal string _Identity = null;

    public AmazonsesIdentityListEventArgs() {
    }
	}
  // The event args for the Log event.
	public class AmazonsesLogEventArgs : EventArgs {
    internal string Charset = null;

  // The importance level of the log message.
    public int LogLevel {
      get { return _LogLevel; }
    }
    internal int _LogLevel = 0;
  // The log message.
    public string Message {
      get { return _Message; }
    }
    internal string _Message = null;
  // The type of log event.
    public string LogType {
      get { return _LogType; }
    }
    internal string _LogType = null;

    public AmazonsesLogEventArgs() {
    }
	}
  // The event args for the SSLServerAuthentication event.
	public class AmazonsesSSLServerAuthenticationEventArgs : EventArgs {
    internal string Charset = null;
    internal byte[] _CertEncodedB = null;

  // The encoded certificate.
    public byte[] CertEncodedB {
      // Returns the internal array itself, not a copy, so changing its contents also changes what
      // CertEncoded yields.
      get { return _CertEncodedB; }
    }
    public string CertEncoded {
      // Decoded again on every read from the current CertEncodedB bytes using the internal
      // Charset, so it never holds its own copy and always follows those two fields.
      get { return Asn1Codec.EncodingConverter.GetString(CertEncodedB, Charset); }
    }
    internal string _CertSubject = null;
  // The subject of the certificate.
    public string CertSubject {
      get { return _CertSubject; }
    }
    internal string _CertIssuer = null;
  // The issuer of the certificate.
    public string CertIssuer {
      get { return _CertIssuer; }
    }
    internal string _Status = null;
  // The status of the certificate.
    public string Status {
      get { return _Status; }
    }
    internal bool _Accept = false;
  // Whether the certificate is accepted.
    public bool Accept {
      get { return _Accept; }
      // Accept is the only member here with a setter, so it is the one value an event handler can
      // hand back; it starts false.
      set { _Accept = value; }
    }

    public AmazonsesSSLServerAuthenticationEventArgs() {
    }
	}
  // The event args for the SSLStatus event.
	public class AmazonsesSSLStatusEventArgs : EventArgs {
    internal string Charset = null;

  // Message from the security layer.
    public string Message {
      get { return _Message; }
    }
    internal string _Message = null;

    public AmazonsesSSLStatusEventArgs() {
    }
	}
}
