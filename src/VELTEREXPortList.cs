/*
 * Static state shared by every control in the process: a count of controls, a flag for whether the
 * native session is open, and a list of ports queued before that session starts. The control's
 * ApiInit reads the count, then clones and clears the queue and sets the flag while holding the
 * lock on listPorts.
 */
namespace SelroLix.VSPC
{
    using System.Collections;
    using System.Runtime.InteropServices;

    internal class VELTEREXPortList
    {
        internal bool bControl;
        internal static bool bApiInitialised = false;
        private VELTEREXControl pControl;
        /// <summary>
        /// Incremented only when the constructor receives a control, and decremented only in the
        /// finalizer, so the count falls only after garbage collection.
        /// </summary>
        internal static int iCtrlsCount = 0;
        /// <summary>
        /// This list is also the lock object for every access to it and to bApiInitialised.
        /// </summary>
        internal static ArrayList listPorts = new ArrayList();
        [DllImport("velterex.dll", EntryPoint="VelteRexApiClose", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true)]
        private static extern void VelteRexApiClose();

        public VELTEREXPortList(object pItem)
        {
            this.bControl = false;
            if (pItem is VELTEREXControl)
            {
                this.pControl = (VELTEREXControl) pItem;
                iCtrlsCount++;
            }
        }

        ~VELTEREXPortList()
        {
            if (this.pControl != null)
            {
                iCtrlsCount--;
            }
        }

        internal static void addPort(object pPort)
        {
            lock (listPorts)
            {
                listPorts.Add(pPort);
            }
        }

        internal void remPort(object pPort)
        {
            lock (listPorts)
            {
                listPorts.Remove(pPort);
            }
        }

        private void clearAll()
        {
            lock (listPorts)
            {
                listPorts.Clear();
            }
        }

        private void getList(out ArrayList _listPorts)
        {
            lock (listPorts)
            {
                // Returns a copy taken under the lock, so callers can iterate it without holding
                // the lock.
                _listPorts = (ArrayList) listPorts.Clone();
            }
        }
    }
}
