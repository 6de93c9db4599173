/*
 * Maps fixed native record layouts onto managed wrapper classes, each reading and writing fields
 * at byte offsets it computes from pointer and integer sizes. Constructors that take no pointer
 * fill their own buffer through a NativeMethods call: they try the default size, grow the buffer
 * once to the size the call reports, and throw CSystemException on any remaining nonzero result.
 * Constructors that take a pointer wrap memory that already exists, such as a record reached
 * through another record's pointer field. Records that form linked lists expose Next, which wraps
 * the pointer stored in the current record. The socket-address classes work the other way, writing
 * an IPAddress into sockaddr-shaped memory.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Sockets;

using nsoftware.Sys.Internal.Public;

namespace NativeInterop
{
    /// <summary>
    /// Wraps one node of a list whose first field is a pointer to the next node, followed by two
    /// equal-width address string regions and a pointer-sized flags field.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class AddressBlock : NativeStructBase	/* Internal */
    {
        internal AddressBlock(bool ownsMemory, nint pointer) : base(ownsMemory, pointer)
        {
        }
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
        [SpecialName]
        internal AddressBlock Next()
        {
            // Passes the pointer stored at offset 0, not an offset, so the result wraps whatever
            // node that pointer addresses.
            return i(ReadIntPtr(NextOffset));
        }
        [SpecialName]
        internal SocketAddress Primary()
        {
            return am(PrimaryOffset);
        }
        [SpecialName]
        internal SocketAddress Secondary()
        {
            return am(SecondaryOffset);
        }
        /// <summary>
        /// Static initializers run left to right, so each offset is built from the one before; with
        /// a pointer size of 8, Primary sits at 8 and Secondary at 8 plus IP_ADDRESS_STRING_SIZE.
        /// Reordering these would leave a field reading its neighbour's default of 0.
        /// </summary>
        internal static int NextOffset = 0, PrimaryOffset = NextOffset + StructBase.PTR_SIZE, SecondaryOffset = PrimaryOffset + IP_ADDRESS_STRING_SIZE, FlagsOffset = SecondaryOffset + IP_ADDRESS_STRING_SIZE, TotalSize = FlagsOffset + StructBase.PTR_SIZE;
    }
    /// <summary>
    /// Fills its buffer with the record NativeMethods.B returns for the given index, using the same
    /// size-then-retry pattern as the other self-filling records here.
    /// </summary>
    internal sealed class AdapterBuffer : NativeStructBase	/* Internal */
    {
        internal AdapterBuffer(int index) : base()
        {
            int size = TotalSize, result;
            // The first call uses TotalSize; on result 111 the buffer is reallocated to the size
            // the call wrote back, and the call is made exactly once more.
            result = result = NativeMethods.B(index, p, ref size);
            if (result == 111)
            {
                ReAlloc(size);
                result = NativeMethods.B(index, p, ref size);
            }
            // Any nonzero result left at this point throws, including 111 returned a second time,
            // so a constructed instance always holds a successful result.
            if (result != 0)
            {
                throw new CSystemException(result);
            }
        }
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
        [SpecialName]
        internal AddressBlock Current()
        {
            // Passes the offset of the AddressBlock embedded inside this buffer, whereas
            // AddressBlock.Next passes a pointer read from memory.
            return S(FirstOffset);
        }
        /// <summary>
        /// Two 4-byte fields and one pointer come first, then a whole AddressBlock inline, so
        /// TotalSize grows with AddressBlock.TotalSize; reading that static triggers AddressBlock's
        /// initialization first.
        /// </summary>
        internal static int CountOffset = 0, LengthOffset = CountOffset + 4, ListOffset = LengthOffset + 4, FirstOffset = ListOffset + StructBase.PTR_SIZE, TotalSize = FirstOffset + AddressBlock.TotalSize;
    }
    /// <summary>
    /// Record with a parent pointer, fixed text regions, a short byte array, flags and several
    /// inline AddressBlocks; the parameterless constructor fills it through NativeMethods.a with
    /// one size retry.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class CertificateRecord : NativeStructBase	/* Internal */
    {
        internal CertificateRecord() : base()
        {
            int size = TotalSize, result;
            result = result = NativeMethods.a(p, ref size);
            if (result == 111)
            {
                ReAlloc(size);
                result = NativeMethods.a(p, ref size);
            }
            if (result != 0)
            {
                throw new CSystemException(result);
            }
        }
        [SpecialName]
        internal CertificateRecord Parent()
        {
            // Follows the pointer stored at the start of the record, giving a chain of records up
            // to the first whose parent the wrapper maps from that pointer.
            return C(ReadIntPtr(ParentOffset));
        }
        [SpecialName]
        internal int Status()
        {
            return ReadInt32(StatusOffset);
        }
        [SpecialName]
        internal string DisplayName()
        {
            // The text length is bounded by the next field's offset, so the read never runs past
            // the 256-byte region and its trailing int.
            return ReadCString(NameOffset, DescriptionOffset - NameOffset);
        }
        [SpecialName]
        internal string Description()
        {
            return ReadCString(DescriptionOffset, ItemCountOffset - DescriptionOffset);
        }
        [SpecialName]
        internal int ItemCount()
        {
            // Clamped to the 8-byte Data region: a stored count of 20 gives 8, a stored count of 3
            // gives 3.
            return Math.Min(8, ReadInt32(ItemCountOffset));
        }
        [SpecialName]
        internal byte[] Data()
        {
            // Reads as many bytes as ItemCount allows, so the result is never longer than 8 bytes.
            return ReadBString(DataOffset, ItemCount());
        }
        [SpecialName]
        internal int Flags()
        {
            return ReadInt32(FlagsOffset);
        }
        [SpecialName]
        internal int TypeCode()
        {
            return ReadInt32(TypeCodeOffset);
        }
        [SpecialName]
        internal bool IsRevoked()
        {
            return ReadInt32(RevokedOffset) != 0;
        }
        [SpecialName]
        internal AddressBlock ChainHead()
        {
            // ChainHead, ChainNext and ChainPrev each pass the offset of an AddressBlock stored
            // inline, one after another, in this record.
            return S(ChainHeadOffset);
        }
        [SpecialName]
        internal AddressBlock ChainNext()
        {
            return S(ChainNextOffset);
        }
        [SpecialName]
        internal AddressBlock ChainPrev()
        {
            return S(ChainPrevOffset);
        }
        [SpecialName]
        internal bool IsValid()
        {
            return ReadInt32(ValidOffset) != 0;
        }
        [SpecialName]
        internal AddressBlock Owner()
        {
            return S(OwnerOffset);
        }
        [SpecialName]
        internal AddressBlock Holder()
        {
            return S(HolderOffset);
        }
        [SpecialName]
        internal DateTime IssuedAt()
        {
            // The stored 32-bit value is scaled by 10,000,000 ticks per second and added to a
            // fixed base tick count, then converted to local time; a stored 60 lands one minute
            // after that base.
            return new DateTime(621355968000000000L + ((long)ReadInt32(IssuedOffset)) * 10000000L).ToLocalTime();
        }
        [SpecialName]
        internal DateTime ExpiresAt()
        {
            return new DateTime(621355968000000000L + ((long)ReadInt32(ExpiresOffset)) * 10000000L).ToLocalTime();
        }
        /// <summary>
        /// Wraps an existing record at pointer without making any native call.
        /// </summary>
        internal CertificateRecord(bool ownsMemory, nint pointer) : base(false, pointer)
        {
        }
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
        /// <summary>
        /// Name takes 256 bytes plus an int, Description 128 bytes plus an int, and Data 8 bytes;
        /// the three chain blocks and the Owner and Holder blocks are each a full
        /// AddressBlock.TotalSize long.
        /// </summary>
        internal static int ParentOffset = 0, StatusOffset = ParentOffset + StructBase.PTR_SIZE, NameOffset = StatusOffset + SIZEOF_INT32,
            DescriptionOffset = NameOffset + SIZEOF_UINT8 * 256 + SIZEOF_INT32, ItemCountOffset = DescriptionOffset + SIZEOF_UINT8 * 128 + SIZEOF_INT32, DataOffset = ItemCountOffset + SIZEOF_INT32,
            FlagsOffset = DataOffset + SIZEOF_UINT8 * 8, TypeCodeOffset = FlagsOffset + SIZEOF_INT32, RevokedOffset = TypeCodeOffset + SIZEOF_INT32, ExtraOffset = RevokedOffset + StructBase.PTR_SIZE,
            ChainHeadOffset = ExtraOffset + StructBase.PTR_SIZE, ChainNextOffset = ChainHeadOffset + AddressBlock.TotalSize, ChainPrevOffset = ChainNextOffset + AddressBlock.TotalSize, ValidOffset = ChainPrevOffset + AddressBlock.TotalSize, OwnerOffset = ValidOffset + StructBase.PTR_SIZE,
            HolderOffset = OwnerOffset + AddressBlock.TotalSize, IssuedOffset = HolderOffset + AddressBlock.TotalSize, ExpiresOffset = IssuedOffset + StructBase.PTR_SIZE, TotalSize = ExpiresOffset + StructBase.PTR_SIZE;
    }
    /// <summary>
    /// Adapter-style record list; the parameterless constructor fills it through NativeMethods.b
    /// and the record links onward through Next, with unicast and prefix lists hanging off pointer
    /// fields.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class NetworkConfigRecord : NativeStructBase	/* Internal */
    {
        internal NetworkConfigRecord() : base()
        {
            // NativeMethods.b takes a uint size by reference, so the size is kept as uint and cast
            // back to int for ReAlloc and the result check.
            uint size = (uint)TotalSize;
            int result = (int)NativeMethods.b(0, 208, IntPtr.Zero, p, ref size);
            if (result == 111)
            {
                ReAlloc((int)size);
                result = (int)NativeMethods.b(0, 208, IntPtr.Zero, p, ref size);
            }
            if (result != 0)
            {
                throw new CSystemException(result);
            }
        }
        internal NetworkConfigRecord(bool ownsMemory, nint pointer) : base(false, pointer)
        {
        }
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
        /// <summary>
        /// Computed once per instance from the running OS; when false, the accessors for fields
        /// past the base layout return null or 0 instead of reading memory.
        /// </summary>
        bool hasExtendedFields = System.Environment.OSVersion.Version.Major > 5 && !(System.Environment.OSVersion.Platform == System.PlatformID.WinCE);
        [SpecialName]
        internal int Index()
        {
            return ReadInt32(IndexOffset);
        }
        [SpecialName]
        internal int AddressLength()
        {
            return ReadInt32(AddressLengthOffset);
        }
        [SpecialName]
        internal NetworkConfigRecord Next()
        {
            // Reads the pointer at NextOffset so callers can walk every record the native call
            // returned, one wrapper per step.
            return N(ReadIntPtr(NextOffset));
        }
        [SpecialName]
        internal string AdapterName()
        {
            return ReadPCHARString(AdapterNameOffset);
        }
        [SpecialName]
        internal ConnectionRecord FirstUnicast()
        {
            // FirstUnicast and FirstPrefix read pointers to the heads of separate lists, each
            // walked with its own Next method.
            return j(ReadIntPtr(UnicastOffset));
        }
        [SpecialName]
        internal RouteEntry FirstPrefix()
        {
            return G(ReadIntPtr(PrefixOffset));
        }
        [SpecialName]
        internal string FriendlyName()
        {
            return ReadPWCHARString(FriendlyNameOffset);
        }
        [SpecialName]
        internal byte[] PhysicalAddress()
        {
            // Always returns 8 bytes, whatever AddressLength reports; callers that need the used
            // length must trim it themselves.
            return ReadBString(PhysicalAddressOffset, SIZEOF_UINT8 * 8);
        }
        [SpecialName]
        internal int Mtu()
        {
            return ReadInt32(MtuOffset);
        }
        [SpecialName]
        internal int DhcpIndex()
        {
            return ReadInt32(DhcpIndexOffset);
        }
        [SpecialName]
        internal int Type()
        {
            return ReadInt32(TypeOffset);
        }
        [SpecialName]
        internal AdapterStatus OperStatus()
        {
            return (AdapterStatus)ReadInt32(OperStatusOffset);
        }
        [SpecialName]
        internal int[] Metrics()
        {
            int i;
            // Reads SIZEOF_UINT8 * 16 consecutive ints, entry k at MetricsOffset + k *
            // SIZEOF_INT32; entry 3 sits three ints past the start.
            int[] r = new int[SIZEOF_UINT8 * 16];
            for (i = 0; i < SIZEOF_UINT8 * 16; i++)
            {
                r[i] = ReadInt32(MetricsOffset + i * SIZEOF_INT32);
            }
            return r;
        }
        [SpecialName]
        internal RouteEntry GatewayList()
        {
            // GatewayList, DhcpServer, Ipv6Index and Address all check hasExtendedFields first, so
            // on older systems these offsets are never read.
            if (hasExtendedFields)
            {
                return G(ReadIntPtr(GatewayListOffset));
            }
            else
            {
                return null;
            }
        }
        [SpecialName]
        internal RouteEntry DhcpServer()
        {
            if (hasExtendedFields)
            {
                return G(ReadIntPtr(DhcpServerOffset));
            }
            else
            {
                return null;
            }
        }
        [SpecialName]
        internal int Ipv6Index()
        {
            if (hasExtendedFields)
            {
                return ReadInt32(Ipv6IndexOffset);
            }
            else
            {
                return 0;
            }
        }
        [SpecialName]
        internal IPAddress Address()
        {
            if (hasExtendedFields)
            {
                return t(Ipv6AddressOffset);
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Each offset builds on the previous one, so inserting or resizing a field shifts every
        /// later offset, including the extended ones that the version check guards.
        /// </summary>
        internal static int IndexOffset = 0, AddressLengthOffset = IndexOffset + 4, NextOffset = AddressLengthOffset + 4, AdapterNameOffset = NextOffset + StructBase.PTR_SIZE, UnicastOffset = AdapterNameOffset + StructBase.PTR_SIZE,
            AnycastOffset = UnicastOffset + StructBase.PTR_SIZE, MulticastOffset = AnycastOffset + StructBase.PTR_SIZE, PrefixOffset = MulticastOffset + StructBase.PTR_SIZE, DnsServerOffset = PrefixOffset + StructBase.PTR_SIZE,
            FriendlyNameOffset = DnsServerOffset + StructBase.PTR_SIZE, WinsOffset = FriendlyNameOffset + StructBase.PTR_SIZE, PhysicalAddressOffset = WinsOffset + StructBase.PTR_SIZE,
            MtuOffset = PhysicalAddressOffset + SIZEOF_UINT8 * 8, DhcpIndexOffset = MtuOffset + 4, ZoneOffset = DhcpIndexOffset + 4, TypeOffset = ZoneOffset + 4, OperStatusOffset = TypeOffset + 4, MetricsOffset = OperStatusOffset + SIZEOF_INT32,
            ReservedOffset = MetricsOffset + 4, ExtraOffset = ReservedOffset + 4 * SIZEOF_UINT8 * 16, PrefixLengthOffset = ExtraOffset + StructBase.PTR_SIZE, ScopeOffset = PrefixLengthOffset + SIZEOF_UINT8 * 8, GatewayListOffset = ScopeOffset + SIZEOF_UINT8 * 8,
            DhcpServerOffset = GatewayListOffset + StructBase.PTR_SIZE, LeaseOffset = DhcpServerOffset + StructBase.PTR_SIZE, LeaseEndOffset = LeaseOffset + 4, Ipv6IndexOffset = LeaseEndOffset + 4, Ipv6AddressOffset = Ipv6IndexOffset + SIZEOF_UINT8 * 8,
            Ipv6RouterOffset = Ipv6AddressOffset + StructBase.PTR_SIZE + StructBase.PTR_SIZE, DnsSuffixOffset = Ipv6RouterOffset + StructBase.PTR_SIZE, Ipv6DnsOffset = DnsSuffixOffset + StructBase.PTR_SIZE,
            ReservedFlagsOffset = Ipv6DnsOffset + 4, PrefixCountOffset = ReservedFlagsOffset + StructBase.PTR_SIZE, UnicastCountOffset = PrefixCountOffset + 4, HostNameOffset = UnicastCountOffset + StructBase.PTR_SIZE + 4,
            FlagsOffset = HostNameOffset + SIZEOF_UINT8 * 130, ExtraFlagsOffset = FlagsOffset + 4, MaxOffset = ExtraFlagsOffset + 4, TotalSize = MaxOffset + StructBase.PTR_SIZE;
    }
    /// <summary>
    /// One node of a list of address entries, reached through NetworkConfigRecord.FirstUnicast and
    /// walked through Next.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class ConnectionRecord : NativeStructBase	/* Internal */
    {
        internal ConnectionRecord(bool ownsMemory, nint pointer) : base(ownsMemory, pointer)
        {
        }
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
        [SpecialName]
        internal ConnectionRecord Next()
        {
            return j(ReadIntPtr(NextOffset));
        }
        [SpecialName]
        internal IPAddress RemoteAddress()
        {
            return t(AddressOffset);
        }
        [SpecialName]
        internal ConnectionKind Kind()
        {
            return (ConnectionKind)ReadInt32(KindOffset);
        }
        [SpecialName]
        internal ulong SentBytes()
        {
            // SentBytes and ReceivedBytes read through ReadLong with SIZEOF_INT32 and return the
            // value reinterpreted as unsigned.
            return (ulong)ReadLong(SentOffset, SIZEOF_INT32);
        }
        [SpecialName]
        internal ulong ReceivedBytes()
        {
            return (ulong)ReadLong(ReceivedOffset, SIZEOF_INT32);
        }
        [SpecialName]
        internal uint State()
        {
            // Only the first byte of the state field is read and widened to uint.
            return ReadByte(StateOffset);
        }
        /// <summary>
        /// Header and length ints, the next pointer, an address taking two pointer slots, then
        /// fixed ints up to a state field padded to a full int.
        /// </summary>
        internal static int HeaderOffset = 0, LengthOffset = HeaderOffset + 4, NextOffset = LengthOffset + 4, AddressOffset = NextOffset + StructBase.PTR_SIZE, ExtraOffset = AddressOffset + StructBase.PTR_SIZE + StructBase.PTR_SIZE,
            FlagsOffset = ExtraOffset + 4, KindOffset = FlagsOffset + 4, SentOffset = KindOffset + 4, ProcessIdOffset = SentOffset + SIZEOF_INT32, ReceivedOffset = ProcessIdOffset + SIZEOF_INT32, StateOffset = ReceivedOffset + SIZEOF_INT32, TotalSize = StateOffset + SIZEOF_INT32;
    }
    /// <summary>
    /// Declares only its layout and Size, with no constructor of its own or field accessors.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class HeaderBlock : NativeStructBase	/* Internal */
    {
        internal static int VersionOffset = 0, LengthOffset = VersionOffset + 4, HandleOffset = LengthOffset + 4, ReservedOffset = HandleOffset + StructBase.PTR_SIZE,
            TotalSize = ReservedOffset + StructBase.PTR_SIZE + StructBase.PTR_SIZE;
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
    }
    /// <summary>
    /// Layout only: a count, a length, then key and value pointer slots.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class SessionHeader : NativeStructBase	/* Internal */
    {
        internal static int CountOffset = 0, LengthOffset = CountOffset + 4, KeyOffset = LengthOffset + 4, ValueOffset = KeyOffset + StructBase.PTR_SIZE, TotalSize = ValueOffset + StructBase.PTR_SIZE + StructBase.PTR_SIZE;
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
    }
    /// <summary>
    /// Node of a route or prefix list reached from NetworkConfigRecord; Next follows the stored
    /// pointer and Gateway reads the address in the slots that follow it.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class RouteEntry : NativeStructBase	/* Internal */
    {
        internal static int IndexOffset = 0, PrefixLengthOffset = IndexOffset + 4, NextOffset = PrefixLengthOffset + 4, GatewayOffset = NextOffset + StructBase.PTR_SIZE,
            TotalSize = GatewayOffset + StructBase.PTR_SIZE + StructBase.PTR_SIZE;
        internal RouteEntry(bool ownsMemory, nint pointer) : base(ownsMemory, pointer)
        {
        }
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
        [SpecialName]
        internal RouteEntry Next()
        {
            return G(ReadIntPtr(NextOffset));
        }
        [SpecialName]
        internal IPAddress Gateway()
        {
            return t(GatewayOffset);
        }
    }
    /// <summary>
    /// Layout only: type and length ints, source and destination pointer slots, then a 4-byte
    /// options field.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class ProtocolHeader : NativeStructBase	/* Internal */
    {
        internal static int TypeOffset = 0, LengthOffset = TypeOffset + 4, SourceOffset = LengthOffset + 4, DestinationOffset = SourceOffset + StructBase.PTR_SIZE,
            OptionsOffset = DestinationOffset + StructBase.PTR_SIZE + StructBase.PTR_SIZE, TotalSize = OptionsOffset + 4;
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
    }
    /// <summary>
    /// Layout only: one pointer-sized header followed by a 256-byte name region.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class NameBuffer : NativeStructBase	/* Internal */
    {
        internal static int HeaderOffset = 0, NameOffset = HeaderOffset + StructBase.PTR_SIZE, TotalSize = NameOffset + SIZEOF_UINT8 * 256;
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
    }
    /// <summary>
    /// File or directory record filled through NativeMethods.s with the same one-retry pattern;
    /// text fields are bounded by the offset of the field after them.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class FileEntry : NativeStructBase	/* Internal */
    {
        internal FileEntry() : base()
        {
            int size = TotalSize, result = NativeMethods.s(p, ref size);
            if (result == 111)
            {
                ReAlloc(size);
                result = NativeMethods.s(p, ref size);
            }
            if (result != 0)
            {
                throw new CSystemException(result);
            }
        }
        [SpecialName]
        internal string Name()
        {
            // Name and Extension each read a 128-byte region plus an int, ending where the next
            // field starts.
            return ReadCString(NameOffset, ExtensionOffset - NameOffset);
        }
        [SpecialName]
        internal string Extension()
        {
            return ReadCString(ExtensionOffset, ParentOffset - ExtensionOffset);
        }
        [SpecialName]
        internal AddressBlock Parent()
        {
            // Parent follows a stored pointer, while NextSibling passes the offset of an
            // AddressBlock embedded in this record.
            return i(ReadIntPtr(ParentOffset));
        }
        [SpecialName]
        internal AddressBlock NextSibling()
        {
            return S(SiblingOffset);
        }
        [SpecialName]
        internal int ByteCount()
        {
            return ReadInt32(ByteCountOffset);
        }
        [SpecialName]
        internal string FullPath()
        {
            // FullPath reads the 256-byte region plus its int, stopping at the directory flag.
            return ReadCString(PathOffset, DirectoryFlagOffset - PathOffset);
        }
        [SpecialName]
        internal bool IsDirectory()
        {
            return ReadInt32(DirectoryFlagOffset) != 0;
        }
        [SpecialName]
        internal bool IsHidden()
        {
            return ReadInt32(HiddenFlagOffset) != 0;
        }
        [SpecialName]
        internal bool IsReadOnly()
        {
            return ReadInt32(ReadOnlyFlagOffset) != 0;
        }
        internal static int NameOffset = 0, ExtensionOffset = NameOffset + SIZEOF_UINT8 * 128 + SIZEOF_INT32, ParentOffset = ExtensionOffset + SIZEOF_UINT8 * 128 + SIZEOF_INT32, SiblingOffset = ParentOffset + StructBase.PTR_SIZE, ByteCountOffset = SiblingOffset + AddressBlock.TotalSize, PathOffset = ByteCountOffset + SIZEOF_INT32,
             DirectoryFlagOffset = PathOffset + SIZEOF_UINT8 * 256 + SIZEOF_INT32, HiddenFlagOffset = DirectoryFlagOffset + SIZEOF_INT32, ReadOnlyFlagOffset = HiddenFlagOffset + SIZEOF_INT32, TotalSize = ReadOnlyFlagOffset + SIZEOF_INT32;
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
    }
    /// <summary>
    /// Fixed-size name slot: a 4-byte header followed by a 256-byte text region.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class EntryName : NativeStructBase	/* Internal */
    {
        internal EntryName(bool ownsMemory, nint pointer) : base(ownsMemory, pointer)
        {
        }
        [SpecialName]
        internal string Text()
        {
            // Reads from TextOffset to the end of the slot, which is 256 bytes.
            return ReadCString(TextOffset, TotalSize - TextOffset, false);
        }
        internal static int HeaderOffset = 0, TextOffset = HeaderOffset + SIZEOF_INT32, TotalSize = TextOffset + SIZEOF_UINT8 * 256;
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
    }
    /// <summary>
    /// Holds a count followed by an array of EntryName slots and exposes them as wrappers built
    /// over its own buffer.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class EntryList : NativeStructBase	/* Internal */
    {
        /// <summary>
        /// Starts empty so Count and Items never see null; the constructor throws before replacing
        /// it if the native call fails.
        /// </summary>
        private EntryName[] entries = new EntryName[0];
        internal EntryList() : base()
        {
            int size = TotalSize;
            int result = NativeMethods.j(p, ref size);
            // This call retries on result 122 rather than the 111 the other records check, and
            // otherwise follows the same once-only retry.
            if (result == 122)
            {
                ReAlloc(size);
                result = NativeMethods.j(p, ref size);
            }
            if (result != 0)
            {
                throw new CSystemException(result);
            }
            // The array length comes from the count field the native call wrote.
            this.entries = new EntryName[ReadInt32(CountOffset)];
            long address;
            // Slots are packed back to back after the count; with 4-byte ints each slot is 260
            // bytes, so slot 2 starts 4 + 520 bytes past the buffer start.
            address = ((IntPtr)p).ToInt64() + EntryOffset;
            for (int index = 0; index < entries.Length; index++)
            {
                IntPtr entryPointer = new IntPtr(address + index * EntryName.TotalSize);
                // Each wrapper points into this list's buffer, passing false for the ownership
                // flag.
                this.entries[index] = new EntryName(false, entryPointer);
            }
        }
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
        [SpecialName]
        internal int Count()
        {
            return entries.Length;
        }
        [SpecialName]
        internal EntryName[] Items()
        {
            return entries;
        }
        internal static int CountOffset = 0, EntryOffset = CountOffset + SIZEOF_INT32, TotalSize = EntryOffset + EntryName.TotalSize;
    }
    /// <summary>
    /// View over sockaddr-shaped IPv4 memory: 2-byte family, 2-byte port, 4-byte address and 8
    /// bytes of padding; SetAddress copies the address bytes only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class SockAddrIn : NativeStructBase	/* Internal */
    {
        internal SockAddrIn(nint pointer) : base(false, pointer)
        {
        }
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
        [SpecialName]
        internal void SetAddress(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            WriteBString(AddressOffset, bytes, Math.Min(bytes.Length, SIZEOF_UINT8 * 4 * SIZEOF_UINT8));
        }
        internal static int FamilyOffset = 0, PortOffset = FamilyOffset + SIZEOF_UINT16, AddressOffset = PortOffset + SIZEOF_UINT16, PaddingOffset = AddressOffset + SIZEOF_INT32, TotalSize = PaddingOffset + SIZEOF_UINT8 * 8;
    }
    /// <summary>
    /// View over sockaddr-shaped IPv6 memory; SetAddress copies up to 16 address bytes, then the
    /// scope id.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class SockAddrIn6 : NativeStructBase	/* Internal */
    {
        internal SockAddrIn6(nint pointer) : base(false, pointer)
        {
        }
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
        [SpecialName]
        internal void SetAddress(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            WriteBString(AddressOffset, bytes, Math.Min(bytes.Length, SIZEOF_UINT8 * 16));
            // IPAddress.ScopeId is only valid for IPv6 addresses, which is the only family
            // SockAddrStorage routes here.
            WriteInt32(ScopeIdOffset, (int)address.ScopeId);
        }
        internal static int FamilyOffset = 0, PortOffset = FamilyOffset + SIZEOF_UINT16, FlowInfoOffset = PortOffset + SIZEOF_UINT16, AddressOffset = FlowInfoOffset + SIZEOF_INT32, ScopeIdOffset = AddressOffset + SIZEOF_UINT8 * 16, TotalSize = ScopeIdOffset + SIZEOF_INT32;
    }
    /// <summary>
    /// Overlays the IPv4 and IPv6 views at offset 0, so both share the leading family field and the
    /// storage is as large as the IPv6 form.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class SockAddrStorage : NativeStructBase	/* Internal */
    {
        internal SockAddrStorage(nint pointer) : base(false, pointer)
        {
        }
        internal static int FamilyOffset = 0, Ipv4Offset = 0, Ipv6Offset = 0, TotalSize = SockAddrIn6.TotalSize;
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
        [SpecialName]
        internal SockAddrIn GetIPv4()
        {
            return new SockAddrIn(ReadStruct(Ipv4Offset, SockAddrIn.TotalSize));
        }
        [SpecialName]
        internal SockAddrIn6 GetIPv6()
        {
            return new SockAddrIn6(ReadStruct(Ipv6Offset, SockAddrIn6.TotalSize));
        }
        [SpecialName]
        internal void SetAddress(IPAddress address)
        {
            // Writes the family as a 16-bit enum value, for example 2 for InterNetwork, before the
            // family-specific view fills the address.
            WriteInt16(FamilyOffset, (System.Int16)address.AddressFamily);
            // For any other family only the family field is written and the address bytes are left
            // as they were.
            switch (address.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    GetIPv4().SetAddress(address);
                    break;
                case AddressFamily.InterNetworkV6:
                    GetIPv6().SetAddress(address);
                    break;
            }
        }
    }
    /// <summary>
    /// Block that starts with a SockAddrStorage, followed by an option int, an 8-byte handle
    /// region, a 32-byte payload region and a payload length, timeout, protocol and scope.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class ConfigBlock : NativeStructBase	/* Internal */
    {
        internal static int StorageOffset = 0, OptionValueOffset = StorageOffset + SockAddrStorage.TotalSize, HandleOffset = OptionValueOffset + SIZEOF_INT32;
        internal static int PayloadOffset = HandleOffset + SIZEOF_UINT8 * 8, PayloadLengthOffset = PayloadOffset + 4 * SIZEOF_UINT8 * 8, TimeoutOffset = PayloadLengthOffset + SIZEOF_INT32, ProtocolOffset = TimeoutOffset + SIZEOF_INT32, ScopeOffset = ProtocolOffset + SIZEOF_UINT16,
            TotalSize = ScopeOffset + SIZEOF_INT32;
        protected override int Size
        {
            get
            {
                return TotalSize;
            }
        }
        [SpecialName]
        internal SockAddrStorage Storage()
        {
            // Wraps the region ReadStruct returns for the leading storage; SetRemoteAddress goes
            // through it to set family and address.
            return new SockAddrStorage(ReadStruct(StorageOffset, SockAddrStorage.TotalSize));
        }
        [SpecialName]
        internal void SetRemoteAddress(IPAddress address)
        {
            Storage().SetAddress(address);
        }
        [SpecialName]
        internal void SetOption(int value)
        {
            WriteInt32(OptionValueOffset, value);
        }
        [SpecialName]
        internal byte[] Payload()
        {
            // Reads as many bytes as the stored PayloadLength field gives.
            return ReadBString(PayloadOffset, PayloadLength());
        }
        [SpecialName]
        internal int PayloadLength()
        {
            return ReadInt32(PayloadLengthOffset);
        }
    }
}
