/*
 * Internal port event codes, numbered as uint from 0: open, query and close come first, then
 * received characters, modem lines, line settings, special characters, timeouts and flow-control
 * options.
 */
using System.ComponentModel;

namespace SelroLix.VSPC
{
	[Description("VELTEREXPortEvent")] 
	internal enum VELTEREXPortEvent: uint
	{
		velterexPortEventOpen = 0,
		/// <summary>
		/// Each later member is the previous value plus one, so RxChar is 4 and UseErrorChar is 32;
		/// inserting or reordering members shifts every code after it.
		/// </summary>
		velterexPortEventOpenBeforeAttach,
		velterexPortEventQueryOpen,
		velterexPortEventClose,
		velterexPortEventRxChar,
		velterexPortEventDtr,
		velterexPortEventRts,
		velterexPortEventBaudRate,
		velterexPortEventDataBits,
		velterexPortEventParity,
		velterexPortEventStopBits,
		velterexPortEventBreak,
		velterexPortEventPurge,
		velterexPortEventXonLim,
		velterexPortEventXoffLim,
		velterexPortEventXonChar,
		velterexPortEventXoffChar,
		velterexPortEventErrorChar,
		velterexPortEventEofChar,
		velterexPortEventEvtChar,
		velterexPortEventBreakChar,
		velterexPortEventTimeouts,
		velterexPortEventOutxCtsFlow,
		velterexPortEventOutxDsrFlow,
		velterexPortEventDtrControl,
		velterexPortEventDsrSensitivity,
		velterexPortEventTXContinueOnXoff,
		velterexPortEventOutX,
		velterexPortEventInX,
		velterexPortEventNull,
		velterexPortEventRtsControl,
		velterexPortEventAbortOnError,
		velterexPortEventUseErrorChar
	}
}
