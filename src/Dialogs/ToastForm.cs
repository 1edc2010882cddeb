/*
 * Shows a small tool window with the message filling it, placed at the bottom-right corner of the
 * primary screen's working area, without taking the focus, and closes it five seconds after it is
 * shown. The WinForms timer starts only in ShowNotifications, so a toast that is built but never
 * shown never closes itself. Dispose releases the timer along with the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ActOutlookAddIn.Dialogs
{
    /// <summary>
    /// A toast: a small window at the corner of the screen that shows without taking the focus
    /// and closes itself after a few seconds.
    /// </summary>
    public class ToastForm : Form
    {
        private const int ShowMilliseconds = 5000;
        private readonly Timer _closeTimer;

        public ToastForm(string title, string message)
        {
            // A fresh GUID for every instance, so no two toasts share a key.
            Key = Guid.NewGuid().ToString();
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(320, 100);
            Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, Padding = new Padding(8) });

            _closeTimer = new Timer { Interval = ShowMilliseconds };
            _closeTimer.Tick += (sender, e) =>
            {
                // Stopping first keeps a further tick from trying to close the form again.
                _closeTimer.Stop();
                Close();
            };
        }

        public string Key { get; }

        protected override bool ShowWithoutActivation => true;

        public void ShowNotifications()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Width and Height include the frame. With a 1920x1040 working area at the origin, the
            // window's right and bottom edges meet the screen's corner exactly.
            Location = new Point(area.Right - Width, area.Bottom - Height);
            Show();
            _closeTimer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _closeTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
