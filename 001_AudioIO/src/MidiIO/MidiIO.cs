using System;
using System.Runtime.InteropServices;

namespace MidiIO
{
    public delegate void ShortMsgDel(byte status, byte m1, byte m2, uint timestamp, int ndev);
    public delegate void LongMsgDel(byte[] record, uint timestamp, int ndev);
	
    // class MidiOut
    public class MidiOut : System.IDisposable
    {	
        public unsafe MidiOut()
        {
            // No device until Open, so that Reset and Close before it pass an empty handle.
            handle= (HMIDIOUT__**)NativeMethods.@new((uint)sizeof(HMIDIOUT__*));
            *handle= null;
            pmidihdr= (midihdr_tag*)NativeMethods.@new((uint)sizeof(midihdr_tag));
            data= null;
        }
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
			NativeMethods.delete(pmidihdr);
			NativeMethods.delete(handle);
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
		/// <summary>
		/// One "number:name" entry per output device.
		/// </summary>
		unsafe static public string[] EnumDevs()
		{
			{
			tagMIDIOUTCAPSA caps;
			string[] list= new string[NativeMethods.midiOutGetNumDevs()];
			for (uint i= 0; i < list.Length; i++)
			{
			NativeMethods.midiOutGetDevCaps(new UIntPtr(i), &caps, (uint)sizeof(tagMIDIOUTCAPSA));
			list[i]= i + ":" + new string(caps.szPname);
			}
			return list;
			}
		}
		unsafe public bool Open(int nDev)
		{
			{
			uint err;
			sbyte* text= stackalloc sbyte[256];
			err= NativeMethods.midiOutOpen(handle, (uint)nDev, UIntPtr.Zero, UIntPtr.Zero, 0);
			if (0 != err)
			{
			NativeMethods.midiOutGetErrorText(err, text, 256);
			errmsg= new string(text);
			return false;
			}
			ndev= nDev;
			Active= true;
			return true;
			}
		}
		public int ShortMsg(byte status, byte m1, byte m2)
		{
			{
			return ShortMsg(status | (m1 << 8) | (m2 << 16));
			}
		}
		/// <summary>
		/// Sends a SysEx and returns once the device is done with it; true when it went out.
		/// </summary>
		unsafe public bool LongMsg(byte[] sysex)
		{
			{
			uint err;
			data= NativeMethods.@new((uint)sysex.Length);
			Marshal.Copy(sysex, 0, new IntPtr(data), sysex.Length);
			pmidihdr->lpData= (sbyte*)data;
			pmidihdr->dwBufferLength= (uint)sysex.Length;
			pmidihdr->dwFlags= 0;
			NativeMethods.midiOutPrepareHeader(*handle, pmidihdr, (uint)sizeof(midihdr_tag));
			err= NativeMethods.midiOutLongMsg(*handle, pmidihdr, (uint)sizeof(midihdr_tag));
			// MHDR_DONE
			while (0 == err && 0 == (pmidihdr->dwFlags & 1)) System.Threading.Thread.Sleep(1);
			NativeMethods.midiOutUnprepareHeader(*handle, pmidihdr, (uint)sizeof(midihdr_tag));
			NativeMethods.delete(data);
			data= null;
			return 0 == err;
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
        public unsafe MidiIn()
        {
            // SysEx input lands in the 1024 bytes after the header.
            handle= (HMIDIIN__**)NativeMethods.@new((uint)sizeof(HMIDIIN__*));
            *handle= null;
            pmidihdr= (midihdr_tag*)NativeMethods.@new((uint)sizeof(midihdr_tag) + 1024u);
            pmidihdr->lpData= (sbyte*)(pmidihdr + 1);
            pmidihdr->dwBufferLength= 1024;
            pmidihdr->dwFlags= 0;
            dels= (PDelPack*)NativeMethods.@new((uint)sizeof(PDelPack));
            dels->handle= GCHandle.ToIntPtr(GCHandle.Alloc(new DelPack())).ToInt32();
        }
// Data members
        unsafe protected HMIDIIN__** handle;
        unsafe protected midihdr_tag* pmidihdr;
        unsafe protected PDelPack* dels;
        public ShortMsgDel ShortMsg;
        public LongMsgDel LongMsg;
        public string errmsg;
        public bool Active;
        // Kept here so that the function pointer the devices call stays alive.
        unsafe static readonly MidiInProc callback= new MidiInProc(Callback);
		
// Method members
		unsafe static public string[] EnumDevs()
		{
			{
			tagMIDIINCAPSA caps;
			string[] list= new string[NativeMethods.midiInGetNumDevs()];
			for (uint i= 0; i < list.Length; i++)
			{
			NativeMethods.midiInGetDevCaps(new UIntPtr(i), &caps, (uint)sizeof(tagMIDIINCAPSA));
			list[i]= i + ":" + new string(caps.szPname);
			}
			return list;
			}
		}
		unsafe public bool Open(int nDev)
		{
			{
			uint err;
			DelPack dp;
			sbyte* text= stackalloc sbyte[256];
			dp= (DelPack)GCHandle.FromIntPtr(new IntPtr(dels->handle)).Target;
			dp.ndev= nDev;
			dp.ShortMsg= ShortMsg;
			dp.LongMsg= LongMsg;
			// CALLBACK_FUNCTION
			err= NativeMethods.midiInOpen(handle, (uint)nDev, callback, dels, 0x30000);
			if (0 != err)
			{
			NativeMethods.midiInGetErrorText(err, text, 256);
			errmsg= new string(text);
			return false;
			}
			Active= true;
			return true;
			}
		}
		/// <summary>
		/// MIM_DATA brings a short message; MIM_LONGDATA a SysEx, whose buffer is queued again
		/// unless Stop's reset handed it back empty.
		/// </summary>
		unsafe static private void Callback(HMIDIIN__* hmi, uint wMsg, void* dwInstance, void* dwParam1, void* dwParam2)
		{
			{
			DelPack dp;
			midihdr_tag* h;
			dp= (DelPack)GCHandle.FromIntPtr(new IntPtr(*(int*)dwInstance)).Target;
			if (0x3C3 == wMsg)
			{
			uint m= (uint)dwParam1;
			dp.ShortMsg((byte)m, (byte)(m >> 8), (byte)(m >> 16), (uint)dwParam2, dp.ndev);
			}
			else if (0x3C4 == wMsg)
			{
			h= (midihdr_tag*)dwParam1;
			if (0 == h->dwBytesRecorded) return;
			byte[] record= new byte[h->dwBytesRecorded];
			Marshal.Copy(new IntPtr(h->lpData), record, 0, record.Length);
			dp.LongMsg(record, (uint)dwParam2, dp.ndev);
			NativeMethods.midiInAddBuffer(hmi, h, (uint)sizeof(midihdr_tag));
			}
			}
		}
		unsafe private void Destroy()
		{
			{
			// A device still open is stopped and closed first, so that no callback comes after this.
			if (Active)
			{
			Stop();
			Close();
			}
			// The pack holds a GCHandle that pins the delegates for native callbacks; it is freed and
			// cleared before the pack itself is deleted.
			if (null != dels)
			{
			GCHandle.FromIntPtr(new IntPtr(dels->handle)).Free();
			dels->handle= 0;
			NativeMethods.delete(dels);
			}
			NativeMethods.delete(pmidihdr);
			NativeMethods.delete(handle);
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
