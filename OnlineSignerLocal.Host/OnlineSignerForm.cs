using System.Drawing;
using System.Windows.Forms;

namespace OnlineSignerLocal.Host
{
    /// <summary>
    /// Main window: the log box that LoggerFormat writes the service's log to.
    /// </summary>
    public class OnlineSignerForm : Form
    {
        public TextBox txtLog;

        public OnlineSignerForm()
        {
            Text = "Online Signer";
            ClientSize = new Size(900, 500);
            txtLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericMonospace, 9f)
            };
            Controls.Add(txtLog);
            // LoggerFormat writes through txtLog.Invoke from worker threads, which needs the handle
            // before the window is shown.
            _ = txtLog.Handle;
        }
    }
}
