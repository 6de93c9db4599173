using System;
using System.Globalization;

namespace Asn1Codec {
internal sealed class ProxyAuthentication: CloneableBase
 {
private const int SchemeBasic = 0;
private const int SchemeDigest = 1;
private const int SchemeProprietary = 2;
private const int SchemeNone = 3;
private const int SchemeNtlm = 4;
private const int SchemeNegotiate = 5;
private const int SchemeAutomatic = 6;
public string AuthorizationHeader = "";
                                private string password = "";
                                private int port = 80;
                                private string host = "";
                                private int flags = 0;
                                private string userName = "";
                                private int scheme = 0;
                                private string challenge = "";
                                private bool persistent = false;
                                private bool preAuthenticate = true;
public ProxyAuthentication(){}
public ProxyAuthentication(string host, int port): this(host, port, "", "", 0, false){}
public ProxyAuthentication(string host, int port, string user, string password): this(host, port, user, password, 0, false){}
public ProxyAuthentication(string host, int port, string user, string password, int flags, bool persistent){this.SetHost(host);SetPassword(password);SetPort(port);SetFlags(flags);SetUserName(user);SetPersistent(persistent);}
public string GetSchemeName()
 {return SchemeName(scheme);}
public int GetScheme()
 {return scheme;}
public string GetAuthorizationHeader()
 {return AuthorizationHeader;}
public string GetPassword()
 {return password;}
public int GetPort()
 {return port;}
public string GetHost()
 {return host;}
public int GetFlags()
 {return flags;}
public int GetEffectiveScheme(bool useNoneWhenUnset)
 {if(flags == 0 && useNoneWhenUnset){return SchemeNone;}return flags;}
public string GetUserName()
 {return userName;}
public bool IsPersistent()
 {return persistent;}
public void SetScheme(int value)
 {if(scheme != value){AuthorizationHeader = "";if(value == SchemeNone){userName = password = "";}}scheme = value;}
public void SetAuthorizationHeader(string value)
 {AuthorizationHeader = value == null ? "" : value;scheme = SchemeProprietary;
 }
public void SetPassword(string value)
 {password = TextUtil.k(value);this.UpdateAuthorizationHeader();
 }
public void SetPort(int value)
 {port = value;}
public void SetHost(string value)
 {host = value != null ? value : "";
 }
public void SetFlags(int value)
 {flags = value;
 }
public void SetUserName(string value)
 {userName = TextUtil.k(value);this.UpdateAuthorizationHeader();
 }
public void SetPreAuthenticate(bool value)
 {preAuthenticate = value;}
public void SetChallenge(string value)
 {challenge = value;}
public string GetChallenge()
 {return challenge;}
public void SetPersistent(bool value)
 {persistent = value;}
public static string SchemeName(int value)
 {switch (value)
 {case SchemeBasic:return "Basic";case SchemeDigest:return "Digest";case SchemeProprietary:return "Proprietary";case SchemeNone:return "None";case SchemeNtlm:return "NTLM";case SchemeNegotiate:return "Negotiate";case SchemeAutomatic:return "Automatic";}
return "";
 }
public static bool IsProxyEnabled(bool throwOnError)
 {try {return RegistryReader.ReadCurrentUserValue("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyEnable").Equals("1");}
         catch (Exception ex){if (throwOnError)throw new ErrorCodeException(0, ErrorCodeException.GetFullMessage(ex));}
return false;
 }
public static string ReadProxyServer(bool throwOnError)
 {try {return RegistryReader.ReadCurrentUserValue("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyServer");}
         catch (Exception ex){if (throwOnError)throw new ErrorCodeException(0, ErrorCodeException.GetFullMessage(ex));}
return "";
 }
public static bool IsBypassed(string host, int port, string protocol)
 {try {string bypassList = RegistryReader.ReadCurrentUserValue("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyOverride");
			return MatchesBypassList(bypassList, host, port, protocol);}
		 catch(Exception){return false;}
 }
public static bool MatchesBypassList(string bypassList, string host, int port, string protocol)
 {
		try{if (bypassList == null || bypassList.Trim().Length == 0) return false;

		 string[] entries = bypassList.Split(new Char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

		 int index;
		 for (index = 0; index < entries.Length; index++)
		 {
			  entries[index] = entries[index].Trim().ToLower(CultureInfo.InvariantCulture);
		 }

		 if (entries.Length == 0) return false;
		 if(protocol != null && protocol.Trim().Length > 0)
		 {
			  protocol = protocol.Trim().ToLower(CultureInfo.InvariantCulture);
			  if(!protocol.EndsWith("://", StringComparison.Ordinal)) protocol += "://";

			  for(index = 0; index < entries.Length; index++)
			  {
					if(entries[index].Equals(protocol))return true;
			  }
		 }

		 if(port > 0)
		 {
			  for(index = 0; index < entries.Length; index++)
			  {
					if(entries[index].Equals(port + ""))return true;
			  }
		 }

		 if (host != null && host.Trim().Length > 0)
		 {
					host = host.Trim().ToLower(CultureInfo.InvariantCulture);
					
			  for(index = 0; index < entries.Length; index++)
			  {
					if (entries[index].ToLower(CultureInfo.InvariantCulture).Equals(host)) return true;
					if (entries[index].Contains("*"))
					 {
						  bool matched = false;
						  string remainingHost = host;
						  string remainingPattern = entries[index];
						  while(remainingHost.Length > 0 && remainingPattern.Length > 0)
						  {
							  if (remainingPattern == "*")
							  {
								  matched = true;
								  break;
							  }
							  else if (remainingPattern[0] == '*')
							  { 
								  while (remainingPattern.Length > 0 && remainingPattern[0] == '*') remainingPattern = TextUtil.X(remainingPattern, 1);
								  if (remainingPattern.Length == 0)
								  {
										matched = true;
										break;
								  }
								  int starIndex = remainingPattern.IndexOf("*", StringComparison.Ordinal);
								  string literal = starIndex < 0 ? remainingPattern : TextUtil.l(remainingPattern, 0, starIndex);
								  int foundIndex = remainingHost.IndexOf(literal, StringComparison.Ordinal);
								  if (foundIndex < 0) break;
								  remainingHost = TextUtil.X(remainingHost, foundIndex);
							  }
							  else
							  {
								  int starIndex = remainingPattern.IndexOf("*", StringComparison.Ordinal);
								  if (starIndex < 0) 
								  { 
										matched = remainingPattern.Equals(remainingHost); 
										break; 
								  }
								  if(TextUtil.l(remainingHost, 0, starIndex).Equals(TextUtil.l(remainingPattern, 0, starIndex)))
								  {
										remainingHost = TextUtil.X(remainingHost, starIndex);
										remainingPattern = TextUtil.X(remainingPattern, starIndex);
								  }
								  else
								  {
										break;
								  }
							  }
						  }
						  if (matched) return true;
					 }
			  }
		 }
		 return false;
		}
		catch(Exception){return false;}
 }
private void UpdateAuthorizationHeader()
 {if(userName.Length == 0 || password.Length == 0)
 {AuthorizationHeader = "";return;}switch(scheme)
 {case SchemeBasic:AuthorizationHeader = "Basic " + TextUtil.t(0x1, userName + ":" + password);
 break;case SchemeDigest:
 break;case SchemeNtlm:
 break;}
 }
public override object Clone()
 {return MemberwiseClone();}
}
}
