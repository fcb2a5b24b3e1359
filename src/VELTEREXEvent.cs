/*
 * Event codes as uint: port create and remove events take 0 to 3, while trial and license limit
 * events start at 100.
 */
using System.ComponentModel;

namespace SelroLix.VSPC
{
	[Description("VELTEREXEvent")] 
	public enum VELTEREXEvent: uint
	{ 
		velterexEventThirdPartyPortCreate = 0,
		velterexEventThirdPartyPortRemove,
		velterexEventPortCreate,
		velterexEventPortRemove,
		velterexEventTrialExpired = 100,
		velterexEventPortLimitExceeded,
		velterexEventLicenseQuotaExceeded
	}
}
