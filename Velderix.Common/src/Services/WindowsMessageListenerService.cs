/*
 * Turns registered window messages into Message events on the thread that created the listener.
 * RegisterMessage records each message's system-wide id under its name, and the window the
 * constructor creates receives the broadcasts. WndProc looks each incoming message id up in that
 * table and raises Message only for recorded ids, so a name must be registered before its messages
 * are reported.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Velderix.Common.Services
{
    public class WindowsMessageEventArgs : EventArgs
    {
        public string Name { get; set; }

        public long SenderId { get; set; }

        public int MessageId { get; set; }
    }

    /// <summary>
    /// Receives registered window messages in a hidden top-level window on the creating thread,
    /// which broadcasts reach (a message-only window would not), and raises Message there.
    /// </summary>
    public class WindowsMessageListenerService : NativeWindow
    {
        /// <summary>
        /// Keys are the ids RegisterWindowMessage returns, values the names passed to
        /// RegisterMessage.
        /// </summary>
        private readonly Dictionary<int, string> _messages = new Dictionary<int, string>();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string lpString);

        public event EventHandler<WindowsMessageEventArgs> Message;

        public WindowsMessageListenerService()
        {
            CreateHandle(new CreateParams());
        }

        public void RegisterMessage(string name)
        {
            // The same name yields the same id in every process, so registering it twice keeps one
            // entry.
            _messages[(int)RegisterWindowMessage(name)] = name;
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (_messages.TryGetValue(m.Msg, out var name))
            {
                // wParam and lParam are unpacked the way WMSender packs them: sender id, then
                // message type.
                Message?.Invoke(this, new WindowsMessageEventArgs
                {
                    Name = name,
                    SenderId = m.WParam.ToInt64(),
                    MessageId = m.LParam.ToInt32()
                });
            }
            // Every message, matched or not, still goes to default handling.
            base.WndProc(ref m);
        }
    }
}
