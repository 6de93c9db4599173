/*
 * Lets callers hold security handles as plain objects while the SystemNTLM calls work with
 * SecHandle values. Each method casts its object arguments to SecHandle before making the call.
 * FreeHandles and GetAuthToken store the handles back into their ref parameters afterwards, so the
 * caller's objects carry the handles returned by the call.
 */
using System;

using NSPublic = nsoftware.Sys.Internal.Public;

namespace Asn1Codec
{
	internal static class NtlmHelper
	{
    	public static void FreeHandles(ref Object credentials, ref Object context)
    	{
			NSPublic.SecHandle credHandle = (NSPublic.SecHandle)credentials;
			NSPublic.SecHandle contextHandle = (NSPublic.SecHandle)context;
			NSPublic.SystemNTLM.FreeHandles(ref credHandle, ref contextHandle);
			credentials = credHandle;
			context = contextHandle;
    	}

    	/// <summary>
    	/// Uses the names from the security context, and falls back to the credential names when
    	/// TextUtil.ky is true for the context result.
    	/// </summary>
    	public static string GetAuthNames(Object context, Object credentials)
    	{
        	string names = QueryContextNames(context);
        	if (TextUtil.ky(names))
        	{
            	names = QueryCredentialNames(credentials);
        	}
        	return names;
    	}

    	/// <summary>
    	/// The credentials and context handles are written back after the call, so the caller
    	/// passes the updated handles on any following call.
    	/// </summary>
    	public static byte[] GetAuthToken(string user, string domain, string password, string targetName
        	, string packageName, byte[] inputToken, bool initial, ref Object credentials, ref Object context, Object newContext, bool delegation
        	, int flags, TextBuffer output)
    	{
        	NSPublic.SecHandle credHandle = (NSPublic.SecHandle)credentials;
        	NSPublic.SecHandle contextHandle = (NSPublic.SecHandle)context;
        	NSPublic.SecHandle newContextHandle = (NSPublic.SecHandle)newContext;
        	byte[] token = NSPublic.SystemNTLM.GetAuthenticationToken(user, domain, password, targetName, packageName
            	, inputToken, initial, ref credHandle, ref contextHandle, ref newContextHandle, delegation, flags);
        	credentials = credHandle;
        	context = contextHandle;
        	return token;
    	}

    	/// <summary>
    	/// done is passed by ref, so SystemNTLM can hand a flag back to the caller.
    	/// </summary>
    	public static byte[] DecryptMessage(Object context, byte[] data, int length, ref bool done)
    	{
        	NSPublic.SecHandle contextHandle = (NSPublic.SecHandle)context;
        	return NSPublic.SystemNTLM.DecryptMessage(contextHandle, data, length, ref done);
    	}

    	public static byte[] EncryptMessage(Object context, bool flag, byte[] data, int length)
    	{
        	NSPublic.SecHandle contextHandle = (NSPublic.SecHandle)context;
        	return NSPublic.SystemNTLM.EncryptMessage(contextHandle, flag, data, length);
    	}

    	public static string QueryContextNames(Object context)
    	{
        	NSPublic.SecHandle contextHandle = (NSPublic.SecHandle)context;
        	return NSPublic.SystemNTLM.QueryContextAttrNames(contextHandle);
    	}

    	public static string QueryCredentialNames(Object credentials)
    	{
        	NSPublic.SecHandle credHandle = (NSPublic.SecHandle)credentials;
        	return NSPublic.SystemNTLM.QueryCredentialsAttrNames(credHandle);
    	}
	}
}
