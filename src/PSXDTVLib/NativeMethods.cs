/*
 * Wraps Win32 calls for two jobs: a hidden window that claims Print Screen hotkeys, and a lookup
 * of a device's status through SetupAPI and the configuration manager. CreateHookWindow allocates
 * a HookWindow in native memory and passes it to CreateWindowExW. StaticWindowProc attaches it to
 * the window at WM_NCCREATE, writes the window handle into its first field on every message, and
 * forwards to WindowProc. SetHotKeys and DestroyHookWindow read that handle, so they only work
 * once the window exists; DestroyHookWindow unregisters the keys and then sends a private message
 * that makes WindowProc destroy the window. GetDeviceStatus shares no state with the window code,
 * and the DEBUG define keeps the Debug.WriteLine in WindowProc compiled in.
 */
#define DEBUG
#pragma warning disable 1591

namespace daldenia {
    namespace PSXDTVLib {
        
        /// <summary>
        /// Thin P/Invoke layer whose methods work on raw pointers, so every caller must run in an
        /// unsafe context and owns the native memory it gets back.
        /// </summary>
        internal class NativeMethods {
            
            // Methods
            [System.Runtime.InteropServices.DllImportAttribute("kernel32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern void Sleep(uint dwMilliseconds);

            [System.Runtime.InteropServices.DllImportAttribute("msvcrt.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe void delete (void* ptr);

            [System.Runtime.InteropServices.DllImportAttribute("msvcrt.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe void* @new(uint size);

            [System.Runtime.InteropServices.DllImportAttribute("user32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe int IsWindow(HWND__* hWnd);

            [System.Runtime.InteropServices.DllImportAttribute("user32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe int DestroyWindow(HWND__* hWnd);

            [System.Runtime.InteropServices.DllImportAttribute("user32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe int GetWindowRect(HWND__* hWnd, tagRECT* lpRect);

            [System.Runtime.InteropServices.DllImportAttribute("user32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe int UnregisterHotKey(HWND__* hWnd, int id);

            [System.Runtime.InteropServices.DllImportAttribute("user32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe int RegisterHotKey(HWND__* hWnd, int id, uint fsModifiers, uint vk);

            [System.Runtime.InteropServices.DllImportAttribute("user32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe int DefWindowProcW(HWND__* hWnd, uint Msg, uint wParam, int lParam);

            [System.Runtime.InteropServices.DllImportAttribute("user32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe int GetWindowLongW(HWND__* hWnd, int nIndex);

            [System.Runtime.InteropServices.DllImportAttribute("user32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe int SetWindowLongW(HWND__* hWnd, int nIndex, int dwNewLong);

            /// <summary>
            /// Returns null on failure; CreateHookWindow relies on that to decide whether to free
            /// its HookWindow.
            /// </summary>
            [System.Runtime.InteropServices.DllImportAttribute("user32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe HWND__* CreateWindowExW(uint dwExStyle, char* lpClassName, char* lpWindowName, uint dwStyle, int X, int Y, int nWidth, int nHeight, HWND__* hWndParent, HMENU__* hMenu, HINSTANCE__* hInstance, void* lpParam);

            [System.Runtime.InteropServices.DllImportAttribute("user32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe ushort RegisterClassExW(tagWNDCLASSEXW* lpwcx);

            [System.Runtime.InteropServices.DllImportAttribute("user32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe int SendMessageW(HWND__* hWnd, uint Msg, uint wParam, int lParam);

            [System.Runtime.InteropServices.DllImportAttribute("kernel32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe ushort GlobalAddAtomW(char* lpString);

            [System.Runtime.InteropServices.DllImportAttribute("setupapi.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe int SetupDiDestroyDeviceInfoList(void* DeviceInfoSet);

            [System.Runtime.InteropServices.DllImportAttribute("cfgmgr32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe uint CM_Get_DevNode_Status(uint* pulStatus, uint* pulProblemNumber, uint dnDevInst, uint ulFlags);

            [System.Runtime.InteropServices.DllImportAttribute("msvcrt.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe uint wcslen(char* str);

            /// <summary>
            /// Compares at most count characters without regard to case and returns 0 when they
            /// match, which is how GetDeviceStatus turns a full comparison into a prefix test.
            /// </summary>
            [System.Runtime.InteropServices.DllImportAttribute("msvcrt.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe int _wcsnicmp(char* string1, char* string2, uint count);

            [System.Runtime.InteropServices.DllImportAttribute("cfgmgr32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe uint CM_Get_Device_IDW(uint dnDevInst, char* Buffer, uint BufferLen, uint ulFlags);

            [System.Runtime.InteropServices.DllImportAttribute("setupapi.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe int SetupDiEnumDeviceInfo(void* DeviceInfoSet, uint MemberIndex, _SP_DEVINFO_DATA* DeviceInfoData);

            /// <summary>
            /// Returns a device information set that must be released with
            /// SetupDiDestroyDeviceInfoList.
            /// </summary>
            [System.Runtime.InteropServices.DllImportAttribute("setupapi.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe void* SetupDiGetClassDevsExW(_GUID* ClassGuid, char* Enumerator, HWND__* hwndParent, uint Flags, void* DeviceInfoSet, char* MachineName, void* Reserved);

            [System.Runtime.InteropServices.DllImportAttribute("ole32.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            [System.Security.SuppressUnmanagedCodeSecurity()]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
            public static extern unsafe int CLSIDFromString(char* lpsz, _GUID* pclsid);

            // The window procedure of the hook window class, kept alive here for as long as the
            // class stays registered, which is the life of the process.
            static WindowProcDelegate windowProc_;

            /// <summary>
            /// Has the shape of a window procedure with 32-bit wParam and lParam, matching the
            /// DefWindowProcW and SendMessageW imports above.
            /// </summary>
            internal unsafe delegate int WindowProcDelegate(HWND__* hwnd, uint msg, uint wparam, int lparam);

            /// <summary>
            /// Creates a hidden hook window. The HookWindow is allocated with new and zeroed, and
            /// its six id slots get atoms from GlobalAddAtomW. The window class is registered on
            /// the first call. The HookWindow is handed to CreateWindowExW as lpParam, which
            /// StaticWindowProc stores at WM_NCCREATE. When no window is created, the HookWindow
            /// is freed and null is returned.
            /// </summary>
            internal static unsafe HookWindow* CreateHookWindow()
            {
                HookWindow* t = (HookWindow*)@new((uint)sizeof(HookWindow));
                tagWNDCLASSEXW wc;
                int i;
                *t = default(HookWindow);
                for (i = 0; i < 6; i++)
                {
                    // Builds the names HotKey0 through HotKey5 under the library prefix; each call
                    // to GlobalAddAtomW returns an atom for its name, giving six distinct hotkey
                    // ids.
                    fixed (char* name = "daldenia.PSXDTVLib.HotKey" + i)
                    {
                        t->hotKeyIds[i] = GlobalAddAtomW(name);
                    }
                }

                fixed (char* className = "daldenia.PSXDTVLib.HookWindow")
                {
                    // Registers the class only once per process; holding the delegate in a static
                    // field keeps it reachable, so the function pointer stored in the class stays
                    // valid.
                    if (windowProc_ == null)
                    {
                        windowProc_ = StaticWindowProc;
                        wc = default(tagWNDCLASSEXW);
                        wc.cbSize = (uint)sizeof(tagWNDCLASSEXW);
                        wc.lpfnWndProc = (void*)System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(windowProc_);
                        wc.lpszClassName = className;
                        RegisterClassExW(&wc);
                    }
                    // CreateWindowExW sends WM_NCCREATE before it returns, so StaticWindowProc has
                    // stored t in the window's user data by the time this call finishes. With no
                    // WS_VISIBLE style and zero size the window is never shown.
                    if (CreateWindowExW(0, className, className, 0, 0, 0, 0, 0, null, null, null, t) == null)
                    {
                        delete(t);
                        t = null;
                    }
                }
                return t;
            }

            /// <summary>
            /// Tears down a window made by CreateHookWindow: first unregisters every hotkey while
            /// the handle is still valid, then asks the window to destroy itself. The HookWindow
            /// memory is left to the caller.
            /// </summary>
            internal static unsafe void DestroyHookWindow(HookWindow* t)
            {
                // A zero first field means StaticWindowProc never ran for this HookWindow, so
                // there is no handle to unregister from or send to.
                if ((*((int*)t) != 0))
                {
                    SetHotKeys(t, false);
                    // 32769 is WM_APP + 1; WindowProc answers it with DestroyWindow. SendMessage
                    // does not return until the message is handled.
                    SendMessage(*((HWND__**)t), 32769, 0, 0);
                }
            }

            /// <summary>
            /// Entry point the window class calls for every message; it finds the HookWindow for
            /// the window and hands the message to WindowProc, or to DefWindowProcW when none is
            /// attached yet.
            /// </summary>
            internal static unsafe int StaticWindowProc(HWND__* hwnd, uint msg, uint wparam, int lparam)
            {
                HookWindow* window;
                int result;
                if ((msg == 129))
                {
                    // On WM_NCCREATE (129) lparam points to a CREATESTRUCTW whose first field is
                    // the lpParam given to CreateWindowExW, that is the HookWindow; it is stored
                    // in the user data slot (GWL_USERDATA, -21).
                    SetWindowLongW(hwnd, -21, (*((int*)lparam)));
                }

                // Messages that arrive before WM_NCCREATE find an empty user data slot here and go
                // to DefWindowProcW.
                window = (HookWindow*)GetWindowLongW(hwnd, -21);
                // Once a HookWindow is attached, the handle is written to its first field on each
                // message, which is where SetHotKeys and DestroyHookWindow read it.
                if ((window != null))
                {
                    *((HWND__**)window) = hwnd;
                    result = WindowProc(window, hwnd, msg, wparam, lparam);
                }
                else
                {
                    result = DefWindowProcW(hwnd, msg, wparam, lparam);
                }
                return result;
            }

            /// <summary>
            /// Registers or unregisters eight hotkeys, all on virtual key 44 (VK_SNAPSHOT, Print
            /// Screen), against the window handle stored in the HookWindow. The window must already
            /// exist, since the handle comes from its first field.
            /// </summary>
            internal static unsafe void SetHotKeys(HookWindow* t, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool register)
            {
                if (register)
                {
                    // Ids -2 and -1 are the reserved IDHOT_SNAPDESKTOP and IDHOT_SNAPWINDOW, bound
                    // to Print Screen alone and Alt+Print Screen.
                    RegisterHotKey(*((HWND__**)t), -2, 0, 44);
                    // The remaining six ids are read as ints from offsets 8 through 28, with
                    // modifiers Ctrl (2), Shift (4), Ctrl+Shift (6), Alt+Shift (5), Alt+Ctrl (3)
                    // and Alt+Ctrl+Shift (7); modifier bits are Alt 1, Ctrl 2, Shift 4.
                    RegisterHotKey(*((HWND__**)t), *((int*)((byte*)t + 8)), 2, 44);
                    RegisterHotKey(*((HWND__**)t), *((int*)((byte*)t + 12)), 4, 44);
                    RegisterHotKey(*((HWND__**)t), -1, 1, 44);
                    RegisterHotKey(*((HWND__**)t), *((int*)((byte*)t + 16)), 6, 44);
                    RegisterHotKey(*((HWND__**)t), *((int*)((byte*)t + 20)), 5, 44);
                    RegisterHotKey(*((HWND__**)t), *((int*)((byte*)t + 24)), 3, 44);
                    RegisterHotKey(*((HWND__**)t), *((int*)((byte*)t + 28)), 7, 44);
                } else
                {
                    int i;
                    // Unregistering needs only the ids, so the same two reserved ids and the same
                    // six offsets are released here.
                    UnregisterHotKey(*((HWND__**)t), -2);
                    UnregisterHotKey(*((HWND__**)t), -1);

                    for (i = 0; i < 6; i++)
                    {
                        // Offsets step by 4 from 8, so i = 0 reads offset 8 and i = 5 reads offset
                        // 28, the same ints the register branch used.
                        UnregisterHotKey(*((HWND__**)t), *((int*)((byte*)t + 8 + (i * 4))));
                    }
                }
            }

            /// <summary>
            /// Handles the messages this window cares about and passes the rest to DefWindowProcW.
            /// </summary>
            internal static unsafe int WindowProc(HookWindow* t, HWND__* hwnd, uint msg, uint wparam, int lparam)
            {
                int result;
                switch (msg)
                {
                    // WM_CLOSE (16) returns 0 without destroying the window, so only the private
                    // message 32769 sent by DestroyHookWindow closes it.
                    case 16:
                    {
                        result = 0;
                        break;
                    }
                    // WM_HOTKEY (786); wparam is the id of the hotkey that fired, one of -2, -1 or
                    // the six ids in the HookWindow.
                    case 786:
                    {
                        System.Diagnostics.Debug.WriteLine(string.Format("WM_HOTKEY {0}", wparam));
                        result = 0;
                        break;
                    }
                    // WM_CREATE (1) returns 0 so that window creation goes on.
                    case 1:
                    {
                        result = 0;
                        break;
                    }
                    // WM_DESTROY (2); nothing is freed here.
                    case 2:
                    {
                        result = 0;
                        break;
                    }
                    case 32769:
                    {
                        // Destroys the window from its own procedure after DestroyHookWindow has
                        // unregistered the hotkeys.
                        DestroyWindow(hwnd);
                        result = 0;
                        break;
                    }
                    default:
                    {
                        result = DefWindowProcW(hwnd, msg, wparam, lparam);
                        break;
                    }
                }
                return result;
            }

            /// <summary>
            /// Finds the first present device of the class classGuid whose device id starts with
            /// deviceIdPrefix, compared without case, and returns its DeviceStatus: 0 (OK) when it
            /// is started and has no problem, 2 (Disabled) otherwise. 1 (NotFounded) when no
            /// device matches or classGuid cannot be parsed. The device list is always freed.
            /// </summary>
            internal static unsafe int GetDeviceStatus(char* classGuid, char* deviceIdPrefix)
            {
                _GUID guid;
                _SP_DEVINFO_DATA data;
                // 201 is MAX_DEVICE_ID_LEN (200) and the terminating null.
                char* id = stackalloc char[201];
                uint i, status = 0, problem = 0;
                void* list;
                // Starts at 1 (NotFounded), which stays as the result when the loop finds no
                // matching device.
                int result = 1;
                // CLSIDFromString returns a negative HRESULT when the string is not a valid GUID;
                // the function returns before any device list is made.
                if ((CLSIDFromString(classGuid, &guid) < 0))
                {
                    return 1;
                }

                // 2 is DIGCF_PRESENT.
                list = SetupDiGetClassDevsExW(&guid, null, null, 2, null, null, null);
                // SetupDiEnumDeviceInfo requires cbSize to be set, and the same struct is reused
                // on every pass.
                data.cbSize = (uint)sizeof(_SP_DEVINFO_DATA);
                // Enumeration ends when SetupDiEnumDeviceInfo returns 0 after the last device in
                // the set.
                for (i = 0; SetupDiEnumDeviceInfo(list, i, &data) != 0; i++)
                {
                    // CM_Get_Device_IDW returns 0 (CR_SUCCESS) when it fills id. Only
                    // wcslen(deviceIdPrefix) characters are compared, so a prefix of USB\VID_1234
                    // matches USB\VID_1234&PID_0001\5&ABC.
                    if ((CM_Get_Device_IDW(data.DevInst, id, 201, 0) == 0) && (_wcsnicmp(id, deviceIdPrefix, wcslen(deviceIdPrefix)) == 0))
                    {
                        CM_Get_DevNode_Status(&status, &problem, data.DevInst, 0);
                        // 0x400 is DN_HAS_PROBLEM and 0x8 is DN_STARTED.
                        result = (((status & 0x400) != 0) || ((status & 0x8) == 0)) ? 2 : 0;
                        // Only the first matching device decides the result.
                        break;
                    }
                }
                SetupDiDestroyDeviceInfoList(list);
                return result;
            }

            #pragma warning disable 1591
            /// <summary>
            /// Forwards to SendMessageW unchanged; DestroyHookWindow uses it to deliver the private
            /// destroy message.
            /// </summary>
            internal static unsafe int SendMessage(HWND__* hWnd, uint Msg, uint wParam, int lParam)
            {
                return SendMessageW(hWnd, Msg, wParam, lParam);
            }
            #pragma warning restore 1591
        }
    }
}

#pragma warning restore 1591
