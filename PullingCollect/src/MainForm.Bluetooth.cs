using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PullingCollect
{
    /// <summary>
    /// The window's part for pairing a Bluetooth classic LM048 adapter (LM048Pairing): a button that
    /// starts the search, and the pairing's status on the button and in the log.
    /// </summary>
    public partial class MainForm
    {
        internal Button btPairLM048;

        private void InitializeBluetoothPairing()
        {
            btPairLM048 = new Button { Text = "Pair LM048", Location = new Point(430, 118), Size = new Size(120, 24), Enabled = LM048Pairing.IsSupported };
            btPairLM048.Click += btPairLM048_Click;
            gbDevices.Controls.Add(btPairLM048);
            LM048Pairing.StatusChanged += LM048Pairing_StatusChanged;
            FormClosed += (sender, e) => LM048Pairing.Stop();
        }

        private void btPairLM048_Click(object sender, EventArgs e)
        {
            try
            {
                LM048Pairing.Start();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void LM048Pairing_StatusChanged(LM048Pairing.StatusOption status, string portName)
        {
            AddLog("LM048: " + status + (portName == null ? "" : " (" + portName + ")"));
            btPairLM048.Enabled = status == LM048Pairing.StatusOption.ReadyToSearch || status == LM048Pairing.StatusOption.Paired;
            btPairLM048.Text = status == LM048Pairing.StatusOption.ReadyToSearch ? "Pair LM048" : status == LM048Pairing.StatusOption.Paired ? "Paired: " + Path.GetFileName(portName) : status + "…";
        }
    }
}
