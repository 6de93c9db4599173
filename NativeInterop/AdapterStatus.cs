using System.ComponentModel;

namespace NativeInterop
{
	/// <summary>
	/// IF_OPER_STATUS of ifdef.h: the operational status of a network adapter (IP_ADAPTER_ADDRESSES.OperStatus).
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal enum AdapterStatus
	{
		Up = 1,
		Down = 2,
		Testing = 3,
		Unknown = 4,
		Dormant = 5,
		NotPresent = 6,
		LowerLayerDown = 7
	}

	/// <summary>
	/// IP_DAD_STATE of nldef.h: the duplicate address detection state of a unicast address
	/// (IP_ADAPTER_UNICAST_ADDRESS.DadState).
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal enum ConnectionKind
	{
		Invalid = 0,
		Tentative = 1,
		Duplicate = 2,
		Deprecated = 3,
		Preferred = 4
	}
}
