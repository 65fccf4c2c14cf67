using System;

namespace Serializer
{
    public class CMemory : System.IDisposable
    {	
        /// <summary>
        /// Starts with a 1024-byte native block from malloc; size and bound both record that
        /// capacity, and the buffer begins empty.
        /// </summary>
        public unsafe CMemory()
        {
            size= 1024;
            bound= 1024;
            data= (sbyte*)NativeMethods.malloc(1024u);
            position= 0;
            length= 0;
        }
// Data members
        protected int size;
        protected int bound;
        unsafe public sbyte* data;
        public int length;
        public int position;
		
// Method members
		unsafe private void Destroy()
		{
			{
            // The block came from malloc, so it is released with free.
            NativeMethods.free(data);
            data= null;
            }
		}
		/// <summary>
		/// Copies len bytes in at position, doubling the block first when they don't fit.
		/// </summary>
		unsafe public void write(void* src, int len)
		{
			{
			if (size < position + len)
			{
			while (size < position + len) size= size * 2;
			data= (sbyte*)NativeMethods.realloc(data, (uint)size);
			bound= size;
			}
			Buffer.MemoryCopy(src, data + position, size - position, len);
			position= position + len;
			if (length < position) length= position;
			}
		}
		/// <summary>
		/// Copies out what is left from position, len bytes at the most, and returns how many.
		/// </summary>
		unsafe public int read(void* dst, int len)
		{
			{
			int n;
			n= length - position;
			if (len < n) n= len;
			Buffer.MemoryCopy(data + position, dst, len, n);
			position= position + n;
			return n;
			}
		}
		/// <summary>
		/// Rewinds and empties the buffer but keeps the allocated block for reuse.
		/// </summary>
		public void reset()
		{
			{
            position= 0;
            length= 0;
            }
		}
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
			Destroy();
			}
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
    }
    public class CArchive : System.IDisposable
    {	
        public CArchive()
        {
            isWrite= false;
            buffer= new CMemory();
        }
// Data members
        unsafe protected _iobuf* file;
        protected CMemory buffer;
        public bool isWrite;
		
// Method members
		unsafe private void Destroy()
		{
			{
			// Clearing the pointer after fclose means a second Destroy or a Destroy after close
			// skips the file.
			if (null != file)
			{
			NativeMethods.fclose(file);
			file= null;
			}
			// The buffer's native block goes too; a second Destroy finds it cleared.
			buffer.Dispose();
            }
		}
		/// <summary>
		/// Opens the file to write, or to read, when the whole file goes into the buffer and reading
		/// starts at its beginning. True when the file opened.
		/// </summary>
		unsafe public bool open(string filename, bool write)
		{
			{
			byte* chunk= stackalloc byte[1024];
			int n;
			isWrite= write;
			buffer.reset();
			file= NativeMethods.fopen(filename, write ? "wb" : "rb");
			if (null == file) return false;
			if (!write)
			{
			while (0 < (n= (int)NativeMethods.fread(chunk, (UIntPtr)1, (UIntPtr)1024, file))) buffer.write(chunk, n);
			buffer.position= 0;
			}
			return true;
			}
		}
		/// <summary>
		/// An archive opened to write puts its buffer into the file before closing it.
		/// </summary>
		unsafe public void close()
		{
			{
			if (null != file)
			{
			if (isWrite) NativeMethods.fwrite(buffer.data, (UIntPtr)1, (UIntPtr)buffer.length, file);
			NativeMethods.fclose(file);
			file= null;
			}
            }
		}
		unsafe public void write(void* data, int len)
		{
			{
			// Writes go to the in-memory buffer, not to the file.
			buffer.write(data, len);
            }
		}
		unsafe public int read(void* data, int len)
		{
			{
			return buffer.read(data, len);
            }
		}
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
			Destroy();
			}
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
    }
} // namespace Serializer
