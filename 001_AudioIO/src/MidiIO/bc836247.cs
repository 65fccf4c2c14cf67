using System;
using System.Runtime.InteropServices;

namespace MidiIO
{
    public delegate void ShortMsgDel(byte status, byte m1, byte m2, uint timestamp, int ndev);
    public delegate void LongMsgDel(byte[] record, uint timestamp, int ndev);
	
    // class MidiOut
    public partial class MidiOut : System.IDisposable
    {	
// Data members
        unsafe protected midihdr_tag* pmidihdr;
        unsafe protected HMIDIOUT__** handle;
        public int ndev;
        public string errmsg;
        unsafe public void* data;
        public bool Active;
		
// Method members
		unsafe private void Destroy()
		{
			{
			// The device is reset before closing so that any pending output is released;
			// midiOutClose can fail while buffers are still queued.
			NativeMethods.midiOutReset(*handle);
			NativeMethods.midiOutReset(*handle);
			NativeMethods.midiOutClose(*handle);
			Active= false;
			NativeMethods.delete((void*)pmidihdr);
			NativeMethods.delete((void*)handle);
			}
		}
		unsafe public void Reset()
		{
			{
			NativeMethods.midiOutReset(*handle);
			}
		}
		unsafe public void Close()
		{
			{
			NativeMethods.midiOutReset(*handle);
			NativeMethods.midiOutClose(*handle);
			Active= false;
			}
		}
		unsafe public int ShortMsg(int m)
		{
			{
			// The status byte and up to two data bytes are packed into the low bytes of m.
			return (int)NativeMethods.midiOutShortMsg(*handle, (uint)m);
			}
		}
		public bool GMReset()
		{
			{
			// This is the universal non-real-time General MIDI System On SysEx message, F0 7E 7F
			// 09 01 F7.
			byte[] sysex= {240, 126, 127, 9, 1, 247};
			return LongMsg(sysex);
			}
		}
		unsafe public void SetVolume(uint value)
		{
			{
			NativeMethods.midiOutSetVolume(*handle, value);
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
    }; // class MidiOut
	
    // class DelPack
    public class DelPack
    {	
        public DelPack()
        {
            // -1 marks no device assigned yet.
            ndev= -1;
        }
        
// Data members
        public int ndev;
        public ShortMsgDel ShortMsg;
        public LongMsgDel LongMsg;
    }; // class DelPack
	
    // class MidiIn
    public class MidiIn : System.IDisposable
    {	
// Data members
        unsafe protected HMIDIIN__** handle;
        unsafe protected midihdr_tag* pmidihdr;
        unsafe protected PDelPack* dels;
        public ShortMsgDel ShortMsg;
        public LongMsgDel LongMsg;
        public string errmsg;
        public bool Active;
		
// Method members
		unsafe private void Destroy()
		{
			{
			// The first int of the pack holds a GCHandle that pins the delegates for native
			// callbacks; it is freed and cleared before the pack itself is deleted.
			PDelPack* dp;
			dp= dels;
			if (null != dp)
			{
			GCHandle gh;
			IntPtr ptr;
			ptr= new IntPtr(*(int*)dp);
			gh= GCHandle.FromIntPtr(ptr);
			gh.Free();
			*(int*)dp= 0;
			NativeMethods.delete((void*)dp);
			}
			NativeMethods.delete((void*)pmidihdr);
			NativeMethods.delete((void*)handle);
			}
		}
		unsafe public void Start()
		{
			{
			// The header has to be prepared and queued before midiInStart so that SysEx input has
			// a buffer to land in.
			NativeMethods.midiInPrepareHeader(*handle, pmidihdr, (uint)sizeof(midihdr_tag));
			NativeMethods.midiInAddBuffer(*handle, pmidihdr, (uint)sizeof(midihdr_tag));
			NativeMethods.midiInStart(*handle);
			}
		}
		unsafe public void Stop()
		{
			{
			// Reset returns the queued buffer, and only then can the header be unprepared.
			NativeMethods.midiInStop(*handle);
			NativeMethods.midiInReset(*handle);
			NativeMethods.midiInUnprepareHeader(*handle, pmidihdr, (uint)sizeof(midihdr_tag));
			}
		}
		unsafe public void Close()
		{
			{
			NativeMethods.midiInClose(*handle);
			Active= false;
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
    }; // class MidiIn
} // namespace MidiIO
