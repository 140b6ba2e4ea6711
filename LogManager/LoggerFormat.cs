/*
 * Sends log messages to a log4net logger and to a WinForms text box. StoreLogs buffers formatted
 * lines in StoredLogs until SetLogTextBox supplies a box, then writes that backlog before the next
 * line. AsFormMessage writes one message straight to a given box. StoreLogs needs SetLogger called
 * first.
 */
using log4net;
using System.Windows.Forms;
using System;
using System.Drawing;

namespace LogManager
{
    public static class LoggerFormat
    {
        private static ILog Logger;
        private static TextBox _logTextBox = null;
        public static string StoredLogs;
        
        public static void SetLogger(ILog logger)
        {
            Logger = logger;
        }

        public static void SetLogTextBox(TextBox logTextBox) => _logTextBox = logTextBox;

        public static void StoreLogs(string message, LogLevel level = LogLevel.INFO)
        {
            // Each message reaches log4net at Info, whatever its level; the level shows only in
            // the text.
            Logger.Info($"[{DateTime.Now}] - [{level}] - [ {message} ]");
            if (_logTextBox == null) StoredLogs += GenerateMessage(message, level); 
            else
            {
                if(StoredLogs != null)
                {
                // Invoke runs the append on the box's UI thread; the backlog is written once, then
                // set to null.
                _logTextBox.Invoke(new MethodInvoker(() => _logTextBox.Text += StoredLogs));
                    StoredLogs = null;
                }
                

                // Once the box holds more than 1000 CRLF-separated lines, it is emptied before the
                // new line is added.
                var lines = _logTextBox.Text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
               
                if (lines.Length > 1000) {
                    _logTextBox.Invoke(new MethodInvoker(() => _logTextBox.Text = ""));
                }
               
                    _logTextBox.Invoke(new MethodInvoker(() => _logTextBox.Text += GenerateMessage(message, level)));
                
            }
        }

        /// <summary>
        /// The level picks colour and log call: ERROR gives red and Error, WARRNING dark red and
        /// Warn, any other yellow and Info; a passed logger is used instead of the shared one.
        /// </summary>
        public static void AsFormMessage(this string message, TextBox textBox, LogLevel level = LogLevel.INFO, ILog logger = null)
        {
            switch (level)
            {
                case LogLevel.ERROR:
                    textBox.ForeColor = Color.Red;
                    if(logger == null)
                    {
                        Logger.Error(message);
                    }
                    else
                    {
                        logger.Error(message);
                    }
                    break;
                case LogLevel.WARRNING:
                    textBox.ForeColor = Color.DarkRed;
                    if (logger == null)
                    {
                        Logger.Warn(message);
                    }
                    else
                    {
                        logger.Warn(message);
                    }
                    break;
                default:
                    textBox.ForeColor = Color.Yellow;
                    if (logger == null)
                    {
                        Logger.Info(message);
                    }
                    else
                    {
                        logger.Info(message);
                    }
                    break;
            }
            // Unlike GenerateMessage, no CRLF is added here; the colour becomes black once the
            // text is appended.
            textBox.Text += $"[{DateTime.Now}] - [{level}] - [ {message} ]";
            textBox.ForeColor = Color.Black;

        }

        /// <summary>
        /// For example, level ERROR and "disk full" give "[&lt;now&gt;] - [ERROR] - [ disk full ]"
        /// plus CRLF.
        /// </summary>
        private static string GenerateMessage(string message, LogLevel level = LogLevel.INFO)
        {
            return $"[{DateTime.Now}] - [{level}] - [ {message} ]\r\n";
        }

    }
}
