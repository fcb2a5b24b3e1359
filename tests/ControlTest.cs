namespace SelroLix.VSPC.Tests
{
    using System;
    using System.Threading;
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

        /// <summary>
        /// Runs action on a thread of its own and then the finalizers, so that what it created and
        /// let go is finalized: Mono keeps alive whatever a live thread's stack may point to.
        /// </summary>
        internal static void LetGo(Action action)
        {
            Exception error = null;
            Thread thread = new Thread(() => { try { action(); } catch (Exception e) { error = e; } });
            thread.Start();
            thread.Join();
            Assert.Null(error);
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        internal static VELTEREXException Throws(VELTEREXErrorCode code, Action action)
        {
            VELTEREXException e = Assert.Throws<VELTEREXException>(action);
            Assert.Equal(code, e.ErrorCode);
            return e;
        }
    }
}
