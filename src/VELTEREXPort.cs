/*
 * Wraps one port of the native velterex.dll library as a designer component, turning its C-style
 * callback into .NET events and its get and set calls into properties. At run time, the first
 * assignment to PortName either creates and attaches the port or registers the component through
 * VELTEREXPortList.addPort when the library is not yet initialised. A successful Attach stores a
 * nonzero handle in hPort and replays the cached F* fields into the port. Until then, the
 * handle-based properties only read and write those cached fields, while Permanent, QueryOpen and
 * PortType reach the library by PortName. The library reports port activity through
 * FNVSPCPORTEvents, which finds the component from the callback context, converts the raw value
 * and raises the matching event; for a query-open request, a handler's call to AllowPortOpen
 * decides the value returned to the library.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing;

namespace SelroLix.VSPC
{
    [Description("VELTEREXPort class")]
    [ToolboxBitmap(typeof(VELTEREXPort), "vspc-port-16.bmp")]
    public class VELTEREXPort : Component
    {
        #region Platform_interop
        /// <summary>
        /// Native callback signature: an event code, a pointer-sized value that holds either a
        /// scalar or the address of a structure depending on the event, and the context pointer
        /// given to VelteRexAttach. Cdecl must match the library's calling convention, or the stack
        /// is left unbalanced after each call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int LPFNVSPCPORTEVENTS(VELTEREXPortEvent PortEvent, IntPtr ulValue, IntPtr Context);

        /// <summary>
        /// Public handler signatures, one per event; each parameter type matches the conversion
        /// FNVSPCPORTEvents applies to the raw value, so changing a type here means changing the
        /// matching case in the switch as well.
        /// </summary>
        public delegate void _ONOPEN(uint pid, string Path);
        public delegate void _ONOPENBEFOREATTACH(uint pid, string Path);
        public delegate void _ONQUERYOPEN(uint pid, string Path);
        public delegate void _ONCLOSE();
        public delegate void _ONRXCHAR();
        public delegate void _ONDTR(bool Value);
        public delegate void _ONRTS(bool Value);
        public delegate void _ONBAUDRATE(uint Value);
        public delegate void _ONDATABITS(VELTEREXDataBits Value);
        public delegate void _ONPARITY(VELTEREXParity Value);
        public delegate void _ONSTOPBITS(VELTEREXStopBits Value);
        public delegate void _ONBREAK(bool Value);
        public delegate void _ONPURGE(uint Value);
        /// <summary>
        /// Limit handlers get a ushort, so only the low 16 bits of the raw value reach them.
        /// </summary>
        public delegate void _ONXONLIM(ushort Value);
        public delegate void _ONXOFFLIM(ushort Value);
        /// <summary>
        /// Character handlers get a byte, so only the low 8 bits of the raw value reach them.
        /// </summary>
        public delegate void _ONXONCHAR(byte Value);
        public delegate void _ONXOFFCHAR(byte Value);
        public delegate void _ONERRORCHAR(byte Value);
        public delegate void _ONEOFCHAR(byte Value);
        public delegate void _ONEVTCHAR(byte Value);
        public delegate void _ONBREAKCHAR(byte Value);
        /// <summary>
        /// Receives the five COMMTIMEOUTS fields in the order the callback reads them from the
        /// structure the event value points to.
        /// </summary>
        public delegate void _ONTIMEOUTS(uint ReadIntervalTimeout, uint ReadTotalTimeoutMultiplier, uint ReadTotalTimeoutConstant, uint WriteTotalTimeoutMultiplier, uint WriteTotalTimeoutConstant);
        public delegate void _ONOUTXCTSFLOW(bool Value);
        public delegate void _ONOUTXDSRFLOW(bool Value);
        public delegate void _ONDTRCONTROL(uint Value);
        public delegate void _ONDSRSENSITIVITY(bool Value);
        public delegate void _ONTXCONTINUEONXOFF(bool Value);
        public delegate void _ONOUTX(bool Value);
        public delegate void _ONINX(bool Value);
        public delegate void _ONNULL(bool Value);
        public delegate void _ONRTSCONTROL(uint Value);
        public delegate void _ONABORTONERROR(bool Value);
        public delegate void _ONUSEERRORCHAR(bool Value);

        /// <summary>
        /// The functions taking a uint hPort need the handle from a successful attach, while those
        /// taking a port number or a name also work on a port that is not attached. CharSet.Unicode
        /// marshals strings as UTF-16, and each bool return is marshalled as a four-byte Win32
        /// BOOL, where false means failure and the detail comes from VelteRexGetLastError.
        /// </summary>
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint VelteRexAttach(uint unPortNo, VELTEREXPort.LPFNVSPCPORTEVENTS lpfnOnEvent, ref uint Context);
        /// <summary>
        /// Name-based attach used by Attach; Context is handed back unchanged as the third argument
        /// of every callback, and a return of 0 means no port was attached.
        /// </summary>
        [DllImport("velterex.dll", EntryPoint = "VelteRexAttachW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint VelteRexAttach(string lpszPortName, VELTEREXPort.LPFNVSPCPORTEVENTS lpfnOnEvent, IntPtr Context);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexDetach(uint hPort);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern VELTEREXErrorCode VelteRexGetLastError();
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexRead(uint hPort, IntPtr lpBuffer, uint cbBuffer, ref uint lpNumberOfBytesRead);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexWrite(uint hPort, IntPtr lpBuffer, uint cbBuffer);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetPermanent(uint unPortNo, ref bool bPermanent);
        [DllImport("velterex.dll", EntryPoint = "VelteRexGetPermanentW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetPermanent(string szPortName, ref bool bPermanent);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexSetPermanent(uint unPortNo, bool bPermanent);
        [DllImport("velterex.dll", EntryPoint = "VelteRexSetPermanentW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexSetPermanent(string szPortName, bool bPermanent);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetQueryOpen(uint unPortNo, ref bool bQueryOpen);
        [DllImport("velterex.dll", EntryPoint = "VelteRexGetQueryOpenW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetQueryOpen(string szPortName, ref bool bQueryOpen);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexSetQueryOpen(uint unPortNo, bool bQueryOpen);
        [DllImport("velterex.dll", EntryPoint = "VelteRexSetQueryOpenW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexSetQueryOpen(string szPortName, bool bQueryOpen);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetBitrateEmulation(uint hPort, ref bool bBitrateEmulation);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexSetBitrateEmulation(uint hPort, bool bBitrateEmulation);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetInQueueBytes(uint hPort, ref uint cbInQueue);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetCts(uint hPort, ref bool bCts);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexSetCts(uint hPort, bool bCts);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetDcd(uint hPort, ref bool bDcd);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexSetDcd(uint hPort, bool bDcd);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetDsr(uint hPort, ref bool bDsr);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexSetDsr(uint hPort, bool bDsr);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetRing(uint hPort, ref bool bRing);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexSetRing(uint hPort, bool bRing);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetBreak(uint hPort, ref bool bBreak);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexSetBreak(uint hPort, bool bBreak);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetParity(uint hPort, ref bool bParity);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexSetParity(uint hPort, bool bParity);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetOverrun(uint hPort, ref bool bOverrun);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexSetOverrun(uint hPort, bool bOverrun);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetFraming(uint hPort, ref bool bFraming);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexSetFraming(uint hPort, bool bFraming);
        /// <summary>
        /// PortName's setter calls this right before Attach on the first run-time assignment of a
        /// non-empty name.
        /// </summary>
        [DllImport("velterex.dll", EntryPoint = "VelteRexCreatePortW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexCreatePort(string lpszPortName);
        [DllImport("velterex.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetPortType(uint unPortNo, ref VELTEREXPortType PortType);
        [DllImport("velterex.dll", EntryPoint = "VelteRexGetPortTypeW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool VelteRexGetPortType(string szPortName, ref VELTEREXPortType PortType);
        #endregion

        /// <summary>
        /// Dispatches one native port event: it recovers the component from Context, converts
        /// ptrValue to the handler's parameter type and raises the event through Common.Fire. The
        /// result goes back to the library; it is 1 only for a query-open request whose handler
        /// called AllowPortOpen, and 0 in every other case, including any event with no subscriber.
        /// </summary>
        internal static int FNVSPCPORTEvents(VELTEREXPortEvent PortEvent, IntPtr ptrValue, IntPtr Context)
        {
            int iRet = 0;
            VELTEREXPort VSPCPort = null;
            VELTEREX_APP appinfo;
            COMMTIMEOUTS CommTimeouts;
            bool bValue;
            // For scalar events the value travels in the pointer argument itself, so it is taken
            // as a uint once here; the cases that receive a structure use ptrValue as an address
            // instead.
            uint ulValue = (uint)ptrValue;

            // Context is the IUnknown pointer passed to VelteRexAttach in Attach, so it maps back to
            // the same component instance that registered the callback.
            VSPCPort = (VELTEREXPort)Marshal.GetObjectForIUnknown(Context);
            // Cleared before every event, so a permission granted during an earlier callback
            // cannot carry into a later query-open request; only an AllowPortOpen call made while
            // this callback runs can set it again.
            VSPCPort.FAllowPortOpen = false;

            switch (PortEvent)
            {
                case VELTEREXPortEvent.velterexPortEventOpen:
                    // Every case first checks its event for subscribers and returns 0 without
                    // reading ptrValue when there are none.
                    if (VSPCPort.OnOpen == null)
                        return 0;
                    // Here ptrValue is an address, so it must point to a valid VELTEREX_APP for the
                    // duration of the callback.
                    appinfo = (VELTEREX_APP)Marshal.PtrToStructure(ptrValue, typeof(VELTEREX_APP));
                    // The path is the characters of cAppPath before the first '\0'; an array
                    // starting 'a','b','\0' gives "ab". If the array holds no '\0', IndexOf yields
                    // -1 and the string constructor throws ArgumentOutOfRangeException.
                    Common.Fire(VSPCPort.OnOpen, true, appinfo.dwPid, new string(appinfo.pW.cAppPath, 0, Array.IndexOf(appinfo.pW.cAppPath, '\0')));
                    break;
                case VELTEREXPortEvent.velterexPortEventOpenBeforeAttach:
                    if (VSPCPort.OnOpenBeforeAttach == null)
                        return 0;
                    // Reads the same VELTEREX_APP structure as the open case and passes the same
                    // process id and path to OnOpenBeforeAttach.
                    appinfo = (VELTEREX_APP)Marshal.PtrToStructure(ptrValue, typeof(VELTEREX_APP));
                    Common.Fire(VSPCPort.OnOpenBeforeAttach, true, appinfo.dwPid, new string(appinfo.pW.cAppPath, 0, Array.IndexOf(appinfo.pW.cAppPath, '\0')));
                    break;
                case VELTEREXPortEvent.velterexPortEventQueryOpen:
                    if (VSPCPort.OnQueryOpen == null)
                        return 0;
                    appinfo = (VELTEREX_APP)Marshal.PtrToStructure(ptrValue, typeof(VELTEREX_APP));
                    // Same null-terminated path handling as the open cases.
                    Common.Fire(VSPCPort.OnQueryOpen, true, appinfo.dwPid, new string(appinfo.pW.cAppPath, 0, Array.IndexOf(appinfo.pW.cAppPath, '\0')));
                    // Read after Fire returns, so the answer reflects whether a handler called
                    // AllowPortOpen during the event.
                    iRet = VSPCPort.FAllowPortOpen ? 1 : 0;
                    break;
                case VELTEREXPortEvent.velterexPortEventClose:
                    if (VSPCPort.OnClose == null)
                        return 0;
                    // Close and received-character events carry no value, so ptrValue is ignored
                    // and the handlers get no arguments.
                    Common.Fire(VSPCPort.OnClose, true, new object[0]);
                    break;
                case VELTEREXPortEvent.velterexPortEventRxChar:
                    if (VSPCPort.OnRxChar == null)
                        return 0;
                    Common.Fire(VSPCPort.OnRxChar, true, new object[0]);
                    break;
                case VELTEREXPortEvent.velterexPortEventDtr:
                    if (VSPCPort.OnDtr == null)
                        return 0;
                    // Any nonzero value counts as true, so a raw 1 and a raw 2 both reach the
                    // handler as true; the other flag cases convert the same way.
                    bValue = ulValue != 0;
                    Common.Fire(VSPCPort.OnDtr, true, bValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventRts:
                    if (VSPCPort.OnRts == null)
                        return 0;
                    bValue = ulValue != 0;
                    Common.Fire(VSPCPort.OnRts, true, bValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventBaudRate:
                    if (VSPCPort.OnBaudRate == null)
                        return 0;
                    // Passed through as the full uint with no narrowing; the purge, DTR-control
                    // and RTS-control cases do the same.
                    Common.Fire(VSPCPort.OnBaudRate, true, ulValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventDataBits:
                    if (VSPCPort.OnDataBits == null)
                        return 0;
                    // The raw value is cast without checking, so a handler can receive a number
                    // outside the declared members of VELTEREXDataBits.
                    Common.Fire(VSPCPort.OnDataBits, true, (VELTEREXDataBits)ulValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventParity:
                    if (VSPCPort.OnParity == null)
                        return 0;
                    // Cast like the data-bits case, with the same lack of a range check; the
                    // stop-bits case below works alike.
                    Common.Fire(VSPCPort.OnParity, true, (VELTEREXParity)ulValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventStopBits:
                    if (VSPCPort.OnStopBits == null)
                        return 0;
                    Common.Fire(VSPCPort.OnStopBits, true, (VELTEREXStopBits)ulValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventBreak:
                    if (VSPCPort.OnBreak == null)
                        return 0;
                    bValue = ulValue != 0;
                    Common.Fire(VSPCPort.OnBreak, true, bValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventPurge:
                    if (VSPCPort.OnPurge == null)
                        return 0;
                    Common.Fire(VSPCPort.OnPurge, true, ulValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventXonLim:
                    if (VSPCPort.OnXonLim == null)
                        return 0;
                    // The cast keeps only the low 16 bits: a raw 0x00010010 reaches the handler as
                    // 0x0010, that is 16.
                    Common.Fire(VSPCPort.OnXonLim, true, (ushort)(ulValue));
                    break;
                case VELTEREXPortEvent.velterexPortEventXoffLim:
                    if (VSPCPort.OnXoffLim == null)
                        return 0;
                    Common.Fire(VSPCPort.OnXoffLim, true, (ushort)(ulValue));
                    break;
                case VELTEREXPortEvent.velterexPortEventXonChar:
                    if (VSPCPort.OnXonChar == null)
                        return 0;
                    // The cast keeps only the low 8 bits: a raw 0x113 reaches the handler as 0x13;
                    // every character case narrows the same way.
                    Common.Fire(VSPCPort.OnXonChar, true, (byte)(ulValue));
                    break;
                case VELTEREXPortEvent.velterexPortEventXoffChar:
                    if (VSPCPort.OnXoffChar == null)
                        return 0;
                    Common.Fire(VSPCPort.OnXoffChar, true, (byte)(ulValue));
                    break;
                case VELTEREXPortEvent.velterexPortEventErrorChar:
                    if (VSPCPort.OnErrorChar == null)
                        return 0;
                    Common.Fire(VSPCPort.OnErrorChar, true, (byte)(ulValue));
                    break;
                case VELTEREXPortEvent.velterexPortEventEofChar:
                    if (VSPCPort.OnEofChar == null)
                        return 0;
                    Common.Fire(VSPCPort.OnEofChar, true, (byte)(ulValue));
                    break;
                case VELTEREXPortEvent.velterexPortEventEvtChar:
                    if (VSPCPort.OnEvtChar == null)
                        return 0;
                    Common.Fire(VSPCPort.OnEvtChar, true, (byte)(ulValue));
                    break;
                case VELTEREXPortEvent.velterexPortEventBreakChar:
                    if (VSPCPort.OnBreakChar == null)
                        return 0;
                    Common.Fire(VSPCPort.OnBreakChar, true, (byte)(ulValue));
                    break;
                case VELTEREXPortEvent.velterexPortEventTimeouts:
                    if (VSPCPort.OnTimeouts == null)
                        return 0;
                    // For this event ptrValue is the address of a COMMTIMEOUTS structure, not a
                    // scalar, so ulValue plays no part; the five fields are forwarded in the order
                    // the handler signature lists them.
                    CommTimeouts = (COMMTIMEOUTS)Marshal.PtrToStructure(ptrValue, typeof(COMMTIMEOUTS));
                    Common.Fire(VSPCPort.OnTimeouts, true, CommTimeouts.ReadIntervalTimeout, CommTimeouts.ReadTotalTimeoutMultiplier, CommTimeouts.ReadTotalTimeoutConstant, CommTimeouts.WriteTotalTimeoutMultiplier, CommTimeouts.WriteTotalTimeoutConstant);
                    break;
                case VELTEREXPortEvent.velterexPortEventOutxCtsFlow:
                    if (VSPCPort.OnOutxCtsFlow == null)
                        return 0;
                    bValue = ulValue != 0;
                    Common.Fire(VSPCPort.OnOutxCtsFlow, true, bValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventOutxDsrFlow:
                    if (VSPCPort.OnOutxDsrFlow == null)
                        return 0;
                    bValue = ulValue != 0;
                    Common.Fire(VSPCPort.OnOutxDsrFlow, true, bValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventDtrControl:
                    if (VSPCPort.OnDtrControl == null)
                        return 0;
                    Common.Fire(VSPCPort.OnDtrControl, true, ulValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventDsrSensitivity:
                    if (VSPCPort.OnDsrSensitivity == null)
                        return 0;
                    bValue = ulValue != 0;
                    Common.Fire(VSPCPort.OnDsrSensitivity, true, bValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventTXContinueOnXoff:
                    if (VSPCPort.OnTXContinueOnXoff == null)
                        return 0;
                    bValue = ulValue != 0;
                    Common.Fire(VSPCPort.OnTXContinueOnXoff, true, bValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventOutX:
                    if (VSPCPort.OnOutX == null)
                        return 0;
                    bValue = ulValue != 0;
                    Common.Fire(VSPCPort.OnOutX, true, bValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventInX:
                    if (VSPCPort.OnInX == null)
                        return 0;
                    bValue = ulValue != 0;
                    Common.Fire(VSPCPort.OnInX, true, bValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventNull:
                    if (VSPCPort.OnNull == null)
                        return 0;
                    bValue = ulValue != 0;
                    Common.Fire(VSPCPort.OnNull, true, bValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventRtsControl:
                    if (VSPCPort.OnRtsControl == null)
                        return 0;
                    Common.Fire(VSPCPort.OnRtsControl, true, ulValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventAbortOnError:
                    if (VSPCPort.OnAbortOnError == null)
                        return 0;
                    bValue = ulValue != 0;
                    Common.Fire(VSPCPort.OnAbortOnError, true, bValue);
                    break;
                case VELTEREXPortEvent.velterexPortEventUseErrorChar:
                    if (VSPCPort.OnUseErrorChar == null)
                        return 0;
                    bValue = ulValue != 0;
                    Common.Fire(VSPCPort.OnUseErrorChar, true, bValue);
                    break;
                // Unknown event codes raise nothing and end with the default result of 0, as every
                // case but the query-open request does.
                default:
                    break;
            }
            return iRet;
        }

        /// <summary>
        /// Cached values: before attach they hold what the properties were set to, and Attach
        /// replays them; while attached, the getters refresh them from the library, and after
        /// Detach they keep the last value read or set.
        /// </summary>
        private string FPortName;
        private bool FBitrateEmulation;
        private bool FCts;
        private bool FDcd;
        private bool FDsr;
        private bool FRing;
        private bool FBreak;
        private bool FParity;
        private bool FOverrun;
        private bool FFraming;
        /// <summary>
        /// Answer for the current query-open request; reset at the start of every callback and set
        /// only by AllowPortOpen.
        /// </summary>
        private bool FAllowPortOpen;
        private bool FPermanent;
        private bool FQueryOpen;
        private VELTEREXPortType FPortType;
        /// <summary>
        /// Native port handle; 0 means not attached, and every handle-based member except
        /// InQueueBytes checks it before calling the library.
        /// </summary>
        private uint hPort;
        /// <summary>
        /// Makes the PortName setter's create, attach or register step run only on the first
        /// run-time assignment.
        /// </summary>
        private bool bFirstTime = true;

        /// <summary>
        /// Holds the delegate handed to VelteRexAttach, keeping it reachable for as long as the
        /// component is, which a function pointer held by native code needs.
        /// </summary>
        internal event LPFNVSPCPORTEVENTS lpFNVSPCPORTEvents;
        public event _ONOPEN OnOpen;
        public event _ONOPENBEFOREATTACH OnOpenBeforeAttach;
        public event _ONQUERYOPEN OnQueryOpen;
        public event _ONCLOSE OnClose;
        public event _ONRXCHAR OnRxChar;
        public event _ONDTR OnDtr;
        public event _ONRTS OnRts;
        public event _ONBAUDRATE OnBaudRate;
        public event _ONDATABITS OnDataBits;
        public event _ONPARITY OnParity;
        public event _ONSTOPBITS OnStopBits;
        public event _ONBREAK OnBreak;
        public event _ONPURGE OnPurge;
        public event _ONXONLIM OnXonLim;
        public event _ONXOFFLIM OnXoffLim;
        public event _ONXONCHAR OnXonChar;
        public event _ONXOFFCHAR OnXoffChar;
        public event _ONERRORCHAR OnErrorChar;
        public event _ONEOFCHAR OnEofChar;
        public event _ONEVTCHAR OnEvtChar;
        public event _ONBREAKCHAR OnBreakChar;
        public event _ONTIMEOUTS OnTimeouts;
        public event _ONOUTXCTSFLOW OnOutxCtsFlow;
        public event _ONOUTXDSRFLOW OnOutxDsrFlow;
        public event _ONDTRCONTROL OnDtrControl;
        public event _ONDSRSENSITIVITY OnDsrSensitivity;
        public event _ONTXCONTINUEONXOFF OnTXContinueOnXoff;
        public event _ONOUTX OnOutX;
        public event _ONINX OnInX;
        public event _ONNULL OnNull;
        public event _ONRTSCONTROL OnRtsControl;
        public event _ONABORTONERROR OnAbortOnError;
        public event _ONUSEERRORCHAR OnUseErrorChar;

        /// <summary>
        /// Defaults every cached flag to false and the port type to velterexPortTypeSingle, so a
        /// port attached without further settings gets these values replayed.
        /// </summary>
        public VELTEREXPort()
        {
            FPortName = "";
            FBitrateEmulation = false;
            FCts = false;
            FDcd = false;
            FDsr = false;
            FRing = false;
            FBreak = false;
            FParity = false;
            FOverrun = false;
            FFraming = false;
            FPermanent = false;
            FQueryOpen = false;
            FPortType = VELTEREXPortType.velterexPortTypeSingle;
            // Created once per instance and kept in the field, so the same delegate object is
            // passed on every attach.
            lpFNVSPCPORTEvents = new VELTEREXPort.LPFNVSPCPORTEVENTS(FNVSPCPORTEvents);
            Common.OnCreate();
        }
        /// <summary>
        /// Detaches only while VELTEREXPortList reports the library as initialised; otherwise no
        /// native call is made from the finalizer.
        /// </summary>
        ~VELTEREXPort()
        {
            if (VELTEREXPortList.bApiInitialised)
                this.Detach();
        }

        [Description("")]
        public void Attach()
        {
            // This pointer is passed as the callback context and converted back to this instance
            // in FNVSPCPORTEvents. Its reference is released at once, as in ApiInit, so the port
            // can still be finalized and detached.
            IntPtr handle = Marshal.GetIUnknownForObject(this);
            Marshal.Release(handle);

            // A handle of 0 means the attach failed; the library's error code is then passed to
            // CreateExceptionAndError.
            hPort = VelteRexAttach(PortName, lpFNVSPCPORTEvents, handle);
            if (hPort == 0)
                Common.CreateExceptionAndError(VelteRexGetLastError());

            // it is important to set non default values after
            // port is attached because Set functions require
            // valid port handle.
            // If port handle is 0 these functions do nothing and save 
            // values.
            BitrateEmulation = FBitrateEmulation;
            Cts = FCts;
            Dcd = FDcd;
            Dsr = FDsr;
            Ring = FRing;
            Break = FBreak;
            Parity = FParity;
            Overrun = FOverrun;
            Framing = FFraming;
            // Permanent and QueryOpen go by PortName rather than hPort and tolerate
            // invalid-parameter and no-such-port errors, so they run whether or not the handle
            // above is valid.
            Permanent = FPermanent;
            QueryOpen = FQueryOpen;
            // PortType's setter is private and only stores the value, so this line makes no
            // library call; the getter reads the real type by name.
            PortType = FPortType;
        }

        [Description("")]
        public void Detach()
        {
            if (hPort == 0)
                return;
            // hPort is cleared only when the library confirms the detach; after a failed detach
            // the handle is kept and the handle-based members go on using it.
            if (VelteRexDetach(hPort))
                hPort = 0;
        }

        [Description("")]
        public uint Read(IntPtr DataBuffer, uint BytesToRead)
        {
            uint lpNumberOfBytesRead = 0;

            if (hPort == 0)
                return 0;

            if (!VelteRexRead(hPort, DataBuffer, BytesToRead, ref lpNumberOfBytesRead))
            {
                Common.CreateExceptionAndError(VelteRexGetLastError());
                return 0;
            }
            // The count reported by the library, which can be below BytesToRead.
            return lpNumberOfBytesRead;
        }

        [Description("")]
        public uint ReadArray(ref byte[] DataBuffer, uint BytesToRead)
        {
            // DataBuffer must already have room for the bytes read; the ref array itself is never
            // replaced with a new one.
            uint lpNumberOfBytesRead = 0;

            if (hPort == 0)
                return 0;

            // The library writes into this temporary unmanaged buffer, and only
            // lpNumberOfBytesRead bytes are copied out: with BytesToRead 10 and 4 bytes read,
            // DataBuffer[0..3] change and the rest keep their old values.
            IntPtr mem = Marshal.AllocHGlobal((int)BytesToRead);
            if (VelteRexRead(hPort, mem, BytesToRead, ref lpNumberOfBytesRead))
                Marshal.Copy(mem, DataBuffer, 0, (int)lpNumberOfBytesRead);
            else
            {
                Marshal.FreeHGlobal(mem);
                Common.CreateExceptionAndError(VelteRexGetLastError());
                return 0;
            }

            // Runs only on success; the error path freed the buffer already.
            Marshal.FreeHGlobal(mem);
            return lpNumberOfBytesRead;
        }

        [Description("")]
        public void Write(IntPtr DataBuffer, uint BytesToWrite)
        {
            // Nothing is sent when not attached, and no error is reported for it.
            if (hPort == 0)
                return;

            if (!VelteRexWrite(hPort, DataBuffer, BytesToWrite))
                Common.CreateExceptionAndError(VelteRexGetLastError());
        }

        [Description("")]
        public void WriteArray(byte[] DataBuffer, uint BytesToWrite)
        {
            if (hPort == 0)
                return;

            // The array is copied into unmanaged memory first; DataBuffer must have at least
            // BytesToWrite elements, and only its first BytesToWrite bytes are sent.
            IntPtr mem = Marshal.AllocHGlobal((int)BytesToWrite);
            Marshal.Copy(DataBuffer, 0, mem, (int)BytesToWrite);

            if (!VelteRexWrite(hPort, mem, BytesToWrite))
            {
                // Freed before the error is reported, so the buffer is released on this path as
                // well as after a successful write.
                Marshal.FreeHGlobal(mem);
                Common.CreateExceptionAndError(VelteRexGetLastError());
                return;
            }

            Marshal.FreeHGlobal(mem);
        }

        [Description("")]
        public void AllowPortOpen()
        {
            FAllowPortOpen = true;
        }

        #region Properties

        /// <summary>
        /// Identifies the port for Attach and for the name-based properties; changing it while
        /// attached is reported as velterexErrorPortAttached.
        /// </summary>
        public string PortName
        {
            get { return FPortName; }
            set
            {
                if (hPort != 0)
                    Common.CreateExceptionAndError(VELTEREXErrorCode.velterexErrorPortAttached);

                FPortName = value;

                // In the designer only the name is stored and bFirstTime stays set, so the create
                // and attach step still happens on the first run-time assignment.
                if (DesignMode)
                    return;

                // Later run-time assignments only store the name; they neither create, attach nor
                // register the port again.
                if (bFirstTime)
                {
                    bFirstTime = false;
                    // An empty or null name takes the registration branch even when the library is
                    // initialised.
                    if ((VELTEREXPortList.bApiInitialised) && (value != null) && (value != ""))
                    {
                        // VELTEREX.dll is initialised create port and
                        // call attach
                        VelteRexCreatePort(value);
                        Attach();
                    }
                    else
                        // VELTEREX.dll is NOT initialised. 
                        // Add the port to port list. 
                        VELTEREXPortList.addPort(this);
                }
            }
        }

        /// <summary>
        /// Read and written by port name, so it works before Attach; with an empty PortName no
        /// library call is made and only FPermanent is used.
        /// </summary>
        public bool Permanent
        {
            get
            {
                if ((PortName.Length != 0) && (!VelteRexGetPermanent(PortName, ref FPermanent)))
                {
                    VELTEREXErrorCode err = VelteRexGetLastError();
                    // An invalid-parameter or no-such-port error, as for a port not yet created,
                    // is not reported and the cached value is returned instead; any other error
                    // goes to CreateExceptionAndError.
                    if ((err == VELTEREXErrorCode.velterexErrorInvalidParameter) || (err == VELTEREXErrorCode.velterexErrorNoSuchPort))
                        return FPermanent;

                    Common.CreateExceptionAndError(VelteRexGetLastError());
                }
                return FPermanent;
            }
            set
            {
                // Cached first, so Attach can replay the value even when the library call below is
                // skipped or fails.
                FPermanent = value;
                if ((PortName.Length != 0) && (!VelteRexSetPermanent(PortName, value)))
                {
                    VELTEREXErrorCode err = VelteRexGetLastError();
                    if ((err == VELTEREXErrorCode.velterexErrorInvalidParameter) || (err == VELTEREXErrorCode.velterexErrorNoSuchPort))
                        return;

                    Common.CreateExceptionAndError(VelteRexGetLastError());
                }
            }
        }

        /// <summary>
        /// Same by-name pattern as Permanent: it works before Attach, skips the library for an
        /// empty PortName and falls back to FQueryOpen on invalid-parameter and no-such-port
        /// errors.
        /// </summary>
        public bool QueryOpen
        {
            get
            {
                if (PortName.Length != 0 && !VelteRexGetQueryOpen(PortName, ref FQueryOpen))
                {
                    VELTEREXErrorCode err = VelteRexGetLastError();
                    if (err == VELTEREXErrorCode.velterexErrorInvalidParameter ||
                        err == VELTEREXErrorCode.velterexErrorNoSuchPort)
                        return FQueryOpen;

                    Common.CreateExceptionAndError(VelteRexGetLastError());
                }
                return FQueryOpen;
            }
            set
            {
                // Stored before the library call, for the same replay in Attach as Permanent.
                FQueryOpen = value;
                if (PortName.Length != 0 && !VelteRexSetQueryOpen(PortName, value))
                {
                    VELTEREXErrorCode err = VelteRexGetLastError();
                    if (err == VELTEREXErrorCode.velterexErrorInvalidParameter ||
                        err == VELTEREXErrorCode.velterexErrorNoSuchPort)
                        return;

                    Common.CreateExceptionAndError(VelteRexGetLastError());
                }
            }
        }

        /// <summary>
        /// Read by name with the same error tolerance as Permanent; because the setter is private
        /// and only caches, code outside this class cannot change the type through this property.
        /// </summary>
        public VELTEREXPortType PortType
        {
            get
            {
                if (PortName.Length != 0 && !VelteRexGetPortType(PortName, ref FPortType))
                {
                    VELTEREXErrorCode err = VelteRexGetLastError();
                    if (err == VELTEREXErrorCode.velterexErrorInvalidParameter ||
                        err == VELTEREXErrorCode.velterexErrorNoSuchPort)
                        return FPortType;

                    Common.CreateExceptionAndError(VelteRexGetLastError());
                }
                return FPortType;
            }
            private set
            {
                FPortType = value;
            }
        }

        /// <summary>
        /// Handle-based pattern shared by the properties below: before Attach the getter returns
        /// and the setter stores only the cached field; while attached, the getter refreshes the
        /// field from the library and the setter caches the value and then sends it.
        /// </summary>
        public bool BitrateEmulation
        {
            get
            {
                if (hPort == 0)
                    return FBitrateEmulation;

                // Passing the field by ref makes the library's answer the new cached value, which
                // a later Attach would replay.
                if (!VelteRexGetBitrateEmulation(hPort, ref FBitrateEmulation))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
                return FBitrateEmulation;
            }
            set
            {
                // The cache is written before the handle check, so the value survives for the
                // replay in Attach even when not attached.
                FBitrateEmulation = value;
                if (hPort == 0)
                    return;

                if (!VelteRexSetBitrateEmulation(hPort, value))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        [Browsable(false)]
        public uint InQueueBytes
        {
            get
            {
                if (DesignMode)
                    return 0;

                uint cbInQueue = 0;
                if (!VelteRexGetInQueueBytes(hPort, ref cbInQueue))
                {
                    Common.CreateExceptionAndError(VelteRexGetLastError());
                    return 0;
                }
                return cbInQueue;
            }
        }

        /// <summary>
        /// Follows the BitrateEmulation pattern; a value set before Attach is sent to the port when
        /// Attach runs.
        /// </summary>
        public bool Cts
        {
            get
            {
                if (hPort == 0)
                    return FCts;

                if (!VelteRexGetCts(hPort, ref FCts))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
                return FCts;
            }
            set
            {
                FCts = value;
                if (hPort == 0)
                    return;

                if (!VelteRexSetCts(hPort, value))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// Same cached-then-sent pattern; while attached, every read asks the library rather than
        /// trusting FDcd.
        /// </summary>
        public bool Dcd
        {
            get
            {
                if (hPort == 0)
                    return FDcd;

                if (!VelteRexGetDcd(hPort, ref FDcd))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
                return FDcd;
            }
            set
            {
                FDcd = value;
                if (hPort == 0)
                    return;

                if (!VelteRexSetDcd(hPort, value))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// Same pattern as Cts; after Detach the getter returns the last value read or set.
        /// </summary>
        public bool Dsr
        {
            get
            {
                if (hPort == 0)
                    return FDsr;

                if (!VelteRexGetDsr(hPort, ref FDsr))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
                return FDsr;
            }
            set
            {
                FDsr = value;
                if (hPort == 0)
                    return;

                if (!VelteRexSetDsr(hPort, value))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// Same pattern as Cts, kept in FRing while not attached.
        /// </summary>
        public bool Ring
        {
            get
            {
                if (hPort == 0)
                    return FRing;

                if (!VelteRexGetRing(hPort, ref FRing))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
                return FRing;
            }
            set
            {
                FRing = value;
                if (hPort == 0)
                    return;

                if (!VelteRexSetRing(hPort, value))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// Same pattern; this on/off state is separate from the OnBreak event, which reports the
        /// value the library passes in the callback.
        /// </summary>
        public bool Break
        {
            get
            {
                if (hPort == 0)
                    return FBreak;

                if (!VelteRexGetBreak(hPort, ref FBreak))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
                return FBreak;
            }
            set
            {
                FBreak = value;
                if (hPort == 0)
                    return;

                if (!VelteRexSetBreak(hPort, value))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// A single on/off flag, as the import's bool shows, separate from the VELTEREXParity value
        /// raised by OnParity.
        /// </summary>
        public bool Parity
        {
            get
            {
                if (hPort == 0)
                    return FParity;

                if (!VelteRexGetParity(hPort, ref FParity))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
                return FParity;
            }
            set
            {
                FParity = value;
                if (hPort == 0)
                    return;

                if (!VelteRexSetParity(hPort, value))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// Same pattern as Cts; the value set before Attach is replayed there after Parity.
        /// </summary>
        public bool Overrun
        {
            get
            {
                if (hPort == 0)
                    return FOverrun;

                if (!VelteRexGetOverrun(hPort, ref FOverrun))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
                return FOverrun;
            }
            set
            {
                FOverrun = value;
                if (hPort == 0)
                    return;

                if (!VelteRexSetOverrun(hPort, value))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }

        /// <summary>
        /// Same pattern as Cts and the last value replayed by Attach before the name-based
        /// properties.
        /// </summary>
        public bool Framing
        {
            get
            {
                if (hPort == 0)
                    return FFraming;

                if (!VelteRexGetFraming(hPort, ref FFraming))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
                return FFraming;
            }
            set
            {
                FFraming = value;
                if (hPort == 0)
                    return;

                if (!VelteRexSetFraming(hPort, value))
                    Common.CreateExceptionAndError(VelteRexGetLastError());
            }
        }
        #endregion
    }
}
