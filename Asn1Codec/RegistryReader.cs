using System;
using Microsoft.Win32;

namespace Asn1Codec {
internal sealed class RegistryReader
{
	public static string ReadCurrentUserValue(string keyPath, string valueName)
 {return ReadValue(Registry.CurrentUser, keyPath, valueName);
 }
	private static string ReadValue(RegistryKey root, string keyPath, string valueName)
 {if(SecurityProviderBase.IsMonoNonWindows()){return "";}RegistryKey baseKey = root;RegistryKey key = baseKey.OpenSubKey(keyPath);if (key == null){return string.Empty;}string value;try{value = key.GetValue(valueName, string.Empty).ToString();}
	 catch (Exception){value = string.Empty;}
 return value;
 }
}
}
