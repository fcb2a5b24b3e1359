/*
 * Declares the application side of the velterex library for the tests: the end that opens a
 * virtual port the way a terminal program would. Helpers send and receive ASCII text, and they
 * fail the test with the library's last error code when a call returns false.
 */
namespace SelroLix.VSPC.Tests
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// The application side of the velterex stand-in: a program that opens the virtual COM port.
    /// </summary>
    internal static class App
    {
        [DllImport("velterex.dll", EntryPoint = "AppOpen", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Open(string name, uint pid, string path);
        [DllImport("velterex.dll", EntryPoint = "AppClose", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Close(uint handle);
        [DllImport("velterex.dll", EntryPoint = "AppWrite", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Write(uint handle, byte[] data, uint size);
        [DllImport("velterex.dll", EntryPoint = "AppRead", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Read(uint handle, [Out] byte[] buffer, uint size, ref uint read);
        [DllImport("velterex.dll", EntryPoint = "AppSetting", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Setting(uint handle, VELTEREXPortEvent setting, IntPtr value);
        [DllImport("velterex.dll", EntryPoint = "AppLines", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Lines(uint handle, ref uint lines);
        /// <summary>
        /// Read straight after the failed call, so the failure message names that call's error
        /// code.
        /// </summary>
        [DllImport("velterex.dll", EntryPoint = "VelteRexGetLastError", CallingConvention = CallingConvention.Cdecl)]
        public static extern VELTEREXErrorCode LastError();

        public static void Write(uint handle, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            Assert(Write(handle, data, (uint) data.Length));
        }

        public static string Read(uint handle)
        {
            // Up to 256 bytes are taken in one call. Only the first read of them are decoded, so a
            // shorter reply brings no trailing NULs.
            byte[] buffer = new byte[256];
            uint read = 0;
            Assert(Read(handle, buffer, (uint) buffer.Length, ref read));
            return Encoding.ASCII.GetString(buffer, 0, (int) read);
        }

        private static void Assert(bool done)
        {
            Xunit.Assert.True(done, "application call failed: " + LastError());
        }
    }
}
