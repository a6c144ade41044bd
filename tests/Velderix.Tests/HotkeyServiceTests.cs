/*
 * Drives HotkeyService with raw key-down calls instead of a keyboard hook. The return value of
 * KeyDown tells whether a hotkey fired. The tests cover firing on a second press inside the delay
 * given to the constructor, unregistering with an empty key, refusing a key without modifiers, and
 * a single-press key that works only while enabled.
 */
using System;
using System.Threading;
using Shared.Common.Classes;
using Shared.Common.Enums;
using Shared.Common.Services;
using Xunit;

namespace Velderix.Tests
{
    public class HotkeyServiceTests
    {
        /// <summary>
        /// Win32 modifier bits and virtual-key codes: Alt 1 and Control 2, combined with |, and the
        /// keys C, T and Space.
        /// </summary>
        private const int Control = 2, Alt = 1, VkC = 0x43, VkT = 0x54, VkSpace = 0x20;

        [Fact]
        public void DoublePressFiresOnceInsideTheDelayAndNotAfterIt()
        {
            // 200 is the delay in milliseconds within which the second press must follow the
            // first.
            var service = new HotkeyService(200, null);
            var fired = new ManualResetEventSlim();
            service.SetHandler(VelderixHotkeys.Standard, hotkey => fired.Set());
            service.Register(VelderixHotkeys.Standard, "ctrl+alt+t");

            // The first Ctrl+Alt+T only arms the hotkey, a different key in between does not reset
            // it, and the second press fires it. A third press starts a new pair, so it returns
            // false.
            Assert.False(service.KeyDown(VkT, Control | Alt));
            Assert.False(service.KeyDown(VkC, Control));
            Assert.True(service.KeyDown(VkT, Control | Alt));
            Assert.True(fired.Wait(5000));
            Assert.False(service.KeyDown(VkT, Control | Alt));

            Assert.False(service.KeyDown(VkC, Control));
            // Waiting 300 ms, longer than the 200 ms delay, lets the earlier press expire, so the
            // next press counts as a first one again.
            Thread.Sleep(300);
            Assert.False(service.KeyDown(VkT, Control | Alt));
        }

        [Fact]
        public void EmptyKeyUnregistersAndLoneKeyIsRefused()
        {
            var service = new HotkeyService(2000, null);
            service.Register(VelderixHotkeys.Standard, "ctrl+c");
            // After registering Standard, the VelderixApp entry reports that key in friendly form,
            // with words capitalised and joined by "+".
            Assert.Equal("Ctrl+C", service.GetKeyStringFriendly(VelderixHotkeys.VelderixApp));
            Assert.False(service.KeyDown(VkC, Control));
            Assert.True(service.KeyDown(VkC, Control));

            // An empty key unregisters the hotkey: its friendly text becomes "" and no number of
            // presses fires it.
            service.Register(VelderixHotkeys.Standard, "");
            Assert.Equal("", service.GetKeyStringFriendly(VelderixHotkeys.Standard));
            Assert.False(service.KeyDown(VkC, Control));
            Assert.False(service.KeyDown(VkC, Control));

            Assert.Throws<ArgumentException>(() => service.Register(VelderixHotkeys.Standard, "t"));
        }

        [Fact]
        public void QuickSearchKeyFiresOnlyWhileEnabled()
        {
            // A key definition given to the constructor may be a lone key such as "space", unlike
            // Register above. It starts disabled and, once enabled, fires on one press instead of
            // two.
            var service = new HotkeyService(2000, new[] { new HotkeyDefinition(VelderixHotkeys.QuickSearchSpace, "space") });
            Assert.Equal("Space", service.GetKeyStringFriendly(VelderixHotkeys.QuickSearchSpace));
            Assert.False(service.KeyDown(VkSpace, 0));

            service.SetEnabled(VelderixHotkeys.QuickSearchSpace, true);
            Assert.True(service.KeyDown(VkSpace, 0));

            service.SetEnabled(VelderixHotkeys.QuickSearchSpace, false);
            Assert.False(service.KeyDown(VkSpace, 0));
        }
    }
}
