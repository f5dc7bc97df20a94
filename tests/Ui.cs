/*
 * Gives the window tests one long-lived STA thread standing for the host's UI thread. Run queues a
 * test body onto it, blocks until it ends and rethrows any failure on the calling thread. Before
 * each body, the recorded message texts, the answer and five stored settings are reset;
 * afterwards, the open forms are closed and messages pumped briefly. Pump and WaitFor keep the
 * message loop turning while a test waits, and Field, SetField and Find reach private fields and
 * named controls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CodeBase;
using OpenDental;
using OpenDentalPoyntPlugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenDentalPoyntPlugin.Tests
{
    /// <summary>
    /// Runs each test's window work on one long-lived STA thread, as the host's UI thread, and pumps
    /// its messages while a test waits. Message boxes are answered here and their texts kept.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Run adds one action per test, and the UI thread runs the actions in order.
        /// </summary>
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        public static readonly List<string> Messages = new List<string>();
        /// <summary>
        /// The reply every message box gets; Run resets it to OK, and tests set Yes before a prompt
        /// they want accepted.
        /// </summary>
        public static DialogResult Answer = DialogResult.OK;

        static Ui()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                {
                    action();
                }
            });
            // A background thread, so the test run can exit while this thread still waits on the
            // queue.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action body)
        {
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try
                    {
                        Messages.Clear();
                        Answer = DialogResult.OK;
                        // Routes host message boxes to this hook, which records each text and
                        // returns Answer.
                        ODMessageBox.Answer = text => { Messages.Add(text); return Answer; };
                        ResetSettings();
                        body();
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }
                    finally
                    {
                        // ToList copies the open forms first because closing and disposing them
                        // changes Application.OpenForms during the loop.
                        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                        {
                            form.Close();
                            form.Dispose();
                        }
                        // Pumps for 200 ms so close messages are handled before done lets the next
                        // test start.
                        Pump(() => false, 200);
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (failure != null)
            {
                // The original exception is kept as the inner one so its stack trace survives the
                // trip across threads.
                throw new Exception(failure.Message, failure);
            }
        }

        /// <summary>Pumps messages until the condition holds; false when the time ran out.</summary>
        public static bool Pump(Func<bool> until, int milliseconds = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                if (until())
                {
                    return true;
                }
                Thread.Sleep(20);
            }
            // One last check after the time runs out, so a condition met during the final sleep
            // still counts.
            return until();
        }

        public static void WaitFor(Func<bool> until, string what, int milliseconds = 15000)
        {
            Assert.True(Pump(until, milliseconds), "timed out waiting for: " + what);
        }

        public static void ResetSettings()
        {
            foreach (string key in new[] { "serverData", "globalLicense", "serverDevelop", "serverStaging", "lastLicenseCheck" })
            {
                ProgramSettings.Save(key, "");
            }
        }

        /// <summary>
        /// Opens the host's Payment window with the plug-in loaded as the host loads it. With
        /// checkingLicense false the test begins behind the licence check, as a try may.
        /// </summary>
        public static FormPayment OpenPayment(out Plugin plugin, bool checkingLicense = true)
        {
            Plugins.Loaded.Clear();
            plugin = (Plugin)Plugins.Load(typeof(Plugin).Assembly.Location, new FormOpenDental());
            // Set after loading but before the Payment window is built, so the plug-in sees the
            // flag when the window opens.
            SetField(plugin, "checkingLicense", checkingLicense);
            FormPayment form = new FormPayment();
            form.Show();
            return form;
        }

        public static T Field<T>(object owner, string name)
        {
            // GetField searches the runtime type only, so a private field declared on a base class
            // is not found, and a missing field ends in a NullReferenceException here.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void SetField(object owner, string name, object value)
        {
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);
        }

        public static T Find<T>(Control root, string name) where T : Control
        {
            // Searches all nested controls; with no match, the [0] index throws.
            return (T)root.Controls.Find(name, true)[0];
        }
    }
}
