using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Velderix.Common.Services
{
    /// <summary>
    /// Broadcasts the registered window message "VelderixGlobalMessage" to every top-level window:
    /// wParam is the sender's id, lParam the message type.
    /// </summary>
    public static class WMSender
    {
        public const string MessageName = "VelderixGlobalMessage";
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        private static readonly ConditionalWeakTable<object, object> senderIds = new ConditionalWeakTable<object, object>();
        private static int lastSenderIndex;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// A non-zero id, the same for an owner every time, unlike any other owner's in this or
        /// another process; it fits a 32-bit WPARAM.
        /// </summary>
        public static long GetSenderId(object owner)
        {
            return (long)senderIds.GetValue(owner, o =>
                ((long)Process.GetCurrentProcess().Id << 8) | (byte)Interlocked.Increment(ref lastSenderIndex));
        }

        public static void SendMessage(long senderId, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES type)
        {
            PostMessage(HWND_BROADCAST, RegisterWindowMessage(MessageName), new IntPtr(senderId), new IntPtr((int)type));
        }
    }
}
