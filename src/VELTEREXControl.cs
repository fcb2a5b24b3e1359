namespace SelroLix.VSPC
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;

    /// <summary>
    /// The VELTEREXControl class wraps access to the native velterex.dll library.
    /// </summary>
    /// <remarks>
    /// <para>	VELTEREX is a SelroLix driver which creates virtual (device-less) communications ports.</para>
    /// </remarks>
    [ToolboxBitmap(typeof(VELTEREXControl), "vspc-16.bmp"), Description("VELTEREXControl class")]
    public class VELTEREXControl : Component
    {
        /// <summary>
        /// These license fields are filled from VELTEREXInfo by the LicenseKey setter and
        /// UpdateLicenseFields. Until then they keep their defaults.
        /// </summary>
        private uint FPortTrialTime;
        private uint FNumberOfPorts;
        private uint FNumberOfLicenses;
        private VELTEREXLicenseType FLicenseType;
        /// <summary>
        /// Held for the control's lifetime so the delegate passed to VelteRexApiInit stays reachable
        /// while the native library may still call it.
        /// </summary>
        private LPFNVSPCEVENTS lpFnVSPCEvents;
        private VELTEREXPortList PortList;
        private VELTEREXErrorCode lastErrorCode;
        private string FLicenseKey;

        /// <summary>
        /// Context is handed back to every callback. ApiInit passes this control's IUnknown there.
        /// </summary>
        [DllImport("velterex.dll", EntryPoint="VelteRexApiInitW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexApiInit(LPFNVSPCEVENTS lpfnOnEvent, IntPtr Context, string szLicenseKey);
        [DllImport("velterex.dll", EntryPoint="VelteRexApiClose", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void VelteRexApiClose();
        [DllImport("velterex.dll", EntryPoint="VelteRexCreatePortW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexCreatePort(string lpszPortName);
        [DllImport("velterex.dll", EntryPoint="VelteRexCreatePortExW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexCreatePortEx(string sPortName, string sFriendlyName, string sCompanyName);
        [DllImport("velterex.dll", EntryPoint="VelteRexCreatePortOverlappedW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexCreatePortOverlapped(string lpszPortName, string lpszRealPortAlias);
        [DllImport("velterex.dll", EntryPoint="VelteRexCreatePortOverlappedExW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexCreatePortOverlappedEx(string sPortName, string sRealPortAlias, string sFriendlyName, string sCompanyName);
        [DllImport("velterex.dll", EntryPoint="VelteRexCreateTwinPortW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexCreateTwinPort(string lpszPortName, string lpszRealPortAlias);
        [DllImport("velterex.dll", EntryPoint="VelteRexCreateTwinPortExW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexCreateTwinPortEx(string sPortName, string sRealPortAlias, string sFriendlyName, string sCompanyName);
        /// <summary>
        /// There are two removal entry points, one by port number and one by port name.
        /// </summary>
        [DllImport("velterex.dll", EntryPoint="VelteRexRemovePort", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexRemovePort(uint unPortNo);
        [DllImport("velterex.dll", EntryPoint="VelteRexRemovePortW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexRemovePort(string lpszPortName);
        [DllImport("velterex.dll", EntryPoint="VelteRexGetInfoW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexGetInfo(ref VELTEREXInfo Info);
        [DllImport("velterex.dll", EntryPoint="VelteRexGetLicenseInfoW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexGetLicenseInfo(string lpszPortName, ref VELTEREXInfo Info);
        [DllImport("velterex.dll", EntryPoint="VelteRexEnumPhysical", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexEnumPhysical(ref int unPortsCount);
        [DllImport("velterex.dll", EntryPoint="VelteRexGetPhysical", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexGetPhysical(uint unIndex, ref uint unPortNo);
        [DllImport("velterex.dll", EntryPoint="VelteRexGetPhysicalW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexGetPhysical(uint unIndex, IntPtr szPortName, uint cbPortName);
        [DllImport("velterex.dll", EntryPoint="VelteRexGetVirtual", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexGetVirtual(uint unIndex, ref uint unPortNo, ref bool bMarkedForDeletion);
        [DllImport("velterex.dll", EntryPoint="VelteRexGetVirtualW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexGetVirtual(uint unIndex, IntPtr szPortName, uint cbPortName, ref bool bMarkedForDeletion);
        [DllImport("velterex.dll", EntryPoint="VelteRexGetLastError", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern VELTEREXErrorCode VelteRexGetLastError();
        [DllImport("velterex.dll", EntryPoint="VelteRexEnumVirtual", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexEnumVirtual(ref int unPortsCount);
        [DllImport("velterex.dll", EntryPoint="VelteRexApplyKeyW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool VelteRexApplyKey(string szLicenseKey);
        /// <summary>
        /// Initialises the process-wide native session with the given key, then creates and
        /// attaches any ports queued in VELTEREXPortList.
        /// </summary>
        internal void ApiInit(string strLicenseKey)
        {
            // The IUnknown lets the static callback map the Context pointer back to this instance.
            // Its reference is released at once: the pointer stays valid while this control lives,
            // and holding it would keep the control from ever being finalized.
            IntPtr unk = Marshal.GetIUnknownForObject(this);
            Marshal.Release(unk);
            ArrayList list = null;
            if (this.PortList == null)
            {
                this.PortList = new VELTEREXPortList(this);
                // Only one control per process is allowed. A second one raises velterexErrorFailed
                // here when the service is detected.
                if (VELTEREXPortList.iCtrlsCount > 1)
                {
                    Common.CreateExceptionAndError(VELTEREXErrorCode.velterexErrorFailed);
                }
            }
            lock (VELTEREXPortList.listPorts)
            {
                if (!VELTEREXPortList.bApiInitialised)
                {
                    // Any earlier native session is closed before initialising again.
                    VelteRexApiClose();
                    if (!VelteRexApiInit(this.lpFnVSPCEvents, unk, strLicenseKey))
                    {
                        Common.CreateExceptionAndError(VelteRexGetLastError());
                    }
                    // Reached when init succeeded, or when its failure was not raised because the
                    // service was not detected.
                    this.FLicenseKey = strLicenseKey;
                    VELTEREXPortList.bApiInitialised = true;
                    // The queued ports are snapshotted while the lock is held, and they are
                    // created below without it.
                    list = (ArrayList) VELTEREXPortList.listPorts.Clone();
                }
                else
                {
                    // The API is initialised once per process. Setting LicenseKey again at run
                    // time before ApiClose fails here.
                    Common.CreateExceptionAndError(VELTEREXErrorCode.velterexErrorOperationUnsupported);
                }
            }
            if (list != null)
            {
                foreach (VELTEREXPort port in list)
                {
                    // Ports with a null or empty name are skipped and stay unattached.
                    if ((port.PortName != null) && (port.PortName != ""))
                    {
                        // A failure raises here and leaves the queue uncleared, so later entries
                        // are neither created nor dropped.
                        if (!VelteRexCreatePort(port.PortName))
                        {
                            Common.CreateExceptionAndError(VelteRexGetLastError());
                        }
                        port.Attach();
                    }
                }
                lock (VELTEREXPortList.listPorts)
                {
                    // The queue is cleared only after every entry in the snapshot was handled.
                    VELTEREXPortList.listPorts.Clear();
                }
            }
        }

        /// <summary>
        /// Closes the VELTEREX API.
        /// </summary>
        internal void ApiClose()
        {
            // Uses the same lock as ApiInit, so closing and initialising cannot interleave.
            lock (VELTEREXPortList.listPorts)
            {
                if (VELTEREXPortList.bApiInitialised)
                {
                    // The flag is static, so this closes the native session for every control in
                    // the process.
                    VelteRexApiClose();
                    VELTEREXPortList.bApiInitialised = false;
                }
            }
        }

        /// <summary>
        /// Placeholder text shown until license information has been read.
        /// </summary>
        private string FVersion = "Information unavailable";
        private string FLicensedUser = "Information unavailable";
        private string FLicensedCompany = "Information unavailable";
        private string FExpirationDate = "Information unavailable";
        
        /// <summary>
        /// Constructor
        /// </summary>
        public VELTEREXControl()
        {
            // Probes for the service on every construction. The result is static and shared by all
            // controls.
            Common.OnCreate();
            this.lpFnVSPCEvents = new LPFNVSPCEVENTS(VELTEREXControl.FNVSPCEvents);
            this.FLicenseKey = "";
        }

        /// <summary>
        /// Destructor. Close API.
        /// </summary>
        ~VELTEREXControl()
        {
            // Finalizing any control closes the shared native session for the whole process.
            this.ApiClose();
        }


        /// <summary>
        /// Method is used as callback for calling events.
        /// </summary>
        /// <param name="Event">VELTEREX Event</param>
        /// <param name="ulValue">Value of VELTEREX Event</param>
        /// <param name="Context">Context</param>
        private static void FNVSPCEvents(VELTEREXEvent Event, IntPtr ulValue, IntPtr Context)
        {
            // Native callback, static because the native library holds only a function pointer.
            // Context is the IUnknown from ApiInit, turned back into the owning control.
            VELTEREX_PORT structure;
            VELTEREXControl control = (VELTEREXControl) Marshal.GetObjectForIUnknown(Context);
            // Event values not listed below are ignored.
            switch (Event)
            {
                case VELTEREXEvent.velterexEventThirdPartyPortCreate:
                    if (control.OnThirdPartyPortCreate != null)
                    {
                        // For port events ulValue points to an VELTEREX_PORT, and it is read only
                        // when a handler is attached. The name runs to the first NUL in cPortName,
                        // so a buffer holding "COM5\0…" yields "COM5".
                        structure = (VELTEREX_PORT) Marshal.PtrToStructure(ulValue, typeof(VELTEREX_PORT));
                        Common.Fire(control.OnThirdPartyPortCreate, true, new object[] { new string(structure.pnW.cPortName, 0, Array.IndexOf(structure.pnW.cPortName, '\0')) });
                    }
                    return;

                case VELTEREXEvent.velterexEventThirdPartyPortRemove:
                    if (control.OnThirdPartyPortRemove != null)
                    {
                        structure = (VELTEREX_PORT) Marshal.PtrToStructure(ulValue, typeof(VELTEREX_PORT));
                        Common.Fire(control.OnThirdPartyPortRemove, true, new object[] { new string(structure.pnW.cPortName, 0, Array.IndexOf(structure.pnW.cPortName, '\0')) });
                    }
                    return;

                case VELTEREXEvent.velterexEventPortCreate:
                    if (control.OnPortCreate != null)
                    {
                        structure = (VELTEREX_PORT) Marshal.PtrToStructure(ulValue, typeof(VELTEREX_PORT));
                        Common.Fire(control.OnPortCreate, true, new object[] { new string(structure.pnW.cPortName, 0, Array.IndexOf(structure.pnW.cPortName, '\0')) });
                    }
                    return;

                case VELTEREXEvent.velterexEventPortRemove:
                    if (control.OnPortRemove != null)
                    {
                        structure = (VELTEREX_PORT) Marshal.PtrToStructure(ulValue, typeof(VELTEREX_PORT));
                        Common.Fire(control.OnPortRemove, true, new object[] { new string(structure.pnW.cPortName, 0, Array.IndexOf(structure.pnW.cPortName, '\0')) });
                    }
                    return;

                case VELTEREXEvent.velterexEventTrialExpired:
                    if (control.OnTrialExpired != null)
                    {
                        structure = (VELTEREX_PORT) Marshal.PtrToStructure(ulValue, typeof(VELTEREX_PORT));
                        Common.Fire(control.OnTrialExpired, true, new object[] { new string(structure.pnW.cPortName, 0, Array.IndexOf(structure.pnW.cPortName, '\0')) });
                    }
                    return;

                case VELTEREXEvent.velterexEventPortLimitExceeded:
                    if (control.OnPortLimitExceeded != null)
                    {
                        structure = (VELTEREX_PORT) Marshal.PtrToStructure(ulValue, typeof(VELTEREX_PORT));
                        Common.Fire(control.OnPortLimitExceeded, true, new object[] { new string(structure.pnW.cPortName, 0, Array.IndexOf(structure.pnW.cPortName, '\0')) });
                    }
                    return;

                case VELTEREXEvent.velterexEventLicenseQuotaExceeded:
                    if (control.OnLicenseQuotaExceeded != null)
                    {
                        // For this event ulValue holds the license count itself, not a pointer.
                        Common.Fire(control.OnLicenseQuotaExceeded, true, new object[] { ulValue.ToInt32() });
                    }
                    return;
            }
        }

        public event _ONTHIRDPARTYPORTCREATE OnThirdPartyPortCreate;
        public event _ONTHIRDPARTYPORTREMOVE OnThirdPartyPortRemove;
        public event _ONPORTCREATE OnPortCreate;
        public event _ONPORTREMOVE OnPortRemove;
        public event _ONTRIALEXPIRED OnTrialExpired;
        public event _ONPORTLIMITEXCEEDED OnPortLimitExceeded;
        public event _ONLICENSEQUOTAEXCEEDED OnLicenseQuotaExceeded;
        /// <summary>
        /// This function creates a virtual port with the specified name.
        /// </summary>
        /// <param name="PortName">New virtual port name.</param>
        [Description("")]
        public void CreatePort(string PortName)
        {
            // Each wrapper below reports failure through the native last error. When the service
            // is not detected, a failure returns without an exception.
            if (!VelteRexCreatePort(PortName))
            {
                Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// This function creates a virtual port, using the supplied port name, friendly name and company name.
        /// </summary>
        /// <param name="PortName">New virtual port name.</param>
        /// <param name="FriendlyName">The human-readable name of the product.</param>
        /// <param name="CompanyName">The name of the company that published the product.</param>
        [Description("")]
        public void CreatePortEx(string PortName, string FriendlyName, string CompanyName)
        {
            if (!VelteRexCreatePortEx(PortName, FriendlyName, CompanyName))
            {
                Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// This function creates a virtual port overlapped with the specified alias port name.
        /// </summary>
        /// <param name="PortName">The name of port which will be registered with Ports registry class.</param>
        /// <param name="Alias">The overlapped alias port name.</param>
        [Description("")]
        public void CreatePortOverlapped(string PortName, string Alias)
        {
            if (!VelteRexCreatePortOverlapped(PortName, Alias))
            {
                Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// This function does the same thing as CreatePortOverlapped, but also
        /// sets up the specified FriendlyName and CompanyName for the virtual serial port.
        /// </summary>
        /// <param name="PortName">The name of port which will be registered with Ports registry class.</param>
        /// <param name="Alias">The overlapped alias port name.</param>
        /// <param name="FriendlyName">The human-readable name of the product.</param>
        /// <param name="CompanyName">The name of the company that published the product.</param>
        [Description("")]
        public void CreatePortOverlappedEx(string PortName, string Alias, string FriendlyName, string CompanyName)
        {
            if (!VelteRexCreatePortOverlappedEx(PortName, Alias, FriendlyName, CompanyName))
            {
                Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// This function creates a twin virtual port with the specified port name and alias.
        /// </summary>
        /// <param name="PortName">The name of port which will be registered with Ports registry class.</param>
        /// <param name="Alias">The overlapped alias port name.</param>
        [Description("")]
        public void CreateTwinPort(string PortName, string Alias)
        {
            if (!VelteRexCreateTwinPort(PortName, Alias))
            {
                Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// This function does the same thing as CreateTwinPort, but uses the specified FriendlyName and CompanyName for the virtual serial port.
        /// </summary>
        /// <param name="PortName">The name of port which will be registered with Ports registry class.</param>
        /// <param name="Alias">The overlapped alias port name.</param>
        /// <param name="FriendlyName">The human-readable name of the product.</param>
        /// <param name="CompanyName">The name of the company that published the product.</param>
        [Description("")]
        public void CreateTwinPortEx(string PortName, string Alias, string FriendlyName, string CompanyName)
        {
            if (!VelteRexCreateTwinPortEx(PortName, Alias, FriendlyName, CompanyName))
            {
                Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// This function removes the specified virtual port.
        /// </summary>
        /// <param name="PortName">Virtual port name.</param>
        [Description("")]
        public void RemovePort(string PortName)
        {
            if (!VelteRexRemovePort(PortName))
            {
                Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// This function returns the quantity of physical ports in the system.
        /// </summary>
        /// <returns>Amount of physical ports.</returns>
        [Description("")]
        public int EnumPhysical()
        {
            // -1 comes back unchanged if the call fails and the failure is not raised.
            int unPortsCount = -1;
            if (!VelteRexEnumPhysical(ref unPortsCount))
            {
                Common.CreateExceptionAndError(VelteRexGetLastError());
            }
            return unPortsCount;
        }

        /// <summary>
        /// This function returns the port name for a physical port that has the specified index.
        /// </summary>
        /// <param name="Index">Index of the physical port in the list of physical ports. Ranges from 0 to count of physical ports.</param>
        /// <returns>Physical port name.</returns>
        [Description("")]
        public string GetPhysical(uint Index)
        {
            // This is a 250-byte unmanaged buffer, freed on every path before returning or
            // throwing.
            IntPtr szPortName = Marshal.AllocHGlobal(250);
            if (!VelteRexGetPhysical(Index, szPortName, 250))
            {
                Marshal.FreeHGlobal(szPortName);
				Common.CreateExceptionAndError(VelteRexGetLastError());
                // Reached only when the failure was not raised, which is when the service is not
                // detected.
                return string.Empty;
            }
            // PtrToStringAuto reads up to the first NUL in the buffer.
            string str = Marshal.PtrToStringAuto(szPortName);
            Marshal.FreeHGlobal(szPortName);
            return str;
        }

        /// <summary>
        /// This function returns the number of virtual ports in the system.
        /// </summary>
        /// <returns>Amount of virtual ports.</returns>
        [Description("")]
        public int EnumVirtual()
        {
            int unPortsCount = -1;
            if (!VelteRexEnumVirtual(ref unPortsCount))
            {
                Common.CreateExceptionAndError(VelteRexGetLastError());
            }
            return unPortsCount;
        }

        /// <summary>
        /// This function returns the port name and deletion status of a virtual port that has the specified index.
        /// </summary>
        /// <param name="Index">Index of the virtual port in the list of virtual ports. Ranges from 0 to EnumVirtual-1.</param>
        /// <param name="MarkedForDeletion">Receives the deletion status of the virtual port: true if the virtual port is going to be deleted.</param>
        /// <returns>Virtual port name.</returns>
        [Description("")]
        public string GetVirtual(uint Index, ref bool MarkedForDeletion)
        {
            IntPtr szPortName = Marshal.AllocHGlobal(250);
            // The native call writes MarkedForDeletion through the ref parameter, and the buffer
            // is handled as in GetPhysical.
            if (!VelteRexGetVirtual(Index, szPortName, 250, ref MarkedForDeletion))
            {
                Marshal.FreeHGlobal(szPortName);
                Common.CreateExceptionAndError(VelteRexGetLastError());
                return string.Empty;
            }
            string str = Marshal.PtrToStringAuto(szPortName);
            Marshal.FreeHGlobal(szPortName);
            return str;
        }

        /// <summary>
        /// Returns a VELTEREXErrorCode value containing the error code of the last failed operation.
        /// If no local error was recorded, the error code of the native library is returned.
        /// </summary>
        /// <returns>An error code value that indicates the result of the last method call.</returns>
        public VELTEREXErrorCode GetLastError()
        {
            // lastErrorCode is set only by the LicenseKey setter, to velterexErrorFailed, and is
            // never reset in this class. After that, this method always returns velterexErrorFailed.
            if (this.lastErrorCode == VELTEREXErrorCode.velterexErrorSuccess)
            {
                return VelteRexGetLastError();
            }
            return VELTEREXErrorCode.velterexErrorFailed;
        }

        /// <summary>
        /// Get expiration date property.
        /// </summary>
        public string ExpirationDate
        {
            get
            {
                return this.FExpirationDate;
            }
        }

        /// <summary>
        /// Get licensed company property.
        /// </summary>
        public string LicensedCompany
        {
            get
            {
                return this.FLicensedCompany;
            }
        }

        /// <summary>
        /// Get licensed user property.
        /// </summary>
        public string LicensedUser
        {
            get
            {
                return this.FLicensedUser;
            }
        }

        /// <summary>
        /// Get version property.
        /// </summary>
        public string Version
        {
            get
            {
                return this.FVersion;
            }
        }

        /// <summary>
        /// Get license type property.
        /// </summary>
        public VELTEREXLicenseType LicenseType
        {
            get
            {
                return this.FLicenseType;
            }
        }

        /// <summary>
        /// Get number of licences property.
        /// </summary>
        public uint NumberOfLicenses
        {
            get
            {
                return this.FNumberOfLicenses;
            }
        }

        /// <summary>
        /// Get number of ports property.
        /// </summary>
        public uint NumberOfPorts
        {
            get
            {
                return this.FNumberOfPorts;
            }
        }

        /// <summary>
        /// Get port trial time property.
        /// </summary>
        public uint PortTrialTime
        {
            get
            {
                return this.FPortTrialTime;
            }
        }

        /// <summary>
        /// RefreshProperties.All makes the designer re-read every property after the key changes,
        /// so the license fields shown stay current.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        public string LicenseKey
        {
            get
            {
                return this.FLicenseKey;
            }
            set
            {
                // At design time the key is only looked up. The API is not initialised and no
                // queued ports are created.
                if (this.DesignMode)
                {
                    // Locate license in design time
                    this.FLicenseKey = value;
                    // Defaults are restored first, so a failed lookup or a missing service shows
                    // demo values instead of those of the previous key.
                    this.FPortTrialTime = 0;
                    this.FNumberOfPorts = 0;
                    this.FNumberOfLicenses = 0;
                    this.FLicenseType = VELTEREXLicenseType.velterexLicenseDemo;
                    this.FVersion = "Information unavailable";
                    this.FLicensedUser = "Information unavailable";
                    this.FLicensedCompany = "Information unavailable";
                    this.FExpirationDate = "Information unavailable";

                    VELTEREXInfo Info = new VELTEREXInfo();
                    if (Common.isSrvRun)
                    {
                        if (VelteRexGetLicenseInfo(this.FLicenseKey, ref Info))
                        {
                            this.FPortTrialTime = Info.unPortTrialTime;
                            this.FNumberOfPorts = Info.unNumberOfPorts;
                            this.FNumberOfLicenses = Info.unNumberOfLicenses;
                            this.FLicenseType = Info.LicenseType;
                            // Each array is NUL-terminated, and without a NUL the field becomes
                            // empty. For example, {'2','.','1','\0',…} gives "2.1".
                            int index = new string(Info.cVersion).IndexOf('\0');
                            this.FVersion = new string(Info.cVersion, 0, (index < 0) ? 0 : index);
                            index = new string(Info.cLicensedUser).IndexOf('\0');
                            this.FLicensedUser = new string(Info.cLicensedUser, 0, (index < 0) ? 0 : index);
                            index = new string(Info.cLicensedCompany).IndexOf('\0');
                            this.FLicensedCompany = new string(Info.cLicensedCompany, 0, (index < 0) ? 0 : index);
                            index = new string(Info.cExpirationDate).IndexOf('\0');
                            this.FExpirationDate = new string(Info.cExpirationDate, 0, (index < 0) ? 0 : index);
                        }
                    }
                }
                else
                {
                    // Locate license in run time
                    if (!Common.isSrvRun)
                    {
                        // Recorded so GetLastError keeps reporting the failure from now on.
                        this.lastErrorCode = VELTEREXErrorCode.velterexErrorFailed;
                        throw new VELTEREXException(lastErrorCode, "Error, VELTEREX service is not running.");
                    }

                    // ApiInit must come first, because UpdateLicenseFields queries the session it
                    // opens.
                    this.ApiInit(value);
                    this.UpdateLicenseFields();
                }
            }
        }

        /// <summary> 
        /// Applies the specified license key and updates the license information.
        /// </summary>
        /// <param name="strLicenseKey">License file content</param>
        [Description("")]
        public void ApplyKey(string strLicenseKey)
        {
            // Applies the key to the running API. FLicenseKey and the fields change only when no
            // exception was raised.
            if (!VelteRexApplyKey(strLicenseKey))
            {
                Common.CreateExceptionAndError(VelteRexGetLastError());
            }
            
            this.FLicenseKey = strLicenseKey;
            this.UpdateLicenseFields();
        }

        /// <summary>
        /// Helper for updating all licence information
        /// </summary>
        private void UpdateLicenseFields()
        {
            // Reads license details from the initialised API. When the service is not detected
            // nothing is read, and the previous values stay.
            VELTEREXInfo Info = new VELTEREXInfo();

            if (Common.isSrvRun)
            {
                if (!VelteRexGetInfo(ref Info))
                {
                    Common.CreateExceptionAndError(VelteRexGetLastError());
                }

                this.FPortTrialTime = Info.unPortTrialTime;
                this.FNumberOfPorts = Info.unNumberOfPorts;
                this.FNumberOfLicenses = Info.unNumberOfLicenses;
                this.FLicenseType = Info.LicenseType;
                int index = new string(Info.cVersion).IndexOf('\0');
                this.FVersion = new string(Info.cVersion, 0, (index < 0) ? 0 : index);
                index = new string(Info.cLicensedUser).IndexOf('\0');
                this.FLicensedUser = new string(Info.cLicensedUser, 0, (index < 0) ? 0 : index);
                index = new string(Info.cLicensedCompany).IndexOf('\0');
                this.FLicensedCompany = new string(Info.cLicensedCompany, 0, (index < 0) ? 0 : index);
                index = new string(Info.cExpirationDate).IndexOf('\0');
                this.FExpirationDate = new string(Info.cExpirationDate, 0, (index < 0) ? 0 : index);
            }
        }


        /// <summary>
        /// Cdecl must match the calling convention the native library uses when it calls back.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate void LPFNVSPCEVENTS(VELTEREXEvent Event, IntPtr ulValue, IntPtr Context);

        /// <summary>
        /// Occurs when a third party application opened a virtual port.
        /// </summary>
        public delegate void _ONTHIRDPARTYPORTCREATE(string PortName);

        /// <summary>
        /// Occurs when third party application closed a virtual port.
        /// </summary>
        public delegate void _ONTHIRDPARTYPORTREMOVE(string PortName);

        /// <summary>
        /// Occurs when a virtual port is created.
        /// </summary>
        public delegate void _ONPORTCREATE(string PortName);

        /// <summary>
        /// Occurs when a virtual ports is removed.
        /// </summary>
        public delegate void _ONPORTREMOVE(string PortName);

        /// <summary>
        /// Occurs when a trial period of the license is expired.
        /// </summary>
        public delegate void _ONTRIALEXPIRED(string PortName);

        /// <summary>
        /// Occurs when a third party application reached maximum port limit.
        /// </summary>
        public delegate void _ONPORTLIMITEXCEEDED(string PortName);

        /// <summary>
        /// Occurs when a third party application opened all virtual ports according to License file.
        /// </summary>
        public delegate void _ONLICENSEQUOTAEXCEEDED(int LicenseCount);
    }
}
