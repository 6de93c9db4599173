namespace Asn1Codec
{
	/// <summary>
	/// A resource an HTML message refers to and carries as a part of its own (an image or a linked
	/// file such as a style sheet): the file it comes from and its content type.
	/// </summary>
	internal abstract class LinkResource : CloneableBase
	{
		/// <summary> The file (path or URL) of the resource. </summary>
		public abstract string b();

		/// <summary> The MIME content type of the resource. </summary>
		public abstract string U();
	}
}
