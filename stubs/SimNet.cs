// A plain stand-in for the SimNet network stack, a native library reached through SimNetDllImport
// that these machines lack. It is a bus inside the process: frames sent by this unit go to the
// MessageSent listeners, and frames from other nodes arrive through SimnetMulticastEvents.Receive.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Welmelio.SimNet
{
	/// <summary>
	/// One single-frame message on the network.
	/// </summary>
	public class NmeaMessage
	{
		public uint PGN;
		public byte SourceAddr;
		public byte DestAddr;
		public byte[] data;
	}


	public class NmeaMessageEventArgs : EventArgs
	{
		public NmeaMessageEventArgs(NmeaMessage message)
		{
			_message = message;
		}

		private NmeaMessage _message;
		public NmeaMessage Message { get { return _message; } }
	}


	/// <summary>
	/// Raises the frames of other nodes one at a time, in order, on one background thread, as the
	/// stack's receive thread does.
	/// </summary>
	public static class SimnetMulticastEvents
	{
		public static event EventHandler<NmeaMessageEventArgs> SinglePacketReceived;

		private static BlockingCollection<NmeaMessage> _received = new BlockingCollection<NmeaMessage>();

		static SimnetMulticastEvents()
		{
			Thread receiveThread = new Thread(ReceiveLoop);
			receiveThread.IsBackground = true;
			receiveThread.Start();
		}

		/// <summary>
		/// Another node's frame arrives; it is raised after every frame that arrived before it.
		/// </summary>
		public static void Receive(NmeaMessage message)
		{
			_received.Add(message);
		}

		private static void ReceiveLoop()
		{
			foreach (NmeaMessage message in _received.GetConsumingEnumerable())
			{
				EventHandler<NmeaMessageEventArgs> handler = SinglePacketReceived;
				if (handler != null)
				{
					handler(null, new NmeaMessageEventArgs(message));
				}
			}
		}
	}


	public static class SimNetDllImport
	{
		/// <summary>
		/// This unit's address and identity number (24 bits, as a keypad's MasterId carries it).
		/// </summary>
		public static byte Address = 1;
		public static uint IdentityNumber = 0x0A1B2C;

		/// <summary>
		/// Raised on the sender's thread for every frame this unit sends, so that the other nodes
		/// on the bus see it.
		/// </summary>
		public static event EventHandler<NmeaMessageEventArgs> MessageSent;

		public static byte ubGetSimNetAddress()
		{
			return Address;
		}

		public static uint ulGetSimNetIdentityNumber()
		{
			return IdentityNumber;
		}

		public static void vSendSimNetMessage(uint pgn, byte destAddr, byte[] data)
		{
			EventHandler<NmeaMessageEventArgs> handler = MessageSent;
			if (handler != null)
			{
				NmeaMessage message = new NmeaMessage { PGN = pgn, SourceAddr = Address, DestAddr = destAddr, data = data };
				handler(null, new NmeaMessageEventArgs(message));
			}
		}
	}
}
