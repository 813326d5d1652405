/*
 * Native copies of strings are handed out, and each copy's holder is kept in a list so that one
 * Dispose of the context frees them all. The pointers stay valid only until then. Marshal_AsSByte
 * gives a zero-terminated UTF-8 copy from Module1's allocator, Marshal_AsChar gives a UTF-16 copy
 * in HGlobal memory, and each type of holder frees its own kind.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace msclr.interop
{
	internal class context_node_base
	{
		public static bool _Needs_Context = true;
	}

	public class marshal_context : IDisposable
	{
		internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

		private void CleanUp()
		{
			// Entries are disposed in the order they were added; any entry that is not IDisposable
			// is passed over.
			foreach (object obj in this._clean_up_list)
			{
				IDisposable disposable = obj as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.CleanUp();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The UTF-8 copy is allocated natively and freed when the context is disposed.
		/// </summary>
		public unsafe sbyte* Marshal_AsSByte(string _from)
		{
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(_from);
			// One byte more than the encoded length leaves room for the terminator: "Name" encodes
			// to 4 bytes, so 5 are allocated and buffer[4] is set to 0.
			sbyte* buffer = (sbyte*)Module1.AllocateNative((ulong)bytes.Length + 1);
			Marshal.Copy(bytes, 0, (IntPtr)buffer, bytes.Length);
			buffer[bytes.Length] = 0;
			// Registering the holder ties the buffer's lifetime to this context, so the caller
			// must not free it or use it after Dispose.
			this._clean_up_list.AddLast(new NativePointerHolder(buffer));
			return buffer;
		}

		public unsafe char* Marshal_AsChar(string _from)
		{
			char* result = null;
			// The holder's constructor writes the new pointer through &result, which is why result
			// is set by the time it is returned.
			this._clean_up_list.AddLast(new HGlobalStringMarshaler(&result, _from));
			return result;
		}

		public unsafe string ConvertFromNative(char** _from)
		{
			return marshal_context.StringMarshaler.marshal_as(_from, this._clean_up_list);
		}

		public class ContextCleanupHelper
		{
		}

		public class StringMarshaler
		{
			public unsafe static string marshal_as(char** _from, LinkedList<object> _clean_up_list)
			{
				return Module1.ConvertCharPtrStringWrapper(_from);
			}
		}

		public class ContextStateHelper
		{
		}
	}

	internal class NativePointerHolder : context_node_base, IDisposable
	{
		private unsafe sbyte* _ptr;

		public unsafe NativePointerHolder(sbyte* _ptr)
		{
			this._ptr = _ptr;
		}

		private void DisposeManaged()
		{
			this.FreePointer();
		}

		private unsafe void FreePointer()
		{
			Module1.FreeNative(this._ptr);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// The buffer is freed whether or not disposing is true; only the path to FreePointer
			// differs.
			if (disposing)
			{
				this.DisposeManaged();
				return;
			}
			this.FreePointer();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	internal class HGlobalStringMarshaler : context_node_base, IDisposable
	{
		private IntPtr _ip;

		public unsafe HGlobalStringMarshaler(char** _to_object, string _from_object)
		{
			this._ip = Marshal.StringToHGlobalUni(_from_object);
			*_to_object = (char*)this._ip.ToPointer();
		}

		private void DisposeManaged()
		{
			this.ReleaseString();
		}

		private void ReleaseString()
		{
			// StringToHGlobalUni gives IntPtr.Zero for a null string, and then there is nothing to
			// free.
			if (this._ip != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(this._ip);
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool beingDisposed)
		{
			if (beingDisposed)
			{
				this.DisposeManaged();
				return;
			}
			this.ReleaseString();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
