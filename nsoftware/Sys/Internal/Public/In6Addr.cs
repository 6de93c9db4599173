/*
 * Holds an IPv6 address as a 16-byte array that the marshaler lays out inline, so the struct
 * occupies exactly 16 bytes inside native structures.
 */
namespace nsoftware.Sys.Internal.Public {
  using System.Runtime.InteropServices;
  using System.ComponentModel;

  // IPv6 addresses are 128 bit long binary
  [StructLayout(LayoutKind.Sequential, Size = 16), EditorBrowsable(EditorBrowsableState.Never)]
  public struct in6_addr {
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] Bytes;

    public in6_addr(byte[] bytes) {
      Bytes = bytes;
    }
  }
}
