namespace Welmelio.Pgn
{
	/// <summary>
	/// A product on the network; IOP30Device extends it, and no caller reads a member of it.
	/// </summary>
	public interface IProductInformation
	{
	}
}
