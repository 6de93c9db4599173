/*
 * Mirrors the native 28-byte IPv6 socket address with explicit offsets: the 16-byte address sits
 * at 8 and the scope id at 24, so it marshals directly.
 */
namespace nsoftware.Sys.Internal.Public {
  using System.Net.Sockets;
  using System.Runtime.InteropServices;
  using System.ComponentModel;

  [StructLayout(LayoutKind.Explicit, Size = 28), EditorBrowsable(EditorBrowsableState.Never)]
  public struct sockaddr_in6 {
    [FieldOffset(0)]
    public short Family;

    [FieldOffset(2)]
    public ushort Port;

    [FieldOffset(4)]
    public uint FlowInfo;

    [FieldOffset(8)]
    public in6_addr In6Address;

    [FieldOffset(24)]
    public uint ScopeID;

    public sockaddr_in6(ushort port, uint flowInfo, byte[] in6Address, uint scopeID) {
      Family = (short)AddressFamily.InterNetworkV6;
      // Port is stored as given, with no byte-order conversion, so the caller supplies it in
      // network order.
      Port = port;
      FlowInfo = flowInfo;
      In6Address = new in6_addr(in6Address);
      ScopeID = scopeID;
    }
  }
}
