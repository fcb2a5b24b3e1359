/*
 * Sequential, Unicode-charset layout for a native information block: a leading size field, then
 * the license type and counts as 32-bit values, then inline character buffers of 32, 255, 255 and
 * 64 chars.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SelroLix.VSPC
{
	[Description("Describes current state of virtual pair or loopback plug.")] 
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct VELTEREXInfo
	{
		public UInt32 unVspcInfoSize;
		/// <summary>
		/// ByValArray embeds the characters in the struct itself, so its native size stays fixed
		/// whatever the text.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=32)]  
		public char[] cVersion;
		public VELTEREXLicenseType LicenseType;
		public UInt32 unNumberOfLicenses;		
		public UInt32 unNumberOfPorts;		
		public UInt32 unPortTrialTime;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=255)]  
		public char[] cLicensedUser;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=255)]  
		public char[] cLicensedCompany;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=64)]  
		public char[] cExpirationDate;
	}
}
