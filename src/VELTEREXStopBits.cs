/*
 * Stop-bit settings as uint codes: one 0, one-and-half 1, two 2.
 */
using System.ComponentModel;

namespace SelroLix.VSPC
{
	[Description("VELTEREXStopBits")] 
	public enum VELTEREXStopBits: uint
	{ 
		velterexStopBitsOne = 0,
		velterexStopBitsOne5,
		velterexStopBitsTwo
	}
}
