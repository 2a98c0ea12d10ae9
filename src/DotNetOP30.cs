using System;
using System.Threading;

using Welmelio.Pgn;
using Welmelio.SimNet;

namespace Welmelio.OP30
{
	/// <summary>
	/// One keypad at one address. Its settings are held as the keypad reports them, in groups of
	/// three bytes sent in PGN 61184 parameter frames; a setter sends its whole group to the keypad.
	/// </summary>
	public class DotNetOP30 : IOP30Device
	{
		private const uint PARAMETER_PGN = 61184;
		private const int GROUP_COUNT = 8;
		private const int TIMEOUT_INMS = 5000;

		public event EventHandler InfoUpdated;
		public event EventHandler<OP30KeyPressEventArgs> KeyDown;
		public event EventHandler<OP30KeyPressEventArgs> KeyUp;
		public event EventHandler<OP30KeyPressEventArgs> KeyPress;

		private byte _address;
		private volatile bool _claimed;
		private long _lastHeartbeat;
		private object _groupLock = new object();
		// Index 1 to 8 is the group of that number; index 0 is unused.
		private byte[][] _groups = new byte[GROUP_COUNT + 1][];
		private bool[] _received = new bool[GROUP_COUNT + 1];
		private bool[] _pending = new bool[GROUP_COUNT + 1];
		private EventHandler<NmeaMessageEventArgs> _messageCallback;


		public DotNetOP30(byte address)
		{
			_address = address;
			for (int group = 0; group <= GROUP_COUNT; group++)
			{
				_groups[group] = new byte[3];
			}
			_lastHeartbeat = Environment.TickCount64;
			_messageCallback = new EventHandler<NmeaMessageEventArgs>(SimnetMulticastEvents_SinglePacketReceived);
			SimnetMulticastEvents.SinglePacketReceived += _messageCallback;
			UpdateInfo();
		}


		public void Dispose()
		{
			SimnetMulticastEvents.SinglePacketReceived -= _messageCallback;
		}


		public bool IsDirty
		{
			get
			{
				lock (_groupLock)
				{
					return Array.IndexOf(_pending, true) >= 0;
				}
			}
		}
		public byte Nmea2000Address { get { return _address; } }
		public bool Claimed { get { return _claimed; } }
		public bool TimedOut
		{
			get
			{
				return Environment.TickCount64 - Interlocked.Read(ref _lastHeartbeat) > TIMEOUT_INMS;
			}
		}

		public uint Nmea2000UniqueId { get { return Get(1, 0, 3); } set { Set(1, 0, 3, value); } }
		public uint MasterId { get { return Get(2, 0, 3); } set { Set(2, 0, 3, value); } }
		public sbyte SoundVolume { get { return (sbyte)Get(3, 0, 1); } set { Set(3, 0, 1, (byte)value); } }
		public sbyte WarningVolume { get { return (sbyte)Get(3, 1, 1); } set { Set(3, 1, 1, (byte)value); } }
		public sbyte AlarmVolume { get { return (sbyte)Get(3, 2, 1); } set { Set(3, 2, 1, (byte)value); } }
		public bool KeypadSoundsEnabled { get { return Get(4, 0, 1) != 0; } }
		public byte KeypadSoundIndex { get { return (byte)Get(4, 1, 1); } set { Set(4, 1, 1, value); } }
		public sbyte KeypadVolumeCalibration { get { return (sbyte)Get(4, 2, 1); } set { Set(4, 2, 1, (byte)value); } }
		public ushort LowToneFrequency { get { return (ushort)Get(5, 0, 2); } set { Set(5, 0, 2, value); } }
		public sbyte LowToneVolumeCalibration { get { return (sbyte)Get(5, 2, 1); } set { Set(5, 2, 1, (byte)value); } }
		public ushort MediumToneFrequency { get { return (ushort)Get(6, 0, 2); } set { Set(6, 0, 2, value); } }
		public sbyte MediumToneVolumeCalibration { get { return (sbyte)Get(6, 2, 1); } set { Set(6, 2, 1, (byte)value); } }
		public ushort HighToneFrequency { get { return (ushort)Get(7, 0, 2); } set { Set(7, 0, 2, value); } }
		public sbyte HighToneVolumeCalibration { get { return (sbyte)Get(7, 2, 1); } set { Set(7, 2, 1, (byte)value); } }
		public byte GroupId { get { return (byte)Get(8, 0, 1); } set { Set(8, 0, 1, value); } }
		public sbyte LightIntensity { get { return (sbyte)Get(8, 1, 1); } set { Set(8, 1, 1, (byte)value); } }
		public byte ColourPalette { get { return (byte)Get(8, 2, 1); } set { Set(8, 2, 1, value); } }


		public void PlaySound(byte soundIndex, byte soundType)
		{
			Send(9, new byte[] { soundIndex, soundType, 0 });
		}


		/// <summary>
		/// Asks the keypad to report every group; refused while values set here are unconfirmed,
		/// since the reports would overwrite them.
		/// </summary>
		public void UpdateInfo()
		{
			if (IsDirty)
			{
				throw new OP30IsDirtyException("The keypad at address " + _address + " has not confirmed the values set.");
			}
			Send(0, new byte[3]);
		}


		public void Reclaim()
		{
			// ISO request for PGN 60928, the address claim.
			SimNetDllImport.vSendSimNetMessage(59904, _address, new byte[] { 0x00, 0xEE, 0x00 });
		}


		/// <summary>
		/// Reads count bytes of a group from index on, low byte first.
		/// </summary>
		private uint Get(int group, int index, int count)
		{
			uint value = 0;
			lock (_groupLock)
			{
				for (int i = count - 1; i >= 0; i--)
				{
					value = (value << 8) | _groups[group][index + i];
				}
			}
			return value;
		}


		/// <summary>
		/// Stores the value and marks its group pending before the group is sent, since the
		/// keypad's report can come back on the receive thread before the send returns.
		/// </summary>
		private void Set(int group, int index, int count, uint value)
		{
			byte[] groupBytes;
			lock (_groupLock)
			{
				for (int i = 0; i < count; i++)
				{
					_groups[group][index + i] = (byte)(value >> (8 * i));
				}
				_pending[group] = true;
				groupBytes = (byte[])_groups[group].Clone();
			}
			Send(group, groupBytes);
		}


		private void Send(int group, byte[] groupBytes)
		{
			// Manufacturer 0x9F41 and code 337, then the group above product code 1 (OP30).
			byte[] data = { 0x41, 0x9F, 0x51, 0x01, (byte)((group << 3) | 1), groupBytes[0], groupBytes[1], groupBytes[2] };
			SimNetDllImport.vSendSimNetMessage(PARAMETER_PGN, _address, data);
		}


		private void SimnetMulticastEvents_SinglePacketReceived(object sender, NmeaMessageEventArgs nmeaMessageArgs)
		{
			NmeaMessage nmeaMessage = nmeaMessageArgs.Message;
			if (nmeaMessage.SourceAddr != _address || nmeaMessage.data == null)
			{
				return;
			}

			switch (nmeaMessage.PGN)
			{
			case PARAMETER_PGN:
				Report(nmeaMessage.data);
				break;
			case 65332:
				RemoteControl(nmeaMessage.data);
				break;
			case 126993:
				Interlocked.Exchange(ref _lastHeartbeat, Environment.TickCount64);
				break;
			case 60928:
				_claimed = true;
				OnInfoUpdated();
				break;
			}
		}


		private void Report(byte[] data)
		{
			if (data.Length < 8 || data[0] != 0x41 || data[1] != 0x9F || data[2] != 0x51 || (data[3] & 0x07) != 0x01 || (data[4] & 0x07) != 1)
			{
				return;
			}
			int group = data[4] >> 3;
			if (group < 1 || group > GROUP_COUNT)
			{
				return;
			}
			lock (_groupLock)
			{
				Array.Copy(data, 5, _groups[group], 0, 3);
				_received[group] = true;
				_pending[group] = false;
			}
			OnInfoUpdated();
		}


		private void RemoteControl(byte[] data)
		{
			if (data.Length < 8)
			{
				return;
			}
			Pgn65332 pgn65332 = new Pgn65332(data);
			if (pgn65332.ManufacturingCode != 0x9F41 || pgn65332.Product != Pgn65332.ProductCode.OP30)
			{
				return;
			}

			EventHandler<OP30KeyPressEventArgs> keyEvent = null;
			switch (pgn65332.Control)
			{
			case Pgn65332.ControlType.KeyDown:
				keyEvent = KeyDown;
				break;
			case Pgn65332.ControlType.KeyUp:
				keyEvent = KeyUp;
				break;
			case Pgn65332.ControlType.KeyPress:
				keyEvent = KeyPress;
				break;
			}
			if (keyEvent != null)
			{
				keyEvent(this, new OP30KeyPressEventArgs(pgn65332.KeyId));
			}
		}


		/// <summary>
		/// Raised only once every group has been reported, so that the first handler reads the
		/// keypad's real values.
		/// </summary>
		private void OnInfoUpdated()
		{
			EventHandler infoUpdated = InfoUpdated;
			bool allReceived;
			lock (_groupLock)
			{
				allReceived = Array.IndexOf(_received, false, 1) < 0;
			}
			if (allReceived && infoUpdated != null)
			{
				infoUpdated(this, EventArgs.Empty);
			}
		}
	}
}
