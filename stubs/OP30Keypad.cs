// A plain stand-in for one OP30 keypad, a device these machines lack, on the stand-in bus of
// SimNet.cs. It answers as ../shared/op30-frames.md lays out, and all its frames go out through
// SimnetMulticastEvents.Receive.
using System;
using System.Threading;

namespace Welmelio.SimNet
{
	public class OP30Keypad : IDisposable
	{
		private const byte BROADCAST_ADDRESS = 255;

		private byte _address;
		private Timer _heartbeat;

		/// <summary>
		/// The keypad's settings, one row of three bytes a group number, 0 to 9; row 9 holds the
		/// last PlaySound.
		/// </summary>
		public readonly byte[][] Groups = new byte[10][];


		public OP30Keypad(byte address)
		{
			_address = address;
			for (int group = 0; group < Groups.Length; group++)
			{
				Groups[group] = new byte[3];
			}
			SimNetDllImport.MessageSent += SimNetDllImport_MessageSent;
			_heartbeat = new Timer(delegate { Send(126993, BROADCAST_ADDRESS, new byte[8]); }, null, 0, 1000);
		}


		public void PowerOn()
		{
			Send(65332, BROADCAST_ADDRESS, new byte[] { 0x41, 0x9F, 1, 1, 0, 0xFF, 0xFF, 0xFF });
		}


		/// <summary>
		/// Sends KeyDown, KeyUp and KeyPress for the key.
		/// </summary>
		public void Press(byte keyId)
		{
			for (byte control = 2; control <= 4; control++)
			{
				Send(65332, BROADCAST_ADDRESS, new byte[] { 0x41, 0x9F, 1, control, keyId, 0xFF, 0xFF, 0xFF });
			}
		}


		/// <summary>
		/// Unplugs the keypad: no more heartbeats or answers.
		/// </summary>
		public void Dispose()
		{
			SimNetDllImport.MessageSent -= SimNetDllImport_MessageSent;
			_heartbeat.Dispose();
		}


		private void Send(uint pgn, byte destAddr, byte[] data)
		{
			SimnetMulticastEvents.Receive(new NmeaMessage { PGN = pgn, SourceAddr = _address, DestAddr = destAddr, data = data });
		}


		private void Report(int group, byte destAddr)
		{
			byte[] row = Groups[group];
			Send(61184, destAddr, new byte[] { 0x41, 0x9F, 0x51, 0x01, (byte)((group << 3) | 1), row[0], row[1], row[2] });
		}


		private void SimNetDllImport_MessageSent(object sender, NmeaMessageEventArgs e)
		{
			NmeaMessage message = e.Message;
			byte[] data = message.data;
			if (message.DestAddr != _address && message.DestAddr != BROADCAST_ADDRESS)
			{
				return;
			}
			if (message.PGN == 59904 && data.Length == 3 && data[0] == 0x00 && data[1] == 0xEE && data[2] == 0x00)
			{
				byte[] claim = new byte[8];
				Array.Copy(Groups[1], claim, 3);
				Send(60928, BROADCAST_ADDRESS, claim);
			}
			else if (message.PGN == 61184 && data.Length == 8 && data[0] == 0x41 && data[1] == 0x9F && data[2] == 0x51 && data[3] == 0x01 && (data[4] & 0x07) == 1)
			{
				int group = data[4] >> 3;
				if (group == 0)
				{
					for (group = 1; group <= 8; group++)
					{
						Report(group, message.SourceAddr);
					}
				}
				else if (group <= 9)
				{
					Array.Copy(data, 5, Groups[group], 0, 3);
					if (group <= 8)
					{
						Report(group, message.SourceAddr);
					}
				}
			}
		}
	}
}
