/*
 * Turns certificate names into BER-encoded distinguished names and checks a certificate against a
 * supplied list of entries. GetEncodedNames builds the OID table, then has a CertificateManager
 * list a store twice, with this object as its event sink, and returns what nameCache holds.
 * CacheName fills nameCache by parsing each name through EncodeDistinguishedName, EncodeAttribute
 * and WrapInSet. EncodeName runs chain validation and returns status, which only MatchName writes.
 * oidMap and nameCache exist only after GetEncodedNames, so CacheName needs that call first.
 */
using System;
using System.Collections;

namespace Asn1Codec
{

	internal sealed class RdnEncoder : IDataEvents
	{
		private Hashtable oidMap;
		private int status = 0;
		private Hashtable nameCache = null;
		private int flags = 0;
		private ObjectList entries = null;
		private bool matched = false;
		/// <summary>
		/// Stores the bit flags that MatchName tests (16 and 1), then runs EncodeName; the flags
		/// stay set for later calls.
		/// </summary>
		public int SetFlagsAndEncode(CertificateRecord _param1, String _param2, int _param3)
		{
			flags = _param3;
			return EncodeName(_param1, _param2);
		}
		/// <summary>
		/// status is written only in MatchName, so the result is whatever it holds after
		/// ValidateChain, starting at 0.
		/// </summary>
		public int EncodeName(CertificateRecord _param1, String _param2)
		{
			CertificateManager _loc3_ = new CertificateManager(this, this, true);
			_loc3_.SetCaCertFilePaths(_param2);
			_loc3_.SetCertificate(_param1);
			_loc3_.ValidateChain();
			return status;
		}
		public void SetEntries(ObjectList _param1)
		{
			entries = _param1;
		}
		public ObjectList GetEncodedNames()
		{
			int _loc1_ = nameCache == null ? 1 : 0;
			if (_loc1_ != 0)
			{
				// oidMap must exist before ListCertificates, because CacheName encodes names
				// through ResolveOid.
				InitOidMap();
				CertificateManager _loc4_ = new CertificateManager(this, this);
				// Built once; later calls skip the listing and reuse the cache.
				nameCache = new Hashtable();
				_loc4_.DisableNativeApi = true;
				_loc4_.SetStoreName(TextUtil.kH("Root"));
				_loc4_.SetStoreType(1);
				_loc4_.ListCertificates();
				// The same store name is listed with store type 1 and then 0; a name seen in both
				// keeps its first encoding, because CacheName ignores keys it already has.
				_loc4_.Reset();
				_loc4_.SetStoreName(TextUtil.kH("Root"));
				_loc4_.SetStoreType(0);
				_loc4_.ListCertificates();
			}
			// A fresh list each call, in Hashtable enumeration order rather than listing order.
			ObjectList _loc2_ = new ObjectList();
			IEnumerator _loc3_ = NetworkHelper.GetDictionaryEnumerator(nameCache);
			while (_loc3_.MoveNext())
			{
				_loc2_.Add(NetworkHelper.GetDictionaryValue(nameCache, _loc3_.Current));
			}
			return _loc2_;
		}
		public void MatchName(byte[] _param1, String _param2, String _param3, String _param4, int _param5, int _param6)
		{
			// Once matched is set it is never cleared, so later calls on this instance change
			// nothing.
			if (matched)
			{
				return;
			}
			// Example: with flags 17 and _param2 equal to _param3, status 33 becomes 33 & -33 = 1,
			// then 1 & -2 = 0.
			status = _param5;
			int _loc7_ = (flags & 16) == 16 && _param2.Equals(_param3) ? 1 : 0;
			if (_loc7_ != 0)
			{
				status = status & -33;
			}
			_loc7_ = (flags & 1) == 1 ? 1 : 0;
			if (_loc7_ != 0)
			{
				status = status & -2;
			}
			_loc7_ = entries == null || matched ? 1 : 0;
			if (_loc7_ != 0)
			{
				return;
			}
			// An exact match through IsSameCertificate wins. Otherwise the first entry whose name
			// equals _param3 and passes VerifyCertificateBytes against the candidate ends the
			// search. That entry counts as a match only if it also passes against itself whenever
			// its name equals its display name.
			for (int _loc8_ = 0; _loc8_ < entries.Y(); _loc8_++)
			{
				CertificateRecord _loc9_ = (CertificateRecord) entries.e(_loc8_);
				// An exception from one entry is swallowed, and the loop moves on to the next
				// entry.
				try
				{
					_loc7_ = IsSameCertificate(_param1, _param2, _param3, _param4, _loc9_) ? 1 : 0;
					if (_loc7_ != 0)
					{
						matched = true;
						status = status & -33;
						break;
					}
					_loc7_ = _loc9_.GetName().Equals(_param3) && AsnKeyEncoder.VerifyCertificateBytes(new CertificateRecord(_param1).GetRawCertificate(), _loc9_.GetRawCertificate()) ? 1 : 0;
					if (_loc7_ != 0)
					{
						bool _loc10_ = true;
						_loc7_ = _loc9_.GetName().Equals(_loc9_.GetDisplayName()) ? 1 : 0;
						if (_loc7_ != 0)
						{
							_loc10_ = AsnKeyEncoder.VerifyCertificateBytes(_loc9_.GetRawCertificate(), _loc9_.GetRawCertificate());
						}
						_loc7_ = _loc10_ ? 1 : 0;
						if (_loc7_ != 0)
						{
							matched = true;
							status = status & -33;
						}
						break;
					}
				}
				catch (Exception)
				{
				}
			}
		}
		public void CacheName(byte[] _param1, String _param2, String _param3, String _param4, bool _param5)
		{
			// Throws if GetEncodedNames has not yet created nameCache.
			if (nameCache.ContainsKey(_param2))
			{
				return;
			}
			NetworkHelper.SetDictionaryValue(nameCache, _param2, EncodeDistinguishedName(_param2));
		}
		/// <summary>
		/// These event handlers do nothing here.
		/// </summary>
		public void NoOpIntString(int _param1, String _param2)
		{
		}
		public void NoOpStringIntInt(String _param1, int _param2, String _param3, int _param4)
		{
		}
		public void NoOpString(String _param1)
		{
		}
		public void NoOpIntStringString(int _param1, String _param2, String _param3)
		{
		}
		/// <summary>
		/// Parses "key=value" pairs split by commas. Spaces are dropped in keys but kept in values,
		/// and quotes let a value hold commas. For example, CN=Foo, O="A,B" emits CN/Foo, then
		/// O/A,B, and each pair becomes its own SET.
		/// </summary>
		private byte[] EncodeDistinguishedName(String _param1)
		{
			BerStream _loc5_ = new BerStream();
			TextBuffer _loc6_ = new TextBuffer();
			TextBuffer _loc7_ = new TextBuffer();
			bool _loc8_ = true;
			bool _loc9_ = false;
			bool _loc10_ = false;
			for (int _loc11_ = 0; _loc11_ < _param1.Length; _loc11_++)
			{
				char _loc12_ = _param1[_loc11_];
				int _loc13_;
				if (_loc8_)
				{
					_loc13_ = _loc12_ == '=' ? 1 : 0;
					if (_loc13_ != 0)
					{
						_loc8_ = false;
					}
					else
					{
						_loc13_ = _loc12_ != ' ' ? 1 : 0;
						if (_loc13_ != 0)
						{
							_loc6_.AppendChar(_loc12_);
						}
					}
				}
				else
				{
					_loc13_ = _loc9_ ? 1 : 0;
					if (_loc13_ != 0)
					{
						_loc13_ = _loc12_ == '"' ? 1 : 0;
						if (_loc13_ != 0)
						{
							_loc9_ = false;
						}
						else
						{
							_loc7_.AppendChar(_loc12_);
						}
					}
					else
					{
						_loc13_ = _loc12_ == '"' ? 1 : 0;
						if (_loc13_ != 0)
						{
							_loc9_ = true;
						}
						else
						{
							_loc13_ = _loc12_ == ',' ? 1 : 0;
							if (_loc13_ != 0)
							{
								_loc8_ = true;
								_loc10_ = true;
							}
							else
							{
								_loc7_.AppendChar(_loc12_);
							}
						}
					}
					// An attribute is emitted at the last character only when the parser is
					// reading a value. So "CN=a,O" drops "O", and input ending right after '='
					// emits nothing.
					_loc13_ = _loc11_ == _param1.Length - 1 ? 1 : 0;
					if (_loc13_ != 0)
					{
						_loc10_ = true;
					}
					_loc13_ = _loc10_ ? 1 : 0;
					if (_loc13_ != 0)
					{
						BerStream _loc16_ = EncodeAttribute(_loc6_.ToText(), _loc7_.ToText());
						BerStream _loc15_ = WrapInSet(_loc16_);
						_loc5_.WriteEncodedStream(_loc15_);
						_loc7_.Truncate(0);
						_loc6_.Truncate(0);
						_loc10_ = false;
					}
				}
			}
			// 48 is the SEQUENCE tag around all the SETs; empty input yields an empty SEQUENCE.
			_loc5_.SetContextTag(48);
			return _loc5_.GetEncoded();
		}
		private BerStream WrapInSet(BerStream _param1)
		{
			BerStream _loc3_ = new BerStream();
			// 49 is the SET tag; here each SET holds exactly one attribute.
			_loc3_.SetContextTag(49);
			_loc3_.WriteEncodedStream(_param1);
			return _loc3_;
		}
		private BerStream EncodeAttribute(String _param1, String _param2)
		{
			BerStream _loc6_ = new BerStream();
			// Writes the OID, then the value bytes from TextUtil.kN with a string tag chosen by
			// the OID, all wrapped as a SEQUENCE.
			String _loc7_ = ResolveOid(_param1);
			_loc6_.WriteObjectIdentifierWithTag(_loc7_, 6);
			_loc6_.WriteBytesWithTag(TextUtil.kN(_param2), GetStringTag(_loc7_));
			_loc6_.UseSequenceTag();
			return _loc6_;
		}
		private String ResolveOid(String _param1)
		{
			// The lookup is case-sensitive, so "cn" or a dotted OID passes through unchanged.
			String _loc4_ = (String) NetworkHelper.GetDictionaryValue(oidMap, _param1);
			if (_loc4_ == null)
			{
				_loc4_ = _param1;
			}
			return _loc4_;
		}
		private int GetStringTag(String _param1)
		{
			// 19 is PrintableString (for country, serial number and unstructured address), 22 is
			// IA5String (for the e-mail, DC, userid-style and unstructured name OIDs), and 12 is
			// UTF8String for everything else.
			int _loc3_ = !_param1.Equals("2.5.4.6") && !_param1.Equals("2.5.4.5") && !_param1.Equals("1.2.840.113549.1.9.8") ? 1 : 0;
			if (_loc3_ == 0)
			{
				return 19;
			}
			_loc3_ = !_param1.Equals("1.2.840.113549.1.9.1") && !_param1.Equals("0.9.2342.19200300.100.1.2.25") && !_param1.Equals("0.9.2342.19200300.100.1.3") && !_param1.Equals("1.2.840.113549.1.9.2") ? 1 : 0;
			if (_loc3_ == 0)
			{
				return 22;
			}
			return 12;
		}
		private void InitOidMap()
		{
			oidMap = new Hashtable();
			NetworkHelper.SetDictionaryValue(oidMap, "E", "1.2.840.113549.1.9.1");
			NetworkHelper.SetDictionaryValue(oidMap, "DC", "0.9.2342.19200300.100.1.2.25");
			NetworkHelper.SetDictionaryValue(oidMap, "CN", "2.5.4.3");
			NetworkHelper.SetDictionaryValue(oidMap, "C", "2.5.4.6");
			NetworkHelper.SetDictionaryValue(oidMap, "L", "2.5.4.7");
			NetworkHelper.SetDictionaryValue(oidMap, "S", "2.5.4.8");
			NetworkHelper.SetDictionaryValue(oidMap, "STREET", "2.5.4.9");
			NetworkHelper.SetDictionaryValue(oidMap, "O", "2.5.4.10");
			NetworkHelper.SetDictionaryValue(oidMap, "OU", "2.5.4.11");
			NetworkHelper.SetDictionaryValue(oidMap, "T", "2.5.4.12");
			NetworkHelper.SetDictionaryValue(oidMap, "PostalCode", "2.5.4.17");
			NetworkHelper.SetDictionaryValue(oidMap, "SERIALNUMBER", "2.5.4.5");
			NetworkHelper.SetDictionaryValue(oidMap, "UNSTRUCTUREDNAME", "1.2.840.113549.1.9.2");
			NetworkHelper.SetDictionaryValue(oidMap, "UNSTRUCTUREDADDRESS", "1.2.840.113549.1.9.8");
		}
		private bool IsSameCertificate(byte[] _param1, String _param2, String _param3, String _param4, CertificateRecord _param5)
		{
			String _loc6_ = _param5.GetName();
			String _loc7_ = _param5.GetDisplayName();
			String _loc8_ = _param5.GetSerialNumber();
			// The name, display name and serial must all be equal, and then the raw certificate
			// bytes must match exactly.
			int _loc9_ = _param2.Equals(_loc6_) && _param3.Equals(_loc7_) && _param4.Equals(_loc8_) ? 1 : 0;
			if (_loc9_ != 0)
			{
				byte[] _loc10_ = _param5.GetRawCertificate();
				byte[] _loc11_ = new CertificateRecord(_param1).GetRawCertificate();
				_loc9_ = BytesEqual(_loc11_, _loc10_) ? 1 : 0;
				if (_loc9_ != 0)
				{
					return true;
				}
			}
			return false;
		}
		private static bool BytesEqual(byte[] _param1, byte[] _param2)
		{
			// Two null arrays also give false.
			if (_param1 == null || _param2 == null || _param1.Length != _param2.Length)
			{
				return false;
			}
			for (int _loc3_ = 0; _loc3_ < _param1.Length; _loc3_++)
			{
				if (_param1[_loc3_] != _param2[_loc3_])
				{
					return false;
				}
			}
			return true;
		}
	}
}
