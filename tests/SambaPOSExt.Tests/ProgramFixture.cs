using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using StandIns;
using Xunit;

namespace SambaPOSExt.Tests
{
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    // Points the program's settings at stand-ins on this machine for the tests, and puts them back after.
    public sealed class ProgramFixture : IDisposable
    {
        internal const string SambaUrl = "http://localhost:19000/";
        internal const string CloudUrl = "http://localhost:19100/";
        private const string SettingsKey = @"Software\CloudSync\1.0";
        private readonly Dictionary<string, object> saved = new Dictionary<string, object>();

        public ProgramFixture()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
                foreach (string name in key.GetValueNames()) saved[name] = key.GetValue(name);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
                foreach (KeyValuePair<string, object> value in saved) key.SetValue(value.Key, value.Value);
            CleanProgramFiles();
        }

        // Fresh settings, files and stand-ins for one test.
        internal static StandInServer Start(params string[] tables)
        {
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                key.SetValue("SambaPOS URL", SambaUrl);
                key.SetValue("Cloud Orders URL", CloudUrl + "orders");
            }
            CleanProgramFiles();
            var server = new StandInServer(SambaUrl, CloudUrl, tables, null);
            server.Start();
            return server;
        }

        internal static void CleanProgramFiles()
        {
            foreach (string pattern in new[] { "dinein-queue.json*", "daily-orders.json*", "synced-orders.txt", "product-mappings.txt", "error-log.txt", "*-template.html", "portions.json" })
                foreach (string file in Directory.GetFiles(Application.StartupPath, pattern)) File.Delete(file);
        }

        internal static string Log()
        {
            string path = Path.Combine(Application.StartupPath, "error-log.txt");
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        internal static object Call(object target, string method, params object[] arguments)
        {
            try
            {
                return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, arguments);
            }
            catch (TargetInvocationException exception)
            {
                throw exception.InnerException;
            }
        }

        internal static T Field<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        // The id of the last job that CUPS printed on a queue (stubs/printers.sh makes each a PDF), 0 for none.
        internal static int LastJob(string queue)
        {
            var lpstat = new System.Diagnostics.ProcessStartInfo("lpstat", "-W completed -o " + queue) { UseShellExecute = false, RedirectStandardOutput = true };
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(lpstat))
                return process.StandardOutput.ReadToEnd().Split('\n').Select(line => line.Split(' ')[0])
                    .Where(job => job.StartsWith(queue + "-")).Select(job => int.Parse(job.Substring(queue.Length + 1))).DefaultIfEmpty(0).Max();
        }

        // Waits until the queue printed a job after the one given.
        internal static void WaitForJobAfter(string queue, int job)
        {
            for (DateTime until = DateTime.Now.AddSeconds(30); LastJob(queue) <= job && DateTime.Now < until;) System.Threading.Thread.Sleep(200);
            Assert.True(LastJob(queue) > job);
        }

        internal static T Find<T>(Control root, string text = null) where T : Control
        {
            foreach (Control control in root.Controls)
            {
                T found = control as T != null && (text == null || control.Text == text) ? (T)control : Find<T>(control, text);
                if (found != null) return found;
            }
            return null;
        }

        // The text of a dialog: a MessageBox's message (Mono keeps it in msgbox_text), else its controls' texts.
        internal static string DialogText(Form dialog)
        {
            FieldInfo message = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return message != null ? (string)message.GetValue(dialog) : string.Join(" ", dialog.Controls.Cast<Control>().Select(control => control.Text));
        }

        // Runs one of the form's event handlers while each dialog it opens is handed to answer.
        internal static void Click(FormMain form, string handler, Action<Form> answer)
        {
            Answering(answer, () => Call(form, handler, null, EventArgs.Empty));
        }

        // Runs action while each dialog it opens is handed to answer (after the timer's tick, so that answer may open dialogs too), which closes it.
        internal static void Answering(Action<Form> answer, Action action)
        {
            var seen = new HashSet<Form>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, args) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Visible && form.Modal && seen.Add(form)).ToList())
                        form.BeginInvoke(answer, form);
                };
                timer.Start();
                action();
            }
        }
    }
}
