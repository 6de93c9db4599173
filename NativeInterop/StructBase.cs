using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace NativeInterop
{
	/// <summary>
	/// Base of the classes that lay a native structure over a block of unmanaged memory. A structure either owns its
	/// block (allocated zeroed at the derived class's <see cref="Size"/>, freed when collected) or views memory owned by
	/// someone else. Fields are read and written at byte offsets.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal abstract class StructBase
	{
		internal static readonly int PTR_SIZE = IntPtr.Size;
		protected const int CHAR_WIDTH = 1;
		protected const int SIZEOF_UINT8 = 1;
		protected const int SIZEOF_UINT16 = 2;
		protected const int SIZEOF_INT32 = 4;

		protected IntPtr p = IntPtr.Zero;
		private bool ownsMemory = false;

		/// <summary>
		/// Size in bytes of the native structure.
		/// </summary>
		protected abstract int Size { get; }

		protected StructBase()
		{
			ReAlloc(Size);
		}

		protected StructBase(bool ownsMemory, IntPtr pointer)
		{
			this.ownsMemory = ownsMemory;
			p = pointer;
		}

		~StructBase()
		{
			Free();
		}

		public static explicit operator IntPtr(StructBase structure)
		{
			return structure.p;
		}

		/// <summary>
		/// Replaces the block by a new zeroed block of the given size that this structure owns (used when a native
		/// call reports that it needs a larger buffer).
		/// </summary>
		protected void ReAlloc(int size)
		{
			Free();
			p = Marshal.AllocHGlobal(size);
			ownsMemory = true;
			Marshal.Copy(new byte[size], 0, p, size);
		}

		private void Free()
		{
			if (ownsMemory && p != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(p);
			}
			p = IntPtr.Zero;
			ownsMemory = false;
		}

		protected byte ReadByte(int offset)
		{
			return Marshal.ReadByte(p, offset);
		}

		protected short ReadInt16(int offset)
		{
			return Marshal.ReadInt16(p, offset);
		}

		protected int ReadInt32(int offset)
		{
			return Marshal.ReadInt32(p, offset);
		}

		protected IntPtr ReadIntPtr(int offset)
		{
			return Marshal.ReadIntPtr(p, offset);
		}

		/// <summary>
		/// Reads an unsigned little-endian integer of <paramref name="size"/> bytes.
		/// </summary>
		protected long ReadLong(int offset, int size)
		{
			long value = 0;
			for (int index = size - 1; index >= 0; index--)
			{
				value = (value << 8) | Marshal.ReadByte(p, offset + index);
			}
			return value;
		}

		/// <summary>
		/// Reads <paramref name="length"/> bytes.
		/// </summary>
		protected byte[] ReadBString(int offset, int length)
		{
			byte[] data = new byte[length];
			Marshal.Copy(new IntPtr(p.ToInt64() + offset), data, 0, length);
			return data;
		}

		/// <summary>
		/// Reads an ANSI string stored in place in a field of <paramref name="maxLength"/> bytes, up to its
		/// terminating zero.
		/// </summary>
		protected string ReadCString(int offset, int maxLength)
		{
			return ReadCString(offset, maxLength, true);
		}

		/// <summary>
		/// Reads a string stored in place in a field of <paramref name="maxLength"/> bytes, up to its terminating
		/// zero: ANSI characters, or UTF-16 characters when <paramref name="ansi"/> is false.
		/// </summary>
		protected string ReadCString(int offset, int maxLength, bool ansi)
		{
			byte[] data = ReadBString(offset, maxLength);
			if (ansi)
			{
				int length = 0;
				while (length < data.Length && data[length] != 0)
				{
					length++;
				}
				return Encoding.Default.GetString(data, 0, length);
			}
			int bytes = 0;
			while (bytes + 1 < data.Length && (data[bytes] != 0 || data[bytes + 1] != 0))
			{
				bytes += 2;
			}
			return Encoding.Unicode.GetString(data, 0, bytes);
		}

		/// <summary>
		/// Reads the ANSI string a pointer field points to ("" for a null pointer).
		/// </summary>
		protected string ReadPCHARString(int offset)
		{
			IntPtr text = ReadIntPtr(offset);
			return text == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(text);
		}

		/// <summary>
		/// Reads the UTF-16 string a pointer field points to ("" for a null pointer).
		/// </summary>
		protected string ReadPWCHARString(int offset)
		{
			IntPtr text = ReadIntPtr(offset);
			return text == IntPtr.Zero ? "" : Marshal.PtrToStringUni(text);
		}

		/// <summary>
		/// Address of a nested structure of <paramref name="size"/> bytes at the given offset; the nested structure
		/// must lie inside this one.
		/// </summary>
		protected IntPtr ReadStruct(int offset, int size)
		{
			if (offset < 0 || size < 0 || offset + size > Size)
			{
				throw new ArgumentOutOfRangeException("offset");
			}
			return new IntPtr(p.ToInt64() + offset);
		}

		protected void WriteInt16(int offset, short value)
		{
			Marshal.WriteInt16(p, offset, value);
		}

		protected void WriteInt32(int offset, int value)
		{
			Marshal.WriteInt32(p, offset, value);
		}

		/// <summary>
		/// Writes the first <paramref name="length"/> bytes of <paramref name="data"/>.
		/// </summary>
		protected void WriteBString(int offset, byte[] data, int length)
		{
			Marshal.Copy(data, 0, new IntPtr(p.ToInt64() + offset), length);
		}
	}
}
