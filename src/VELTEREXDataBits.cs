/*
 * Data-bit settings as uint codes: 5 bits is 0, 8 bits is 3.
 */
using System.ComponentModel;

namespace SelroLix.VSPC
{
	[Description("VELTEREXDataBits")] 
	public enum VELTEREXDataBits: uint
	{ 
		
		velterexDataBits5 = 0,
		velterexDataBits6 = 1,
		velterexDataBits7 = 2,
		velterexDataBits8 = 3
	}
}
