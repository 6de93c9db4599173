/*
 * Reads DNS data through the Windows dnsapi library and turns it into text and callback calls.
 * DnsGetCacheDataTable walks the resolver cache's linked list of entries. For each entry that has
 * a type, it runs a local-only query through the private GetDNSRecords. The public GetDNSRecords
 * overload runs a normal query for one name and type instead. Both paths copy each native record
 * into a DNSRecordWithData, which reads the type-specific block that follows the record header,
 * and they free the native list only after copying; GetTypeText and GetSectionText turn raw type
 * numbers and flag bits into the labels used in the output.
 */
#region Merge

using System;
using System.Net;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;

using ArrayList = System.Collections.ArrayList;
using Console = System.Console;

namespace nsoftware.Sys.Internal.Public
{
/// <summary>
/// Hidden from editor completion lists; the class's own methods are all static, so it is used
/// without an instance.
/// </summary>
[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public sealed class CDNSAPIDLL
    {
        #region Constants and Variables

        /// <summary>
        /// Receives one record per call. DnsGetCacheDataTable fills recordValue with the
        /// comma-joined fields and recordInfo with the record's full text, and passes null for the
        /// field list. The public GetDNSRecords passes null for both strings and supplies the field
        /// list instead. section is one of "Question", "Answer", "Authority" or "Additional".
        /// </summary>
        public delegate void DNSEntryCallback(string recordName, int recordType, int timeToLive, int dataLength, string section, string recordValue, string recordInfo, ArrayList recordFieldList);

        /// <summary>
        /// Library name used by every DllImport in this class; the runtime resolves it to the
        /// system DNS API library.
        /// </summary>
        private const string DNSAPI = "dnsapi";
        /// <summary>
        /// Bit flags for the options argument of DnsQuery, which may be ORed together. Only
        /// DNS_QUERY_STANDARD (a normal lookup) and DNS_QUERY_NO_WIRE_QUERY (answer from local data
        /// without sending a query) are used here.
        /// </summary>
        private enum QueryOptions
        {
            DNS_QUERY_STANDARD = 0x00000000,
            DNS_QUERY_ACCEPT_TRUNCATED_RESPONSE = 0x00000001,
            DNS_QUERY_USE_TCP_ONLY = 0x00000002,
            DNS_QUERY_NO_RECURSION = 0x00000004,
            DNS_QUERY_BYPASS_CACHE = 0x00000008,
            DNS_QUERY_NO_WIRE_QUERY = 0x00000010,
            DNS_QUERY_NO_LOCAL_NAME = 0x00000020,
            DNS_QUERY_NO_HOSTS_FILE = 0x00000040,
            DNS_QUERY_NO_NETBT = 0x00000080,
            DNS_QUERY_WIRE_ONLY = 0x00000100,
            DNS_QUERY_RETURN_MESSAGE = 0x00000200,
            DNS_QUERY_TREAT_AS_FQDN = 0x00001000,
            DNS_QUERY_DONT_RESET_TTL_VALUES = 0x00100000,
            DNS_QUERY_RESERVED = unchecked((int)0xff000000)
        }

        /// <summary>
        /// Compared against the low bits of a record's flags word by GetSectionText. Because
        /// ADDITIONAL is 3, it shares its bits with both ANSWER and AUTHORITY, which is why
        /// GetSectionText tests it first.
        /// </summary>
        private enum DNSRecordFlags
        {
            DNSREC_QUESTION = 0,
            DNSREC_ANSWER = 1,
            DNSREC_AUTHORITY = 2,
            DNSREC_ADDITIONAL = 3
        }

        /// <summary>
        /// Record type numbers. wType values from native records are cast straight to this enum, so
        /// numbers not listed here still flow through, and GetTypeText prints them as digits.
        /// </summary>
        private enum DNSTypes
        {
            DNS_TYPE_A = 0x0001,
            DNS_TYPE_NS = 0x0002,
            DNS_TYPE_MD = 0x0003,
            DNS_TYPE_MF = 0x0004,
            DNS_TYPE_CNAME = 0x0005,
            DNS_TYPE_SOA = 0x0006,
            DNS_TYPE_MB = 0x0007,
            DNS_TYPE_MG = 0x0008,
            DNS_TYPE_MR = 0x0009,
            DNS_TYPE_NULL = 0x000a,
            DNS_TYPE_WKS = 0x000b,
            DNS_TYPE_PTR = 0x000c,
            DNS_TYPE_HINFO = 0x000d,
            DNS_TYPE_MINFO = 0x000e,
            DNS_TYPE_MX = 0x000f,
            DNS_TYPE_TEXT = 0x0010,
            DNS_TYPE_RP = 0x0011,
            DNS_TYPE_AFSDB = 0x0012,
            DNS_TYPE_X25 = 0x0013,
            DNS_TYPE_ISDN = 0x0014,
            DNS_TYPE_RT = 0x0015,
            DNS_TYPE_NSAP = 0x0016,
            DNS_TYPE_NSAPPTR = 0x0017,
            DNS_TYPE_SIG = 0x0018,
            DNS_TYPE_KEY = 0x0019,
            DNS_TYPE_PX = 0x001a,
            DNS_TYPE_GPOS = 0x001b,
            DNS_TYPE_AAAA = 0x001c,
            DNS_TYPE_LOC = 0x001d,
            DNS_TYPE_NXT = 0x001e,
            DNS_TYPE_EID = 0x001f,
            DNS_TYPE_NIMLOC = 0x0020,
            DNS_TYPE_SRV = 0x0021,
            DNS_TYPE_ATMA = 0x0022,
            DNS_TYPE_NAPTR = 0x0023,
            DNS_TYPE_KX = 0x0024,
            DNS_TYPE_CERT = 0x0025,
            DNS_TYPE_A6 = 0x0026,
            DNS_TYPE_DNAME = 0x0027,
            DNS_TYPE_SINK = 0x0028,
            DNS_TYPE_OPT = 0x0029,
            DNS_TYPE_DS = 0x002B,
            DNS_TYPE_RRSIG = 0x002E,
            DNS_TYPE_NSEC = 0x002F,
            DNS_TYPE_DNSKEY = 0x0030,
            DNS_TYPE_DHCID = 0x0031,
            DNS_TYPE_UINFO = 0x0064,
            DNS_TYPE_UID = 0x0065,
            DNS_TYPE_GID = 0x0066,
            DNS_TYPE_UNSPEC = 0x0067,
            DNS_TYPE_ADDRS = 0x00F8,
            DNS_TYPE_TKEY = 0x00F9,
            DNS_TYPE_TSIG = 0x00FA,
            DNS_TYPE_IXFR = 0x00FB,
            DNS_TYPE_AXFR = 0x00FC,
            DNS_TYPE_MAILB = 0x00FD,
            DNS_TYPE_MAILA = 0x00FE,
            DNS_TYPE_ALL = 0x00FF,
            DNS_TYPE_ANY = 0x00FF,
            DNS_TYPE_WINS = 0xFF01,
            DNS_TYPE_WINSR = 0xFF02,
        }

        #endregion

        #region dnsapi

        /// <summary>
        /// Payload for AAAA records: the 128-bit address as eight 16-bit words read in host byte
        /// order, which GetFields turns back into bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_AAAA_DATA
        {
            public DNS_IP6_ADDRESS Ip6Address;
        }

        /// <summary>
        /// ATMA payload; Address is copied from a UTF-16 pointer into a managed string during
        /// marshaling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DNS_ATMA_DATA
        {
            public byte AddressType;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Address;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_A_DATA
        {
            public uint IpAddress;
        }

        /// <summary>
        /// Node of the resolver cache table; each node points to the next through pNext, and zero
        /// ends the list. Only the name and type are used, to drive one local query per entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private struct DNS_CACHE_ENTRY
        {
            public IntPtr pNext;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszName;
            public ushort wType;
            public ushort wDataLength;
            public uint dwFlags;
        }

        /// <summary>
        /// Returns through pEntry the head of the resolver cache entry list; the caller only checks
        /// whether the pointer was set.
        /// </summary>
        [DllImport(DNSAPI, EntryPoint = "DnsGetCacheDataTable")]
        private static extern int _DnsGetCacheDataTable(ref IntPtr pEntry);

        /// <summary>
        /// Resolves pszName for one record type. Its single call site passes 0 for aipServers and
        /// pReserved. On success, ppQueryResults receives a linked list of DNSRecord headers that
        /// must be released with DnsRecordListFree. A nonzero return is a Win32 error code.
        /// </summary>
        [DllImport(DNSAPI, EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode)]
        private static extern int DnsQuery(string pszName, DNSTypes wType, QueryOptions options, int aipServers, ref IntPtr ppQueryResults, int pReserved);

        /// <summary>
        /// Eight 16-bit words covering the 128-bit address; each word holds two address bytes in
        /// memory order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_IP6_ADDRESS
        {
            public ushort IP6Word1;
            public ushort IP6Word2;
            public ushort IP6Word3;
            public ushort IP6Word4;
            public ushort IP6Word5;
            public ushort IP6Word6;
            public ushort IP6Word7;
            public ushort IP6Word8;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_KEY_DATA
        {
            public ushort wFlags;
            public byte chProtocol;
            public byte chAlgorithm;
            public byte Key; // array of bytes
        }

        /// <summary>
        /// LOC payload; the constructor reads it for LOC records, though GetFields adds no fields
        /// for that type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_LOC_DATA
        {
            public ushort wVersion;
            public ushort wSize;
            public ushort wHorPrec;
            public uint dwLatitude;
            public uint dwLongitude;
            public uint dwAltitude;
        }

        /// <summary>
        /// Shared by MINFO and RP records, whose payloads are both two names; GetFields emits both
        /// names in declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DNS_MINFO_DATA
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNameMailbox;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNameErrorsMailbox;
        }

        /// <summary>
        /// Shared by MX, AFSDB and RT records, whose payloads begin with a name followed by a
        /// 16-bit value. GetFields emits only the name, so the preference does not appear in the
        /// output.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_MX_DATA
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNameExchange;
            public ushort wPreference;
            public ushort wPad;
        }

        /// <summary>
        /// NULL payload; pData is marshaled as a UTF-16 string, and dwByteCount is not consulted
        /// anywhere.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_NULL_DATA
        {
            public uint dwByteCount;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pData;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_NXT_DATA
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNameNext;
            public byte bTypeBitMap; // array of bytes
        }

        /// <summary>
        /// Single-name payload used for NS, MD, MF, CNAME, MB, MG, MR and PTR records; GetFields
        /// emits the name as the only field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_PTR_DATA
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNameHost;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_SIG_DATA
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNameSigner;
            public ushort wTypeCovered;
            public byte chAlgorithm;
            public byte chLabelCount;
            public uint dwOriginalTtl;
            public uint dwExpiration;
            public uint dwTimeSigned;
            public ushort wKeyTag;
            public ushort Pad;
            public byte Signature; // array of bytes
        }

        /// <summary>
        /// SOA payload; only pNamePrimaryServer reaches the output.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_SOA_DATA
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNamePrimaryServer;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNameAdministrator;
            public uint dwSerialNo;
            public uint dwRefresh;
            public uint dwRetry;
            public uint dwExpire;
            public uint dwDefaultTtl;
        }

        /// <summary>
        /// SRV payload; GetFields emits all five members in declaration order, Pad included.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_SRV_DATA
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNameNext;
            public ushort wPriority;
            public ushort wWeight;
            public ushort wPort;
            public ushort Pad; // keep ptrs DWORD aligned
        }

        /// <summary>
        /// TKEY payload; the constructor marshals it, but GetFields has no TKEY case, so no fields
        /// are shown.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_TKEY_DATA
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNameAlgorithm;
            public IntPtr pAlgorithmPacket; // Windows 2000: PUCHAR pAlgNamePad
            public IntPtr pKey; // PUCHAR pKey
            public IntPtr pOtherData; // PUCHAR pOtherData
            public uint dwCreateTime;
            public uint ExpireTime;
            public ushort wMode;
            public ushort wError;
            public ushort wKeyLength;
            public ushort wOtherLength;
            public char cAlgNameLength;
            public bool bPacketPointers;
        }

        /// <summary>
        /// TSIG payload; like TKEY, it is marshaled but GetFields adds no fields for it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_TSIG_DATA
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNameAlgorithm;
            public IntPtr pAlgorithmPacket; // Windows 2000: PUCHAR pAlgNamePad
            public IntPtr pKey; // PUCHAR pKey
            public IntPtr pOtherData; // PUCHAR pOtherData
            public ulong i64CreateTime;
            public ushort wFudgeTime;
            public ushort wOriginalXid;
            public ushort wError;
            public ushort wKeyLength;
            public ushort wOtherLength;
            public char cAlgNameLength;
            public bool bPacketPointers;
        }

        /// <summary>
        /// Used for HINFO, X25 and ISDN records. pStringArray is declared as one string, so only
        /// the first entry of the native array is marshaled, and that one string is what GetFields
        /// shows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_TXT_DATA
        {
            public uint dwStringCount;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pStringArray; // array of strings
        }

        /// <summary>
        /// WINSR payload; GetFields emits the three numbers first and then the domain name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_WINSR_DATA
        {
            public uint dwMappingFlag;
            public uint dwLookupTimeout;
            public uint dwCacheTimeout;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNameResultDomain;
        }

        /// <summary>
        /// WINS payload; it is marshaled, but GetFields has no WINS case, so no fields are shown.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_WINS_DATA
        {
            public uint dwMappingFlag;
            public uint dwLookupTimeout;
            public uint dwCacheTimeout;
            public uint cWinsServerCount;
            public uint WinsServers; // array of IP addresses
        }

        /// <summary>
        /// WKS payload; GetFields emits the dotted address, the protocol char and the single
        /// BitMask byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNS_WKS_DATA
        {
            public uint IpAddress;
            public char chProtocol;
            public byte BitMask; // array of bytes
        }

        /// <summary>
        /// Header of each record returned by DnsQuery. The type-specific block starts right after
        /// it in memory; DNSRecordWithData relies on this when it adds Marshal.SizeOf of this
        /// struct to the record pointer. pName is copied into a managed string during marshaling,
        /// so it stays usable after the native list is freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DNSRecord
        {
            public IntPtr pNext;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pName;
            public ushort wType;
            public ushort wDataLength;
            public uint flags;
            public uint dwTtl;
            public uint dwReserved;
        }

        /// <summary>
        /// Clears the local resolver cache and returns whether the call succeeded; no other method
        /// here depends on it.
        /// </summary>
        [DllImport(DNSAPI, CharSet = CharSet.Auto)]
        public static extern bool DnsFlushResolverCache();

        /// <summary>
        /// Releases a native record list; freeType selects the kind of release, and each caller
        /// passes a constant.
        /// </summary>
        [DllImport(DNSAPI, CharSet = CharSet.Auto)]
        private static extern void DnsRecordListFree(IntPtr pRecordList, int freeType);

        [DllImport(DNSAPI, CharSet = CharSet.Auto)]
        private static extern void DnsFree(IntPtr pVoid, int freeType);

        /// <summary>
        /// Same as the overload below with no callback, so only the returned text is produced.
        /// </summary>
        public static string DnsGetCacheDataTable()
        {
            return DnsGetCacheDataTable(null);
        }
        /// <summary>
        /// Builds a text dump of every cached name. The native cache table is walked node by node,
        /// and each node with a nonzero type is re-queried locally with DNS_QUERY_NO_WIRE_QUERY to
        /// obtain its full records. Each name's block holds the name, a dashed rule, and each
        /// record's ToString, with records separated by blank lines. Returns an empty string when
        /// the table pointer stays zero.
        /// </summary>
        public static string DnsGetCacheDataTable(DNSEntryCallback callBack)
        {
            IntPtr ptr = IntPtr.Zero;
            StringBuilder output = new StringBuilder();

            _DnsGetCacheDataTable(ref ptr);

            if (ptr != IntPtr.Zero)
            {
                IntPtr entry = ptr;
                while (true)
                {
                    DNS_CACHE_ENTRY pCacheEntry = (DNS_CACHE_ENTRY)Marshal.PtrToStructure(entry, typeof(DNS_CACHE_ENTRY));
                    // An entry with type 0 has no type to query, so it is skipped, but the walk
                    // still advances past it.
                    if (pCacheEntry.wType != 0)
                    {
                        DNSRecordWithData[] records = null;
                        try
                        {
                            // A failed local query leaves records null, and that name is then left
                            // out of the output entirely.
                            records = GetDNSRecords(pCacheEntry.pszName, (DNSTypes)pCacheEntry.wType, QueryOptions.DNS_QUERY_NO_WIRE_QUERY);
                        }
                        catch (System.ComponentModel.Win32Exception e)
                        {
                            // Some records just don't show any results for whatever reason, so just catch them
                            // and ignore them.
                        }

						if (records != null)
						{
							string delimeter = "\r\n";
							// Every name except the first is preceded by an extra CRLF; since each
							// block already ends with CRLF, this leaves one blank line between
							// names.
							if (output.Length > 0)
								output.Append(delimeter);
							output.Append(pCacheEntry.pszName).Append("\r\n");
							output.Append("----------------------------------------").Append("\r\n");

							if (records.Length > 0)
							{
								// For each record, the callback, if given, receives the
								// comma-joined fields as recordValue and the CRLF-wrapped ToString
								// text as recordInfo, with a null field list.
								for (int i = 0; i < records.Length; i++)
								{
									if (i > 0)
										output.Append(delimeter);
									// Record display output
									DNSRecordWithData record = records[i];
									output.Append(record.ToString()).Append("\r\n");

									// Callback output
									if (callBack != null)
										callBack(record.Record.pName, record.Record.wType, (int)record.Record.dwTtl, record.Record.wDataLength, GetSectionText(record.Record.flags), record.GetFieldsString(), "\r\n" + record.ToString() + "\r\n", null);
								}
							}
							else
							{
								// Reached when the query succeeded but returned an empty array;
								// the type is shown by its enum suffix, e.g. wType 15 prints "MX".
								output.Append("No records of type " + GetTypeText((DNSTypes)pCacheEntry.wType)).Append("\r\n");
							}
						}
                    }

                    // The next pointer is taken before the end check, so the last entry is
                    // processed before the loop stops.
                    entry = pCacheEntry.pNext;
                    if (entry == IntPtr.Zero)
                        break;
                }

                // Freed only after the loop, because each node's pNext is read from native memory
                // during the walk.
                DnsRecordListFree(ptr, 0);
            }

            return output.ToString();
        }

        /// <summary>
        /// Runs a normal DNS query for one name and type, and passes each record to callBack with
        /// its header values and the list from GetFields. Native failures are rethrown as a plain
        /// Exception whose message is the error code in brackets followed by the system text. With
        /// a null callback, the query still runs and can still throw, but nothing is reported. A
        /// NotSupportedException from non-NT platforms passes through unchanged.
        /// </summary>
        public static void GetDNSRecords(string domain, int dType, DNSEntryCallback callBack) 
		{
            DNSRecordWithData[] records = null;
            try
            {
                records = GetDNSRecords(domain, (DNSTypes)dType, QueryOptions.DNS_QUERY_STANDARD);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                string message = "[" + e.NativeErrorCode + "] ";
                message = message + e.Message;

                // When the exception carries no text for the code, the message is completed with
                // NativeInterop.ErrorMessages.UnknownError().
                if (e.Message == null || e.Message.Length == 0)
                    message = message + NativeInterop.ErrorMessages.UnknownError();

                throw new Exception(message);
            }

            if (records != null)
            {
                int i;

                // Records are walked only when there is a callback, since this overload returns
                // nothing else.
                if (records.Length > 0 && callBack != null)
                {
                    for (i = 0; i < records.Length; i++)
                    {
                        DNSRecordWithData record = records[i];

                        if (callBack != null)
                            callBack(record.Record.pName, record.Record.wType, (int)record.Record.dwTtl, record.Record.wDataLength, GetSectionText(record.Record.flags), null, null, record.GetFields());
                    }
                }
            }
        }

        /// <summary>
        /// Returns the part of the enum name after its last underscore, e.g. DNS_TYPE_AAAA gives
        /// "AAAA". A number with no enum name comes back as its decimal text, e.g. 99 gives "99".
        /// </summary>
        private static string GetTypeText(DNSTypes dType)
        {
            string recordType = Enum.GetName(typeof(DNSTypes), dType);
            if (recordType == null)
                return ((int)dType).ToString();

            int lastIndex = recordType.LastIndexOf("_", StringComparison.Ordinal);
            if (lastIndex >= 0)
                recordType = recordType.Substring(lastIndex + 1);

            return recordType;
        }

        /// <summary>
        /// Maps the low two bits of flags to a section name, testing the value with the most bits
        /// first. Low bits 3 give "Additional", 2 give "Authority", 1 gives "Answer", and 0 gives
        /// "Question". Higher bits never matter, because each test masks with a value no larger
        /// than 3.
        /// </summary>
        private static string GetSectionText(uint flags)
        {

            // Tested first because 3 contains the bits of both 1 and 2; testing Answer or
            // Authority earlier would label every Additional record with that section instead.
            if ((flags & (uint)DNSRecordFlags.DNSREC_ADDITIONAL) == (uint)DNSRecordFlags.DNSREC_ADDITIONAL)
            {
                return "Additional";
            }

            if ((flags & (uint)DNSRecordFlags.DNSREC_AUTHORITY) == (uint)DNSRecordFlags.DNSREC_AUTHORITY)
            {
                return "Authority";
            }

            if ((flags & (uint)DNSRecordFlags.DNSREC_ANSWER) == (uint)DNSRecordFlags.DNSREC_ANSWER)
            {
                return "Answer";
            }
            return "Question";
        }

        /// <summary>
        /// Runs DnsQuery and copies every returned record into a DNSRecordWithData, following pNext
        /// until it is zero, then frees the native list. Returns an empty array when the query
        /// succeeds without a result list. Throws NotSupportedException on non-NT platforms before
        /// any native call, and a Win32Exception carrying the status for any nonzero status.
        /// </summary>
        private static DNSRecordWithData[] GetDNSRecords(string domain, DNSTypes dType, QueryOptions options)
        {
            IntPtr ppQueryResultsSet = IntPtr.Zero;
            IntPtr pRecordS = IntPtr.Zero;
            DNSRecordWithData[] records = null;
            DNSRecord pDNSRecord;

            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                throw new NotSupportedException();
            }

            var recordList = new ArrayList();

            int status = DnsQuery(domain, dType, options, 0, ref ppQueryResultsSet, 0);

            if (status != 0)
            {
                throw new System.ComponentModel.Win32Exception(status);
            }

            if (ppQueryResultsSet != IntPtr.Zero)
            {
                pRecordS = ppQueryResultsSet;

                while (true)
                {
                    // The header is copied into a managed struct, and the DNSRecordWithData
                    // constructor copies the payload right away, because the memory both are read
                    // from is released after the loop.
                    pDNSRecord = (DNSRecord)Marshal.PtrToStructure(pRecordS, typeof(DNSRecord));
                    // At this point, you can filter the results based on the DNS record
                    // type you're looking for. I chose to get them all.
                    recordList.Add(new DNSRecordWithData(pDNSRecord, pRecordS));
                    pRecordS = pDNSRecord.pNext;

                    if (pRecordS == IntPtr.Zero)
                        break;
                }

                // Reached only after every header and payload in the list has been copied into
                // managed objects.
                DnsRecordListFree(ppQueryResultsSet, 1);
            }
            // ToArray with the element type gives a typed array; an empty list gives an empty,
            // non-null array.
            records = (DNSRecordWithData[])recordList.ToArray(typeof(DNSRecordWithData));
            return records;
        }

        /// <summary>
        /// Pairs a copied record header with its copied type-specific payload, boxed in Data, and
        /// formats the pair for display.
        /// </summary>
        private sealed class DNSRecordWithData
        {
            public DNSRecord Record;
            /// <summary>
            /// Boxed payload struct chosen by the record type, or null for types the constructor
            /// does not read.
            /// </summary>
            public object Data = null;

            /// <summary>
            /// Reads the payload that starts right after the header. In a 64-bit process,
            /// Marshal.SizeOf(DNSRecord) is 32 bytes (two 8-byte pointers plus 16 bytes of fields);
            /// in a 32-bit process it is 24. The payload is read at that offset from pRecord. This
            /// switch and the one in GetFields must cover matching types, because GetFields unboxes
            /// Data by type and unboxing a null Data throws.
            /// </summary>
            public DNSRecordWithData(DNSRecord record, System.IntPtr pRecord)
            {
                Record = record;
                // pRecord is a by-value parameter, so moving it to the payload start does not
                // affect the caller's pointer.
                pRecord = new IntPtr(pRecord.ToInt64() + Marshal.SizeOf(record));

                switch ((DNSTypes)record.wType)
                {
                    case DNSTypes.DNS_TYPE_A:
                        Data = (DNS_A_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_A_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_NS:
                    case DNSTypes.DNS_TYPE_MD:
                    case DNSTypes.DNS_TYPE_MF:
                    case DNSTypes.DNS_TYPE_CNAME:
                    case DNSTypes.DNS_TYPE_MB:
                    case DNSTypes.DNS_TYPE_MG:
                    case DNSTypes.DNS_TYPE_MR:
                    case DNSTypes.DNS_TYPE_PTR:
                        Data = (DNS_PTR_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_PTR_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_HINFO:
                    case DNSTypes.DNS_TYPE_X25:
                    case DNSTypes.DNS_TYPE_ISDN:
                        Data = (DNS_TXT_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_TXT_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_MINFO:
                    case DNSTypes.DNS_TYPE_RP:
                        Data = (DNS_MINFO_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_MINFO_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_MX:
                    case DNSTypes.DNS_TYPE_AFSDB:
                    case DNSTypes.DNS_TYPE_RT:
                        Data = (DNS_MX_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_MX_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_NULL:
                        Data = (DNS_NULL_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_NULL_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_SOA:
                        Data = (DNS_SOA_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_SOA_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_WKS:
                        Data = (DNS_WKS_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_WKS_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_AAAA:
                        Data = (DNS_AAAA_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_AAAA_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_ATMA:
                        Data = (DNS_ATMA_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_ATMA_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_WINSR:
                        Data = (DNS_WINSR_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_WINSR_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_SRV:
                        Data = (DNS_SRV_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_SRV_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_TKEY:
                        Data = (DNS_TKEY_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_TKEY_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_TSIG:
                        Data = (DNS_TSIG_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_TSIG_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_WINS:
                        Data = (DNS_WINS_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_WINS_DATA));
                        break;
                    case DNSTypes.DNS_TYPE_LOC:
                        Data = (DNS_LOC_DATA)Marshal.PtrToStructure(pRecord, typeof(DNS_LOC_DATA));
                        break;
                    // Types with no case here, TEXT among them, keep Data null; GetFields reads
                    // nothing for those types.
                    default:                // no data or currently unsupported
                        Data = null;
                        break;
                }
            }

            /// <summary>
            /// Formats the header as aligned "label . . . : value" lines, then one type-specific
            /// line: a label padded to 22 characters, the comma-joined fields, and
            /// Environment.NewLine.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                string tname = GetTypeText((DNSTypes)Record.wType);
                sb.Append("Record Name . . . . . : " + Record.pName).Append("\r\n");
                sb.Append("Record Type . . . . . : " + Record.wType + "(" + tname + ")").Append("\r\n");
                sb.Append("Time To Live  . . . . : " + Record.dwTtl).Append("\r\n");
                sb.Append("Data Length . . . . . : " + Record.wDataLength).Append("\r\n");
                sb.Append("Section . . . . . . . : " + GetSectionText(Record.flags)).Append("\r\n");

                string recordLabel = tname + " Record ";

                // Pads the label to 22 characters, adding "." at even positions and " " at odd
                // ones. For example, "A Record " has 9 characters and gains 13 more, starting with
                // a space at index 9. Labels already 22 characters or longer are left unchanged.
                for (int i = 0; i < 22; i++)
                {
                    if (i >= recordLabel.Length)
                        recordLabel += i % 2 == 0 ? "." : " ";
                }
                recordLabel += ": ";

                sb.Append(recordLabel);
                sb.Append(GetFieldsString());
                sb.Append(Environment.NewLine);
                return sb.ToString();
            }

            /// <summary>
            /// Joins the GetFields output with ", "; an empty field list gives an empty string.
            /// </summary>
            public string GetFieldsString()
            {
                StringBuilder sb = new StringBuilder();
                ArrayList fieldList = GetFields();
                for (int i = 0; i < fieldList.Count; i++)
                {
                    if (i > 0)
                        sb.Append(", ");
                    sb.Append(fieldList[i]);
                }
                return sb.ToString();
            }

            /// <summary>
            /// Builds the displayable fields for the record type by unboxing Data to the struct the
            /// constructor stored for that type. Types with an empty case, or with no case at all,
            /// give an empty list.
            /// </summary>
            public ArrayList GetFields()
            {
                ArrayList fieldList = new ArrayList();
                switch ((DNSTypes)Record.wType)
                {
                    case DNSTypes.DNS_TYPE_A:
                        // The uint holds the address bytes in memory order, which IPAddress(long)
                        // takes as network order; e.g. 0x04030201 on a little-endian host prints
                        // 1.2.3.4.
                        fieldList.Add(new IPAddress((long)((DNS_A_DATA)Data).IpAddress).ToString());
                        break;
                    case DNSTypes.DNS_TYPE_NS:
                    case DNSTypes.DNS_TYPE_MD:
                    case DNSTypes.DNS_TYPE_MF:
                    case DNSTypes.DNS_TYPE_CNAME:
                    case DNSTypes.DNS_TYPE_MB:
                    case DNSTypes.DNS_TYPE_MG:
                    case DNSTypes.DNS_TYPE_MR:
                    case DNSTypes.DNS_TYPE_PTR:
                        fieldList.Add(((DNS_PTR_DATA)Data).pNameHost);
                        break;
                    case DNSTypes.DNS_TYPE_HINFO:
                    case DNSTypes.DNS_TYPE_X25:
                    case DNSTypes.DNS_TYPE_ISDN:
                        fieldList.Add(((DNS_TXT_DATA)Data).pStringArray);
                        break;
                    case DNSTypes.DNS_TYPE_MINFO:
                    case DNSTypes.DNS_TYPE_RP:
                        fieldList.Add(((DNS_MINFO_DATA)Data).pNameMailbox);
                        fieldList.Add(((DNS_MINFO_DATA)Data).pNameErrorsMailbox);
                        break;
                    case DNSTypes.DNS_TYPE_MX:
                    case DNSTypes.DNS_TYPE_AFSDB:
                    case DNSTypes.DNS_TYPE_RT:
                        fieldList.Add(((DNS_MX_DATA)Data).pNameExchange);
                        break;
                    case DNSTypes.DNS_TYPE_NULL:
                        fieldList.Add(((DNS_NULL_DATA)Data).pData);
                        break;
                    case DNSTypes.DNS_TYPE_SOA:
                        // Only the primary server name is added; the administrator name and the
                        // timer values are not.
                        fieldList.Add(((DNS_SOA_DATA)Data).pNamePrimaryServer);
                        break;
                    case DNSTypes.DNS_TYPE_WKS:
                        fieldList.Add(new IPAddress((long)((DNS_WKS_DATA)Data).IpAddress).ToString());
                        fieldList.Add(((DNS_WKS_DATA)Data).chProtocol);
                        fieldList.Add(((DNS_WKS_DATA)Data).BitMask);
                        break;
                    case DNSTypes.DNS_TYPE_AAAA:
                        {
                            DNS_IP6_ADDRESS ipaddr = ((DNS_AAAA_DATA)Data).Ip6Address;

                            // Each word was read as a host-order ushort, so its high byte is
                            // written first here.
                            byte[] bytes = new byte[16];
                            bytes[0] = (byte)((ipaddr.IP6Word1 >> 8) & 0xff);
                            bytes[1] = (byte)(ipaddr.IP6Word1 & 0xff);
                            bytes[2] = (byte)((ipaddr.IP6Word2 >> 8) & 0xff);
                            bytes[3] = (byte)(ipaddr.IP6Word2 & 0xff);
                            bytes[4] = (byte)((ipaddr.IP6Word3 >> 8) & 0xff);
                            bytes[5] = (byte)(ipaddr.IP6Word3 & 0xff);
                            bytes[6] = (byte)((ipaddr.IP6Word4 >> 8) & 0xff);
                            bytes[7] = (byte)(ipaddr.IP6Word4 & 0xff);
                            bytes[8] = (byte)((ipaddr.IP6Word5 >> 8) & 0xff);
                            bytes[9] = (byte)(ipaddr.IP6Word5 & 0xff);
                            bytes[10] = (byte)((ipaddr.IP6Word6 >> 8) & 0xff);
                            bytes[11] = (byte)(ipaddr.IP6Word6 & 0xff);
                            bytes[12] = (byte)((ipaddr.IP6Word7 >> 8) & 0xff);
                            bytes[13] = (byte)(ipaddr.IP6Word7 & 0xff);
                            bytes[14] = (byte)((ipaddr.IP6Word8 >> 8) & 0xff);
                            bytes[15] = (byte)(ipaddr.IP6Word8 & 0xff);

                            // On little-endian hosts, the ushort read swapped each word's two
                            // bytes, and swapping each pair back restores memory order. For
                            // example, address bytes 20 01 are read as 0x0120, split here into 01
                            // 20, and swapped back to 20 01.
                            if (BitConverter.IsLittleEndian)
                            {
                                for (int i = 0; i < 16; i += 2)
                                {
                                    byte t = bytes[i];
                                    bytes[i] = bytes[i + 1];
                                    bytes[i + 1] = t;
                                }
                            }

                            // With 16 bytes, IPAddress builds an IPv6 address, and ToString gives
                            // its compressed text form.
                            fieldList.Add(new IPAddress(bytes).ToString());
                        }
                        break;
                    case DNSTypes.DNS_TYPE_ATMA:
                        fieldList.Add(((DNS_ATMA_DATA)Data).AddressType);
                        fieldList.Add(((DNS_ATMA_DATA)Data).Address);
                        break;
                    case DNSTypes.DNS_TYPE_WINSR:
                        {
                            DNS_WINSR_DATA data = (DNS_WINSR_DATA)Data;
                            fieldList.Add(data.dwMappingFlag);
                            fieldList.Add(data.dwLookupTimeout);
                            fieldList.Add(data.dwCacheTimeout);
                            fieldList.Add(data.pNameResultDomain);
                        }
                        break;
                    case DNSTypes.DNS_TYPE_SRV:
                        {
                            DNS_SRV_DATA data = (DNS_SRV_DATA)Data;
                            fieldList.Add(data.pNameNext);
                            fieldList.Add(data.wPriority);
                            fieldList.Add(data.wWeight);
                            fieldList.Add(data.wPort);
                            fieldList.Add(data.Pad);
                        }
                        break;
                    // This case and the ones after it add no fields. All of these types except LOC
                    // have a null Data; LOC has a payload, but no fields are taken from it.
                    case DNSTypes.DNS_TYPE_TEXT:
                        break;
                    case DNSTypes.DNS_TYPE_NSAP:
                        break;
                    case DNSTypes.DNS_TYPE_NSAPPTR:
                        break;
                    case DNSTypes.DNS_TYPE_SIG:
                        break;
                    case DNSTypes.DNS_TYPE_KEY:
                        break;
                    case DNSTypes.DNS_TYPE_PX:
                        break;
                    case DNSTypes.DNS_TYPE_GPOS:
                        break;
                    case DNSTypes.DNS_TYPE_LOC:
                        break;
                    case DNSTypes.DNS_TYPE_NXT:
                        break;
                    case DNSTypes.DNS_TYPE_EID:
                        break;
                    case DNSTypes.DNS_TYPE_NIMLOC:
                        break;
                }
                // The count depends on the type: one for A, two for MINFO, four for WINSR, five
                // for SRV, and zero for types with no fields.
                return fieldList;
            }
        }
        #endregion
    }
}
#endregion
