namespace NativeInterop
{
	/// <summary>
	/// Texts of the interop layer's own error messages.
	/// </summary>
	internal static class ErrorMessages
	{
		internal static string UnknownError()
		{
			return "Unknown error.";
		}
	}
}
