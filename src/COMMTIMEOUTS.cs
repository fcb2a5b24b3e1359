/*
 * Mirrors the Win32 COMMTIMEOUTS structure as five 32-bit unsigned fields in sequential order, so
 * native serial timeout code can read it.
 */
using System;
using System.Runtime.InteropServices;

namespace SelroLix.VSPC
{
	[StructLayout(LayoutKind.Sequential)]	
	internal struct COMMTIMEOUTS
	{
		public UInt32 ReadIntervalTimeout;
		public UInt32 ReadTotalTimeoutMultiplier;
		public UInt32 ReadTotalTimeoutConstant;
		public UInt32 WriteTotalTimeoutMultiplier;
		public UInt32 WriteTotalTimeoutConstant;
	}
}
