/*
 * Pairs a port number with its name held in two fixed 35-character buffers, one in each nested
 * struct.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SelroLix.VSPC
{
	[Description("VELTEREX_PORT")] 
	internal struct VELTEREX_PORT 
	{
		public UInt32 unPortNo;
		public CPORTNAMEA pnA;
		public CPORTNAMEW pnW;
		
		/// <summary>
		/// With no CharSet given, Ansi applies: one byte per char here, two in CPORTNAMEW.
		/// </summary>
		internal struct CPORTNAMEA 
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=35)]  
			public char[] cPortName;
		}
		
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct CPORTNAMEW 
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=35)]  
			public char[] cPortName;
		}
	}
}
