using System;
using System.Collections;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Asn1Codec
{
	/// <summary>Lists the IP addresses of the local network interfaces.</summary>
	internal static class AddressHelper
	{
		/// <summary>The local unicast addresses: IPv6 ones when ipv6 is true, IPv4 ones otherwise (IPAddress items).</summary>
		public static ArrayList F(bool ipv6)
		{
			AddressFamily family = ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
			ArrayList result = new ArrayList();
			try
			{
				NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
				for (int i = 0; i < interfaces.Length; i++)
				{
					if (interfaces[i].OperationalStatus != OperationalStatus.Up)
					{
						continue;
					}
					UnicastIPAddressInformationCollection addresses = interfaces[i].GetIPProperties().UnicastAddresses;
					foreach (UnicastIPAddressInformation information in addresses)
					{
						if (information.Address.AddressFamily == family && !result.Contains(information.Address))
						{
							result.Add(information.Address);
						}
					}
				}
			}
			catch (NetworkInformationException)
			{
			}
			if (result.Count == 0)
			{
				try
				{
					IPAddress[] addresses = Dns.GetHostAddresses(Dns.GetHostName());
					for (int i = 0; i < addresses.Length; i++)
					{
						if (addresses[i].AddressFamily == family)
						{
							result.Add(addresses[i]);
						}
					}
				}
				catch (Exception ex)
				{
					throw new ErrorCodeException(ex);
				}
			}
			return result;
		}
	}
}
