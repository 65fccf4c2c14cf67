/*
 * A WPF window drives a MidiCable model that lists MIDI inputs and outputs, keeps connections
 * pairing one input with one output, opens the devices used by those connections on Connect, and
 * forwards each incoming short or long message to the output of every connection whose input
 * number matches. Menu commands are enabled or disabled by whether the cable is activated. A
 * one-second timer redraws the connection list so that status text changes appear. EnumDevs must
 * run before Activate, because device Number values index InDevList and OutDevList.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

using MidiIO;

namespace VirtualMidiCable
{
	[Export]
	public partial class MainWindow : Window
	{
		// コマンド
		static public readonly RoutedCommand MenuItem_Command = new RoutedCommand("MenuItem_Command", typeof(MainWindow));
		/// <summary>
		/// MenuBinding_Executed and MenuBinding_CanExecute switch on these Name strings, so
		/// renaming one breaks its case. MenuItem_Command matches no case and so is always enabled.
		/// </summary>
		static public readonly RoutedCommand Refresh_Command = new RoutedCommand("Refresh", typeof(MainWindow));
		static public readonly RoutedCommand Connection_Command = new RoutedCommand("Connection", typeof(MainWindow));
		static public readonly RoutedCommand Panic_Command = new RoutedCommand("Panic", typeof(MainWindow));
		static public readonly RoutedCommand Remove_Command = new RoutedCommand("Remove", typeof(MainWindow));
		static public readonly RoutedCommand Connect_Command = new RoutedCommand("Connect", typeof(MainWindow));
		static public readonly RoutedCommand Disconnect_Command = new RoutedCommand("Disconnect", typeof(MainWindow));
		static public readonly RoutedCommand About_Command = new RoutedCommand("About", typeof(MainWindow));

		DispatcherTimer timer;

		public MidiCable vm = new MidiCable();
		public MainWindow()
		{
			this.InitializeComponent();

			this.DataContext = vm;
		}

		private void MenuBinding_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			string s = (e.Command as RoutedCommand).Name;

			switch (s)
			{
				// Devices are closed first because EnumDevs rebuilds the device objects. Refresh
				// then rebinds connections by Name and drops any whose device is gone. The
				// DataContext is reset so the bindings read the rebuilt lists again.
				case "Refresh":
					vm.Deactivate();
					vm.EnumDevs();
					vm.Refresh();
					this.DataContext = null;
					this.DataContext = vm;
					break;
				case "Connection":
					MidiCable.Connection conn;
					// A selected connection is edited in place; otherwise a new one is added and
					// becomes CurrentConnection.
					if (ListBox1.SelectedIndex != -1)
						conn = (MidiCable.Connection)ListBox1.SelectedItem;
					else
						conn = vm.NewConnection();
					// CanExecute enables this case only when both device lists have a selection.
					conn.In = (MidiCable.Device)List1.SelectedItem;
					conn.Out = (MidiCable.Device)List2.SelectedItem;
					ListBox1.SelectedIndex = -1;
					List1.SelectedIndex = -1;
					List2.SelectedIndex = -1;
					ListBox1.Items.Refresh();
					ListBox1.UnselectAll();
					break;
				case "Panic":
					vm.Panic();
					ListBox1.Items.Refresh();
					break;
				case "Remove":
					vm.Remove((MidiCable.Connection)ListBox1.SelectedItem);
					ListBox1.Items.Refresh();
					break;
				case "Connect":
					vm.Activate();
					ListBox1.Items.Refresh();
					ListBox1.UnselectAll();
					break;
				case "Disconnect":
					vm.Deactivate();
					ListBox1.Items.Refresh();
					ListBox1.UnselectAll();
					break;
				case "About":
					MessageBox.Show("仮想MIDIケーブル\nVer 1.0.110103\nCopyright © sample_author 2011\nPCに接続されたMIDI機器間をつなぎます。", "これはフリーソフトです。");
					break;
			}
		}

		private void MenuBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			string s = (e.Command as RoutedCommand).Name;
			switch (s)
			{
				case "Refresh":
					// Refresh, Connection, Remove and Connect are enabled only while deactivated;
					// Panic and Disconnect only while activated.
					e.CanExecute = (!vm.Activated);
					break;
				case "Connection":
					e.CanExecute = ((!vm.Activated) && List1.SelectedIndex != -1 && List2.SelectedIndex != -1);
					break;
				case "Panic":
					e.CanExecute = vm.Activated;
					break;
				case "Remove":
					e.CanExecute = ((!vm.Activated) && ListBox1 != null && ListBox1.SelectedIndex != -1);
					break;
				case "Connect":
					e.CanExecute = (!vm.Activated && vm.ConnectionList.Count > 0);
					break;
				case "Disconnect":
					e.CanExecute = vm.Activated;
					break;
				default:
					e.CanExecute = true;
					break;
			}
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			// Closing the window stops and closes every open device.
			vm.Deactivate();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			vm.EnumDevs();
			this.DataContext = null;
			this.DataContext = vm;
			// Connection raises no change notifications, so the list is redrawn every second to
			// show StatusView.
			timer = new DispatcherTimer();
			timer.Interval = new TimeSpan(0, 0, 1);
			timer.Tick += (new EventHandler(timer_Tick));
			timer.Start();
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			ListBox1.Items.Refresh();
		}

		private void ListBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Clearing the selection leaves CurrentConnection as it was.
			if (ListBox1.SelectedIndex == -1)
				return;
			vm.CurrentConnection = (MidiCable.Connection)ListBox1.SelectedItem;
		}
	}

	public class MidiCable
	{
		public class Device
		{
			public int Number { get; set; }
			public string Name { get; set; }
			public string Disp { get; set; }

			public override string ToString()
			{
				return string.Format(Disp);
			}
		}

		public class InDevice : Device
		{
			/// <summary>
			/// Each input owns its own MidiIn object. Its callbacks are set in EnumDevs.
			/// </summary>
			public MidiIn Dev = new MidiIn();
		}
		public class OutDevice : Device
		{
			public MidiOut Dev = new MidiOut();
		}

		public class Connection
		{
			public Device In { get; set; }
			public Device Out { get; set; }
			/// <summary>
			/// 0 shows idle and 1 shows connected; Activate sets 1 and Deactivate sets 0.
			/// </summary>
			public int Status { get; set; }
			public string StatusView
			{
				get
				{
					switch (Status)
					{
						case 0:
							return "↓↓↓";
						case 1:
							return "↓↓↓Connected.";
						case 2:
							return "XXXXXX Error 2.";
						case 3:
							return "XXXXXX Error 3.";
						default:
							return "↓↓↓";
					}
				}
			}
		}


		public List<InDevice> InDevList { get; set; } // テーブルビュー用
		public List<OutDevice> OutDevList { get; set; } // テーブルビュー用
		public List<Connection> ConnectionList { get; set;} // テーブルビュー用 接続一覧
		public Connection CurrentConnection { get; set; }

		public bool Activated { get; set; }

		public MidiCable()
		{
			InDevList = new List<InDevice>();
			OutDevList = new List<OutDevice>();
			ConnectionList = new List<Connection>();
		}

		public void EnumDevs()
		{
			// For an entry "0:Port A", Name becomes "Port A" and Disp keeps the whole string.
			// Number is the position in the list and doubles as the device id passed to Open.
			string[] devs = MidiIO.MidiIn.EnumDevs();
			InDevList.Clear();
			int i = 0;
			foreach(string s in devs)
			{
				string[] t = s.Split(":".ToCharArray(), 2);
				InDevice indev = new InDevice();
				indev.Number = i++;
				indev.Name = t.Length > 1 ? t[1] : s;
				indev.Disp = s;
				// Every input sends its callbacks to this instance. The ndev argument tells which
				// input sent the message.
				indev.Dev.ShortMsg = new ShortMsgDel(this.ShortMsg);
				indev.Dev.LongMsg = new LongMsgDel(this.LongMsg);
				InDevList.Add(indev);
			}
			devs = MidiIO.MidiOut.EnumDevs();
			OutDevList.Clear();
			i = 0;
			foreach (string s in devs)
			{
				string[] t = s.Split(":".ToCharArray(), 2);
				OutDevice outdev = new OutDevice();
				outdev.Number = i++;
				outdev.Name = t.Length > 1 ? t[1] : s;
				outdev.Disp = s;
				OutDevList.Add(outdev);
			}
		}

		public Connection NewConnection() {
			// The new connection has null In and Out until the caller sets them.
			ConnectionList.Add(CurrentConnection = new Connection());
			return CurrentConnection;
		}

		public void Refresh()
		{
			// Refresh(cn) can remove cn, which ends the foreach, so each pass stops after one
			// removal. Passes repeat until one removes nothing. For example, with 3 connections
			// and 1 stale: pass 1 removes it (c=2, p=3); pass 2 removes none (c=p=2), and the loop
			// stops.
			int c = ConnectionList.Count();
			int p = -1;
			while (c != p)
			{
				p = c;
				foreach (Connection cn in ConnectionList)
					if (Refresh(cn))
					{
						c--;
						break;
					}
			}
		}

		public bool Refresh(Connection cn)
		{
			if (cn.In == null || cn.Out == null)
			{
				ConnectionList.Remove(cn);
				return true;
			}
			// Where two devices share a Name, the first one is taken.
			InDevice indev = InDevList.FirstOrDefault(x => x.Name == cn.In.Name);
			OutDevice outdev = OutDevList.FirstOrDefault(x => x.Name == cn.Out.Name);
			if (indev == null || outdev == null)
			{
				ConnectionList.Remove(cn);
				return true;
			}
			// Rebinding to the freshly listed objects makes Number match the current device
			// indexes.
			cn.In = indev;
			cn.Out = outdev;
			return false;
		}

		public void Remove(Connection cn)
		{
			ConnectionList.Remove(cn);
		}

		public void Activate()
		{
			// Deactivate closes every device and resets every Status before reopening.
			this.Deactivate();

			foreach (Connection cn in ConnectionList)
			{
				int o = cn.Out.Number;
				// The Active check opens an output shared by several connections only once. Number
				// is used both as list index and device id.
				if (!OutDevList[o].Dev.Active && !OutDevList[o].Dev.Open(o))
				{
					MessageBox.Show(OutDevList[o].Dev.errmsg, "Error!!");
					// On a failure the method returns early. Devices opened so far stay open,
					// earlier connections keep Status 1, and Activated stays false.
					return;
				}
				int i = cn.In.Number;
				if (!InDevList[i].Dev.Active)
				{
					if (!InDevList[i].Dev.Open(i))
					{
						MessageBox.Show(InDevList[i].Dev.errmsg, "Error!!");
						return;
					}
					// An input starts delivering messages only after Start.
					InDevList[i].Dev.Start();
				}
				cn.Status = 1;
			}
			Activated = true;
		}

		public void Deactivate()
		{
			foreach (InDevice indev in InDevList)
				if (indev.Dev.Active)
				{
					// Inputs are stopped before they are closed.
					indev.Dev.Stop();
					indev.Dev.Close();
				}
			foreach (OutDevice outdev in OutDevList)
				if (outdev.Dev.Active)
				{
					outdev.Dev.Close();
				}
			foreach (Connection cn in ConnectionList)
				cn.Status = 0;
			Activated = false;
		}

		public void Panic()
		{
			foreach (OutDevice outdev in OutDevList)
				if (outdev.Dev.Active)
				{
					// Reset is sent to every output that is currently open.
					outdev.Dev.Reset();
				}
				
		}

		void ShortMsg(byte msg, byte m1, byte m2, UInt32 timepos, int ndev)
		{
			// One input can feed several outputs. Every connection from ndev gets a copy, and
			// timepos is not used.
			foreach(Connection cn in ConnectionList )
				if (cn.In.Number == ndev) { // 入力デバイス番号と 
					OutDevList[cn.Out.Number].Dev.ShortMsg(msg, m1, m2); 
				}
		}


		void LongMsg(byte[] ary, UInt32 timepos, int ndev)
		{
			foreach (Connection cn in ConnectionList)
				if (cn.In.Number == ndev)
				{ 
					// Long messages follow the same routing as ShortMsg, with the byte array
					// passed through unchanged.
					OutDevList[cn.Out.Number].Dev.LongMsg(ary); 
				}
		}

	}
}
