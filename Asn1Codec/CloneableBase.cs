namespace Asn1Codec
{
	/// <summary>
	/// Base of the engine's value objects that the public wrappers copy; the default copy is shallow.
	/// </summary>
	internal abstract class CloneableBase : System.IDisposable, IDescriptiveProps
	{
		public virtual object Clone()
		{
			return MemberwiseClone();
		}

		public virtual void Dispose()
		{
		}

		public virtual string[] GetDescriptiveProps()
		{
			return new string[0];
		}

		public virtual bool GetShouldSerialize()
		{
			return false;
		}
	}
}
