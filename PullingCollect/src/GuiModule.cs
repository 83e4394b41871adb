/*
 * Starts the Windows Forms interface, gives the main form this module's message queue and blocks
 * in Application.Run until the form closes.
 */
using System.Windows.Forms;
using Zennorio.WinForms.Utils;

namespace PullingCollect
{
    class GuiModule : AbstractModule
    {
        public GuiModule()
        {
            name = "gui";
        }
        public override void Run()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            WinFormsUtils.TryRequestPixelScaling();

            var mainForm = new MainForm();
            mainForm.messageQueue = this.messageQueue;
            Application.Run(mainForm);
        }			
    }
}
