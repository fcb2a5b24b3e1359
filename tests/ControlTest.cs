namespace SelroLix.VSPC.Tests
{
    using System;
    using Xunit;

    /// <summary>
    /// A test that runs as a new process would: the service stand-in running and one control.
    /// </summary>
    public abstract class ControlTest : IDisposable
    {
        protected readonly VELTEREXControl control;

        protected ControlTest()
        {
            Service.NewProcess();
            Service.Start();
            control = new VELTEREXControl();
        }

        public virtual void Dispose()
        {
            // What the control's finalizer does when the process lets it go.
            control.ApiClose();
            GC.SuppressFinalize(control);
        }

        internal static VELTEREXException Throws(VELTEREXErrorCode code, Action action)
        {
            VELTEREXException e = Assert.Throws<VELTEREXException>(action);
            Assert.Equal(code, e.ErrorCode);
            return e;
        }
    }
}
