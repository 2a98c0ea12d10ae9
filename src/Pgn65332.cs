namespace Welmelio.Pgn
{
	/// <summary>
	/// PGN 65332, remote control: a keypad's power-on and key frames, read from the 8 data bytes.
	/// </summary>
	public class Pgn65332
	{
		public enum ProductCode : byte
		{
			OP30 = 1
		}

		public enum ControlType : byte
		{
			PowerControl = 1,
			KeyDown = 2,
			KeyUp = 3,
			KeyPress = 4
		}

		public Pgn65332(byte[] data)
		{
			// Low byte first, so 0x41, 0x9F is 0x9F41.
			_manufacturingCode = (ushort)(data[0] + (data[1] << 8));
			_product = (ProductCode)data[2];
			_control = (ControlType)data[3];
			_keyId = data[4];
		}

		private ushort _manufacturingCode;
		private ProductCode _product;
		private ControlType _control;
		private byte _keyId;
		public ushort ManufacturingCode { get { return _manufacturingCode; } }
		public ProductCode Product { get { return _product; } }
		public ControlType Control { get { return _control; } }
		public byte KeyId { get { return _keyId; } }
	}
}
