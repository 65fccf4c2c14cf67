/*
 * Checks MIDI on real ports: a short message and a SysEx sent to output 0 reach input 0, disposal
 * closes an input, opening a device number one past the last fails with a message, device lists
 * have the form number:name, and MidiCable keeps its connection list across a refresh.
 */
using System.Collections.Generic;
using MidiIO;
using VirtualMidiCable;
using Xunit;

namespace AudioIO.Tests
{
	// Cable 0 as MidiCable uses it: an input opened and started, an output opened, messages sent.
	public class MidiTests
	{
		[Fact]
		public void ShortMessageArrivesAtTheInputOfTheSameNumber()
		{
			byte[] seen= null;
			using (MidiIn midiIn= new MidiIn())
			using (MidiOut midiOut= new MidiOut())
			{
				// The callback stores the three message bytes and the input number, so the final
				// check also proves that the message came from input 0.
				midiIn.ShortMsg= (status, m1, m2, timestamp, ndev) => seen= new byte[] { status, m1, m2, (byte)ndev };
				Assert.True(midiIn.Open(0));
				midiIn.Start();
				Assert.True(midiOut.Open(0));
				midiOut.ShortMsg(0x90, 60, 100);
				midiIn.Stop();
				midiIn.Close();
			}
			Assert.Equal(new byte[] { 0x90, 60, 100, 0 }, seen);
		}

		[Fact]
		public void SysExArrivesWholeAndTheBufferIsQueuedAgain()
		{
			List<byte[]> records= new List<byte[]>();
			using (MidiIn midiIn= new MidiIn())
			using (MidiOut midiOut= new MidiOut())
			{
				midiIn.LongMsg= (record, timestamp, ndev) => records.Add(record);
				Assert.True(midiIn.Open(0));
				midiIn.Start();
				Assert.True(midiOut.Open(0));
				// Each GM reset is the GM System On SysEx from the MIDI standard. The second one
				// arrives only if the input buffer was queued again after the first.
				Assert.True(midiOut.GMReset());
				Assert.True(midiOut.GMReset());
				midiIn.Stop();
				midiIn.Close();
			}
			Assert.Equal(2, records.Count);
			Assert.All(records, record => Assert.Equal(new byte[] { 240, 126, 127, 9, 1, 247 }, record));
		}

		[Fact]
		public void DisposingAnOpenInputClosesItsDevice()
		{
			// The input is disposed without Close. The second Open of the same device succeeds
			// only if disposal closed it.
			using (MidiIn midiIn= new MidiIn())
			{
				Assert.True(midiIn.Open(0));
				midiIn.Start();
			}
			using (MidiIn midiIn= new MidiIn())
			{
				Assert.True(midiIn.Open(0));
			}
		}

		[Fact]
		public void RefreshKeepsAConnectionWhenTwoInputsShareItsName()
		{
			MidiCable cable= new MidiCable();
			cable.EnumDevs();
			MidiCable.Connection connection= cable.NewConnection();
			connection.In= cable.InDevList[1];
			connection.Out= cable.OutDevList[1];
			cable.EnumDevs();
			// Input 0 is given input 1's name, so two inputs now share the name. Refresh must keep
			// the one connection and tie it to the first input with that name.
			cable.InDevList[0].Name= cable.InDevList[1].Name;
			cable.Refresh();
			Assert.Single(cable.ConnectionList);
			Assert.Same(cable.InDevList[0], connection.In);
			Assert.Same(cable.OutDevList[1], connection.Out);
		}

		[Fact]
		public void OpenOnAMissingDeviceFailsWithAMessage()
		{
			using (MidiIn midiIn= new MidiIn())
			using (MidiOut midiOut= new MidiOut())
			{
				// EnumDevs().Length is one past the highest device number, so no device with that
				// number exists.
				Assert.False(midiOut.Open(MidiOut.EnumDevs().Length));
				Assert.False(midiIn.Open(MidiIn.EnumDevs().Length));
				Assert.False(string.IsNullOrEmpty(midiOut.errmsg));
				Assert.False(string.IsNullOrEmpty(midiIn.errmsg));
				Assert.False(midiOut.Active || midiIn.Active);
			}
		}

		[Fact]
		public void EnumDevsGivesNumberColonName()
		{
			string[] outs= MidiOut.EnumDevs();
			string[] ins= MidiIn.EnumDevs();
			Assert.NotEmpty(outs);
			Assert.NotEmpty(ins);
			// Each entry must start with its own index and a colon, followed by a non-space
			// character.
			for (int i= 0; i < outs.Length; i++) Assert.Matches("^" + i + ":\\S", outs[i]);
			for (int i= 0; i < ins.Length; i++) Assert.Matches("^" + i + ":\\S", ins[i]);
		}
	}
}
