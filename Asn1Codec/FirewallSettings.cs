/*
 * Stores firewall settings in a class derived from CloneableBase. Every setter except those for
 * identity, label and enabled throws error 211 while connected is true; connected itself changes
 * only through SetConnected. Setting the user or password recomputes the authorization from
 * "user:password", and SetType can also fill in a default port. Equals and GetHashCode use every
 * field except connected.
 */
using System;

namespace Asn1Codec
{
	/// <summary>
	/// Class Used to get firewall information.
	/// </summary>
	internal sealed class FirewallSettings : CloneableBase
	{
    	private bool connected = false;
    	private string authorization = "";
    	private string host = "";
    	private string password = "";
    	private int port = 0;
    	private int type = 0;
    	private string user = "";
    	private bool autoDetect = false;
    	private string identity = "";
    	private string label = "";
    	private bool enabled = true;

    	public FirewallSettings()
    	{
    	}

    	public string GetAuthorization()
    	{
        	return authorization;
    	}

    	public string GetHost()
    	{
        	return host;
    	}

    	public string GetPassword()
    	{
        	return password;
    	}

    	public int GetPort()
    	{
        	return port;
    	}

    	/// <summary>
    	/// Hides object.GetType with new, so the int type comes back only when called through a
    	/// FirewallSettings reference.
    	/// </summary>
    	public new int GetType()
    	{
        	return this.type;
    	}

    	public string GetUser()
    	{
        	return user;
    	}

    	public bool GetConnected()
    	{
        	return connected;
    	}

    	public bool GetAutoDetect()
    	{
        	return autoDetect;
    	}

    	public string GetIdentity()
    	{
        	return this.identity;
    	}

    	public string GetLabel()
    	{
        	return label;
    	}

    	/// <summary>
    	/// A value set here is replaced whenever SetUser or SetPassword runs afterwards.
    	/// </summary>
    	public void SetAuthorization(string value)
    	{
        	if (connected)
        	{
            	throw new ErrorCodeException(211, "Cannot change Firewall Authorization while connected.");
        	}
        	authorization = (value != null) ? value : "";
    	}

    	public void SetHost(string value)
    	{
        	if (connected)
        	{
            	throw new ErrorCodeException(211, "Cannot change Firewall Host while connected.");
        	}
        	host = (value != null) ? value : "";
    	}

    	public void SetPassword(string value)
    	{
        	if (connected)
        	{
            	throw new ErrorCodeException(211, "Cannot change Firewall Password while connected.");
        	}
        	password = (value != null) ? value : "";
        	UpdateAuthorization();
    	}

    	public void SetPort(int value)
    	{
        	if (connected)
        	{
            	throw new ErrorCodeException(211, "Cannot change Firewall Port while connected.");
        	}
        	port = value;
    	}

    	/// <summary>
    	/// Fills in a port only when none is set yet: type 1 gets 80 and any other nonzero type
    	/// gets 1080. For example, SetType(2) with port 0 gives 1080, while an existing port of
    	/// 8080 is kept.
    	/// </summary>
    	public void SetType(int value)
    	{
        	if (connected)
        	{
            	throw new ErrorCodeException(211, "Cannot change Firewall Type while connected.");
        	}
        	this.type = value;
        	if (port == 0 && value != 0)
        	{
            	port = (value == 1) ? 80 : 1080;
        	}
    	}

    	public void SetUser(string value)
    	{
        	if (connected)
        	{
            	throw new ErrorCodeException(211, "Cannot change Firewall User while connected.");
        	}
        	user = (value != null) ? value : "";
        	UpdateAuthorization();
    	}

    	public void SetAutoDetect(bool value)
    	{
        	if (connected)
        	{
            	throw new ErrorCodeException(211, "Cannot change Firewall AutoDetect while connected.");
        	}
        	autoDetect = value;
    	}

    	/// <summary>
    	/// Has no connected check and no null conversion. Equals and GetHashCode call methods on
    	/// identity and label, so both must stay non-null.
    	/// </summary>
    	public void SetIdentity(string value)
    	{
        	this.identity = value;
    	}

    	public void SetLabel(string value)
    	{
        	label = value;
    	}

    	/// <summary>
    	/// With both user and password empty, authorization is cleared. Otherwise "user:password"
    	/// is fed to a MultiFormatCodec in mode 1 with line length 0xffff, and the result of
    	/// codec.IsBlocking(), converted by TextUtil.kV, becomes the authorization. An
    	/// ErrorCodeException from Run is ignored.
    	/// </summary>
    	private void UpdateAuthorization()
    	{
        	if (user.Length == 0 && password.Length == 0)
        	{
            	authorization = "";
        	}
        	else
        	{
            	MultiFormatCodec codec = new MultiFormatCodec(null, new Object())
                	;
            	codec.SetMode(0x0001);
            	codec.SetLineLength(0xffff);
            	codec.WriteEscaped(TextUtil.kP(user + ":" + password));
            	try
            	{
                	codec.Run(0x02);
            	}
            	catch (ErrorCodeException)
            	{
            	}
            	authorization = TextUtil.kV(codec.IsBlocking());
        	}
    	}

    	public bool IsEnabled()
    	{
        	return enabled;
    	}

    	public void SetEnabled(bool value)
    	{
        	enabled = value;
    	}

    	public void SetConnected(bool value)
    	{
        	connected = value;
    	}

    	/// <summary>
    	/// Compares the same fields that GetHashCode XORs together, so equal objects get equal hash
    	/// codes.
    	/// </summary>
    	public override bool Equals(Object obj)
    	{
        	FirewallSettings other;
        	if (this == obj) return true;
        	if (!(obj is FirewallSettings)) return false;
        	other = (FirewallSettings)obj;
        	return (authorization.Equals(other.authorization) && host.Equals(other.host) && password.Equals(other.password) && user.Equals(other.user) && this.identity.Equals(other.identity) && label.Equals(other.label) && autoDetect == other.autoDetect && port == other.port && this.type == other.type && enabled == other.enabled);
    	}

    	public override int GetHashCode()
    	{
        	return authorization.GetHashCode() ^ host.GetHashCode() ^ password.GetHashCode() ^ user.GetHashCode() ^ this.identity.GetHashCode() ^ label.GetHashCode() ^ autoDetect.GetHashCode() ^ port.GetHashCode() ^ this.type.GetHashCode() ^ enabled.GetHashCode();
    	}
	}
}
