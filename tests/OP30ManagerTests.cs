/*
 * Checks OP30Manager against OP30Keypad instances and raw frames put on the receive queue. The
 * tests cover finding keypads, reclaiming, setters, key events, sounds, timeout and disposal.
 * Events are collected in BlockingCollections and each wait is bounded by Wait, so a missing event
 * fails the test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

using Welmelio.OP30;
using Welmelio.SimNet;
using Xunit;

namespace Welmelio.OP30.Tests
{
	/// <summary>
	/// One class, since the stand-in bus is static; every test has keypad addresses of its own.
	/// </summary>
	public class OP30ManagerTests
	{
		private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

		private static OP30Keypad Keypad(byte address)
		{
			OP30Keypad keypad = new OP30Keypad(address);
			for (byte group = 1; group <= 8; group++)
			{
				// The bytes tell group and address apart. At address 10, group 1 is {1, 10, 16},
				// which read low byte first is 0x0A01 | 16 << 16.
				keypad.Groups[group] = new byte[] { group, address, (byte)(group * 16) };
			}
			return keypad;
		}

		private static T Next<T>(BlockingCollection<T> events)
		{
			T item;
			Assert.True(events.TryTake(out item, Wait), "no event came");
			return item;
		}

		private static BlockingCollection<IOP30Device> Events(Action<EventHandler<OP30EventArgs>> subscribe)
		{
			BlockingCollection<IOP30Device> events = new BlockingCollection<IOP30Device>();
			subscribe(delegate(object sender, OP30EventArgs e) { events.Add(e.OP30); });
			return events;
		}

		/// <summary>
		/// Subscribes before powering on, so NewOP30Found cannot fire before a handler is there.
		/// </summary>
		private static IOP30Device PowerOn(OP30Manager manager, OP30Keypad keypad)
		{
			BlockingCollection<IOP30Device> found = Events(h => manager.NewOP30Found += h);
			keypad.PowerOn();
			return Next(found);
		}

		private static void Receive(uint pgn, byte source, byte dest, params byte[] data)
		{
			SimnetMulticastEvents.Receive(new NmeaMessage { PGN = pgn, SourceAddr = source, DestAddr = dest, data = data });
		}

		[Fact]
		public void FindsKeypadsFromPowerOnAndParameterFrames()
		{
			using (OP30Manager manager = new OP30Manager())
			using (OP30Keypad keypad = Keypad(10), other = Keypad(11), maker = Keypad(12), product = Keypad(13), elsewhere = Keypad(14), shortFrame = Keypad(15), last = Keypad(16), reserved = Keypad(17))
			{
				// This handler is subscribed first and throws, so the Next below only passes if
				// the other handler is still called.
				manager.NewOP30Found += delegate { throw new InvalidOperationException("a handler that throws"); };
				BlockingCollection<IOP30Device> found = Events(h => manager.NewOP30Found += h);
				keypad.PowerOn();
				IOP30Device device = Next(found);
				Assert.Equal(10, device.Nmea2000Address);
				Assert.Equal(0x0A01u | (16u << 16), device.Nmea2000UniqueId);
				Assert.Equal(0x0A02u | (32u << 16), device.MasterId);
				Assert.Equal((sbyte)48, device.AlarmVolume);
				Assert.Equal((byte)10, device.KeypadSoundIndex);
				// Group 5 is {5, 10, 80}; the first two bytes give 0x0A05, and the third is the
				// calibration.
				Assert.Equal((ushort)0x0A05, device.LowToneFrequency);
				Assert.Equal((sbyte)96, device.MediumToneVolumeCalibration);
				Assert.Equal((ushort)0x0A07, device.HighToneFrequency);
				Assert.Equal((byte)8, device.GroupId);
				Assert.Same(device, manager.GetOP30s().Single());
				// The reserved bits 3-4 of byte 3 are set, as keypads send them.
				Receive(61184, 10, 1, 0x41, 0x9F, 0x51, 0x19, (8 << 3) | 1, 99, 0, 0);
				// 0x19 still has 1 in its low three bits, and (8 << 3) | 1 names group 8 with 99
				// as its first byte. The frame comes in on the receive thread, hence the spin.
				Assert.True(SpinWait.SpinUntil(() => device.GroupId == 99, Wait));

				// 0x09 is group 1, so keypad 11 is found from a parameter frame alone, without a
				// power-on.
				Receive(61184, 11, 255, 0x41, 0x9F, 0x51, 0x01, 0x09, 0, 0, 0);
				Assert.Equal(11, Next(found).Nmea2000Address);
				Receive(61184, 17, 255, 0x41, 0x9F, 0x51, 0x19, 0x09, 0, 0, 0);
				Assert.Equal(17, Next(found).Nmea2000Address);

				// Each of these power-on frames is wrong in one way: manufacturer 0x9F42, product
				// 2, destination 77 instead of broadcast, and only seven data bytes. Frames are
				// raised in order, so 16 coming next shows that none of 12 to 15 was found.
				Receive(65332, 12, 255, 0x42, 0x9F, 1, 1, 0, 0xFF, 0xFF, 0xFF);
				Receive(65332, 13, 255, 0x41, 0x9F, 2, 1, 0, 0xFF, 0xFF, 0xFF);
				Receive(65332, 14, 77, 0x41, 0x9F, 1, 1, 0, 0xFF, 0xFF, 0xFF);
				Receive(65332, 15, 255, 0x41, 0x9F, 1, 1, 0, 0xFF, 0xFF);
				last.PowerOn();
				Assert.Equal(16, Next(found).Nmea2000Address);
				Assert.Equal(new byte[] { 10, 11, 16, 17 }, manager.GetOP30s().Select(d => d.Nmea2000Address).OrderBy(a => a));
			}
		}

		[Fact]
		public void ReclaimsOnlyAKeypadThatHoldsThisUnitsIdentity()
		{
			// Collects the destination of each ISO request this unit sends.
			BlockingCollection<byte> requests = new BlockingCollection<byte>();
			EventHandler<NmeaMessageEventArgs> sent = delegate(object sender, NmeaMessageEventArgs e)
			{
				if (e.Message.PGN == 59904)
				{
					requests.Add(e.Message.DestAddr);
				}
			};
			SimNetDllImport.MessageSent += sent;
			using (OP30Manager manager = new OP30Manager())
			using (OP30Keypad ours = Keypad(20), theirs = Keypad(21))
			{
				BlockingCollection<IOP30Device> found = Events(h => manager.NewOP30Found += h);
				uint identity = SimNetDllImport.ulGetSimNetIdentityNumber();
				// Group 2 is MasterId, so keypad 20 now holds this unit's identity, low byte
				// first, and is the keypad expected to be asked to reclaim.
				ours.Groups[2] = new byte[] { (byte)identity, (byte)(identity >> 8), (byte)(identity >> 16) };
				ours.PowerOn();
				IOP30Device device = Next(found);
				Assert.Equal(new byte[] { 20 }, requests.ToArray());
				Assert.True(SpinWait.SpinUntil(() => device.Claimed, Wait));

				theirs.PowerOn();
				Next(found);
				// Keypad 21 holds MasterId {2, 21, 32}, not this unit's identity, so no second
				// request is expected.
				Assert.Equal(new byte[] { 20 }, requests.ToArray());
			}
			// The bus is static, so without this the listener would outlive the test.
			SimNetDllImport.MessageSent -= sent;
		}

		[Fact]
		public void SetterReachesTheKeypadAndIsDirtyUntilConfirmed()
		{
			using (OP30Manager manager = new OP30Manager())
			using (OP30Keypad keypad = Keypad(30))
			{
				IOP30Device device = PowerOn(manager, keypad);
				BlockingCollection<IOP30Device> changed = Events(h => manager.OP30Changed += h);

				device.LowToneFrequency = 0x1234;
				Assert.Same(device, Next(changed));
				// The setter sends the whole group, so the keypad's third byte keeps the 5 * 16 =
				// 80 set by Keypad.
				Assert.Equal(new byte[] { 0x34, 0x12, 5 * 16 }, keypad.Groups[5]);
				Assert.False(device.IsDirty);

				// With the keypad gone, no report confirms MasterId, so group 2 stays pending and
				// UpdateInfo is expected to refuse.
				keypad.Dispose();
				device.MasterId = 0x00ABCDEF;
				Assert.True(device.IsDirty);
				Assert.Throws<OP30IsDirtyException>(() => device.UpdateInfo());
			}
		}

		[Fact]
		public void PressGivesKeyDownKeyUpAndKeyPressInOrder()
		{
			using (OP30Manager manager = new OP30Manager())
			using (OP30Keypad keypad = Keypad(40))
			{
				IOP30Device device = PowerOn(manager, keypad);
				BlockingCollection<string> keys = new BlockingCollection<string>();
				device.KeyDown += delegate(object sender, OP30KeyPressEventArgs e) { keys.Add("down " + e.KeyId); };
				device.KeyUp += delegate(object sender, OP30KeyPressEventArgs e) { keys.Add("up " + e.KeyId); };
				device.KeyPress += delegate(object sender, OP30KeyPressEventArgs e) { keys.Add("press " + e.KeyId); };
				keypad.Press(7);
				// The three frames are raised one at a time in order, which is why the events
				// arrive as down, up, press.
				Assert.Equal(new[] { "down 7", "up 7", "press 7" }, new[] { Next(keys), Next(keys), Next(keys) });
			}
		}

		[Fact]
		public void PlaySoundReachesTheKeypad()
		{
			using (OP30Manager manager = new OP30Manager())
			using (OP30Keypad keypad = Keypad(50))
			{
				PowerOn(manager, keypad).PlaySound(3, 9);
				// No wait is needed: the keypad copies group 9 on the sending thread before
				// PlaySound returns.
				Assert.Equal(new byte[] { 3, 9, 0 }, keypad.Groups[9]);
			}
		}

		[Fact]
		public void UnpluggedKeypadTimesOut()
		{
			using (OP30Manager manager = new OP30Manager())
			using (OP30Keypad keypad = Keypad(60))
			{
				IOP30Device device = PowerOn(manager, keypad);
				BlockingCollection<IOP30Device> timedOut = Events(h => manager.OP30Timeout += h);
				// Disposing stops the keypad's once-a-second heartbeat, so the manager is expected
				// to time it out within Wait and drop it.
				keypad.Dispose();
				Assert.Same(device, Next(timedOut));
				Assert.Empty(manager.GetOP30s());
			}
		}

		[Fact]
		public void DisposedManagerFindsNothing()
		{
			OP30Manager disposed = new OP30Manager();
			using (OP30Manager manager = new OP30Manager())
			using (OP30Keypad keypad = Keypad(70))
			{
				BlockingCollection<IOP30Device> found = Events(h => manager.NewOP30Found += h);
				disposed.Dispose();
				keypad.PowerOn();
				// The disposed manager subscribed first, so it would have confirmed the keypad first.
				Assert.Equal(70, Next(found).Nmea2000Address);
				Assert.Empty(disposed.GetOP30s());
			}
		}
	}
}
