using System;
using System.IO;

namespace Asn1Codec
{
	/// <summary>
	/// Design-time licence key lookup for the components' LicenseProviders. A component's key is kept
	/// the way .NET file licensing keeps it: in a "&lt;full type name&gt;.lic" file beside the assembly
	/// that defines the component. When no such file holds a key, the lookup returns null.
	/// </summary>
	internal sealed class LicenseHelper
	{
		private LicenseHelper()
		{
		}

		/// <summary>
		/// Looks up the licence key of a product's component. <paramref name="state"/> is set to 1 when a
		/// key was found and to 0 otherwise; the key, or null, is returned.
		/// </summary>
		public static string GetLicenseKey(int productCode, Type type, ref int state)
		{
			state = 0;
			if (type == null)
			{
				return null;
			}
			string key = ReadKeyFile(type);
			if (key != null)
			{
				state = 1;
			}
			return key;
		}

		/// <summary> Same lookup as GetLicenseKey. </summary>
		public static string s(int productCode, Type type, ref int state)
		{
			return GetLicenseKey(productCode, type, ref state);
		}

		/// <summary> Same lookup as GetLicenseKey. </summary>
		public static string GetDesignTimeLicenseKey(int productCode, Type type, ref int state)
		{
			return GetLicenseKey(productCode, type, ref state);
		}

		private static string ReadKeyFile(Type type)
		{
			string location;
			try
			{
				location = type.Assembly.Location;
			}
			catch (NotSupportedException)
			{
				return null;
			}
			if (string.IsNullOrEmpty(location))
			{
				return null;
			}
			string path = Path.Combine(Path.GetDirectoryName(location), type.FullName + ".lic");
			if (!File.Exists(path))
			{
				return null;
			}
			string[] lines;
			try
			{
				lines = File.ReadAllLines(path);
			}
			catch (IOException)
			{
				return null;
			}
			catch (UnauthorizedAccessException)
			{
				return null;
			}
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i].Trim();
				if (line.Length > 0)
				{
					return line;
				}
			}
			return null;
		}
	}
}
