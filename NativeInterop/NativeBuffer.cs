using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NativeInterop
{
	/// <summary>
	/// CRYPT_KEY_PROV_INFO of wincrypt.h (the CERT_KEY_PROV_INFO_PROP_ID property, id 2) under the field names
	/// NativeMethods uses: pvData is pwszContainerName, pvReserved pwszProvName, cbData dwProvType, dwPropId dwFlags
	/// and dwFlags dwKeySpec. The provider parameters stay empty.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal unsafe struct NativeBuffer
	{
		public void* pvData;
		public void* pvReserved;
		public uint cbData;
		public uint dwPropId;
		private uint cProvParam;
		private void* rgProvParam;
		public uint dwFlags;
	}
}
