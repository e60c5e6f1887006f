using System;
using System.Runtime.InteropServices;
using daldenia.PSXDTVLib;
using Xunit;

namespace daldenia.PSXDTVLib.Tests
{
    public class HookPrintScreenTests
    {
        // The stand-in keyboard and hotkey table of stubs/winstub.c.
        [DllImport("libwinstub.so")]
        static extern int PressKey(uint modifiers, uint vk);

        [DllImport("libwinstub.so")]
        static extern int RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);

        [DllImport("libwinstub.so")]
        static extern int UnregisterHotKey(IntPtr hwnd, int id);

        const uint PrintScreen = 44;

        // Presses Print Screen with each modifier combination (Alt 1, Ctrl 2, Shift 4).
        static void AssertConsumed(bool consumed, params uint[] modifiers)
        {
            foreach (uint m in modifiers)
            {
                Assert.True((PressKey(m, PrintScreen) == 1) == consumed, "modifiers " + m);
            }
        }

        [Fact]
        public void PreventOnConsumesPrintScreenUntilTurnedOffOrDisposed()
        {
            HookPrintScreen hook = new HookPrintScreen();
            AssertConsumed(false, 0, 2);
            hook.SetPreventSnapshot(true);
            AssertConsumed(true, 0, 1, 2, 3, 4, 5, 6, 7);
            hook.SetPreventSnapshot(false);
            AssertConsumed(false, 0, 1, 2, 3, 4, 5, 6, 7);

            hook.SetPreventSnapshot(true);
            // Dispose releases all eight combinations while prevention is still on. A second
            // Dispose is tolerated, and turning prevention on after disposal claims nothing.
            hook.Dispose();
            AssertConsumed(false, 0, 1, 2, 3, 4, 5, 6, 7);
            hook.Dispose();
            hook.SetPreventSnapshot(true);
            AssertConsumed(false, 0);
        }

        [Fact]
        public void CombinationHeldElsewhereStaysUnclaimedWhileTheRestAreClaimed()
        {
            // Ctrl+Print Screen is held by another program before prevention starts.
            Assert.Equal(1, RegisterHotKey(IntPtr.Zero, 1, 2, PrintScreen));
            using (HookPrintScreen hook = new HookPrintScreen())
            {
                hook.SetPreventSnapshot(true);
                // The other holder lets go only after the hook tried Ctrl+Print Screen. Because
                // SetHotKeys ignores registration failures and does not retry, modifier 2 stays
                // unconsumed while the other seven are consumed.
                Assert.Equal(1, UnregisterHotKey(IntPtr.Zero, 1));
                AssertConsumed(false, 2);
                AssertConsumed(true, 0, 1, 3, 4, 5, 6, 7);
            }
        }
    }
}
