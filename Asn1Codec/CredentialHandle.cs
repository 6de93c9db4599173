/*
 * Owns one SSPI credential handle and frees it through FreeCredentialsHandle on Dispose or from
 * the finalizer. It also records the parameters the handle was created with, so a caller can use
 * MatchesParameters to decide whether the handle can be reused. SetParameters must be called
 * first; until then the recorded fields hold their defaults.
 */
using System;
using nsoftware.Sys.Internal.Public;

namespace Asn1Codec {
/// <summary>
/// Wrapper class for retrieving Credentials on client.
/// </summary>
internal sealed class CredentialHandle : IDisposable
{
	// Members

	////the inputparameters of the Wrapper
	private int dwCertProtocols;
	private bool bHasClientCredentialType;
	private bool isClientCredential;
	private bool bASC_REQ_MUTUAL_AUTH;
	private int pwdLength;
	private String username;
	private String password;
	private IntPtr hCertStore;
	//variables for credentials
	private SecHandle phCredential = null;
	private bool disposed = false;

	public CredentialHandle(SecHandle credHandle)
	{
		phCredential = credHandle;
	}

	~CredentialHandle()
	{
		this.Dispose(false);
	}

	public SecHandle GetCredentialHandle()
	{
		return phCredential;
	}

	public void Dispose()
	{
		this.Dispose(true);
		// Suppress finalization.
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Frees the handle at most once. A failure inside FreeCredentialsHandle is swallowed, and the
	/// handle is nulled anyway, so a later call or the finalizer does nothing. The disposing flag
	/// is not consulted, so the finalizer runs the same path.
	/// </summary>
	private void Dispose(bool disposing)
	{
		if (!this.disposed)
		{
			if (phCredential != null)
			{
				try
				{
					SecurityBase.FreeCredentialsHandle(phCredential);
				}
				catch
				{
				}
				finally
				{
					phCredential = null;
				}
			}
		}
		disposed = true;
	}
	
	public override bool Equals(object obj)
	{
		if (obj == null || !(obj is CredentialHandle)) {
			return false;
		}
		CredentialHandle other = obj as CredentialHandle;
	
		//check SecHandle
		if (phCredential == null || other.GetCredentialHandle() == null) {
			return false;
		}
			
		// Two wrappers are equal only when both hold handles whose dwLower and dwUpper match. A
		// wrapper with a null handle, for example after Dispose, equals nothing, not even itself.
		return (phCredential.dwLower == other.GetCredentialHandle().dwLower &&
				phCredential.dwUpper == other.GetCredentialHandle().dwUpper);
	}

	public override int GetHashCode()
	{
		return base.GetHashCode();
	}
	
	public void SetParameters(int CertProtocols, bool HasClientCredentialType, bool IsClientCredential, bool REQ_MUTUAL_AUTH, int password_size, String username, String password, IntPtr store)
	{
		this.dwCertProtocols = CertProtocols;
		this.bHasClientCredentialType = HasClientCredentialType;
		this.isClientCredential = IsClientCredential;
		this.bASC_REQ_MUTUAL_AUTH = REQ_MUTUAL_AUTH;
		this.pwdLength = password_size;
		this.username = username;
		this.password = password;
		this.hCertStore = store;
	}

	/// <summary>
	/// Strings compare by value, with null matching only null, while the store handle compares by
	/// pointer value.
	/// </summary>
	public bool MatchesParameters(int CertProtocols, bool HasClientCredentialType, bool IsClientCredential, bool REQ_MUTUAL_AUTH, int password_size, String username, String password, System.IntPtr store)
	{
		return ((dwCertProtocols == CertProtocols) &&
			(bHasClientCredentialType == HasClientCredentialType) &&
			(isClientCredential == IsClientCredential) &&
			(bASC_REQ_MUTUAL_AUTH == REQ_MUTUAL_AUTH) &&
			(pwdLength == password_size) &&
			(((this.username == null) && (username == null)) || ((this.username != null) && (this.username.Equals(username)))) &&
			(((this.password == null) && (password == null)) || ((this.password != null) && (this.password.Equals(password)))) &&
			(this.hCertStore == store));
	}
}
}
