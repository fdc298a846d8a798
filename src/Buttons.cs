using System.Windows.Forms;
namespace balls
	{
	/// <summary>
	/// LAST stays final, so its value (6) equals the number of real buttons and can size per-button
	/// arrays.
	/// </summary>
	public enum Buttons
		{
		up,
		down,
		mouse1,
		mouse2,
		mouseup,
		jump,
		LAST		
		}
	}
