/*
 * Status codes as uint values, grouped in ranges: 0 is success, general failures count up from 1,
 * and port-related codes restart at 100 and 200.
 */
using System.ComponentModel;

namespace SelroLix.VSPC
{
	[Description("VELTEREXErrorCode")] 
	public enum VELTEREXErrorCode: uint
	{ 
		[Description("")]
		velterexErrorSuccess = 0,
		[Description("")]
		velterexErrorFailed,
		[Description("")]
		velterexErrorInvalidParameter,
		[Description("")]
		velterexErrorAlreadyInitialized,
		[Description("")]
		velterexErrorInsufficientBuffer,
		[Description("")]
		velterexErrorInvalidLicense,
		[Description("")]
		velterexErrorIncompatibleVersions,
		/// <summary>
		/// The explicit 100 restarts numbering, so NoSuchPort becomes 101 and NoMoreItems 102.
		/// </summary>
		[Description("")]
		velterexErrorPortAlreadyExists = 100,
		[Description("")]
		velterexErrorNoSuchPort,
		[Description("")]
		velterexErrorNoMoreItems,
		/// <summary>
		/// Another restart: PortInUse becomes 201 and MarkedForDeletion 202.
		/// </summary>
		[Description("")]
		velterexErrorPortAttached = 200,
		[Description("")]
		velterexErrorPortInUse,
		[Description("")]
		velterexErrorMarkedForDeletion,
		/// <summary>
		/// Non-public status (for internal use only)
		/// </summary>
		[Description("Non-public status (for internal use only)")]
		velterexErrorInvalidFunction = 10000,
		/// <summary>
		/// Non-public status (for internal use only)
		/// </summary>
		[Description("Non-public status (for internal use only)")]
		velterexErrorOperationUnsupported
	}
}
