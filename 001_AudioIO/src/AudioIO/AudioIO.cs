/*
 * Wraps native audio playback, capture and event handles in disposable C# classes that each own
 * their native memory through a pointer. Audio brackets DirectSound setup and teardown and helps
 * pick a device by name, and NamedEvent keeps a Windows event handle in a natively allocated
 * record. AudioOut and AudioIn follow the same order: construct, Open a device number, describe
 * the PCM layout with CreateSourceVoice or CreateCaptureBuffer, stream blocks, then Close or
 * Dispose. The layout step fills a tWAVEFORMATEX on the stack and stores BlockAlign in the
 * wrapper, so callers can size their byte buffers. None of these classes has a finalizer, so
 * native memory is released only through Dispose.
 */
using System;

namespace AudioIO
{
    public enum WaveFormat
    {
        Error= 0,
        Wave2Data32= 7,
        Wave2Data24= 6,
        Wave1Data24= 5,
        Wave8Data16= 4,
        Wave6Data16= 3,
        Wave2Data16= 2,
        Wave1Data16= 1,
    };
	
    // class Audio
    public class Audio : System.IDisposable
    {	
        public Audio()
        {
            NativeMethods.DirectSound_Init();
        }
		
// Method members
		private void Destroy()
		{
			{
            NativeMethods.DirectSound_Exit();
            }
		}
		/// <summary>
		/// Returns the index of the first entry that contains str, ignoring case, or list.Length
		/// when nothing matches. For {"0:Speakers", "1:Line Out"} and "LINE", entry 0 fails and
		/// entry 1 matches, so the result is 1.
		/// </summary>
		static public int SelectDevice(string[] list, string str)
		{
			{
			int i;
			str= str.ToLower();
			i= 0;
			// The loop runs only for a non-empty list, so list[0] is never read on an empty array,
			// and the result is then 0.
			if (0 < list.Length) do
			{
			if (0 <= list[i].ToLower().IndexOf(str)) break; i= i+1; if (list.Length <= i) break;
			} while (true);
			return i;
            }
		}
		static public uint TimeGetTime()
		{
			{
			return NativeMethods.timeGetTime();
			}
		}
		/// <summary>
		/// Destroy runs only when disposing is true; without a finalizer, no other path frees the
		/// native state.
		/// </summary>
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
    };
	
    // class NamedEvent
    public class NamedEvent : System.IDisposable
    {	
        /// <summary>
        /// These names cover the three usual WaitForSingleObject results; any other code, such as a
        /// failure, comes back as an unnamed Value.
        /// </summary>
        public enum Value
        {
			WaitObject0= 0,
			WaitAbandoned= 128,
			WaitTimeOut= 258,
        };
        public unsafe NamedEvent()
        {
            ev= null;
        }
// Data members
        unsafe public RENVAVAN.Event* ev;
		
// Method members
		/// <summary>
		/// Creates the named event, or opens it where it exists; it is manual-reset, so it stays set
		/// until Reset.
		/// </summary>
		unsafe public void Create(string name)
		{
			{
			// Set, Reset, Wait and Close all dereference ev, so Create must come before them.
			// Destroy checks for null, so Dispose without Create is allowed.
			ev= (RENVAVAN.Event*)NativeMethods.@new((uint)sizeof(RENVAVAN.Event));
			ev->handle= NativeMethods.CreateEvent(null, true, false, name);
			}
		}
		unsafe private void Destroy()
		{
			{
			if (null != ev)
			{
			// The event record holds its handle; after closing, it is zeroed and then the record is freed.
			NativeMethods.CloseHandle(ev->handle);
			ev->handle= 0;
			NativeMethods.delete(ev);
			}
            }
		}
		unsafe public void Set()
		{
			{
            NativeMethods.SetEvent(ev->handle);
            }
		}
		unsafe public void Reset()
		{
			{
            NativeMethods.ResetEvent(ev->handle);
            }
		}
		unsafe public Value Wait(int timeout)
		{
			{
            // A timeout of -1 becomes 0xFFFFFFFF here, which waits with no limit.
            return (Value)NativeMethods.WaitForSingleObject(ev->handle, (uint)timeout);
            }
		}
		unsafe public void Close()
		{
			{
			// The record stays allocated after Close; Dispose still frees it, after passing the
			// zeroed handle to CloseHandle.
			NativeMethods.CloseHandle(ev->handle);
			ev->handle= 0;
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
    }; // class NamedEvent
	
    // class AudioOut
    public class AudioOut : System.IDisposable
    {	
        public unsafe AudioOut()
        {
            // The native object is built in place in 16 bytes. If Construct throws, the block is
            // freed and the exception propagates. A failed allocation leaves handle null.
            global::AudioOut* mem= (global::AudioOut*)NativeMethods.@new(16u);
            bool constructed= false;
            try
            {
                handle= (null != mem) ? NativeMethods.AudioOut_Construct(mem) : null;
                constructed= true;
            }
            finally
            {
                if (!constructed) NativeMethods.delete(mem);
            }
        }
// Data members
        unsafe public global::AudioOut* handle;
        /// <summary>
        /// Bytes per frame for the current layout, set by CreateSourceVoice; stereo 16-bit gives 4.
        /// </summary>
        public int BlockAlign;
        public int BufferLength;
		
// Method members
		unsafe private void Destroy()
		{
			{
			NativeMethods.AudioOut_Close(handle);
			NativeMethods.delete(handle);
			}
		}
		unsafe public void Open(int nDev)
		{
			{
            NativeMethods.AudioOut_Open(handle, nDev);
            }
		}
		/// <summary>
		/// Opens the device for PCM of the given layout and rate, in buffers of BufferLength
		/// samples.
		/// </summary>
		unsafe public void CreateSourceVoice(WaveFormat type, int SamplesPerSec, int BufferLength)
		{
			{
			tWAVEFORMATEX wfx= new tWAVEFORMATEX();
			// Tag 1 is PCM. nSamplesPerSec must be set before SetWaveFormat, because that method
			// derives nAvgBytesPerSec from it: stereo 16-bit at 44100 gives 4 × 44100 = 176400.
			wfx.wFormatTag= 1;
			wfx.nSamplesPerSec= (uint)SamplesPerSec;
			SetWaveFormat(&wfx, type);
			this.BufferLength= BufferLength;
			NativeMethods.AudioOut_CreateSourceVoice(handle, &wfx, BufferLength);
			}
		}
		unsafe public void Close()
		{
			{
            NativeMethods.AudioOut_Close(handle);
            }
		}
		unsafe public void Stop()
		{
			{
            NativeMethods.AudioOut_Stop(handle);
            }
		}
		unsafe public void WriteData(void* ptr, int length)
		{
			{
            NativeMethods.AudioOut_WriteData(handle, ptr, length);
            }
		}
		unsafe public void* GetBuffer()
		{
			{
			return NativeMethods.AudioOut_GetBuffer(handle);
            }
		}
		unsafe public void WaitQueue()
		{
			{
            NativeMethods.AudioOut_WaitQueue(handle);
            }
		}
		unsafe public void SubmitSourceBuffer(int lengthOfSamples, bool endOfStream)
		{
			{
            NativeMethods.AudioOut_SubmitSourceBuffer(handle, lengthOfSamples, endOfStream);
            }
		}
		unsafe public void Submit(void* ptr, int length, bool endOfStream)
		{
			{
			// Each call first blocks in WaitQueue, then fills the buffer and submits it, all with
			// the same length.
			NativeMethods.AudioOut_WaitQueue(handle);
			NativeMethods.AudioOut_WriteData(handle, ptr, length);
			NativeMethods.AudioOut_SubmitSourceBuffer(handle, length, endOfStream);
            }
		}
		unsafe private void SetWaveFormat(tWAVEFORMATEX* wfx, WaveFormat type)
		{
			{
			// Only these four layouts are filled in. For any other value, the format fields stay
			// zero, BlockAlign keeps its earlier value, and nAvgBytesPerSec comes out 0.
			if (WaveFormat.Wave2Data16 == type)
			{
			wfx->nChannels= 2;
			wfx->wBitsPerSample= 16;
			wfx->nBlockAlign= 4;
			BlockAlign= 4;
			}
			else if (WaveFormat.Wave2Data24 == type)
			{
			wfx->nChannels= 2;
			wfx->wBitsPerSample= 24;
			wfx->nBlockAlign= 6;
			BlockAlign= 6;
			}
			else if (WaveFormat.Wave1Data16 == type)
			{
			wfx->nChannels= 1;
			wfx->wBitsPerSample= 16;
			wfx->nBlockAlign= 2;
			BlockAlign= 2;
			}
			else if (WaveFormat.Wave1Data24 == type)
			{
			wfx->nChannels= 1;
			wfx->wBitsPerSample= 24;
			wfx->nBlockAlign= 3;
			BlockAlign= 3;
			}
			wfx->nAvgBytesPerSec= wfx->nBlockAlign * wfx->nSamplesPerSec;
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
    }; // class AudioOut
	
    // class AudioIn
    public class AudioIn : System.IDisposable
    {	
        public unsafe AudioIn()
        {
            // This uses the same construct-in-place pattern as AudioOut, with an 8-byte native
            // block.
            global::AudioIn* mem= (global::AudioIn*)NativeMethods.@new(8u);
            bool constructed= false;
            try
            {
                handle= (null != mem) ? NativeMethods.AudioIn_Construct(mem) : null;
                constructed= true;
            }
            finally
            {
                if (!constructed) NativeMethods.delete(mem);
            }
        }
// Data members
        unsafe public global::AudioIn* handle;
        /// <summary>
        /// The size in bytes of one capture block, as set by CreateCaptureBuffer.
        /// </summary>
        public int buffSize;
        public int BlockAlign;
		
// Method members
		unsafe private void Destroy()
		{
			{
			NativeMethods.AudioIn_Close(handle);
			NativeMethods.delete(handle);
			}
		}
		unsafe public void Open(int nDev)
		{
			{
            NativeMethods.AudioIn_Open(handle, nDev);
            }
		}
		/// <summary>
		/// Opens the device for PCM and queues blocks of lengthOfSamples samples to capture into.
		/// </summary>
		unsafe public void CreateCaptureBuffer(int Channels, int nBlockAlign, int SamplesPerSec, int lengthOfSamples)
		{
			{
			tWAVEFORMATEX wfx= new tWAVEFORMATEX();
			wfx.wFormatTag= 1;
			wfx.nChannels= (ushort)Channels;
			wfx.nSamplesPerSec= (uint)SamplesPerSec;
			wfx.nBlockAlign= (ushort)nBlockAlign;
			// The sample width is derived from the frame size. A block of 4 bytes over 2 channels
			// gives 16 bits, and 6 over 2 gives 24. Integer division means Channels of 0 throws
			// DivideByZeroException.
			wfx.wBitsPerSample= (ushort)(8 * nBlockAlign / Channels);
			wfx.nAvgBytesPerSec= wfx.nBlockAlign * wfx.nSamplesPerSec;
			BlockAlign= nBlockAlign;
			// For example, 4-byte frames and 1024 samples give 4 × 1024 = 4096 bytes.
			buffSize= nBlockAlign * lengthOfSamples;
			NativeMethods.AudioIn_CreateCaptureBuffer(handle, &wfx, lengthOfSamples);
			}
		}
		unsafe public void Close()
		{
			{
            NativeMethods.AudioIn_Close(handle);
            }
		}
		unsafe public void Start()
		{
			{
            NativeMethods.AudioIn_Start(handle);
            }
		}
		/// <summary>
		/// This sets up the layout and starts capture in one step; the parameterless Start assumes
		/// CreateCaptureBuffer has already run.
		/// </summary>
		unsafe public void Start(int Channels, int nBlockAlign, int SamplesPerSec, int lengthOfSamples)
		{
			{
			CreateCaptureBuffer(Channels, nBlockAlign, SamplesPerSec, lengthOfSamples);
			NativeMethods.AudioIn_Start(handle);
            }
		}
		unsafe public void Stop()
		{
			{
            NativeMethods.AudioIn_Stop(handle);
            }
		}
		unsafe public int GetCaptureData(void* ptr)
		{
			{
			return NativeMethods.AudioIn_GetCaptureData(handle, ptr);
            }
		}
		unsafe private void SetWaveFormat(tWAVEFORMATEX* wfx, WaveFormat type)
		{
			{
			if (WaveFormat.Wave2Data16 == type)
			{
			wfx->nChannels= 2;
			wfx->wBitsPerSample= 16;
			wfx->nBlockAlign= 4;
			BlockAlign= 4;
			}
			else if (WaveFormat.Wave2Data24 == type)
			{
			wfx->nChannels= 2;
			wfx->wBitsPerSample= 24;
			wfx->nBlockAlign= 6;
			BlockAlign= 6;
			}
			else if (WaveFormat.Wave1Data16 == type)
			{
			wfx->nChannels= 1;
			wfx->wBitsPerSample= 16;
			wfx->nBlockAlign= 2;
			BlockAlign= 2;
			}
			else if (WaveFormat.Wave1Data24 == type)
			{
			wfx->nChannels= 1;
			wfx->wBitsPerSample= 24;
			wfx->nBlockAlign= 3;
			BlockAlign= 3;
			}
			wfx->nAvgBytesPerSec= wfx->nBlockAlign * wfx->nSamplesPerSec;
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
    }; // class AudioIn
} // namespace AudioIO
