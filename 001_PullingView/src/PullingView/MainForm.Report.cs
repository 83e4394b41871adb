using System;

namespace PullingView
{
    partial class MainForm
    {
        /// <summary>
        /// File ▸ Save report. The report (Report/ReportForm, ReportData, the template engine) is
        /// joined by the report issue; until then the menu item does nothing.
        /// </summary>
        private void saveReportToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }
    }
}
