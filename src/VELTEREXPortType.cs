/*
 * Port kinds as uint codes: single 0, overlapped 1, twin 2.
 */
using System.ComponentModel;

namespace SelroLix.VSPC
{
	[Description("VELTEREXPortType")] 
	public enum VELTEREXPortType: uint
	{ 
		velterexPortTypeSingle = 0,
		velterexPortTypeOverlapped,
		velterexPortTypeTwin
	}
}
