/*
 * Two tests drive the viewer's main form through the Viewer helpers. Each one starts the form,
 * sends a generated project's path to it over the viewer's inter-process channel, and pumps
 * messages until the form shows that document. It then checks the result labels and the drag
 * factor text box.
 */
using System.Drawing;
using System.Windows.Forms;
using PullingView;
using Xunit;

namespace Tests.PullingView
{
    /// <summary>
    /// Rules the viewer's results rest on.
    /// </summary>
    public class ViewerRulesTests
    {
        [Fact]
        public void RawForcesWithoutAStoredUnitAreScaledByTheDetectedMultiplier()
        {
            Viewer.Run(() =>
            {
                var f = Viewer.Start();
                // The file is made with oldTouchPanel set, and the shown Fmax is still expected
                // within ±10% of Viewer.FmaxN.
                string path = Viewer.MakePul("fmul_pul", oldTouchPanel: true);
                new InterProcessComm.Sender(InterProcessComm.ViewerIpcId).Send(path);
                var fmaxLabel = Viewer.Get<Label>(f, "lbFmaxValue");
                // Waiting for the label to be visible as well as for the path means the label's
                // text is set before it is read.
                Viewer.PumpUntil(() => f.document?.FilePath == path && fmaxLabel.Visible);
                // Spaces are removed before parsing, so a label showing "40 000" parses as 40000
                // in the forms' number culture.
                double fmax = double.Parse(fmaxLabel.Text.Replace(" ", ""), Zennorio.WinForms.Utils.WinFormsUtils.NumberCulture);
                Assert.InRange(fmax, Viewer.FmaxN * 0.9, Viewer.FmaxN * 1.1);
                f.Close();
                f.Dispose();
            });
        }

        [Fact]
        public void ADragFactorOutsideItsRangeIsMarkedAndHidesTheResults()
        {
            Viewer.Run(() =>
            {
                var f = Viewer.Start();
                string path = Viewer.MakeJson("drag_json");
                new InterProcessComm.Sender(InterProcessComm.ViewerIpcId).Send(path);
                var sf = Viewer.Get<Label>(f, "lbSFValue");
                Viewer.PumpUntil(() => f.document?.FilePath == path && sf.Visible);
                var drag = Viewer.Get<TextBox>(f, "tbDrag");
                // A value of 1.5 is out of range, so the box turns red and the SF label is hidden.
                drag.Text = "1.5";
                Assert.Equal(Color.Red, drag.BackColor);
                Assert.False(sf.Visible);
                drag.Text = "1.2";
                Assert.NotEqual(Color.Red, drag.BackColor);
                Assert.True(sf.Visible);
                // Editing the drag factor changed the document, so the changed flag is cleared
                // before Close.
                f.document.ClearHasChanged();
                f.Close();
                f.Dispose();
            });
        }
    }
}
