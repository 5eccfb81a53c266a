using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ValdaTia
{
    /// <summary>
    /// Modal progress dialog for the DHX search. The worker thread stores the values it is trying
    /// through the setters; a timer on the form's own thread shows them and watches CloseEvent.
    /// When CloseEvent is set the form closes itself, first asking whether to use the settings
    /// found if the search succeeded. Cancel, or closing the window before then, sets CancelEvent.
    /// </summary>
    public class DHXProgressForm : Form
    {
        private ManualResetEvent closeEvent;
        private ManualResetEvent cancelEvent;
        private bool settingsAccepted;
        private bool success;
        private string flowControl = string.Empty;
        private string parity = string.Empty;
        private string baudrate = string.Empty;
        private string testCount = string.Empty;

        private System.Windows.Forms.Timer timer;
        private Label settingsLabel;

        public ManualResetEvent CloseEvent
        {
            get { return closeEvent; }
            set { closeEvent = value; }
        }

        public ManualResetEvent CancelEvent
        {
            get { return cancelEvent; }
            set { cancelEvent = value; }
        }

        public bool SettingsAccepted
        {
            get { return settingsAccepted; }
        }

        public bool Success
        {
            get { return success; }
            set { success = value; }
        }

        public string FlowControl
        {
            get { return flowControl; }
            set { flowControl = value; }
        }

        public string Parity
        {
            get { return parity; }
            set { parity = value; }
        }

        public string Baudrate
        {
            get { return baudrate; }
            set { baudrate = value; }
        }

        public string TestCount
        {
            get { return testCount; }
            set { testCount = value; }
        }

        public DHXProgressForm()
        {
            Text = "Checking Port Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(280, 150);
            settingsLabel = new Label();
            settingsLabel.SetBounds(12, 12, 256, 96);
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.SetBounds(193, 115, 75, 23);
            Controls.Add(settingsLabel);
            Controls.Add(cancelButton);
            CancelButton = cancelButton;
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += new EventHandler(Timer_Tick);
        }

        public void Start()
        {
            timer.Start();
        }

        /// <summary>
        /// The settings being tried, as shown on the form and in the question.
        /// </summary>
        protected virtual string Settings()
        {
            return "Flow Control: " + flowControl + "\nParity: " + parity + "\nBaud Rate: " + baudrate;
        }

        protected virtual string Progress()
        {
            return testCount;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            settingsLabel.Text = Settings() + "\n" + Progress();
            if (!closeEvent.WaitOne(0))
                return;
            timer.Stop();
            if (success)
            {
                settingsAccepted = MessageBox.Show(this, Settings() + "\n\nUse these settings?", "Settings Found",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            }
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Any close that the timer did not make, by the Cancel button or the window's own close
        /// box, ends the search.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            timer.Stop();
            if (DialogResult != DialogResult.OK)
                cancelEvent.Set();
            base.OnFormClosing(e);
        }
    }
}
