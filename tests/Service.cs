namespace SelroLix.VSPC.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Starts and stops the driver service stand-in (stubs/velterex-service, copied to the test
    /// output folder), and resets what the library keeps per process.
    /// </summary>
    internal static class Service
    {
        private static Process process;

        static Service()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Stop();
        }

        public static void Start()
        {
            if (process != null)
                return;
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(typeof(Service).Assembly.Location), "velterex-service"));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            process = Process.Start(info);
            // The stand-in says so once it holds the service pipe, and exits when another holds it.
            if (process.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("velterex-service did not start: is another one running?");
        }

        public static void Stop()
        {
            if (process == null)
                return;
            process.Kill();
            process.WaitForExit();
            process = null;
        }

        /// <summary>
        /// What a new process starts with: no control counted, no port queued and no session, with
        /// the finalizers of earlier tests' components run first.
        /// </summary>
        public static void NewProcess()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            VELTEREXPortList.iCtrlsCount = 0;
            VELTEREXPortList.listPorts.Clear();
            VELTEREXPortList.bApiInitialised = false;
        }
    }
}
