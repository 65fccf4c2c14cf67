/*
 * Checks the audio and event layer on real devices: a block played on device 0 must come back
 * through capture unchanged, each output format must report its block align, device names are
 * matched by a search term, and a named event is shared between two objects.
 */
using Xunit;

namespace AudioIO.Tests
{
	public class AudioTests
	{
		[Fact]
		public unsafe void ABufferPlayedOnCableZeroIsCapturedUnchanged()
		{
			short[] played= new short[2 * 64];
			short[] captured= new short[2 * 64];
			int n;
			// Values step by 257 from -16000 to 127 * 257 - 16000 = 16639, so each one fits in a
			// short and no two are the same.
			for (int i= 0; i < played.Length; i++) played[i]= (short)(i * 257 - 16000);
			using (Audio audio= new Audio())
			using (AudioOut audioOut= new AudioOut())
			using (AudioIn audioIn= new AudioIn())
			{
				audioIn.Open(0);
				audioIn.Start(2, 4, 44100, 64);
				audioOut.Open(0);
				audioOut.CreateSourceVoice(WaveFormat.Wave2Data16, 44100, 64);
				fixed (short* p= played) audioOut.Submit(p, 64, true);
				fixed (short* p= captured) n= audioIn.GetCaptureData(p);
				// Only one block was played, so a second read finds nothing ready and must return
				// 0 without using the null pointer.
				Assert.Equal(0, audioIn.GetCaptureData(null));
				audioIn.Stop();
			}
			Assert.Equal(64, n);
			Assert.Equal(played, captured);
		}

		[Fact]
		public void CreateSourceVoiceGivesEachLayoutItsBlockAlign()
		{
			WaveFormat[] types= { WaveFormat.Wave2Data16, WaveFormat.Wave2Data24, WaveFormat.Wave1Data16, WaveFormat.Wave1Data24 };
			// The expected block aligns pair up by index with the four formats above.
			int[] blockAligns= { 4, 6, 2, 3 };
			for (int i= 0; i < types.Length; i++)
			{
				using (AudioOut audioOut= new AudioOut())
				{
					audioOut.Open(1);
					audioOut.CreateSourceVoice(types[i], 48000, 32);
					Assert.Equal(blockAligns[i], audioOut.BlockAlign);
					Assert.Equal(32, audioOut.BufferLength);
				}
			}
		}

		[Fact]
		public void SelectDeviceIgnoresCaseAndGivesTheLengthForNoMatch()
		{
			string[] list= { "0:Speakers", "1:Loopback Cable 1" };
			// The match ignores case. With no match the list's length comes back, which is 2 here
			// and 0 for the empty list.
			Assert.Equal(1, Audio.SelectDevice(list, "loopback"));
			Assert.Equal(2, Audio.SelectDevice(list, "headphones"));
			Assert.Equal(0, Audio.SelectDevice(new string[0], "loopback"));
		}

		[Fact]
		public void NamedEventIsSetThroughItsNameAndStaysSetUntilReset()
		{
			using (NamedEvent waiter= new NamedEvent())
			using (NamedEvent setter= new NamedEvent())
			{
				waiter.Create("AudioIO.Tests.Event");
				setter.Create("AudioIO.Tests.Event");
				// Both objects open the same named event, so a Set through setter releases waiter,
				// and the event stays set across the next wait until setter resets it.
				Assert.Equal(NamedEvent.Value.WaitTimeOut, waiter.Wait(10));
				setter.Set();
				Assert.Equal(NamedEvent.Value.WaitObject0, waiter.Wait(1000));
				Assert.Equal(NamedEvent.Value.WaitObject0, waiter.Wait(0));
				setter.Reset();
				Assert.Equal(NamedEvent.Value.WaitTimeOut, waiter.Wait(10));
			}
		}
	}
}
