/*
 * License kinds as uint codes, from 0 (demo) to 3 (user).
 */
using System.ComponentModel;

namespace SelroLix.VSPC
{
	[Description("VELTEREXLicenseType")] 
	public enum VELTEREXLicenseType: uint
	{ 
		velterexLicenseDemo = 0,
		velterexLicenseDeveloper,
		velterexLicenseOem,
		velterexLicenseUser
	}
}
