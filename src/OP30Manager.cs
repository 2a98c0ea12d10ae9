/*
 * Tracks OP30 devices on a SimNet/NMEA 2000 bus by listening to every received packet and keeping
 * those addressed to this node or to broadcast. PGN 61184 and PGN 65332 messages are checked for
 * an OP30 signature, and each new source address becomes a candidate in the proto map. When a
 * candidate raises InfoUpdated it moves to the main map and NewOP30Found fires, while later
 * updates from a known device fire OP30Changed. A one-second timer removes and disposes timed-out
 * devices in both maps, and only main-map devices raise OP30Timeout.
 */
using System;
using System.Collections.Generic;

using Welmelio.Pgn;
using Welmelio.SimNet;
using Welmelio.Helpers;

namespace Welmelio.OP30
{
	public class OP30Manager : IDisposable
	{
		private const byte SIMNET_BROADCAST_ADDRESS = 255;

		private event EventHandler<OP30EventArgs> _newOP30Found;
		private event EventHandler<OP30EventArgs> _op30Timeout;
		private event EventHandler<OP30EventArgs> _op30Changed;
		/// <summary>
		/// Serialises subscribe and unsubscribe on the three private events, separately from the
		/// map lock.
		/// </summary>
		private object _eventChangeThreadLock = new object();
		
		private System.Threading.Timer timeoutCheck;
		private EventHandler<NmeaMessageEventArgs> _messageCallback;
		/// <summary>
		/// Devices that have reported their info at least once, keyed by bus source address.
		/// </summary>
		private Dictionary<byte, IOP30Device> _op30s = new Dictionary<byte, IOP30Device>();
		/// <summary>
		/// Candidates heard on the bus that have not yet raised InfoUpdated; the code only moves an
		/// address out of here when it enters _op30s.
		/// </summary>
		private Dictionary<byte, IOP30Device> _protoOp30s = new Dictionary<byte, IOP30Device>();
		// Guards both maps, which the receive thread, the timeout timer and callers all reach.
		private object _op30sLock = new object();
		
		const int TIMEOUTPOLL_PERIOD_INMS = 1000;
		private bool _disposed;
		
		
		public event EventHandler<OP30EventArgs> NewOP30Found 
		{ 
			add 
			{
				lock (_eventChangeThreadLock)
				{
					_newOP30Found += value;
				}
			} 
			remove 
			{
				lock(_eventChangeThreadLock)
				{
					_newOP30Found -= value;
				}
			} 
		}
		
		
		public event EventHandler<OP30EventArgs> OP30Timeout 
		{ 
			add 
			{
				lock (_eventChangeThreadLock)
				{
					_op30Timeout += value;
				}
			} 
			remove 
			{
				lock(_eventChangeThreadLock)
				{
					_op30Timeout -= value;
				}
			} 
		}
		
		
		public event EventHandler<OP30EventArgs> OP30Changed 
		{ 
			add 
			{
				lock (_eventChangeThreadLock)
				{
					_op30Changed += value;
				}
			} 
			remove 
			{
				lock(_eventChangeThreadLock)
				{
					_op30Changed -= value;
				}
			} 
		}
		
		
		public OP30Manager()
		{
			_messageCallback = new EventHandler<NmeaMessageEventArgs>(SimnetMulticastEvents_SinglePacketReceived);
			SimnetMulticastEvents.SinglePacketReceived += _messageCallback;
			// The first tick comes 1000 ms after construction and then every 1000 ms on a
			// thread-pool thread, which is why TimeoutPoll takes _op30sLock.
			timeoutCheck = new System.Threading.Timer(TimeoutPoll, null, TIMEOUTPOLL_PERIOD_INMS, TIMEOUTPOLL_PERIOD_INMS);
		}
		
		
		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}


		public IOP30Device[] GetOP30s()
		{
			lock (_op30sLock)
			{
				List<IOP30Device> list = new List<IOP30Device>(_op30s.Values);
				return list.ToArray();
			}
		}


		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					// Stops further timer callbacks before the timer is disposed.
					timeoutCheck.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
					timeoutCheck.Dispose();
					timeoutCheck = null;
					
					// The event is static, so without this the shared event would keep this
					// manager reachable and keep calling it after disposal.
					SimnetMulticastEvents.SinglePacketReceived -= _messageCallback;
					_messageCallback = null;
					
					lock (_op30sLock)
					{
						foreach (IOP30Device protoDevice in _protoOp30s.Values)
						{
							protoDevice.Dispose();
						}
						
						foreach (IOP30Device device in _op30s.Values)
						{
							device.Dispose();
						}
					}
				}
			}
			_disposed = true;
		}
		

		private byte Nmea2kAddress
		{
			get
			{
				// Read from the native layer on every packet rather than cached, so an address
				// change on the bus is picked up at once.
				return SimNetDllImport.ubGetSimNetAddress();
			}
		}
		
		
		private void FireOP30Event(EventHandler<OP30EventArgs> eventToFire, IOP30Device eventDude)
		{
			EventHandler<OP30EventArgs> firingEvent;
			lock (_eventChangeThreadLock)
			{
				firingEvent = eventToFire;
			}
			
			if (firingEvent != null)
			{
				// Each subscriber gets its own FireAndForget call and its own OP30EventArgs
				// instance.
				Delegate[] clients = firingEvent.GetInvocationList();
				foreach (EventHandler<OP30EventArgs> d in clients)
				{
					ThreadHelper.FireAndForget(d, this, new OP30EventArgs(eventDude));
				}
			}
		}
		
		
		private void CheckIfOP30IsNew(byte sourceAddress)
		{			
			lock (_op30sLock)
			{
				// An address already present in either map is ignored, so repeated packets from
				// one device create only one DotNetOP30.
				if (!(_protoOp30s.ContainsKey(sourceAddress) || _op30s.ContainsKey(sourceAddress)))
				{
					IOP30Device newGuy = new DotNetOP30(sourceAddress);
					newGuy.InfoUpdated += new EventHandler(newGuy_InfoUpdated);
					
					_protoOp30s[sourceAddress] = newGuy;
				}
			}
		}


		private void ParameterCommand(NmeaMessage nmeaMessage)
		{
			//assumes right (PGN 61184) PGN already
			
			ushort manufacturingCode;
			byte productCode;
			
			if (nmeaMessage.data == null)
			{
				return;
			}
			if (nmeaMessage.data.Length < 8)
			{
				return;
			}
			// The first two bytes, read little-endian, must form 0x9F41, the same value
			// RemoteControl checks through Pgn65332.ManufacturingCode.
			if (nmeaMessage.data[0] != 0x41 || nmeaMessage.data[1] != 0x9F)
			{
				return;
			}
			
			// The manufacturer code is 11 bits, the low byte plus the low 3 bits of the next byte,
			// whose reserved bits are left out; for example 0x51, 0x01 gives 0x51 + (0x01 << 8) = 337.
			manufacturingCode = (ushort)(nmeaMessage.data[2] + ((nmeaMessage.data[3] & 0x07) << 8));
			
			switch (manufacturingCode)
			{
				// Only manufacturer code 337 is handled; any other code leaves the switch with no
				// action.
				case 337:
					productCode = nmeaMessage.data[4];
					// Only the low 3 bits count as the product code, so for example 0x09 & 0x07 =
					// 1 is treated as an OP30.
					productCode = (byte)(productCode & 0x07);
	                if( productCode == 1) // an OP30
	                {
	                    CheckIfOP30IsNew(nmeaMessage.SourceAddr);
	                }
					break;
			}
		}


		private void RemoteControl(NmeaMessage nmeaMessage)
		{
			//assumes the right (PGN 65332) PGN already
			
			if (nmeaMessage.data == null)
			{
				return;
			}
			if (nmeaMessage.data.Length < 8)
			{
				return;
			}
			
			
			Pgn65332 pgn65332 = new Pgn65332(nmeaMessage.data);
			if (pgn65332.ManufacturingCode != 0x9F41)
			{
				return;
			}
			
			if (pgn65332.Control == Pgn65332.ControlType.PowerControl)
			{
				if (pgn65332.Product == Pgn65332.ProductCode.OP30)
				{
					CheckIfOP30IsNew(nmeaMessage.SourceAddr);
				}
			}
		}

		
		private void SimnetMulticastEvents_SinglePacketReceived(object sender, NmeaMessageEventArgs nmeaMessageArgs)
		{
			NmeaMessage nmeaMessage = nmeaMessageArgs.Message;
			// Drops messages sent to another node; 255 is the broadcast destination, which is
			// always accepted.
			if( (nmeaMessage.DestAddr != Nmea2kAddress) && (nmeaMessage.DestAddr != SIMNET_BROADCAST_ADDRESS) )
			{
			  return;
			}
			
			// Any PGN other than these two is ignored.
			switch (nmeaMessage.PGN)
			{
			case 61184:
				ParameterCommand(nmeaMessage);
			    break;
			case 65332:
				RemoteControl(nmeaMessage);
			    break;
			}
		}
		

		private void TimeoutPoll(object state)
		{
			lock (_op30sLock)
			{
				// Keys are collected first because removing entries from a Dictionary while
				// enumerating it throws InvalidOperationException.
				List<byte> removalList = new List<byte>();
				
				foreach (byte key in _op30s.Keys)
				{
					if (_op30s[key].TimedOut)
					{
						removalList.Add(key);
					}
				}
				
				foreach (byte key in removalList)
				{
					IOP30Device timedOut = _op30s[key];
					_op30s.Remove(key);
					// OP30Timeout fires before the device is disposed, while _op30sLock is still
					// held.
					FireOP30Event(_op30Timeout, timedOut);
					timedOut.Dispose();
				}
				
				removalList.Clear();
				
				foreach (byte key in _protoOp30s.Keys)
				{
					if (_protoOp30s[key].TimedOut)
					{
						removalList.Add(key);
					}
				}
				
				foreach (byte key in removalList)
				{
					IOP30Device toDust = _protoOp30s[key];
					_protoOp30s.Remove(key);
					// Candidates were never announced, so they are disposed without any event.
					toDust.Dispose();
				}
			}
		}
		
		
		private void newGuy_InfoUpdated(object sender, EventArgs e)
		{
			IOP30Device updatedDevice = sender as IOP30Device;
			if (updatedDevice != null)
			{
				lock (_op30sLock)
				{
					// A device already in the main map raises OP30Changed, and the proto branch
					// below then does nothing because that address is no longer in _protoOp30s.
					if (_op30s.ContainsKey(updatedDevice.Nmea2000Address))
					{
						//already known, so this is a change notice
						FireOP30Event(_op30Changed, updatedDevice);
					}
					
					if (_protoOp30s.ContainsKey(updatedDevice.Nmea2000Address))
					{
						//Move it from the proto list to the main list
						_protoOp30s.Remove(updatedDevice.Nmea2000Address);
						
						if (!_op30s.ContainsKey(updatedDevice.Nmea2000Address))
						{
							
							//It's a new install or one that was replaced. Set to factory settings.
							uint thisMasterId = SimNetDllImport.ulGetSimNetIdentityNumber();
							// Compares the device's MasterId with this node's own SimNet identity
							// number and calls Reclaim only when they match.
							if (updatedDevice.MasterId == thisMasterId)
							{
								//Calibration information is comming from us but it doesn't belong. So clear it.
								updatedDevice.Reclaim();
							}
							
							// The device is added to the main map before NewOP30Found fires, so a
							// handler that calls GetOP30s can see it once the lock is released.
							_op30s.Add(updatedDevice.Nmea2000Address, updatedDevice);
							
							FireOP30Event(_newOP30Found, updatedDevice);
						
						}
					}
				}
			}
		}
	}
}
