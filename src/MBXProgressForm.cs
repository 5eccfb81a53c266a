namespace ValdaTia
{
    /// <summary>
    /// The DHX progress dialog with the Modbus mode being probed and the count of probes sent.
    /// </summary>
    public class MBXProgressForm : DHXProgressForm
    {
        private string mode = string.Empty;
        private int currentValue;

        public string Mode
        {
            get { return mode; }
            set { mode = value; }
        }

        public int CurrentValue
        {
            get { return currentValue; }
            set { currentValue = value; }
        }

        protected override string Settings()
        {
            return "Mode: " + mode + "\n" + base.Settings();
        }

        protected override string Progress()
        {
            return "Tests Sent: " + currentValue.ToString() + "\n" + base.Progress();
        }
    }
}
