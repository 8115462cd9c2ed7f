using System;
using System.Windows.Forms;

namespace Stadia
{
    /// <summary>
    /// The main window. Its load starts the radio link and the timecode listener, and its closing
    /// stops both. The status line shows the show clock and the radio link, and the list shows
    /// every message received over the radio.
    /// </summary>
    public partial class StadiaForm : Form
    {
        public static StadiaForm g_ThisStadiaForm;
        public int g_radioMultiplier = 1;
        public int g_radioProfile;
        public int g_radioRFChannel;

        public StadiaForm()
        {
            InitializeComponent();
            g_ThisStadiaForm = this;
        }

        private void StadiaForm_Load(object sender, EventArgs e)
        {
            RadioPortChat.thread_init(this);
            RadioPortChat.port_init();
            StadiaSMPTETimeCode.thread_init(this);
        }

        private void StadiaForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            StadiaSMPTETimeCode.thread_close();
            RadioPortChat.port_close();
            RadioPortChat.thread_close();
        }

        private void statusTimer_Tick(object sender, EventArgs e)
        {
            string port = RadioPortChat.portName;
            if (!RadioPortChat.commsActive || string.IsNullOrEmpty(port))
            {
                port = "No Device Found";
            }
            statusLabel.Text = string.Format("{0} Radio {1} Profile {2} RF Channel {3}", getlcs(), port, g_radioProfile, g_radioRFChannel);
        }

        /// <summary>
        /// The show clock as hh:mm:ss.fff and a space, put before log lines.
        /// </summary>
        public string getlcs()
        {
            return TimeSpan.FromMilliseconds(StadiaSMPTETimeCode.timecodeTime).ToString(@"hh\:mm\:ss\.fff") + " ";
        }

        /// <summary>
        /// Runs on the radio read thread, which takes an InvalidOperationException for a lost port,
        /// so the line is only handed to the UI thread once the window has a handle.
        /// </summary>
        public void decodeReceivedMessage(byte[] message, int len)
        {
            string cs = getlcs();
            for (int i = 0; i < len; i++)
            {
                cs += message[i].ToString("X2");
            }
            if (IsHandleCreated)
            {
                BeginInvoke((MethodInvoker)delegate { receivedList.Items.Add(cs); });
            }
        }

        public void comms_Disconnect()
        {
            RadioPortChat.port_close();
        }
    }
}
