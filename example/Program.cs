/*
 * Drives one OP30Manager through a keypad's life on the in-process bus. The keypad powers on and
 * its settings are printed. A key press, a setter and a sound request then pass between the keypad
 * and the device, and unplugging the keypad ends in a timeout. Manager and device events arrive on
 * other threads, so each handler only adds to a BlockingCollection, and Main takes the events in
 * order with Next.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;

using Welmelio.OP30;
using Welmelio.SimNet;

/// <summary>
/// An OP30Manager finds, uses and loses one keypad stand-in on the stand-in bus.
/// </summary>
class Program
{
	/// <summary>
	/// Waits up to 15 seconds, long enough for the unplugged keypad to time out, and throws instead
	/// of hanging when an event never comes.
	/// </summary>
	static T Next<T>(BlockingCollection<T> events, string what)
	{
		T item;
		if (!events.TryTake(out item, TimeSpan.FromSeconds(15)))
		{
			throw new TimeoutException("No " + what + " came.");
		}
		return item;
	}

	static void Main()
	{
		BlockingCollection<IOP30Device> found = new BlockingCollection<IOP30Device>();
		BlockingCollection<IOP30Device> changed = new BlockingCollection<IOP30Device>();
		BlockingCollection<IOP30Device> timedOut = new BlockingCollection<IOP30Device>();
		BlockingCollection<string> keys = new BlockingCollection<string>();
		OP30Manager manager = new OP30Manager();
		manager.NewOP30Found += delegate(object sender, OP30EventArgs e) { found.Add(e.OP30); };
		manager.OP30Changed += delegate(object sender, OP30EventArgs e) { changed.Add(e.OP30); };
		manager.OP30Timeout += delegate(object sender, OP30EventArgs e) { timedOut.Add(e.OP30); };

		OP30Keypad keypad = new OP30Keypad(42);
		// Groups are read low byte first. Group 1 gives unique ID 0x654321, group 5 gives a low
		// tone of 0x0320 = 800 with calibration 1, and 0xFE in group 4 reads as calibration -2.
		keypad.Groups[1] = new byte[] { 0x21, 0x43, 0x65 };
		keypad.Groups[2] = new byte[] { 0x01, 0x02, 0x03 };
		keypad.Groups[3] = new byte[] { 10, 20, 30 };
		keypad.Groups[4] = new byte[] { 1, 2, 0xFE };
		keypad.Groups[5] = new byte[] { 0x20, 0x03, 1 };
		keypad.Groups[6] = new byte[] { 0xE8, 0x03, 2 };
		keypad.Groups[7] = new byte[] { 0xD0, 0x07, 3 };
		keypad.Groups[8] = new byte[] { 5, 80, 1 };
		Console.WriteLine("Keypad stand-in at address 42 powers on.");
		keypad.PowerOn();

		IOP30Device device = Next(found, "NewOP30Found");
		Console.WriteLine("NewOP30Found: address {0}", device.Nmea2000Address);
		foreach (PropertyInfo property in typeof(IOP30Device).GetProperties())
		{
			Console.WriteLine("  {0} = {1}", property.Name, property.GetValue(device));
		}

		device.KeyDown += delegate(object sender, OP30KeyPressEventArgs e) { keys.Add("KeyDown, key " + e.KeyId); };
		device.KeyUp += delegate(object sender, OP30KeyPressEventArgs e) { keys.Add("KeyUp, key " + e.KeyId); };
		device.KeyPress += delegate(object sender, OP30KeyPressEventArgs e) { keys.Add("KeyPress, key " + e.KeyId); };
		Console.WriteLine("Key 7 pressed:");
		keypad.Press(7);
		for (int i = 0; i < 3; i++)
		{
			Console.WriteLine("  " + Next(keys, "key event"));
		}

		// The keypad copies group 3 while the send is still running, so the later print reads 0xF4
		// from its row, which is -12 as an sbyte.
		device.SoundVolume = -12;
		Console.WriteLine("SoundVolume set to {0}; IsDirty right after: {1}", device.SoundVolume, device.IsDirty);
		Next(changed, "OP30Changed");
		Console.WriteLine("OP30Changed: IsDirty {0}; the keypad holds SoundVolume {1}", device.IsDirty, (sbyte)keypad.Groups[3][0]);

		// The keypad stores group 9 during the send and never reports it back, so the row can be
		// read at once without waiting for an event.
		device.PlaySound(3, 9);
		Console.WriteLine("PlaySound(3, 9): the keypad received sound index {0}, type {1}", keypad.Groups[9][0], keypad.Groups[9][1]);

		Console.WriteLine("Keypad unplugged; waiting for its timeout.");
		keypad.Dispose();
		IOP30Device lost = Next(timedOut, "OP30Timeout");
		Console.WriteLine("OP30Timeout: address {0}, TimedOut {1}, devices left {2}", lost.Nmea2000Address, lost.TimedOut, manager.GetOP30s().Length);

		manager.Dispose();
		Console.WriteLine("Manager disposed.");
	}
}
