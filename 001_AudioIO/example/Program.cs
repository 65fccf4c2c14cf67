/*
 * Sends MIDI and sound round device 0 and values through a temporary file, then prints what comes
 * back. MIDI, audio and archive each run in their own using block, so every device or file is
 * disposed before the next part starts.
 */
using System;
using System.IO;
using MidiIO;
using Serializer;

namespace AudioIO.Example
{
	// Sends MIDI and sound round cable 0 and values through a file, and prints what comes back.
	static class Program
	{
		static unsafe void Main()
		{
			Console.WriteLine("MIDI outputs: " + string.Join(", ", MidiOut.EnumDevs()));
			using (MidiIn midiIn= new MidiIn())
			using (MidiOut midiOut= new MidiOut())
			{
				midiIn.ShortMsg= (status, m1, m2, timestamp, ndev) => Console.WriteLine("input {0} received {1:X2} {2:X2} {3:X2}", ndev, status, m1, m2);
				midiIn.LongMsg= (record, timestamp, ndev) => Console.WriteLine("input {0} received SysEx {1}", ndev, BitConverter.ToString(record));
				// The input is opened and started before the output sends anything, so the note-on
				// and the GM reset that follow reach the callbacks above.
				midiIn.Open(0);
				midiIn.Start();
				midiOut.Open(0);
				midiOut.ShortMsg(0x90, 60, 100);
				midiOut.GMReset();
				midiIn.Stop();
				midiIn.Close();
			}

			short[] played= { 0, 1000, -1000, 32767, -32768, 12345, 7, -7 };
			short[] captured= new short[played.Length];
			using (Audio audio= new Audio())
			using (AudioOut audioOut= new AudioOut())
			using (AudioIn audioIn= new AudioIn())
			{
				// Capture is started before playback, so the whole played block can be recorded
				// back.
				audioIn.Open(0);
				audioIn.Start(1, 2, 8000, played.Length);
				audioOut.Open(0);
				audioOut.CreateSourceVoice(WaveFormat.Wave1Data16, 8000, played.Length);
				// With endOfStream true, Submit returns only after the played samples have left
				// the output. That lets the next line read the captured block straight away.
				fixed (short* p= played) audioOut.Submit(p, played.Length, true);
				fixed (short* p= captured) Console.WriteLine("played {0}; captured {1} samples: {2}", string.Join(" ", played), audioIn.GetCaptureData(p), string.Join(" ", captured));
				audioIn.Stop();
			}

			string path= Path.Combine(Path.GetTempPath(), "AudioIO.Example.bin");
			int number= 440;
			double value= 0.25;
			using (CArchive archive= new CArchive())
			{
				archive.open(path, true);
				archive.write(&number, sizeof(int));
				archive.write(&value, sizeof(double));
				archive.close();
			}
			// Both values are cleared before reading, so the printed numbers can only come from
			// the file. They are read in the same order and sizes as they were written.
			number= 0;
			value= 0;
			using (CArchive archive= new CArchive())
			{
				archive.open(path, false);
				archive.read(&number, sizeof(int));
				archive.read(&value, sizeof(double));
				archive.close();
			}
			File.Delete(path);
			Console.WriteLine("read back from {0}: {1} and {2}", path, number, value);
		}
	}
}
