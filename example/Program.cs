using System;
using System.Runtime.InteropServices;
using daldenia.PSXDTVLib;

// A caller of PSXDTVLib, run with mono against the stand-ins in stubs/ (see README).
static class Program
{
    // The stand-in keyboard of stubs/winstub.c: 1 when a window holding the hotkey consumed it.
    [DllImport("libwinstub.so")]
    static extern int PressKey(uint modifiers, uint vk);

    static void PressPrintScreen(string name, uint modifiers)
    {
        Console.WriteLine("  {0}: {1}", name, PressKey(modifiers, 44) == 1 ? "consumed" : "not consumed");
    }

    static void Main()
    {
        using (HookPrintScreen hook = new HookPrintScreen())
        {
            hook.SetPreventSnapshot(true);
            Console.WriteLine("prevent on");
            PressPrintScreen("Print Screen", 0);
            PressPrintScreen("Ctrl+Print Screen", 2);
            hook.SetPreventSnapshot(false);
            Console.WriteLine("prevent off");
            PressPrintScreen("Print Screen", 0);
            PressPrintScreen("Ctrl+Print Screen", 2);
        }
        Console.WriteLine("tuner: {0}", TunerDevice.GetStatus("{4d36e96c-e325-11ce-bfc1-08002be10318}", "USB\\VID_0BDA&PID_2838"));
    }
}
