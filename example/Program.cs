/*
 * Walks one exchange through a virtual COM port from both ends. A VELTEREXControl opens the
 * licence session and reports on ports, a VELTEREXPort named COM5 plays the device, and the
 * Terminal imports play the application that opens it. The licence key is set first, so naming the
 * port afterwards creates and attaches COM5 before the terminal opens it. The terminal sends AT,
 * the port reads it and answers OK, and the terminal reads that back. The program then lists the
 * physical and virtual ports and removes COM5.
 */
namespace SelroLix.VSPC.Example
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// A terminal program on the other end of the virtual port, played through the application side
    /// of the velterex stand-in (stubs/velterex.c).
    /// </summary>
    internal static class Terminal
    {
        /// <summary>
        /// Passed as the setting argument of Setting, which takes it as a plain uint rather than as
        /// the event enum.
        /// </summary>
        public const uint BaudRate = 7;   // VELTEREXPortEvent.velterexPortEventBaudRate

        /// <summary>
        /// Returns a handle for the other calls, and the tests treat 0 as a refused open. Strings
        /// go across as UTF-16 to match CharSet.Unicode.
        /// </summary>
        [DllImport("velterex.dll", EntryPoint = "AppOpen", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Open(string name, uint pid, string path);
        [DllImport("velterex.dll", EntryPoint = "AppClose", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Close(uint handle);
        [DllImport("velterex.dll", EntryPoint = "AppWrite", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Write(uint handle, byte[] data, uint size);
        /// <summary>
        /// read receives how many bytes were copied into buffer, which may be fewer than size.
        /// </summary>
        [DllImport("velterex.dll", EntryPoint = "AppRead", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Read(uint handle, [Out] byte[] buffer, uint size, ref uint read);
        [DllImport("velterex.dll", EntryPoint = "AppSetting", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Setting(uint handle, uint setting, IntPtr value);
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            VELTEREXControl control = new VELTEREXControl();
            control.OnPortCreate += name => Console.WriteLine("control: {0} created", name);
            control.OnPortRemove += name => Console.WriteLine("control: {0} removed", name);
            control.OnThirdPartyPortCreate += name => Console.WriteLine("control: an application opened {0}", name);
            control.OnThirdPartyPortRemove += name => Console.WriteLine("control: an application closed {0}", name);
            control.OnPortLimitExceeded += name => Console.WriteLine("control: no room for {0}", name);
            control.OnLicenseQuotaExceeded += count => Console.WriteLine("control: {0} ports are open already", count);
            control.OnTrialExpired += name => Console.WriteLine("control: the trial on {0} is over", name);
            try
            {
                // Without a key argument the empty key is used, which the tests show gives the
                // demo licence: four ports, two open at once and a three second trial. A refused
                // key throws, and the error code is then read back from GetLastError.
                control.LicenseKey = args.Length > 0 ? args[0] : "";
            }
            catch (Exception e)
            {
                Console.WriteLine("licence refused: {0}: {1}", control.GetLastError(), e.Message);
                return 1;
            }
            Console.WriteLine("version {0}, {1}: {2} ports, {3} open at once, {4} s trial; user '{5}', company '{6}', expires '{7}'",
                control.Version, control.LicenseType, control.NumberOfPorts, control.NumberOfLicenses,
                control.PortTrialTime, control.LicensedUser, control.LicensedCompany, control.ExpirationDate);

            VELTEREXPort port = new VELTEREXPort();
            port.OnOpen += (pid, path) => Console.WriteLine("port: opened by {0} ({1})", pid, path);
            // InQueueBytes is read inside the handler, when the arrived bytes are already queued.
            port.OnRxChar += () => Console.WriteLine("port: {0} bytes arrived", port.InQueueBytes);
            port.OnBaudRate += baud => Console.WriteLine("port: the application set {0} baud", baud);
            port.PortName = "COM5";

            // The terminal identifies itself by this process's id and the assembly path, which are
            // what the port's OnOpen handler prints.
            uint terminal = Terminal.Open("COM5", (uint) Process.GetCurrentProcess().Id, typeof(Program).Assembly.Location);
            // 9600 travels as the IntPtr value itself, not as a pointer to it, and the port sees
            // it through OnBaudRate.
            Terminal.Setting(terminal, Terminal.BaudRate, (IntPtr) 9600);
            byte[] line = Encoding.ASCII.GetBytes("AT\r\n");
            Terminal.Write(terminal, line, (uint) line.Length);

            // Sized from what is queued, so the single read takes the whole line. "AT\r\n" gives 4
            // bytes, and Trim drops the CR LF before printing.
            byte[] received = new byte[port.InQueueBytes];
            port.ReadArray(ref received, (uint) received.Length);
            Console.WriteLine("port: read {0}", Encoding.ASCII.GetString(received).Trim());
            byte[] answer = Encoding.ASCII.GetBytes("OK\r\n");
            port.WriteArray(answer, (uint) answer.Length);

            byte[] buffer = new byte[64];
            uint read = 0;
            // read reports how many of the 64 bytes were filled, and only those are decoded;
            // "OK\r\n" gives 4.
            Terminal.Read(terminal, buffer, (uint) buffer.Length, ref read);
            Console.WriteLine("terminal: read {0}", Encoding.ASCII.GetString(buffer, 0, (int) read).Trim());
            Terminal.Close(terminal);

            // EnumPhysical is called again on every pass, and the index runs from 0 to one less
            // than the count.
            for (uint i = 0; i < control.EnumPhysical(); i++)
                Console.WriteLine("physical port {0}", control.GetPhysical(i));
            bool marked = false;
            // GetVirtual sets marked through the ref on each call, so the flag printed belongs to
            // the port just read.
            for (uint i = 0; i < control.EnumVirtual(); i++)
                Console.WriteLine("virtual port {0}{1}", control.GetVirtual(i, ref marked), marked ? " (marked for deletion)" : "");
            // The terminal is closed by now, so COM5 is removed at once rather than marked for
            // deletion.
            control.RemovePort("COM5");
            return 0;
        }
    }
}
