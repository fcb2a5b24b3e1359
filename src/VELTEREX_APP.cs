/*
 * Pairs a process id with an application path held in two fixed MAX_PATH buffers, one in each
 * nested struct.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SelroLix.VSPC
{
	[Description("VELTEREX_APP")] 
	internal struct VELTEREX_APP
	{
		public UInt32 dwPid;
		public CAPPPATHA pA;
		public CAPPPATHW pW;
		
		/// <summary>
		/// With no CharSet given, Ansi applies, so each char here marshals as one byte; CAPPPATHW
		/// uses two.
		/// </summary>
		internal struct CAPPPATHA 
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=Consts.MAX_PATH)]  
			public char[] cAppPath;
		}
		
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct CAPPPATHW 
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=Consts.MAX_PATH)]  
			public char[] cAppPath;
		}
	}
}
