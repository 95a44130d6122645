using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace AutoCadAgent.Tests
{
    /// <summary>
    /// Plays the person at the plug-in's Windows Forms dialogs: each modal dialog that opens is
    /// handed, in turn, to the next answer (a click on one of its buttons). Needs an X display;
    /// without one, an Xvfb of the tests' own is started.
    /// </summary>
    public sealed class DialogAnswers : IDisposable
    {
        readonly Queue<Action<Form>> _answers;
        readonly HashSet<Form> _seen;
        public List<string> Titles { get; } = new List<string>();

        public DialogAnswers(params Action<Form>[] answers)
        {
            EnsureDisplay();
            _answers = new Queue<Action<Form>>(answers);
            _seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            Application.Idle += OnIdle;
        }

        void OnIdle(object sender, EventArgs e)
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && _seen.Add(f)).ToList())
            {
                Titles.Add(f.Text);
                if (_answers.Count > 0) _answers.Dequeue()(f);
                else f.Close();
            }
        }

        /// <summary>Presses the dialog's default button (Save, OK).</summary>
        public static void Accept(Form f) => f.AcceptButton.PerformClick();

        /// <summary>Presses the button that reads text (Mono's message box buttons read "Yes", "No").</summary>
        public static Action<Form> Press(string text)
            => f => Controls(f).OfType<Button>().First(b => b.Text == text).PerformClick();

        static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));

        public void Dispose() => Application.Idle -= OnIdle;

        static Process _xvfb;

        static void EnsureDisplay()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
            int n = 90;
            while (File.Exists("/tmp/.X" + n + "-lock")) n++;
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", $":{n} -nolisten tcp -terminate -screen 0 1280x1024x24") { UseShellExecute = false });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { _xvfb.Kill(); } catch (InvalidOperationException) { } };
            for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + n); i++) Thread.Sleep(100);
            Environment.SetEnvironmentVariable("DISPLAY", ":" + n);
        }
    }
}
