using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PullingtestGui;

namespace Tests.PullingtestGui
{
    /// <summary>
    /// Runs the program's MainForm as a user would: menu items and buttons are clicked, file
    /// dialogs are answered by typing a path into them, and the 1 s refresh timer is waited for.
    /// </summary>
    sealed class GuiHarness : IDisposable
    {
        public readonly MainForm Form = new MainForm();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pit-" + Path.GetRandomFileName());

        readonly System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;

        public GuiHarness()
        {
            // As Program.Main does.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            Directory.CreateDirectory(Dir);
            Form.Show();
        }

        public T Get<T>(string field) =>
            (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);

        /// <summary>Clicks a menu item or button; a file dialog it opens gets <paramref name="path"/>.</summary>
        public void Click(string field, string path = null)
        {
            if (path != null) AnswerNextFileDialog(path);
            var item = Get<object>(field);
            if (item is ToolStripItem t) t.PerformClick(); else ((Button)item).PerformClick();
        }

        public void SetText(string textBox, string text) => Get<TextBox>(textBox).Text = text;

        /// <summary>Pumps messages until the refresh timer has ticked.</summary>
        public void WaitForRefresh()
        {
            var end = DateTime.Now.AddSeconds(1.5);
            while (DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        public string File(string name) => Path.Combine(Dir, name);

        public string WriteCollectorFile()
        {
            // X, Y, unused, force (N), tab separated: a tree whose inclination follows the
            // tipping curve of Fmax = 40 kN, split 0.8/0.6 over the two axes.
            var lines = Enumerable.Range(0, 41).Select(i =>
            {
                double f = i * 250.0, x = f / 40000;
                double phi = Math.Tan(1.359064963305246 * x) / 3 + x * x / 2 - 0.1 * x;
                return FormattableString.Invariant($"{0.512 + 0.8 * phi:0.0000}\t{-0.274 + 0.6 * phi:0.0000}\t0\t{f:0.0}");
            });
            string path = File("tree.txt");
            System.IO.File.WriteAllLines(path, lines);
            return path;
        }

        void AnswerNextFileDialog(string path) => AnswerNext(f => f.GetType().FullName.Contains("DialogForm"), dialog =>
        {
            dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            dialog.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
        });

        /// <summary>The next message box (the save question) gets <paramref name="answer"/>.</summary>
        public void AnswerNextQuestion(DialogResult answer) => AnswerNext(f => f.GetType().Name == "MessageBoxForm", f => f.DialogResult = answer);

        /// <summary>An answer still waiting for its window at the end is dropped with the harness.</summary>
        void AnswerNext(Func<Form, bool> isIt, Action<Form> answer)
        {
            var timer = new Timer { Interval = 100 };
            timers.Add(timer);
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(isIt);
                if (dialog == null) return;
                timer.Stop();
                answer(dialog);
            };
            timer.Start();
        }

        readonly System.Collections.Generic.List<Timer> timers = new System.Collections.Generic.List<Timer>();

        public void Dispose()
        {
            timers.ForEach(t => t.Dispose());
            Form.Close();
            Form.Dispose();
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        }
    }
}
