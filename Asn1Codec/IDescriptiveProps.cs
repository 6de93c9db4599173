/*
 * Declares the design-time property contract and the item-wrapping delegate that the list
 * enumerators use.
 */
using System.Security.Cryptography;
using System.Net.Sockets;
using nsoftware.CloudMail;
namespace Asn1Codec {
	internal interface IDescriptiveProps {
		string[] GetDescriptiveProps();
		bool GetShouldSerialize();
	}
	internal delegate object WrapFunction(object p0);
}
