/*
 * Exercises VELTEREXControl against the running service. It covers opening the licence session
 * with a valid or refused key at run time and at design time, creating each kind of port within
 * the demo limits, removing ports, listing physical and virtual ports, and the one-session rule.
 * Each test starts from ControlTest's fresh process state and sets the empty key to get the demo
 * licence. Dispose closes the session afterwards.
 */
namespace SelroLix.VSPC.Tests
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using Xunit;

    public class ControlTests : ControlTest
    {
        /// <summary>
        /// The figures the empty key yields: a demo licence allowing four ports, two of them open
        /// at once, with a three second trial and no user, company or expiry.
        /// </summary>
        private void AssertDemoFigures()
        {
            Assert.Equal("velterex stand-in 1.0", control.Version);
            Assert.Equal(VELTEREXLicenseType.velterexLicenseDemo, control.LicenseType);
            Assert.Equal(2u, control.NumberOfLicenses);
            Assert.Equal(4u, control.NumberOfPorts);
            Assert.Equal(3u, control.PortTrialTime);
            Assert.Equal("", control.LicensedUser);
            Assert.Equal("", control.LicensedCompany);
            Assert.Equal("", control.ExpirationDate);
        }

        [Fact]
        public void LicenseKeyOpensTheSessionAtRunTime()
        {
            // A control that the program lets go is no longer counted, and closed the session.
            LetGo(() => new VELTEREXControl().LicenseKey = "");

            // The control created in LetGo was finalized, so its session is closed and this
            // control may open one. A refused key throws InvalidLicense and leaves the figures at
            // their defaults.
            VELTEREXException e = Throws(VELTEREXErrorCode.velterexErrorInvalidLicense, () => control.LicenseKey = "NOT-A-KEY");
            Assert.Equal("The license is not valid.", e.Message);
            Assert.Equal("Information unavailable", control.Version);

            control.LicenseKey = "";
            AssertDemoFigures();
            // With the demo session open a port can be created, and EnumVirtual then counts it.
            control.CreatePort("COM5");
            Assert.Equal(1, control.EnumVirtual());
        }

        private class DesignSite : ISite
        {
            public IComponent Component { get; set; }
            public IContainer Container { get { return null; } }
            public bool DesignMode { get { return true; } }
            public string Name { get; set; }
            public object GetService(Type serviceType) { return null; }
        }

        [Fact]
        public void LicenseKeyIsLookedUpAtDesignTime()
        {
            // A site whose DesignMode is true makes LicenseKey only look up the figures. No
            // session is opened, so CreatePort fails with velterexErrorFailed.
            control.Site = new DesignSite { Component = control };
            control.LicenseKey = "";
            AssertDemoFigures();
            Throws(VELTEREXErrorCode.velterexErrorFailed, () => control.CreatePort("COM5"));

            // A key that the lookup refuses shows the defaults, not the figures of the key before.
            control.LicenseKey = "NOT-A-KEY";
            Assert.Equal("Information unavailable", control.Version);
            Assert.Equal(0u, control.NumberOfPorts);
            Assert.Equal("NOT-A-KEY", control.LicenseKey);
        }

        [Fact]
        public void ApplyKeyIsRefusedAndKeepsTheLicence()
        {
            control.LicenseKey = "";
            // A refused ApplyKey leaves the key and the demo figures as they were.
            Throws(VELTEREXErrorCode.velterexErrorInvalidLicense, () => control.ApplyKey("NOT-A-KEY"));
            Assert.Equal("", control.LicenseKey);
            AssertDemoFigures();
        }

        [Fact]
        public void CreatesEachKindOfPort()
        {
            List<string> created = new List<string>();
            control.OnPortCreate += created.Add;
            control.LicenseKey = "";
            control.CreatePort("COM5");
            control.CreatePortEx("COM6", "Friendly", "Company");
            control.CreatePortOverlapped("COM7", "COM1");
            control.CreatePortOverlappedEx("COM8", "COM2", "Friendly", "Company");
            // Removing two ports makes room. After COM5 to COM8 the demo limit of four is reached,
            // so COM9 and COM10 can only be created once COM5 and COM6 are gone. OnPortCreate is
            // raised for all six, in order.
            control.RemovePort("COM5");
            control.RemovePort("COM6");
            control.CreateTwinPort("COM9", "COM3");
            control.CreateTwinPortEx("COM10", "COM4", "Friendly", "Company");
            Assert.Equal(new[] { "COM5", "COM6", "COM7", "COM8", "COM9", "COM10" }, created);
        }

        [Fact]
        public void CreateRefusesDuplicateEmptyAndFifthPort()
        {
            List<string> exceeded = new List<string>();
            control.OnPortLimitExceeded += exceeded.Add;
            control.LicenseKey = "";
            control.CreatePort("COM5");
            Throws(VELTEREXErrorCode.velterexErrorPortAlreadyExists, () => control.CreatePort("COM5"));
            // An empty name is refused as a parameter error, whether it is the new port's name or
            // the twin's partner.
            Throws(VELTEREXErrorCode.velterexErrorInvalidParameter, () => control.CreatePort(""));
            Throws(VELTEREXErrorCode.velterexErrorInvalidParameter, () => control.CreateTwinPort("COM6", ""));
            control.CreatePort("COM6");
            control.CreatePort("COM7");
            control.CreatePort("COM8");
            Assert.Empty(exceeded);
            // The fifth port exceeds the four allowed. The call throws InvalidLicense and
            // OnPortLimitExceeded receives the refused name, while the four existing ports stay.
            Throws(VELTEREXErrorCode.velterexErrorInvalidLicense, () => control.CreatePort("COM9"));
            Assert.Equal(new[] { "COM9" }, exceeded);
            Assert.Equal(4, control.EnumVirtual());
        }

        [Fact]
        public void RemovePortRaisesOnPortRemove()
        {
            List<string> removed = new List<string>();
            control.OnPortRemove += removed.Add;
            control.LicenseKey = "";
            control.CreatePort("COM5");
            control.RemovePort("COM5");
            Assert.Equal(new[] { "COM5" }, removed);
            Throws(VELTEREXErrorCode.velterexErrorNoSuchPort, () => control.RemovePort("COM5"));
        }

        [Fact]
        public void ListsPhysicalAndVirtualPorts()
        {
            control.LicenseKey = "";
            // The expected physical ports are the /sys/class/tty entries that have a device
            // folder, sorted ordinally, so GetPhysical must give them in that order.
            string[] devices = Directory.GetDirectories("/sys/class/tty")
                .Where(d => Directory.Exists(Path.Combine(d, "device")))
                .Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            Assert.Equal(devices.Length, control.EnumPhysical());
            Assert.Equal(devices, Enumerable.Range(0, devices.Length).Select(i => control.GetPhysical((uint) i)));
            Throws(VELTEREXErrorCode.velterexErrorNoMoreItems, () => control.GetPhysical((uint) devices.Length));

            control.CreatePort("COM7");
            control.CreatePort("COM5");
            // marked starts true so the assertion shows that GetVirtual clears it. Virtual ports
            // come back in creation order, COM7 before COM5.
            bool marked = true;
            Assert.Equal(2, control.EnumVirtual());
            Assert.Equal("COM7", control.GetVirtual(0, ref marked));
            Assert.False(marked);
            Assert.Equal("COM5", control.GetVirtual(1, ref marked));
            Throws(VELTEREXErrorCode.velterexErrorNoMoreItems, () => control.GetVirtual(2, ref marked));
        }

        [Fact]
        public void OnlyOneSessionPerProcess()
        {
            control.LicenseKey = "";
            // A second LicenseKey on a control whose session is open is unsupported, and another
            // control in the same process fails with velterexErrorFailed.
            Throws(VELTEREXErrorCode.velterexErrorOperationUnsupported, () => control.LicenseKey = "");
            VELTEREXControl second = new VELTEREXControl();
            // Its finalizer is suppressed so that it cannot run during a later test.
            GC.SuppressFinalize(second);
            Throws(VELTEREXErrorCode.velterexErrorFailed, () => second.LicenseKey = "");
        }
    }
}
