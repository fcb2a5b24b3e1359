/*
 * Exercises VELTEREXPort, with the App imports playing the program that opens the port. It covers
 * when a named port is created and attached, data in both directions, modem and error states,
 * flags, the QueryOpen handshake, open and close events, the application's settings, licence quota
 * and trial expiry, and dispatch through an ISynchronizeInvoke owner. Each test begins from
 * ControlTest's fresh process state. Most set the empty key for the demo licence, and some depend
 * on its limits of two open applications and a three second trial.
 */
namespace SelroLix.VSPC.Tests
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using Xunit;

    public class PortTests : ControlTest
    {
        /// <summary>
        /// Naming a port creates and attaches it when a session is open, and otherwise only queues
        /// it.
        /// </summary>
        private static VELTEREXPort Port(string name)
        {
            VELTEREXPort port = new VELTEREXPort();
            port.PortName = name;
            return port;
        }

        /// <summary>
        /// Tells whether the port holds a driver handle by reading InQueueBytes. Only the
        /// InvalidParameter failure counts as detached; any other exception propagates and fails
        /// the test.
        /// </summary>
        private static bool Attached(VELTEREXPort port)
        {
            // InQueueBytes asks the driver even for handle 0, which it refuses.
            try
            {
                uint queued = port.InQueueBytes;
                return true;
            }
            catch (VELTEREXException e) when (e.ErrorCode == VELTEREXErrorCode.velterexErrorInvalidParameter)
            {
                return false;
            }
        }

        [Fact]
        public void PortNameCreatesAndAttaches()
        {
            VELTEREXPort queued = Port("COM5");
            // Named before any session, the port is only queued. Setting the key opens the session
            // and attaches it, after which its name can no longer change.
            Assert.False(Attached(queued));
            control.LicenseKey = "";
            Assert.True(Attached(queued));
            Throws(VELTEREXErrorCode.velterexErrorPortAttached, () => queued.PortName = "COM6");

            VELTEREXPort now = Port("COM6");
            Assert.True(Attached(now));
            // Two virtual ports exist: the queued COM5, and COM6, created at once because the
            // session is open.
            Assert.Equal(2, control.EnumVirtual());
            now.Detach();
            Assert.False(Attached(now));
            now.Attach();
            Assert.True(Attached(now));
            // Another instance naming COM6 is refused with PortAttached while the first holds it.
            Throws(VELTEREXErrorCode.velterexErrorPortAttached, () => Port("COM6"));
        }

        [Fact]
        public void CarriesTheApplicationsData()
        {
            control.LicenseKey = "";
            VELTEREXPort port = Port("COM5");
            int rx = 0;
            port.OnRxChar += () => rx++;
            uint app = App.Open("COM5", 100, "/usr/bin/term");

            // The 11 bytes of one write raise OnRxChar once and are queued whole before App.Write
            // returns.
            App.Write(app, "hello world");
            Assert.Equal(1, rx);
            Assert.Equal(11u, port.InQueueBytes);
            byte[] buffer = new byte[5];
            // ReadArray takes the first 5 bytes. The unmanaged Read then gets the remaining 6, "
            // world", leaving the queue empty.
            Assert.Equal(5u, port.ReadArray(ref buffer, 5));
            Assert.Equal("hello", Encoding.ASCII.GetString(buffer));
            IntPtr memory = Marshal.AllocHGlobal(64);
            uint read = port.Read(memory, 64);
            Assert.Equal(" world", Marshal.PtrToStringAnsi(memory, (int) read));
            Assert.Equal(0u, port.InQueueBytes);

            // The two writes, one from a managed array and one from unmanaged memory, reach the
            // application as a single 3-byte read, "ok!".
            port.WriteArray(Encoding.ASCII.GetBytes("ok"), 2);
            Marshal.Copy(Encoding.ASCII.GetBytes("!"), 0, memory, 1);
            port.Write(memory, 1);
            Marshal.FreeHGlobal(memory);
            Assert.Equal("ok!", App.Read(app));

            // Once the session is closed and no service is found, a read or write fails quietly.
            control.ApiClose();
            Service.Stop();
            new VELTEREXPort();
            Assert.Equal(0u, port.ReadArray(ref buffer, 5));
            port.WriteArray(buffer, 5);
        }

        [Fact]
        public void StatesSetBeforeAttachAreAppliedOnAttach()
        {
            VELTEREXPort port = new VELTEREXPort();
            // All eight line and error states, plus bit rate emulation, are set on a port that has
            // no handle yet. They are held and sent when the port attaches.
            port.Cts = port.Dcd = port.Dsr = port.Ring = true;
            port.Break = port.Parity = port.Overrun = port.Framing = true;
            port.BitrateEmulation = true;
            port.PortName = "COM5";
            control.LicenseKey = "";
            uint app = App.Open("COM5", 100, "/usr/bin/term");
            uint lines = 0;
            Assert.True(App.Lines(app, ref lines));
            // 0xFF shows that all eight states reached the application once the session attached
            // the port.
            Assert.Equal(0xFFu, lines);
            Assert.True(port.Cts && port.Dcd && port.Dsr && port.Ring && port.BitrateEmulation);
            Assert.True(port.Break && port.Parity && port.Overrun && port.Framing);

            port.Dsr = false;
            port.Framing = false;
            Assert.True(App.Lines(app, ref lines));
            // Clearing Dsr and Framing on the attached port takes effect at once: 0xFF less the
            // two cleared bits, 0x82, leaves 0x7D.
            Assert.Equal(0x7Du, lines);
            Assert.False(port.Dsr);
        }

        [Fact]
        public void FlagsAndTypeGoByName()
        {
            // Set while the port is only queued: the driver doesn't know it, the value is kept.
            VELTEREXPort port = Port("COM5");
            // Permanent and QueryOpen are stored on the queued port and read back even before it
            // attaches.
            port.Permanent = true;
            port.QueryOpen = true;
            Assert.True(port.Permanent);
            control.LicenseKey = "";
            Assert.True(port.QueryOpen);
            Assert.Equal(VELTEREXPortType.velterexPortTypeSingle, port.PortType);

            control.CreatePortOverlapped("COM6", "COM1");
            control.CreateTwinPort("COM7", "COM2");
            // A new VELTEREXPort named after a port the control created reports that port's type,
            // overlapped or twin.
            Assert.Equal(VELTEREXPortType.velterexPortTypeOverlapped, Port("COM6").PortType);
            Assert.Equal(VELTEREXPortType.velterexPortTypeTwin, Port("COM7").PortType);

            // A permanent port outlives the session.
            control.ApiClose();
            control.LicenseKey = "";
            bool marked = false;
            // After the session is closed and reopened, only COM5, the permanent port, is still
            // listed; COM6 and COM7 went with the session.
            Assert.Equal(1, control.EnumVirtual());
            Assert.Equal("COM5", control.GetVirtual(0, ref marked));
            control.RemovePort("COM5");
        }

        [Fact]
        public void QueryOpenAsksTheHandler()
        {
            control.LicenseKey = "";
            VELTEREXPort port = Port("COM5");
            // With QueryOpen set, each application open asks OnQueryOpen. Unless the handler calls
            // AllowPortOpen, App.Open returns 0.
            port.QueryOpen = true;
            bool allow = false;
            List<string> asked = new List<string>();
            port.OnQueryOpen += (pid, path) =>
            {
                asked.Add(pid + " " + path);
                if (allow)
                    port.AllowPortOpen();
            };

            // The first open is refused because allow is still false, yet the handler is asked
            // both times with each opener's pid and path.
            Assert.Equal(0u, App.Open("COM5", 100, "/usr/bin/term"));
            allow = true;
            Assert.NotEqual(0u, App.Open("COM5", 200, "/usr/bin/minicom"));
            // Joined, as xunit's collection comparison passes over trailing NULs.
            Assert.Equal("100 /usr/bin/term|200 /usr/bin/minicom", string.Join("|", asked));
        }

        [Fact]
        public void RaisesOpenAndCloseEvents()
        {
            List<string> events = new List<string>();
            control.OnThirdPartyPortCreate += name => events.Add("create " + name);
            control.OnThirdPartyPortRemove += name => events.Add("remove " + name);
            control.OnPortRemove += name => events.Add("gone " + name);
            control.LicenseKey = "";
            control.CreatePort("COM5");
            // The application opens COM5 before any VELTEREXPort exists, so only the control's
            // OnThirdPartyPortCreate records it.
            uint app = App.Open("COM5", 100, "/usr/bin/term");

            VELTEREXPort port = new VELTEREXPort();
            port.OnOpenBeforeAttach += (pid, path) => events.Add("before attach " + pid + " " + path);
            port.OnOpen += (pid, path) => events.Add("open " + pid + " " + path);
            port.OnClose += () => events.Add("close");
            // Attaching to a port that is already open raises OnOpenBeforeAttach with the opener's
            // pid and path, not OnOpen.
            port.PortName = "COM5";
            App.Close(app);
            app = App.Open("COM5", 200, "/usr/bin/minicom");

            // Removed while open, the port goes when the application closes it.
            control.RemovePort("COM5");
            // RemovePort on the open port only marks it. The port stays listed with marked set,
            // and a second RemovePort fails with MarkedForDeletion.
            bool marked = false;
            Assert.Equal("COM5", control.GetVirtual(0, ref marked));
            Assert.True(marked);
            Throws(VELTEREXErrorCode.velterexErrorMarkedForDeletion, () => control.RemovePort("COM5"));
            App.Close(app);
            Assert.Equal(0, control.EnumVirtual());
            // The first close gives close and remove, and the reopen gives open before create. The
            // final close gives close and remove, then the control's gone for the deleted port.
            Assert.Equal(new[] {
                "create COM5", "before attach 100 /usr/bin/term", "close", "remove COM5",
                "open 200 /usr/bin/minicom", "create COM5", "close", "remove COM5", "gone COM5" }, events);
        }

        [Fact]
        public void RaisesTheApplicationsSettings()
        {
            control.LicenseKey = "";
            VELTEREXPort port = Port("COM5");
            List<string> got = new List<string>();
            port.OnDtr += v => got.Add("Dtr " + v);
            port.OnRts += v => got.Add("Rts " + v);
            port.OnBaudRate += v => got.Add("BaudRate " + v);
            port.OnDataBits += v => got.Add("DataBits " + v);
            port.OnParity += v => got.Add("Parity " + v);
            port.OnStopBits += v => got.Add("StopBits " + v);
            port.OnBreak += v => got.Add("Break " + v);
            port.OnPurge += v => got.Add("Purge " + v);
            port.OnXonLim += v => got.Add("XonLim " + v);
            port.OnXoffLim += v => got.Add("XoffLim " + v);
            port.OnXonChar += v => got.Add("XonChar " + v);
            port.OnXoffChar += v => got.Add("XoffChar " + v);
            port.OnErrorChar += v => got.Add("ErrorChar " + v);
            port.OnEofChar += v => got.Add("EofChar " + v);
            port.OnEvtChar += v => got.Add("EvtChar " + v);
            port.OnBreakChar += v => got.Add("BreakChar " + v);
            port.OnTimeouts += (a, b, c, d, e) => got.Add("Timeouts " + a + " " + b + " " + c + " " + d + " " + e);
            port.OnOutxCtsFlow += v => got.Add("OutxCtsFlow " + v);
            port.OnOutxDsrFlow += v => got.Add("OutxDsrFlow " + v);
            port.OnDtrControl += v => got.Add("DtrControl " + v);
            port.OnDsrSensitivity += v => got.Add("DsrSensitivity " + v);
            port.OnTXContinueOnXoff += v => got.Add("TXContinueOnXoff " + v);
            port.OnOutX += v => got.Add("OutX " + v);
            port.OnInX += v => got.Add("InX " + v);
            port.OnNull += v => got.Add("Null " + v);
            port.OnRtsControl += v => got.Add("RtsControl " + v);
            port.OnAbortOnError += v => got.Add("AbortOnError " + v);
            port.OnUseErrorChar += v => got.Add("UseErrorChar " + v);
            uint app = App.Open("COM5", 100, "/usr/bin/term");

            // Twenty bytes hold the five timeout values as 32-bit integers 10 to 14, at offsets 0,
            // 4, 8, 12 and 16.
            IntPtr timeouts = Marshal.AllocHGlobal(20);
            for (int i = 0; i < 5; i++)
                Marshal.WriteInt32(timeouts, i * 4, 10 + i);
            // Every event from Dtr to UseErrorChar is sent in enum order, each with the raw value
            // 2. The exception is Timeouts, which gets the pointer to the five integers.
            for (VELTEREXPortEvent e = VELTEREXPortEvent.velterexPortEventDtr; e <= VELTEREXPortEvent.velterexPortEventUseErrorChar; e++)
                Assert.True(App.Setting(app, e, e == VELTEREXPortEvent.velterexPortEventTimeouts ? timeouts : (IntPtr) 2));
            Marshal.FreeHGlobal(timeouts);
            // The same 2 arrives as True for the on/off settings, as a number for counts and
            // characters, and as the enum member for DataBits, Parity and StopBits.
            Assert.Equal(new[] {
                "Dtr True", "Rts True", "BaudRate 2", "DataBits velterexDataBits7", "Parity velterexParityEven",
                "StopBits velterexStopBitsTwo", "Break True", "Purge 2", "XonLim 2", "XoffLim 2", "XonChar 2",
                "XoffChar 2", "ErrorChar 2", "EofChar 2", "EvtChar 2", "BreakChar 2", "Timeouts 10 11 12 13 14",
                "OutxCtsFlow True", "OutxDsrFlow True", "DtrControl 2", "DsrSensitivity True", "TXContinueOnXoff True",
                "OutX True", "InX True", "Null True", "RtsControl 2", "AbortOnError True", "UseErrorChar True" }, got);
        }

        [Fact]
        public void LicenceQuotaAndTrialEndApplicationHolds()
        {
            int quota = 0;
            List<string> expired = new List<string>();
            control.OnLicenseQuotaExceeded += count => quota = count;
            control.OnTrialExpired += expired.Add;
            control.LicenseKey = "";
            control.CreatePort("COM5");
            control.CreatePort("COM6");
            control.CreatePort("COM7");
            uint first = App.Open("COM5", 100, "/usr/bin/term");
            // The demo licence allows two ports open at once. The second open succeeds, the third
            // is refused with InvalidLicense, and OnLicenseQuotaExceeded reports the count 2.
            Assert.NotEqual(0u, App.Open("COM6", 100, "/usr/bin/term"));
            Assert.Equal(0u, App.Open("COM7", 100, "/usr/bin/term"));
            Assert.Equal(VELTEREXErrorCode.velterexErrorInvalidLicense, App.LastError());
            Assert.Equal(2, quota);

            // PortTrialTime is 3 under the demo licence, so the sleep lasts 3100 ms, just past the
            // first application's trial.
            Thread.Sleep((int) control.PortTrialTime * 1000 + 100);
            // The expired application's write fails and OnTrialExpired names COM5. The slot that
            // application held then lets COM7 open.
            Assert.False(App.Write(first, new byte[1], 1));
            Assert.Equal(new[] { "COM5" }, expired);
            Assert.NotEqual(0u, App.Open("COM7", 100, "/usr/bin/term"));
        }

        private class Owner : ISynchronizeInvoke
        {
            /// <summary>
            /// Counts the calls to Invoke, while Ran counts runs of OnRxChar.
            /// </summary>
            public int Invoked;
            public int Ran;

            public bool InvokeRequired { get { return true; } }

            /// <summary>
            /// Runs the delegate synchronously on the calling thread. BeginInvoke and EndInvoke
            /// throw, so a passing test shows the port used Invoke.
            /// </summary>
            public object Invoke(Delegate method, object[] args)
            {
                Invoked++;
                return method.DynamicInvoke(args);
            }

            public IAsyncResult BeginInvoke(Delegate method, object[] args) { throw new NotSupportedException(); }
            public object EndInvoke(IAsyncResult result) { throw new NotSupportedException(); }

            public void OnRxChar() { Ran++; }
        }

        [Fact]
        public void HandlersRunThroughTheirOwnersInvoke()
        {
            control.LicenseKey = "";
            VELTEREXPort port = Port("COM5");
            Owner owner = new Owner();
            int direct = 0;
            // Only the handler whose target is the owner goes through Invoke. The lambda's target
            // is not an ISynchronizeInvoke, so it runs directly and Invoked stays at 1.
            port.OnRxChar += owner.OnRxChar;
            port.OnRxChar += () => direct++;
            App.Write(App.Open("COM5", 100, "/usr/bin/term"), "x");
            Assert.Equal(1, owner.Invoked);
            Assert.Equal(1, owner.Ran);
            Assert.Equal(1, direct);
        }
    }
}
