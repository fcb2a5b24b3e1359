/*
 * Parity settings as uint codes, from 0 (none) to 4 (space).
 */
using System.ComponentModel;

namespace SelroLix.VSPC
{
	[Description("VELTEREXParity")] 
	public enum VELTEREXParity: uint
	{ 
		velterexParityNone = 0,
		velterexParityOdd,
		velterexParityEven,
		velterexParityMark,
		velterexParitySpace
	}
}
