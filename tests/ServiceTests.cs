/*
 * Checks that opening the licence session needs the driver service. With the service stopped, the
 * empty key is refused with a message and velterexErrorFailed. Once the service runs again, a new
 * control opens the session and GetLastError is back to success.
 */
namespace SelroLix.VSPC.Tests
{
    using System;
    using Xunit;

    public class ServiceTests
    {
        [Fact]
        public void LicenseKeyNeedsTheDriverService()
        {
            Service.NewProcess();
            Service.Stop();
            VELTEREXControl control = new VELTEREXControl();
            VELTEREXException e = Assert.Throws<VELTEREXException>(() => control.LicenseKey = "");
            Assert.Equal("Error, VELTEREX service is not running.", e.Message);
            Assert.Equal(VELTEREXErrorCode.velterexErrorFailed, control.GetLastError());

            Service.NewProcess();
            Service.Start();
            control = new VELTEREXControl();
            control.LicenseKey = "";
            Assert.Equal(VELTEREXErrorCode.velterexErrorSuccess, control.GetLastError());
            control.ApiClose();
            GC.SuppressFinalize(control);
        }
    }
}
