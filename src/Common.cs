/*
 * Holds the native imports and helpers shared across the library. OnCreate probes for the service
 * by trying to create a named pipe as its first instance, and stores the result in the static
 * isSrvRun. CreateExceptionAndError reads isSrvRun: while it is false, every error code is ignored
 * and the method just returns. The control's constructor calls OnCreate, so the probe is in place
 * before any native call. Fire delivers event callbacks one handler at a time.
 */
namespace SelroLix.VSPC
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    internal class Common
    {
        public const string DllName = "velterex.dll";
        public const uint PIPE_ACCESS_DUPLEX = 3;
        public const uint FILE_FLAG_FIRST_PIPE_INSTANCE = 524288;
        public const uint INVALID_HANDLE_VALUE = uint.MaxValue;
        /// <summary>
        /// Static, so one probe result is shared by every control in the process; only OnCreate
        /// writes it.
        /// </summary>
        public static bool isSrvRun = false;

        [DllImport("velterex.dll", EntryPoint="VelteRexGetErrorMessageW", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true)]
        public static extern uint VelteRexGetErrorMessage(VELTEREXErrorCode error, IntPtr lpBuffer, uint cchBuffer);
        /// <summary>
        /// Throws only for a non-success code while isSrvRun is true; otherwise it returns, and
        /// callers carry on after the failed call.
        /// </summary>
        public static void CreateExceptionAndError(VELTEREXErrorCode EC)
        {
            if ((EC != VELTEREXErrorCode.velterexErrorSuccess) && isSrvRun)
            {
                uint cchBuffer = 250;
                // The 250 counts characters, so 500 bytes are allocated because each UTF-16
                // character takes two bytes.
                IntPtr lpBuffer = Marshal.AllocHGlobal((int) cchBuffer * 2);
                // The return value is taken as the number of characters written; zero means no
                // message could be fetched.
                uint messageLength = VelteRexGetErrorMessage(EC, lpBuffer, cchBuffer);
                if (messageLength > 0)
                {
                    // Reads exactly messageLength characters, so a terminating NUL is not
                    // required.
                    string errorMessage = Marshal.PtrToStringAuto(lpBuffer, (int) messageLength);
                    // Freed before the throw, because the throw leaves the method and the final
                    // FreeHGlobal would never run.
                    Marshal.FreeHGlobal(lpBuffer);
                    throw new VELTEREXException(EC, errorMessage);
                }
                Marshal.FreeHGlobal(lpBuffer);
                throw new VELTEREXException(EC, "!!!Error calling VelteRexGetErrorMessage API function!!!");
            }
        }

        [DllImport("kernel32.dll", EntryPoint="CreateNamedPipe", SetLastError=true)]
        private static extern IntPtr CreateNamedPipe(string lpName, uint dwOpenMode, uint dwPipeMode, uint nMaxInstances, uint nOutBufferSize, uint nInBufferSize, uint nDefaultTimeOut, IntPtr lpSecurityAttributes);
        [DllImport("kernel32.dll", EntryPoint="CloseHandle", SetLastError=true)]
        private static extern bool CloseHandle(IntPtr hHandle);
        /// <summary>
        /// Each handler is called separately, so each can be routed to its own target's thread. An
        /// exception from one handler stops the remaining ones.
        /// </summary>
        public static void Fire(Delegate del, bool async, params object[] args)
        {
            if (del != null)
            {
                Delegate[] invocationList = del.GetInvocationList();
                if ((invocationList != null) && (invocationList.Length != 0))
                {
                    int index = 0;
                    while (index < invocationList.Length)
                    {
                        Delegate handler = invocationList[index];
                        ISynchronizeInvoke invoke = null;
                        try
                        {
                            // The check uses the Target of this handler.
                            if (!(handler.Target is ISynchronizeInvoke))
                            {
                                invoke = null;
                            }
                            else
                            {
                                invoke = (ISynchronizeInvoke) handler.Target;
                            }
                        }
                        catch
                        {
                            // If reading Target fails for any reason, the handler is simply called
                            // directly on the current thread.
                            invoke = null;
                        }
                        if ((invoke == null) || !invoke.InvokeRequired)
                        {
                            handler.DynamicInvoke(args);
                        }
                        else
                        {
                            // ISynchronizeInvoke.Invoke blocks until the handler has run on the
                            // target's thread.
                            invoke.Invoke(handler, args);
                        }
                        index++;
                    }
                }
            }
        }

        public static void OnCreate()
        {
            // With FILE_FLAG_FIRST_PIPE_INSTANCE the call fails if a pipe of this name already
            // exists, and that failure is read as the service being present.
            IntPtr handle = CreateNamedPipe(@"\\.\pipe\AFC81CB4-EC9A-4918-B4CC-F7C5DC8459E8", PIPE_ACCESS_DUPLEX | FILE_FLAG_FIRST_PIPE_INSTANCE, 0, 1, 0, 0, 0, IntPtr.Zero);
            // A result of -1 is INVALID_HANDLE_VALUE.
            if (handle.ToInt32() == -1)
            {
                isSrvRun = true;
            }
            else
            {
                isSrvRun = false;
                // The probe pipe is closed at once; a pipe left open would make a later OnCreate
                // in this process read the service as running.
                CloseHandle(handle);
            }
        }
    }
}
