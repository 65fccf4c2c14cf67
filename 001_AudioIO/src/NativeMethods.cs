/*
 * Wraps the Windows multimedia API and the C runtime for the rest of the library: P/Invoke calls
 * into winmm for MIDI, wave and timer functions and into msvcrt for files, C-style memory helpers
 * over the process heap, and event handles kept as GCHandle integers. Wave output and input work
 * the same way. Open allocates a WaveRing; a later call opens the device with a format and gives
 * each of its four headers a sample block; the headers are then used in turn through the ring's
 * cur index. Close resets the device, unprepares the headers, closes the device and frees the
 * ring, in that order.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

// The native half of the library: the records that its pointers point at, and NativeMethods, which
// calls winmm.dll and the C runtime's files through P/Invoke and keeps memory and events in .NET.

// MIDIHDR
public unsafe struct midihdr_tag
{
	/// <summary>
	/// The fields follow the Win32 MIDIHDR in order, because winmm reads and writes them through
	/// the pointer; none may be moved or removed.
	/// </summary>
	public sbyte* lpData;
	public uint dwBufferLength;
	public uint dwBytesRecorded;
	public UIntPtr dwUser;
	public uint dwFlags;
	public midihdr_tag* lpNext;
	public UIntPtr reserved;
	public uint dwOffset;
	public UIntPtr dwReserved0, dwReserved1, dwReserved2, dwReserved3, dwReserved4, dwReserved5, dwReserved6, dwReserved7;
}

// WAVEHDR
public unsafe struct wavehdr_tag
{
	/// <summary>
	/// The fields follow the Win32 WAVEHDR in order, because winmm reads and writes dwFlags and
	/// dwBytesRecorded through the pointer while a header is queued.
	/// </summary>
	public sbyte* lpData;
	public uint dwBufferLength;
	public uint dwBytesRecorded;
	public UIntPtr dwUser;
	public uint dwFlags;
	public uint dwLoops;
	public wavehdr_tag* lpNext;
	public UIntPtr reserved;
}

// WAVEFORMATEX
[StructLayout(LayoutKind.Sequential, Pack= 1)]
public struct tWAVEFORMATEX
{
	/// <summary>
	/// Pack 1 keeps WAVEFORMATEX at its 18 bytes with no padding. nBlockAlign, the bytes in one
	/// sample frame, is what the ring uses to turn sample counts into byte counts.
	/// </summary>
	public ushort wFormatTag;
	public ushort nChannels;
	public uint nSamplesPerSec;
	public uint nAvgBytesPerSec;
	public ushort nBlockAlign;
	public ushort wBitsPerSample;
	public ushort cbSize;
}

// MIDIOUTCAPSA and MIDIINCAPSA
public unsafe struct tagMIDIOUTCAPSA
{
	public ushort wMid, wPid;
	public uint vDriverVersion;
	/// <summary>
	/// Holds the device name as ANSI bytes, which is why the A entry points are imported below.
	/// </summary>
	public fixed sbyte szPname[32];
	public ushort wTechnology, wVoices, wNotes, wChannelMask;
	public uint dwSupport;
}
public unsafe struct tagMIDIINCAPSA
{
	public ushort wMid, wPid;
	public uint vDriverVersion;
	public fixed sbyte szPname[32];
	public uint dwSupport;
}

// What HMIDIOUT and HMIDIIN point at; only the handle's value is used.
public struct HMIDIOUT__ { public int unused; }
public struct HMIDIIN__ { public int unused; }

// Its first int is a GCHandle of the MidiIO.DelPack that MIDI input calls back through.
public struct PDelPack { public int handle; }

// FILE
public struct _iobuf { public IntPtr _Placeholder; }

namespace RENVAVAN
{
	// Its first int is the event's handle.
	public struct Event { public int handle; }
}

// What AudioOut and AudioIn point at once Open has named the device: the device's handle, and a
// small ring of headers, each with a block of bytes samples.
public unsafe struct WaveRing
{
	/// <summary>
	/// hw is set by waveOutOpen or waveInOpen. cur is the index, 0 to 3, of the next header to send
	/// or read. align is nBlockAlign. bytes is the size of each header's block.
	/// </summary>
	public IntPtr hw;
	public int ndev;
	public int cur;
	public int align;
	public int bytes;
	/// <summary>
	/// Header reaches these by pointer arithmetic from h0, so the four must stay adjacent and their
	/// count must equal NBUF.
	/// </summary>
	public wavehdr_tag h0, h1, h2, h3;
}

// 8 bytes on 64 bits: AudioOut's 16 and AudioIn's 8 hold it.
public unsafe struct AudioOut { public WaveRing* ring; }
public unsafe struct AudioIn { public WaveRing* ring; }

/// <summary>
/// winmm keeps only a function pointer to the delegate passed to midiInOpen, so that delegate must
/// stay referenced while the device is open.
/// </summary>
internal unsafe delegate void MidiInProc(HMIDIIN__* hmi, uint wMsg, void* dwInstance, void* dwParam1, void* dwParam2);

internal static unsafe class NativeMethods
{
// Data members
	const int NBUF= 4;
	/// <summary>
	/// Bits of dwFlags that winmm sets: DONE once the device has finished with a header, INQUEUE
	/// while the header waits in the device's queue.
	/// </summary>
	const uint WHDR_DONE= 1;
	const uint WHDR_INQUEUE= 16;

// Method members
	// C runtime memory
	public static void* @new(uint size)
	{
		{
		// AllocHGlobal does not clear memory, so callers set what they need, as Ring does. Blocks
		// from here are released with delete or free.
		return Marshal.AllocHGlobal((int)size).ToPointer();
		}
	}
	public static void delete(void* p)
	{
		{
		Marshal.FreeHGlobal(new IntPtr(p));
		}
	}
	public static void* malloc(uint size)
	{
		{
		return @new(size);
		}
	}
	public static void* realloc(void* p, uint size)
	{
		{
		// ReAllocHGlobal may move the block, so the caller must use the returned pointer and drop
		// the old one.
		return Marshal.ReAllocHGlobal(new IntPtr(p), new IntPtr(size)).ToPointer();
		}
	}
	public static void free(void* p)
	{
		{
		delete(p);
		}
	}

	// C runtime files
	[DllImport("msvcrt.dll", CallingConvention= CallingConvention.Cdecl, CharSet= CharSet.Ansi)]
	public static extern _iobuf* fopen(string filename, string mode);
	[DllImport("msvcrt.dll", CallingConvention= CallingConvention.Cdecl)]
	public static extern UIntPtr fread(void* buffer, UIntPtr size, UIntPtr count, _iobuf* stream);
	[DllImport("msvcrt.dll", CallingConvention= CallingConvention.Cdecl)]
	public static extern UIntPtr fwrite(void* buffer, UIntPtr size, UIntPtr count, _iobuf* stream);
	[DllImport("msvcrt.dll", CallingConvention= CallingConvention.Cdecl)]
	public static extern int fclose(_iobuf* stream);

	// Events: a handle is a GCHandle's int that holds an EventWaitHandle.
	public static int CreateEvent(void* lpEventAttributes, bool bManualReset, bool bInitialState, string lpName)
	{
		{
		EventWaitHandle ev;
		ev= new EventWaitHandle(bInitialState, bManualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset, lpName);
		// The GCHandle keeps the EventWaitHandle alive and lets the int lead back to it. Two
		// events created with the same name share one system event.
		return GCHandle.ToIntPtr(GCHandle.Alloc(ev)).ToInt32();
		}
	}
	static EventWaitHandle Event(int hEvent)
	{
		{
		// The int must come from CreateEvent and must not have been passed to CloseHandle yet.
		return (EventWaitHandle)GCHandle.FromIntPtr(new IntPtr(hEvent)).Target;
		}
	}
	public static bool SetEvent(int hEvent)
	{
		{
		return Event(hEvent).Set();
		}
	}
	public static bool ResetEvent(int hEvent)
	{
		{
		return Event(hEvent).Reset();
		}
	}
	// WAIT_OBJECT_0 or WAIT_TIMEOUT; INFINITE becomes -1.
	public static uint WaitForSingleObject(int hHandle, uint dwMilliseconds)
	{
		{
		return Event(hHandle).WaitOne((int)dwMilliseconds) ? 0u : 258u;
		}
	}
	public static bool CloseHandle(int hObject)
	{
		{
		GCHandle gh;
		// 0 counts as no handle, so closing it does nothing and returns false.
		if (0 == hObject) return false;
		gh= GCHandle.FromIntPtr(new IntPtr(hObject));
		((EventWaitHandle)gh.Target).Close();
		// The handle is freed after the event is closed, so the int no longer resolves to
		// anything.
		gh.Free();
		return true;
		}
	}

	// Time, and the sound devices reached through winmm
	[DllImport("winmm.dll")] public static extern uint timeGetTime();
	[DllImport("winmm.dll")] static extern uint timeBeginPeriod(uint uPeriod);
	[DllImport("winmm.dll")] static extern uint timeEndPeriod(uint uPeriod);
	public static void DirectSound_Init()
	{
		{
		// Asks for 1 ms timer resolution, which keeps the Sleep(1) polls in Wait short.
		// DirectSound_Exit's timeEndPeriod(1) must be paired with it.
		timeBeginPeriod(1);
		}
	}
	public static void DirectSound_Exit()
	{
		{
		timeEndPeriod(1);
		}
	}

	// MIDI out
	[DllImport("winmm.dll")] public static extern uint midiOutGetNumDevs();
	[DllImport("winmm.dll", EntryPoint= "midiOutGetDevCapsA")] public static extern uint midiOutGetDevCaps(UIntPtr uDeviceID, tagMIDIOUTCAPSA* pmoc, uint cbmoc);
	[DllImport("winmm.dll", EntryPoint= "midiOutGetErrorTextA")] public static extern uint midiOutGetErrorText(uint mmrError, sbyte* pszText, uint cchText);
	[DllImport("winmm.dll")] public static extern uint midiOutOpen(HMIDIOUT__** phmo, uint uDeviceID, UIntPtr dwCallback, UIntPtr dwInstance, uint fdwOpen);
	[DllImport("winmm.dll")] public static extern uint midiOutClose(HMIDIOUT__* hmo);
	[DllImport("winmm.dll")] public static extern uint midiOutReset(HMIDIOUT__* hmo);
	[DllImport("winmm.dll")] public static extern uint midiOutShortMsg(HMIDIOUT__* hmo, uint dwMsg);
	[DllImport("winmm.dll")] public static extern uint midiOutLongMsg(HMIDIOUT__* hmo, midihdr_tag* pmh, uint cbmh);
	[DllImport("winmm.dll")] public static extern uint midiOutPrepareHeader(HMIDIOUT__* hmo, midihdr_tag* pmh, uint cbmh);
	[DllImport("winmm.dll")] public static extern uint midiOutUnprepareHeader(HMIDIOUT__* hmo, midihdr_tag* pmh, uint cbmh);
	[DllImport("winmm.dll")] public static extern uint midiOutSetVolume(HMIDIOUT__* hmo, uint dwVolume);

	// MIDI in
	[DllImport("winmm.dll")] public static extern uint midiInGetNumDevs();
	[DllImport("winmm.dll", EntryPoint= "midiInGetDevCapsA")] public static extern uint midiInGetDevCaps(UIntPtr uDeviceID, tagMIDIINCAPSA* pmic, uint cbmic);
	[DllImport("winmm.dll", EntryPoint= "midiInGetErrorTextA")] public static extern uint midiInGetErrorText(uint mmrError, sbyte* pszText, uint cchText);
	/// <summary>
	/// winmm passes dwInstance back unchanged as the callback's dwInstance argument.
	/// </summary>
	[DllImport("winmm.dll")] public static extern uint midiInOpen(HMIDIIN__** phmi, uint uDeviceID, MidiInProc dwCallback, void* dwInstance, uint fdwOpen);
	[DllImport("winmm.dll")] public static extern uint midiInClose(HMIDIIN__* hmi);
	[DllImport("winmm.dll")] public static extern uint midiInStart(HMIDIIN__* hmi);
	[DllImport("winmm.dll")] public static extern uint midiInStop(HMIDIIN__* hmi);
	[DllImport("winmm.dll")] public static extern uint midiInReset(HMIDIIN__* hmi);
	[DllImport("winmm.dll")] public static extern uint midiInPrepareHeader(HMIDIIN__* hmi, midihdr_tag* pmh, uint cbmh);
	[DllImport("winmm.dll")] public static extern uint midiInUnprepareHeader(HMIDIIN__* hmi, midihdr_tag* pmh, uint cbmh);
	[DllImport("winmm.dll")] public static extern uint midiInAddBuffer(HMIDIIN__* hmi, midihdr_tag* pmh, uint cbmh);

	// wave out and in
	[DllImport("winmm.dll")] static extern uint waveOutOpen(IntPtr* phwo, uint uDeviceID, tWAVEFORMATEX* pwfx, UIntPtr dwCallback, UIntPtr dwInstance, uint fdwOpen);
	[DllImport("winmm.dll")] static extern uint waveOutClose(IntPtr hwo);
	[DllImport("winmm.dll")] static extern uint waveOutReset(IntPtr hwo);
	[DllImport("winmm.dll")] static extern uint waveOutWrite(IntPtr hwo, wavehdr_tag* pwh, uint cbwh);
	[DllImport("winmm.dll")] static extern uint waveOutPrepareHeader(IntPtr hwo, wavehdr_tag* pwh, uint cbwh);
	[DllImport("winmm.dll")] static extern uint waveOutUnprepareHeader(IntPtr hwo, wavehdr_tag* pwh, uint cbwh);
	[DllImport("winmm.dll")] static extern uint waveInOpen(IntPtr* phwi, uint uDeviceID, tWAVEFORMATEX* pwfx, UIntPtr dwCallback, UIntPtr dwInstance, uint fdwOpen);
	[DllImport("winmm.dll")] static extern uint waveInClose(IntPtr hwi);
	[DllImport("winmm.dll")] static extern uint waveInReset(IntPtr hwi);
	[DllImport("winmm.dll")] static extern uint waveInStart(IntPtr hwi);
	[DllImport("winmm.dll")] static extern uint waveInStop(IntPtr hwi);
	[DllImport("winmm.dll")] static extern uint waveInAddBuffer(IntPtr hwi, wavehdr_tag* pwh, uint cbwh);
	[DllImport("winmm.dll")] static extern uint waveInPrepareHeader(IntPtr hwi, wavehdr_tag* pwh, uint cbwh);
	[DllImport("winmm.dll")] static extern uint waveInUnprepareHeader(IntPtr hwi, wavehdr_tag* pwh, uint cbwh);

	// The ring that Open allocates for device nDev; the device opens once the format is known.
	static WaveRing* Ring(int nDev)
	{
		{
		WaveRing* r;
		// The fresh block is cleared so that hw, cur, the header flags and the data pointers all
		// start at zero until the device is opened.
		r= (WaveRing*)@new((uint)sizeof(WaveRing));
		*r= new WaveRing();
		r->ndev= nDev;
		return r;
		}
	}
	static wavehdr_tag* Header(WaveRing* r, int i)
	{
		{
		return &r->h0 + i;
		}
	}
	// Gives each header a block of lengthOfSamples samples of the format.
	static void Ring_Alloc(WaveRing* r, tWAVEFORMATEX* wfx, int lengthOfSamples)
	{
		{
		r->align= wfx->nBlockAlign;
		// For example, nBlockAlign 4 and lengthOfSamples 64 give 256 bytes for each header, 1024
		// for the ring.
		r->bytes= lengthOfSamples * r->align;
		for (int i= 0; i < NBUF; i++)
		{
		Header(r, i)->lpData= (sbyte*)@new((uint)r->bytes);
		Header(r, i)->dwBufferLength= (uint)r->bytes;
		}
		}
	}
	// Once the device has let go of the headers.
	static void Ring_Free(WaveRing* r)
	{
		{
		// Runs only after Close has reset the device and unprepared the headers, so winmm no
		// longer holds these blocks.
		for (int i= 0; i < NBUF; i++) delete(Header(r, i)->lpData);
		delete(r);
		}
	}
	/// <summary>
	/// Polls every millisecond until winmm clears INQUEUE. There is no timeout, so it returns only
	/// when the device releases the header.
	/// </summary>
	static void Wait(wavehdr_tag* h)
	{
		{
		while (0 != (h->dwFlags & WHDR_INQUEUE)) Thread.Sleep(1);
		}
	}

	// AudioOut: lengths count samples.
	public static AudioOut* AudioOut_Construct(AudioOut* p)
	{
		{
		p->ring= null;
		return p;
		}
	}
	public static void AudioOut_Open(AudioOut* p, int nDev)
	{
		{
		p->ring= Ring(nDev);
		}
	}
	public static void AudioOut_CreateSourceVoice(AudioOut* p, tWAVEFORMATEX* wfx, int BufferLength)
	{
		{
		WaveRing* r= p->ring;
		// Opens the device with no callback. If the ring is null or the open fails, it returns
		// before any block is allocated.
		if (null == r || 0 != waveOutOpen(&r->hw, (uint)r->ndev, wfx, UIntPtr.Zero, UIntPtr.Zero, 0)) return;
		Ring_Alloc(r, wfx, BufferLength);
		// Each header is prepared once here and reused for every write; Close unprepares it.
		for (int i= 0; i < NBUF; i++) waveOutPrepareHeader(r->hw, Header(r, i), (uint)sizeof(wavehdr_tag));
		}
	}
	public static void* AudioOut_GetBuffer(AudioOut* p)
	{
		{
		// Returns the block that the next SubmitSourceBuffer will send. After the ring wraps round
		// it may still be playing, so call AudioOut_WaitQueue before writing into it.
		return Header(p->ring, p->ring->cur)->lpData;
		}
	}
	public static void AudioOut_WriteData(AudioOut* p, void* ptr, int length)
	{
		{
		// Copies length whole samples. Buffer.MemoryCopy throws when length times align exceeds
		// the block: with align 4, 64 samples (256 bytes) fit and 65 would not.
		Buffer.MemoryCopy(ptr, AudioOut_GetBuffer(p), p->ring->bytes, length * p->ring->align);
		}
	}
	public static void AudioOut_WaitQueue(AudioOut* p)
	{
		{
		Wait(Header(p->ring, p->ring->cur));
		}
	}
	// With endOfStream it returns once every queued buffer has played.
	public static void AudioOut_SubmitSourceBuffer(AudioOut* p, int lengthOfSamples, bool endOfStream)
	{
		{
		WaveRing* r= p->ring;
		wavehdr_tag* h= Header(r, r->cur);
		// Set on every call, so a short block plays only its own samples; 10 samples at align 4
		// send 40 bytes. The block's capacity stays at bytes.
		h->dwBufferLength= (uint)(lengthOfSamples * r->align);
		waveOutWrite(r->hw, h, (uint)sizeof(wavehdr_tag));
		// cur wraps from 3 back to 0.
		r->cur= (r->cur + 1) % NBUF;
		// All four headers are waited on. Ones never sent have INQUEUE clear and pass at once.
		if (endOfStream) for (int i= 0; i < NBUF; i++) Wait(Header(r, i));
		}
	}
	public static void AudioOut_Stop(AudioOut* p)
	{
		{
		waveOutReset(p->ring->hw);
		}
	}
	public static void AudioOut_Close(AudioOut* p)
	{
		{
		WaveRing* r= p->ring;
		if (null == r) return;
		// Resetting first returns every queued header, which unprepare needs; the blocks are freed
		// only after the device is closed.
		waveOutReset(r->hw);
		for (int i= 0; i < NBUF; i++) waveOutUnprepareHeader(r->hw, Header(r, i), (uint)sizeof(wavehdr_tag));
		waveOutClose(r->hw);
		Ring_Free(r);
		// With ring null, a second Close returns at once.
		p->ring= null;
		}
	}

	// AudioIn
	public static AudioIn* AudioIn_Construct(AudioIn* p)
	{
		{
		p->ring= null;
		return p;
		}
	}
	public static void AudioIn_Open(AudioIn* p, int nDev)
	{
		{
		p->ring= Ring(nDev);
		}
	}
	public static void AudioIn_CreateCaptureBuffer(AudioIn* p, tWAVEFORMATEX* wfx, int lengthOfSamples)
	{
		{
		WaveRing* r= p->ring;
		if (null == r || 0 != waveInOpen(&r->hw, (uint)r->ndev, wfx, UIntPtr.Zero, UIntPtr.Zero, 0)) return;
		Ring_Alloc(r, wfx, lengthOfSamples);
		for (int i= 0; i < NBUF; i++)
		{
		// Every header is queued before AudioIn_Start, so recording can fill them in ring order.
		waveInPrepareHeader(r->hw, Header(r, i), (uint)sizeof(wavehdr_tag));
		waveInAddBuffer(r->hw, Header(r, i), (uint)sizeof(wavehdr_tag));
		}
		}
	}
	public static void AudioIn_Start(AudioIn* p)
	{
		{
		waveInStart(p->ring->hw);
		}
	}
	public static void AudioIn_Stop(AudioIn* p)
	{
		{
		waveInStop(p->ring->hw);
		}
	}
	// Copies the oldest recorded block to ptr and queues it again: its length in samples, 0 while
	// none is ready.
	public static int AudioIn_GetCaptureData(AudioIn* p, void* ptr)
	{
		{
		WaveRing* r= p->ring;
		wavehdr_tag* h= Header(r, r->cur);
		int n;
		// Returns before copying when no block is done, so ptr may then be null.
		if (0 == (h->dwFlags & WHDR_DONE)) return 0;
		n= (int)h->dwBytesRecorded;
		// ptr must hold at least the bytes recorded, which can be as many as bytes.
		Buffer.MemoryCopy(h->lpData, ptr, n, n);
		waveInAddBuffer(r->hw, h, (uint)sizeof(wavehdr_tag));
		r->cur= (r->cur + 1) % NBUF;
		// For example, 256 recorded bytes at align 4 give 64 samples.
		return n / r->align;
		}
	}
	public static void AudioIn_Close(AudioIn* p)
	{
		{
		WaveRing* r= p->ring;
		if (null == r) return;
		// The reset marks pending buffers done and returns them, so they can be unprepared.
		waveInReset(r->hw);
		for (int i= 0; i < NBUF; i++) waveInUnprepareHeader(r->hw, Header(r, i), (uint)sizeof(wavehdr_tag));
		waveInClose(r->hw);
		Ring_Free(r);
		p->ring= null;
		}
	}
}
