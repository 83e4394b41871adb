/*
 * Reads a force meter and an inclinometer over two serial ports, turns their text frames into
 * numbers, and while recording adds combined force and inclination points to a
 * PullingtestDocument. Port events fire on worker threads, so each handler only parses its own
 * buffer and posts the values to the UI thread with BeginInvoke. Any DataChanged from the document
 * starts timerUpdate. Its next tick copies the user values into the text boxes, refreshes the
 * result labels, redraws the chart and raw list when the working data changed, marks the document
 * unsaved and stops the timer again. The File menu handlers use an unsaved-changes prompt before
 * replacing or reloading the document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ZedGraph;
using com.zennorio.serial;
using Pullingtest;
using PullingtestGui.Properties;

namespace PullingtestGui
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Threshold compared with workingData.MaxInclination(). Below it, the result labels keep
        /// their old text and no function curve is added to the chart.
        /// </summary>
        private double MIN_INCLINATION = 0.03;

        private readonly string Title = "Pulling Test";
        /// <summary>
        /// Both stay null until the first inclinometer frame is parsed. Until then force readings
        /// are displayed but never turned into data points.
        /// </summary>
        private double? lastInclinoX = null;
        private double? lastInclinoY = null;

        #region Main Form

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each port name goes into both combo boxes, so either device can be assigned to any port.
        /// Both boxes are Sorted, so the order shown is alphabetical, not the enumeration order.
        /// </summary>
        private bool EnumComCallback(string s)
        {
            // called during COM Enumeration for each port found

            comboBoxForceCom.Items.Add(s);
            comboBoxInclinoCom.Items.Add(s);

            return true;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            GraphPane graphPane = this.zedGraphControl.GraphPane;

            // Установим заголовки для графика и осей
            graphPane.Title.Text = "Root evaluation";
            graphPane.XAxis.Title.Text = "Force  kN";
            graphPane.YAxis.Title.Text = "Inclination  °";

            // The document is created here rather than in the constructor. Any code that replaces
            // it, as New does, must subscribe DataChanged again, or the timer-driven refresh stops
            // for the new document.
            document = new PullingtestDocument();
            document.DataChanged += document_DataChanged;
            
            ComEnumerator.Enumerate(EnumComCallback);
            UpdateControls();
        }

        /// <summary>
        /// Keeps the list view in step with the raw data without rebuilding it on every refresh. If
        /// the existing rows still match the first rows of the data, only the new tail is appended.
        /// For example, 3 matching rows and 5 data points append rows 3 and 4. Otherwise the list
        /// is cleared and refilled.
        /// </summary>
        void UpdateListRawData()
        {
            listRawData.BeginUpdate();
            bool skipUpdate = true;

            PullingtestDataPointList rawData = new PullingtestDataPointList(document.RawData);

            // An empty list view, or data shorter than the list (as after Clear), cannot be a
            // simple extension, so a full rebuild is forced.
            if (rawData.Count < listRawData.Items.Count || listRawData.Items.Count == 0) skipUpdate = false;

            if (skipUpdate)
            {
                // Rows are checked in order, and the first mismatch in any column switches to a
                // full rebuild.
                for (int i = 0; i < listRawData.Items.Count; i++)
                {
                    if (listRawData.Items[i].Text != rawData[i].Force.ToString()) { skipUpdate = false; break; }
                    if (listRawData.Items[i].SubItems[0].Text != rawData[i].InclinationX.ToString()) { skipUpdate = false; break; }
                    if (listRawData.Items[i].SubItems[1].Text != rawData[i].InclinationY.ToString()) { skipUpdate = false; break; }
                }
            }

            if (!skipUpdate)
            {
                listRawData.Items.Clear();

                foreach (PullingtestDataPoint p in rawData)
                {
                    ListViewItem item = listRawData.Items.Add(p.Force.ToString());
                    item.SubItems.Add(p.InclinationX.ToString());
                    item.SubItems.Add(p.InclinationY.ToString());
                }
            }
            else
            {
                // skipUpdate == true;
                for (int ii = listRawData.Items.Count; ii < rawData.Count; ii++)
                {
                    PullingtestDataPoint p = rawData[ii];

                    ListViewItem item = listRawData.Items.Add(p.Force.ToString());
                    item.SubItems.Add(p.InclinationX.ToString());
                    item.SubItems.Add(p.InclinationY.ToString());
                }
            }

            // BeginUpdate/EndUpdate suppress repainting while rows are added, so a large rebuild
            // is drawn once.
            listRawData.EndUpdate();
        }

        /// <summary>
        /// Shows a document value with two decimals, for example 1.5 as "1.50". It never writes
        /// into the focused box, so a user who is typing is not overwritten. Writing Text raises
        /// the box's TextChanged handler, which parses the text and assigns it back to the
        /// document. If the current text does not parse, the box is rewritten with the current
        /// culture's format when not focused, and false is returned.
        /// </summary>
        private bool UpdateTextboxValue(TextBox tb, double uservalue)
        {
            try
            {
                double.Parse(tb.Text, CultureInfo.InvariantCulture);
                string nt = string.Format(CultureInfo.InvariantCulture, "{0:0.00}", uservalue);
                // Comparing with the existing text avoids rewriting, and so re-raising
                // TextChanged, when nothing changed.
                if ((nt != tb.Text) && !tb.Focused)
                {
                    tb.Text = nt;
                }
            }
            catch (Exception)
            {
                if (!tb.Focused)
                    tb.Text = string.Format("{0:0.00}", uservalue);
                return false;
            }

            return true;
        }

        public delegate double DoubleDelegate();

        /// <summary>
        /// Calls the calculation and shows its result with two decimals. Any exception thrown by
        /// the calculation shows " NA" after the prefix instead, so one failing result does not
        /// stop the other labels from updating.
        /// </summary>
        private void UpdateLabelResult(System.Windows.Forms.Label label, DoubleDelegate getval, string prefix)
        {
            try
            {
                label.Text = prefix + getval().ToString("0.00");
            }
            catch (Exception)
            {

                label.Text = prefix + " NA";
            }
        }

        /// <summary>
        /// Starts the one-second timer only if it is idle. A burst of changes, such as every
        /// recorded sample, leads to a single refresh on the next tick instead of one per change.
        /// </summary>
        private void document_DataChanged(object sender, EventArgs e)
        {
            if (!this.timerUpdate.Enabled) this.timerUpdate.Start();
        }

        /// <summary>
        /// Returns true when the caller may discard the current document. Yes saves it first,
        /// asking for a file name if there is none. No discards it. Cancel, or cancelling the save
        /// dialog, returns false so the caller aborts.
        /// </summary>
        private bool DoYouWantToProceedDialog()
        {
            if (!document_saved)
            {
                DialogResult res = MessageBox.Show("Do you want to save changes to " + (filename == null ? "Untitled" : filename) + "?", Title, MessageBoxButtons.YesNoCancel);

                if (res == System.Windows.Forms.DialogResult.Yes)
                {
                    if (filename == null)
                    {
                        if (saveFileDialog.ShowDialog() == DialogResult.OK)
                        {
                            filename = saveFileDialog.FileName;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    PullingtestDocument.Save(document, filename);
                    return true;
                }

                if (res == System.Windows.Forms.DialogResult.No)
                {
                    return true;
                }

                if (res == System.Windows.Forms.DialogResult.Cancel)
                {
                    return false;
                }

                // Any other dialog result is treated like Cancel.
                return false;
            }

            return true;
        }

        private void buttonTest_Click(object sender, EventArgs e)
        {
            DrawZedgraphPoints(document.RawData);
            DrawZedgraphFunction();
        }

        private void pullingtestCollectorToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// After the prompt, the old document is replaced and the file name cleared, so the title
        /// shows "Untitled".
        /// </summary>
        private void newToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!DoYouWantToProceedDialog()) return;

            document = new PullingtestDocument();
            filename = null;
            document.DataChanged += document_DataChanged;
            // Starting the timer directly makes the next tick fill the text boxes, labels and
            // title from the new document.
            if (!this.timerUpdate.Enabled) this.timerUpdate.Start();
        }

        private void openFileDialog1_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        private void buttonDrawWorking_Click(object sender, EventArgs e)
        {
            DrawZedgraphPoints(document.WorkingData);
            
            DrawZedgraphFunction();
        }

        private void buttonAutoScale_Click(object sender, EventArgs e)
        {
            zedGraphControl.RestoreScale(zedGraphControl.GraphPane);
        }

        private void buttonDrawFunction_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Adds a fixed row "0", "1", "2" to the list view. The button is hidden in the layout.
        /// </summary>
        private void Button1Click(object sender, EventArgs e)
        {
            ListViewItem item = listRawData.Items.Add("0");
            item.SubItems.Add("1");
            item.SubItems.Add("2");
        }

        private void Button2Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The local filename hides the field of the same name, so an import changes neither the
        /// document's file name nor the title.
        /// </summary>
        private void importToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string filename;
            if (importFileDialog.ShowDialog() == DialogResult.OK)
            {
                filename = importFileDialog.FileName;
            }
            else
            {
                return;
            }

            document.ImportCollectorFormat(filename);
        }

        private void saveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Both null and empty count as "no file yet", and only then is the user asked for a
            // name. Cancelling that dialog returns before anything is saved.
            if (filename == null || filename == "")
            {
                string filename2;
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    filename2 = saveFileDialog.FileName;
                }
                else
                {
                    return;
                }
                filename = filename2;
            }

            PullingtestDocument.Save(document, filename);
            document_saved = true;
            UpdateTitle();
        }

        /// <summary>
        /// Replaces decimal commas with dots so the InvariantCulture parse accepts "1,5" as 1.5.
        /// The caret position is saved and restored because assigning Text moves it.
        /// </summary>
        void TextBoxCommaFix(object sender)
        {
            int x = (sender as TextBox).SelectionStart;
            (sender as TextBox).Text = (sender as TextBox).Text.Replace(',', '.');
            (sender as TextBox).SelectionStart = x;
        }

        /// <summary>
        /// Each user-value box follows this pattern: comma fix, invariant parse, then assignment to
        /// the matching document property. Text that does not parse, such as "abc" or an empty box,
        /// turns the box red and leaves the document value unchanged. A successful parse turns it
        /// white again.
        /// </summary>
        private void textBox_hk_TextChanged(object sender, EventArgs e)
        {
            TextBoxCommaFix(sender);

            try
            {
                document.UservalueHk = Double.Parse((sender as TextBox).Text, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                (sender as TextBox).BackColor = Color.Red;
                return;                                   // Parsing Exception: value discarded
            }

            (sender as TextBox).BackColor = Color.White;
        }

        private void textBox_deltah_TextChanged(object sender, EventArgs e)
        {
            TextBoxCommaFix(sender);

            try
            {
                document.UservalueDeltah = Double.Parse((sender as TextBox).Text, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                (sender as TextBox).BackColor = Color.Red;
                return;                                   // Parsing Exception: value discarded
            }

            (sender as TextBox).BackColor = Color.White;
        }

        private void textBox_l_TextChanged(object sender, EventArgs e)
        {
            TextBoxCommaFix(sender);

            try
            {
                document.UservalueL = Double.Parse((sender as TextBox).Text, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                (sender as TextBox).BackColor = Color.Red;
                return;                                   // Parsing Exception: value discarded
            }

            (sender as TextBox).BackColor = Color.White;
        }

        private void textBox_cw_TextChanged(object sender, EventArgs e)
        {
            TextBoxCommaFix(sender);

            try
            {
                document.UservalueCw = Double.Parse((sender as TextBox).Text, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                (sender as TextBox).BackColor = Color.Red;
                return;                                   // Parsing Exception: value discarded
            }

            (sender as TextBox).BackColor = Color.White;
        }

        private void textBox_vw_TextChanged(object sender, EventArgs e)
        {
            TextBoxCommaFix(sender);

            try
            {
                document.UservalueVw = Double.Parse((sender as TextBox).Text, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                (sender as TextBox).BackColor = Color.Red;
                return;                                   // Parsing Exception: value discarded
            }

            (sender as TextBox).BackColor = Color.White;
        }

        private void textBox_crownarea_TextChanged(object sender, EventArgs e)
        {
            TextBoxCommaFix(sender);

            try
            {
                document.UservalueCrownarea = Double.Parse((sender as TextBox).Text, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {

                (sender as TextBox).BackColor = Color.Red;
                return;                                   // Parsing Exception: value discarded
            }

            (sender as TextBox).BackColor = Color.White;
        }

        private void textBox_hcrowncenter_TextChanged(object sender, EventArgs e)
        {
            TextBoxCommaFix(sender);

            try
            {
                document.UservalueHcrowncenter = Double.Parse((sender as TextBox).Text, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                (sender as TextBox).BackColor = Color.Red;
                return;                                   // Parsing Exception: value discarded
            }

            (sender as TextBox).BackColor = Color.White;
        }

        /// <summary>
        /// Always asks for a name, even when the document already has one. The chosen name becomes
        /// the document's file name for later plain saves.
        /// </summary>
        private void saveasToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string filename2;
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                filename2 = saveFileDialog.FileName;
            }
            else
            {
                return;
            }

            this.filename = filename2;
            PullingtestDocument.Save(document, filename2);
            document_saved = true;
            UpdateTitle();
        }

        /// <summary>
        /// The existing document object is passed to Load and kept, so its DataChanged subscription
        /// stays in place and no new subscription is needed.
        /// </summary>
        private void loadToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!DoYouWantToProceedDialog()) return;

            string filename2;
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                filename2 = openFileDialog.FileName;
            }
            else
            {
                return;
            }

            PullingtestDocument.Load(document, filename2);
            this.filename = filename2;
            document_saved = true;
            UpdateTitle();
        }

        /// <summary>
        /// Builds the window title from the fixed title, the file name and an unsaved marker. For
        /// example, an unsaved new document gives "Pulling Test - Untitled*".
        /// </summary>
        void UpdateTitle()
        {
            String txt;
            if (filename == null) txt = "Untitled"; else txt = filename;
            String star;
            if (!document_saved) star = "*"; else star = "";
            Text = Title + " - " + txt + star;
        }

        /// <summary>
        /// Clears every curve in the pane, including the function curve. DrawZedgraphFunction
        /// therefore has to run after this method to overlay the fit. Force is divided by 1000 to
        /// match the "Force kN" axis title, and the y value is the list's own Inclination(i) for
        /// each point.
        /// </summary>
        void DrawZedgraphPoints(PullingtestDataPointList data)
        {
            GraphPane graphPane = zedGraphControl.GraphPane;
            graphPane.CurveList.Clear();
            //C# clear old points

            // Создадим список точек
            PointPairList list = new PointPairList();

            // Заполняем список точек

            for (int i = 0; i < data.Count; i++)
            {
                double cl;
                cl = data.Inclination(i);

                list.Add(data[i].Force / 1000d, cl);
            }

            // Создадим кривую с названием "Data", которая будет рисоваться голубым цветом (Color.Blue),
            LineItem curve = graphPane.AddCurve("Data", list, Color.Blue);

            // Уберем линию
            curve.Line.IsVisible = false;

            // Синяя точка наполнения
            curve.Symbol.Fill = new Fill(Color.Blue);

            // Размер точек
            curve.Symbol.Size = 2;

            //Убираем описание
            graphPane.Legend.IsVisible = false;

            // Сетка
            graphPane.XAxis.MajorGrid.IsVisible = true;
            graphPane.YAxis.MajorGrid.IsVisible = true;
            graphPane.YAxis.MajorGrid.IsZeroLine = true;
            graphPane.XAxis.MajorGrid.IsZeroLine = true;

            // Вызываем метод AxisChange (), чтобы обновить данные об осях. 
            // В противном случае на рисунке будет показана только часть графика, 
            // которая умещается в интервалы по осям, установленные по умолчанию
            zedGraphControl.AxisChange();

            // Обновляем график
            zedGraphControl.Invalidate();
            // Invalidate marks the control dirty and Update repaints it at once instead of waiting
            // for the message queue.
            zedGraphControl.Update();
        }

        /// <summary>
        /// Samples document.CalcPhi at 100 forces and adds the curve on top of the data points
        /// already in the pane. x starts at the first working point's force and steps by the last
        /// point's force divided by 100. For example, forces 0 to 5000 give x = 0, 50, …, 4950,
        /// plotted as 0 to 4.95 kN. An empty working list draws nothing.
        /// </summary>
        void DrawZedgraphFunction()
        {
            if (document.WorkingData.Count == 0) return;
            // document.fmax is read here, not the Fmax method used for the label, and is passed
            // into every CalcPhi call.
            double Fmax = document.fmax;

            // Создадим список точек
            PointPairList list = new PointPairList();

            // Получим панель для рисования

            GraphPane graphPane = zedGraphControl.GraphPane;

            // Заполняем список точек
            double startF = document.WorkingData[0].Force;
            double endF = document.WorkingData[document.WorkingData.Count - 1].Force;

            for (int i = 0; i < 100; i++)
            {
                double x = startF + ((endF ) / 100d) * i;

                double y;
                y = document.CalcPhi(x, Fmax);

                list.Add(x / 1000d, y);
            }

            // Создадим кривую с названием "Function", которая будет рисоваться красным цветом (Color.Crimson),
            if (document.workingData.MaxInclination() >= MIN_INCLINATION)
            {
                // The curve is added only when the maximum working inclination reaches
                // MIN_INCLINATION. The points are still computed either way.
                LineItem curve = graphPane.AddCurve("Function", list, Color.Crimson);

                // Вид линии
                curve.Line.IsVisible = true;

                curve.Symbol.IsVisible = false;
            }

            zedGraphControl.Invalidate();
            zedGraphControl.Update();
        }
        #endregion

        #region Updater

        void UpdateControls()
        {
            UpdateTitle();
        }

        #endregion

        #region Serializer

        #endregion

        #region EventHandlers

        void OnPullingtestDocumentSaved()
        {
            document_saved = true;
            UpdateTitle();
        }

        #endregion

        /// <summary>
        /// Double-click resets zoom and pan to the full extent of the plotted curves.
        /// </summary>
        private void zedGraphControl_DoubleClick(object sender, EventArgs e)
        {
            zedGraphControl.RestoreScale(zedGraphControl.GraphPane);
        }

        /// <summary>
        /// The button stays disabled until RunWorkerCompleted re-enables it. Calling RunWorkerAsync
        /// while the worker is still busy throws InvalidOperationException.
        /// </summary>
        private void buttonAutodetect_Click(object sender, EventArgs e)
        {
            buttonAutodetect.Enabled = false;
            backgroundWorkerAutodetect.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread. Two ComAutodetect probes run one after the other, 500 ms
        /// apart. The first uses a pattern like the force frame parser and the second the
        /// inclinometer frame parser. foundList is read right after each constructor returns, and
        /// the pair is handed to RunWorkerCompleted in e.Result.
        /// </summary>
        private void backgroundWorkerAutodetect_DoWork(object sender, DoWorkEventArgs e)
        {
            ComAutodetect c1 = new ComAutodetect(new Regex(@"(?:-\s+)?([\d.]+)[M|N]"), 9600, 250, this.backgroundWorkerAutodetect);
            Thread.Sleep(500);
            ComAutodetect c2 = new ComAutodetect(new Regex(@"P=[^\d-]+?(-?[.\d]+)[^\d-]+?(-?[.\d]+).+?\n"), 9600, 250, this.backgroundWorkerAutodetect);

            List<string>[] r = { c1.foundList, c2.foundList };

            e.Result = r;
        }

        /// <summary>
        /// Runs on the UI thread. For each device the first port found is selected in its combo
        /// box. Setting SelectedIndex raises SelectedIndexChanged, which opens that port. A name
        /// missing from the list gives IndexOf -1, which clears the selection.
        /// </summary>
        private void backgroundWorkerAutodetect_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            List<string>[] r = e.Result as List<string>[];
            List<string> c1 = r[0];
            List<string> c2 = r[1];

            string x = "";
            if (c1.Count > 0)
            {
                x = c1[0];

                try
                {
                    this.comboBoxForceCom.SelectedIndex = this.comboBoxForceCom.Items.IndexOf(x);
                }
                catch { }
            }

            string y = "";
            if (c2.Count > 0)
            {
                y = c2[0];
                try
                {
                    this.comboBoxInclinoCom.SelectedIndex = this.comboBoxInclinoCom.Items.IndexOf(y);
                }
                catch { }
            }

            this.buttonAutodetect.Enabled = true;
            // ProgressChanged writes status text onto the button during the scan, so it is cleared
            // here and only the image is left.
            this.buttonAutodetect.Text = "";
        }

        /// <summary>
        /// Picking the port that is already open does nothing. Otherwise the port is closed first,
        /// because SerialPort does not allow PortName to change while open. A failed Open is
        /// swallowed, leaving the force port closed with no message.
        /// </summary>
        private void comboBoxForceCom_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(serialPortFor.IsOpen && comboBoxForceCom.Text == serialPortFor.PortName)
            {
                return;
            }

            if (serialPortFor.IsOpen)
            {
                serialPortFor.Close();
            }

            serialPortFor.PortName = comboBoxForceCom.Text;
            try
            {
                serialPortFor.Open();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same switch logic as the force port, for the inclinometer.
        /// </summary>
        private void comboBoxInclinoCom_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (serialPortInc.IsOpen && comboBoxInclinoCom.Text == serialPortInc.PortName)
            {
                return;
            }

            if(serialPortInc.IsOpen)
            {
                serialPortInc.Close();
            }

            serialPortInc.PortName = comboBoxInclinoCom.Text;
            try
            {
                serialPortInc.Open();
            }
            catch { }
        }

        string Line = "";

        private void serialPortInc_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!this.serialPortInc.IsOpen) return;
            try
            {
                // SerialPort raises DataReceived on a worker thread, and one event can carry only
                // part of a frame. Text is therefore appended to Line, which is cut back only after
                // a full match, so a frame split across events is still found.
                Line += this.serialPortInc.ReadExisting();
            }
            catch
            {
                return;
            }
            // Two frame layouts are accepted: "P=" followed by two numbers, and separate
            // "X=±dd.ddd" and "Y=±dd.ddd" lines. For example, "X=+01.234\r\nY=-00.567\r\n" gives
            // i1 = 1.234 and i2 = -0.567. When both match, the P= frame is used even if the X/Y
            // frame comes first in the buffer.
            Regex rx = new Regex(@"P=[^\d-]+?(-?[.\d]+)[^\d-]+?(-?[.\d]+)\r\n");
            Regex rx2 = new Regex(@"X=([+-]\d\d.\d\d\d+)\r\nY=([+-]\d\d.\d\d\d)\r\n");

            Match m1 = rx.Match(Line);
            Match m2 = rx2.Match(Line);

            Match m = (m1.Success) ? m1 : m2;

            // Only one frame is taken per event. A second complete frame already in Line waits
            // until the next DataReceived.
            if (m.Success)
            {
                // Text up to the end of the match is discarded; anything that arrived behind the
                // matched frame is kept for the next event.
                Line = Line.Substring(m.Index + m.Length);

                double i1, i2;
                // The frame has already been cut from Line, so a frame whose numbers fail to parse
                // is dropped without posting anything.
                if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out i1)
                    || !double.TryParse(m.Groups[2].Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out i2)) return;

                currentInclinoValueDelegate d = new currentInclinoValueDelegate(currentInclinoValue);
                // BeginInvoke posts the values to the UI thread without blocking the port's
                // thread. The controls and lastInclinoX/Y are then only changed on the UI thread.
                this.BeginInvoke(d, i1, i2);
            }
        }

        /// <summary>
        /// This method will provides a thread safe environment to set properties containd by windows controls in other threads. 
        /// It uses an internal delegate declared internally of SetControlValueCallback type
        /// </summary>
        /// <param name="oControl">The control that is being manipulated</param>
        /// <param name="propName">The property name represented as a string</param>
        /// <param name="propValue">The value to be set to the property</param>

        private delegate void SetControlValueCallback(System.Windows.Forms.Control oControl, string propName, object propValue);

        /// <summary>
        /// Marshals itself onto the control's thread with a blocking Invoke when needed. It then
        /// sets every public property whose name matches propName, ignoring case. A name that
        /// matches nothing is a silent no-op.
        /// </summary>
        private void SetControlPropertyValue(System.Windows.Forms.Control oControl, string propName, object propValue)
        {
            if (oControl.InvokeRequired)
            {
                SetControlValueCallback set_control_delegate = new SetControlValueCallback(SetControlPropertyValue);
                oControl.Invoke(set_control_delegate, new object[] { oControl, propName, propValue });
            }
            else
            {
                Type t = oControl.GetType();
                System.Reflection.PropertyInfo[] props = t.GetProperties();
                foreach (System.Reflection.PropertyInfo prop in props)
                {
                    if (prop.Name.ToUpper() == propName.ToUpper())
                    {
                        prop.SetValue(oControl, propValue, null);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread and shows the worker's status string on the autodetect button.
        /// </summary>
        private void backgroundWorkerAutodetect_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.buttonAutodetect.Text = e.UserState as string;
        }

        string serialPortForLine = "";

        private void serialPortFor_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!this.serialPortFor.IsOpen) return;
            try
            {
            serialPortForLine += this.serialPortFor.ReadExisting();
            }
            catch
            {
                return;
            }

            // A force frame is an optional minus followed by whitespace, then digits and dots,
            // ended by M or N. For example, "- 12.5N" gives group 1 "- " and group 2 "12.5",
            // rebuilt below as "-12.5". Text up to the match is then removed from the buffer.
            Regex rx = new Regex(@"(-\s+)?([\d.]+)[M|N]");
            Match m = rx.Match(serialPortForLine);
            if (m.Success)
            {
                string f = m.Groups[2].Value;
                if (m.Groups[1].Value != "")
                {
                    f = "-" + f;
                }
                serialPortForLine = serialPortForLine.Substring(m.Index + m.Length);

                double fv;
                if (!double.TryParse(f, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fv)) return;

                currentForceValueDelegate d = new currentForceValueDelegate(currentForceValue);
                this.BeginInvoke(d, fv);
            }
        }

        public delegate void currentForceValueDelegate(double f);
        /// <summary>
        /// Runs on the UI thread. Negative readings are clamped to 0 and the value is multiplied by
        /// 10, so 12.5 becomes 125. That scaled value is shown and stored. The point pairs it with
        /// the latest inclinometer values, and it is added to the document only while recording.
        /// </summary>
        public void currentForceValue(double f)
        {
            if (f < 0) f = 0;
            f *= 10;

            this.OutForceCurrent.Text = f.ToString();
            this.OutForceCurrent.Refresh();

            if (lastInclinoY == null || lastInclinoX == null) return;

            PullingtestDataPoint p = new PullingtestDataPoint((double)lastInclinoX, (double)lastInclinoY, f);
            if (recording) {
                document.AddRawLine(p );
                
            }


        }
        public delegate void currentInclinoValueDelegate(double i1, double i2);
        private long LastInclinoTick;
        /// <summary>
        /// LastInclinoTick is in milliseconds, since one tick is 100 ns and 10,000 ticks make 1 ms.
        /// timerUpdate_Tick compares it with the current time to find a silent inclinometer.
        /// Positive values get an explicit "+", so 1.5 shows as "+1.500".
        /// </summary>
        public void currentInclinoValue(double i1, double i2)
        {
            LastInclinoTick = DateTime.Now.Ticks / 10000;

            lastInclinoX = i1;
            lastInclinoY = i2;

            this.OutInclinoCurrent.Text = ((i1 > 0) ? "+" : "") + string.Format("{0:0.000}", i1) + " \r\n" + ((i2 > 0) ? "+" : "") + string.Format("{0:0.000}", i2);
            this.OutInclinoCurrent.Refresh();
        }

        /// <summary>
        /// Set by the Record button and cleared by Stop, and also cleared on a timer tick when
        /// inclinometer data is stale.
        /// </summary>
        bool recording;
        /// <summary>
        /// The chart and raw list are redrawn only when WorkingData.GetHashCode() returns a value
        /// different from the one stored here after the last redraw.
        /// </summary>
        private int workingdata_last_hash;

        private void buttonRecord_Click(object sender, EventArgs e)
        {
            recording = true;
            this.buttonRecord.Enabled = false;
            this.buttonStop.Enabled = true;
        }

        PullingtestDocument document;
        string filename;
        /// <summary>
        /// Starts false, so a fresh form already counts as unsaved. The title shows "*" and the
        /// save prompt appears even before any change.
        /// </summary>
        bool document_saved;

        private void buttonStop_Click(object sender, EventArgs e)
        {
            recording = false;
            this.buttonStop.Enabled = false;
            this.buttonRecord.Enabled = true;
        }

        /// <summary>
        /// After the raw data is replaced, the next refresh finds the list view longer than the
        /// data (or empty) and rebuilds it.
        /// </summary>
        private void buttonClear_Click(object sender, EventArgs e)
        {
            document.rawData = new PullingtestDataPointList();
            this.listRawData.Items.Clear();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        /// <summary>
        /// Exports what the list view shows, not the document. SubItems[0] is the row's own text
        /// (force), and [1] and [2] are the two inclinations. Commas become dots and fields are
        /// joined with ';', for example "125;1.234;-0.567".
        /// </summary>
        private void ExportToolStripMenuItemClick(object sender, EventArgs e)
        {
            string filename;
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.AddExtension = true;
            sfd.Filter = "Comma separated values (*.csv)|*.csv|All files (*.*)|*.*";
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                filename = sfd.FileName;
            }
            else
            {
                return;
            }

            StreamWriter sw = new StreamWriter(filename);

            foreach(ListViewItem item in listRawData.Items)
            {
                string force = item.SubItems[0].Text;
                string incl1 = item.SubItems[1].Text;
                string incl2 = item.SubItems[2].Text;
                force = force.Replace(",", ".");
                incl1 = incl1.Replace(",", ".");
                incl2 = incl2.Replace(",", ".");

                sw.WriteLine(force + ";" +  incl1 + ";" + incl2 );
            }
            sw.Close();
        }

        /// <summary>
        /// While any port is open, the close is cancelled and the ports are closed on a separate
        /// thread, so the UI thread stays free meanwhile. NowClose then calls Close again. This
        /// time the ports are closed and the form really closes.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (serialPortFor.IsOpen || serialPortInc.IsOpen)
            {
                e.Cancel = true;
                Thread t = new Thread(CloseSerialOnExit);
                t.Start();
            }
        }

        private void CloseSerialOnExit()
        {
            try
            {
                serialPortFor.Close();
            }
            catch { }

            try
            {
                serialPortInc.Close();
            }
            catch { }

            try
            {
                serialPortFor.DiscardInBuffer();
                serialPortFor.DiscardOutBuffer();
                serialPortInc.DiscardInBuffer();
                serialPortInc.DiscardOutBuffer();
            }
            catch { }

            // Close has to run on the UI thread, so it is marshalled back with a blocking Invoke.
            this.Invoke(new EventHandler(NowClose));
        }

        private void NowClose(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Runs once per second after DataChanged and then stops itself, so each burst of document
        /// changes gives one refresh.
        /// </summary>
        private void timerUpdate_Tick(object sender, EventArgs e)
        {
            long currentTick = DateTime.Now.Ticks/ 10000;

            // More than 2000 ms without an inclinometer frame stops recording and blanks the
            // display. For example, last frame at 10,000 ms and now 12,500 ms gives 2500 > 2000.
            // Before any frame LastInclinoTick is 0, so the first tick always stops recording.
            if (currentTick - LastInclinoTick > 2000)
            {
                buttonStop_Click(null, null);
                this.OutInclinoCurrent.Text = "";
            }

            UpdateTextboxValue(this.textBox_hk, document.UservalueHk);
            UpdateTextboxValue(this.textBox_deltah, document.UservalueDeltah);
            UpdateTextboxValue(this.textBox_l, document.UservalueL);
            UpdateTextboxValue(this.textBox_cw, document.UservalueCw);
            UpdateTextboxValue(this.textBox_vw, document.UservalueVw);
            UpdateTextboxValue(this.textBox_crownarea, document.UservalueCrownarea);
            UpdateTextboxValue(this.textBox_hcrowncenter, document.UservalueHcrowncenter);

            if (document.workingData.MaxInclination() >= MIN_INCLINATION)
            {
                UpdateLabelResult(this.labelResultAlpha, document.Alpha, "Alpha (rad) = ");
                UpdateLabelResult(this.labelResultFmax, document.Fmax, "F_max (N) = ");
                UpdateLabelResult(this.labelResultMmax, document.M_max, "M_max (Nm) = ");
                UpdateLabelResult(this.labelResultMwind, document.M_wind, "M_wind (Nm) = ");
                UpdateLabelResult(this.labelResultSF, document.SF, "SF = ");
            }

            // Points are drawn before the function, because DrawZedgraphPoints clears all curves.
            // RestoreScale then fits both curves to the view.
            if (workingdata_last_hash != document.WorkingData.GetHashCode())
            {
                DrawZedgraphPoints(document.WorkingData);
                DrawZedgraphFunction();
                zedGraphControl.RestoreScale(zedGraphControl.GraphPane);

                workingdata_last_hash = document.WorkingData.GetHashCode();

                UpdateListRawData();
            }

            // Every tick marks the document unsaved, including the tick started by New.
            document_saved = false;
            UpdateTitle();
            timerUpdate.Stop();
        }
    }
}
