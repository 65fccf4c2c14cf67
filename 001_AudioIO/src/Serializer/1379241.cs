using System;

namespace Serializer
{
    public partial class CMemory : System.IDisposable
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
            }
		}
		unsafe public void close()
		{
			{
			if (null != file)
			{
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
			int pos;
			pos= buffer.read(data, len);
			return pos;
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
