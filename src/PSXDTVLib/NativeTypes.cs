// Win32 layouts: the native side fills fields that no C# code assigns.
#pragma warning disable 649
using System.Runtime.InteropServices;

namespace daldenia.PSXDTVLib
{
    /// <summary>
    /// One hook window: its handle at byte offset 0 and the six hotkey ids that SetHotKeys reads
    /// at byte offsets 8 to 28. The explicit layout keeps those offsets in a 64-bit process.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    internal unsafe struct HookWindow
    {
        [FieldOffset(0)]
        public HWND__* hwnd;

        [FieldOffset(8)]
        public fixed int hotKeyIds[6];
    }

    // Opaque Win32 handle types, only ever used through pointers.
    internal struct HWND__
    {
    }

    internal struct HMENU__
    {
    }

    internal struct HINSTANCE__
    {
    }

    internal struct tagRECT
    {
        public int left, top, right, bottom;
    }

    internal unsafe struct tagWNDCLASSEXW
    {
        public uint cbSize;
        public uint style;
        public void* lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public HINSTANCE__* hInstance;
        public void* hIcon;
        public void* hCursor;
        public void* hbrBackground;
        public char* lpszMenuName;
        public char* lpszClassName;
        public void* hIconSm;
    }

    internal unsafe struct _GUID
    {
        public uint Data1;
        public ushort Data2;
        public ushort Data3;
        public fixed byte Data4[8];
    }

    internal struct _SP_DEVINFO_DATA
    {
        public uint cbSize;
        public _GUID ClassGuid;
        public uint DevInst;
        public System.UIntPtr Reserved;
    }
}
