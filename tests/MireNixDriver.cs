using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Norrevik.Tests
{
    /// <summary>
    /// Opens MireNix's MainForm (behind Program.Main's licence check, which the tests don't pass) and works its controls,
    /// answering the message boxes it shows with the first button whose text is in Answers (else the first button).
    /// </summary>
    internal sealed class MireNixDriver : IDisposable
    {
        private readonly MireNix.MainForm form;
        private readonly Timer timer = new Timer { Interval = 50 };
        internal readonly List<string> Messages = new List<string>();
        internal string[] Answers = { "OK", "Yes" };

        internal MireNixDriver(string path)
        {
            timer.Tick += (sender, e) => AnswerMessageBoxes();
            timer.Start();
            form = new MireNix.MainForm(null);
            form.Show();
            Application.DoEvents();
            // Typed in after the window opened: under Mono the Settings binding of the box overwrites what the constructor put there.
            Control<TextBox>("textBoxPath").Text = path;
            Application.DoEvents();
        }

        internal T Control<T>(string name) where T : class
        {
            return typeof(MireNix.MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) as T;
        }

        internal string Log { get { return Control<TextBox>("textBoxLog").Text; } }

        /// <summary>Clicks the button and waits until its background work has finished and its last message was answered.</summary>
        internal void Click(string button)
        {
            Control<Button>(button).PerformClick();
            Stopwatch watch = Stopwatch.StartNew();
            while ((bool)typeof(MireNix.MainForm).GetField("Injecting", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form))
            {
                if (watch.ElapsedMilliseconds > 60000) throw new TimeoutException(button + ": " + Log);
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        private void AnswerMessageBoxes()
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Tag == null).ToList())
            {
                box.Tag = "answered";
                Messages.Add(box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box) as string);
                Button[] buttons = (Button[])box.GetType().GetField("buttons", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                Button button = buttons.Where(b => b != null).FirstOrDefault(b => Answers.Contains(b.Text)) ?? buttons[0];
                box.BeginInvoke(new Action(button.PerformClick));
            }
        }

        public void Dispose()
        {
            timer.Dispose();
            form.Close();
            form.Dispose();
        }
    }
}
