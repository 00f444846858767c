using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using CalibrationApplication;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalibrationApplication.Tests
{
    /// <summary>
    /// Runs test code on one long-lived thread, so that every window the tests open belongs to
    /// the thread that pumps its messages.
    /// </summary>
    internal static class Gui
    {
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Gui()
        {
            Thread thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action action)
        {
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { action(); }
                    catch (Exception e) { failure = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        /// <summary>
        /// Pumps window messages until the condition holds; fails after the timeout.
        /// </summary>
        public static void PumpUntil(Func<bool> condition, int timeoutSeconds)
        {
            DateTime deadline = DateTime.Now.AddSeconds(timeoutSeconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out waiting for the program");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// Answers the program's message boxes from a thread of its own, whichever thread shows
    /// them, and records each as "caption|text".
    /// </summary>
    internal sealed class DialogAnswerer : IDisposable
    {
        private readonly Func<string, DialogResult> answer;
        private readonly List<string> seen = new List<string>();
        private readonly Thread watcher;
        private volatile bool stopped;

        public DialogAnswerer(Func<string, DialogResult> answer)
        {
            this.answer = answer;
            watcher = new Thread(Watch);
            watcher.IsBackground = true;
            watcher.Start();
        }

        public string[] Seen
        {
            get { lock (seen) { return seen.ToArray(); } }
        }

        private void Watch()
        {
            HashSet<Form> answered = new HashSet<Form>();
            while (!stopped)
            {
                Form[] forms;
                try { forms = Application.OpenForms.Cast<Form>().ToArray(); }
                catch (InvalidOperationException) { continue; }
                foreach (Form box in forms.Where(f => f.GetType().Name == "MessageBoxForm" && f.IsHandleCreated && f.Visible && !answered.Contains(f)))
                {
                    // Mono's message box keeps its text in this field.
                    string text = box.Text + "|" + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    DialogResult result = answer(text);
                    lock (seen) { seen.Add(text); }
                    answered.Add(box);
                    box.BeginInvoke((Action)(() => box.DialogResult = result));
                }
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            stopped = true;
            watcher.Join();
        }
    }

    /// <summary>
    /// The program as Program starts it, in a folder of its own that is both the working
    /// directory and ALLUSERSPROFILE.
    /// </summary>
    internal sealed class WizardSession
    {
        public readonly string Folder = NewFolder();
        public readonly Form1 Form;

        public WizardSession()
        {
            Enter();
            Form = new Form1();
            Form.Show();
            Gui.PumpUntil(() => CurrentPage != null, 30);
        }

        /// <summary>
        /// Every Cal.out the program has written in this session's folder.
        /// </summary>
        public string[] CalOutFiles
        {
            get { return Directory.GetFiles(Folder, "Cal.out", SearchOption.AllDirectories); }
        }

        public Control CurrentPage
        {
            get { return Find<Panel>("pagePanel").Controls.Cast<Control>().FirstOrDefault(); }
        }

        public p5_Cal_List CalibrationPage
        {
            get { return (p5_Cal_List)CurrentPage; }
        }

        /// <summary>
        /// Makes this session's folder the one the program writes to.
        /// </summary>
        public void Enter()
        {
            Enter(Folder);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "calapp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Makes the folder the one the program writes to: working directory and ALLUSERSPROFILE.
        /// </summary>
        public static void Enter(string folder)
        {
            Directory.SetCurrentDirectory(folder);
            Environment.SetEnvironmentVariable("ALLUSERSPROFILE", folder);
        }

        public T Find<T>(string name) where T : Control
        {
            return (T)Form.Controls.Find(name, true).Single();
        }

        public void Click(string buttonName)
        {
            Find<Button>(buttonName).PerformClick();
        }

        /// <summary>
        /// Next from the welcome page, the sensor chosen or not, Next again.
        /// </summary>
        public void GoToCalibrationPage(bool chooseSensor)
        {
            Click("btnNext");
            if (chooseSensor)
            {
                Find<ListBox>("lstSensors").SelectedIndex = 0;
            }
            Click("btnNext");
        }

        /// <summary>
        /// Presses Start Power Cal and pumps, answering the run's dialogs, until the dialog that
        /// ends the run (completed, cancelled or failed) has been answered; returns every dialog.
        /// </summary>
        public string[] RunCalibration(Func<string, DialogResult> answer)
        {
            string[] endings = { "Calibration Completed|", "|Ready to release DUT", "|Failed to complete the calibration" };
            using (DialogAnswerer answerer = new DialogAnswerer(answer))
            {
                Click("button1");
                Gui.PumpUntil(() => answerer.Seen.Any(d => endings.Any(d.StartsWith)), 600);
                return answerer.Seen;
            }
        }

        public int TaskImage(int task)
        {
            return Find<Label>("taskImg" + task).ImageIndex;
        }
    }
}

namespace CalibrationApplication.Tests
{
    /// <summary>
    /// One whole calibration with the stand-in's sensor chosen and every dialog answered OK,
    /// shared by the tests of the jobs that follow a calibration. Use it on the Gui thread;
    /// taking the session makes its folder the one the program writes to.
    /// </summary>
    internal static class Calibrated
    {
        private static WizardSession session;
        private static string[] dialogs;

        public static WizardSession Session
        {
            get
            {
                Run();
                session.Enter();
                return session;
            }
        }

        public static string[] Dialogs
        {
            get { Run(); return dialogs; }
        }

        private static void Run()
        {
            if (session != null)
            {
                return;
            }
            session = new WizardSession();
            session.GoToCalibrationPage(chooseSensor: true);
            dialogs = session.RunCalibration(d => DialogResult.OK);
            // The run enables Next last, after its completion dialog.
            Gui.PumpUntil(() => session.Find<Button>("btnNext").Enabled || !dialogs.Last().StartsWith("Calibration Completed|"), 30);
        }
    }
}
