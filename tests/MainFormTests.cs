/*
 * Drives MainForm through its real UI and uses reflection to reach its private controls. Each
 * click is followed by polling the log text box until the expected line appears. The tests then
 * check outside state: the settings XML under C:\Virtual-Display-Driver, the xrandr monitor list
 * and the LocalMachine certificate stores. Because these tests share that machine-wide state, the
 * assembly disables parallel runs. Each test clears what it needs to be absent and restores the
 * driver folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SnapDisplayCompanion.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Driver files are looked up next to the test binaries, and one test temporarily writes
        /// and renames files here.
        /// </summary>
        private static readonly string DriverFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "driver");
        /// <summary>
        /// Fixed absolute path that the tests read after activation.
        /// </summary>
        private static readonly string SettingsTarget = Path.Combine(@"C:\Virtual-Display-Driver", "vdd_settings.xml");

        [Fact]
        public void StartShowsSingleDisplayStatus()
        {
            using (MainForm form = ShowForm())
            {
                Assert.Equal("Single Display (Virtual Monitor Inactive)", Field<Label>(form, "lblStatusText").Text);
                Assert.True(Field<Button>(form, "btnActivate").Enabled);
            }
        }

        [Fact]
        public void ActivateAddsMonitorAndTurnOffRemovesIt()
        {
            // Deleting the file first means the later Contains check shows that activation wrote
            // the file, not that an old copy was left over.
            if (File.Exists(SettingsTarget))
            {
                File.Delete(SettingsTarget);
            }
            // The certificate loaded from the driver catalog is compared by value against the
            // store contents below.
            X509Certificate2Collection standIn = new X509Certificate2Collection();
            standIn.Import(Path.Combine(DriverFolder, "mttvdd.cat"));

            using (MainForm form = ShowForm())
            {
                Click(form, "btnActivate", "SUCCESS! Virtual Second Monitor is active.");
                Assert.Contains("<resolution><width>1920</width><height>1080</height><refresh_rate>60</refresh_rate></resolution>", File.ReadAllText(SettingsTarget));
                Assert.Contains("MttVDD", Xrandr("--listmonitors"));
                using (X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine))
                {
                    // The store is opened with ReadWrite because the test removes the certificate
                    // after asserting it is there, which leaves the store as it was before.
                    store.Open(OpenFlags.ReadWrite);
                    Assert.True(store.Certificates.Contains(standIn[0]));
                    store.Remove(standIn[0]);
                }
                using (X509Store root = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    root.Open(OpenFlags.ReadOnly);
                    // The test expects the certificate to be in TrustedPublisher only, never in
                    // Root.
                    Assert.False(root.Certificates.Contains(standIn[0]));
                }

                Click(form, "btnDeactivate", "SUCCESS: Virtual Second Monitor removed from Windows.");
                Assert.DoesNotContain("MttVDD", Xrandr("--listmonitors"));
            }
        }

        [Fact]
        public void ActivateCopiesDriverSettingsAndWithoutNefconcTurnOffFallsBackToPnputil()
        {
            string settingsSource = Path.Combine(DriverFolder, "vdd_settings.xml");
            string nefconPath = Path.Combine(DriverFolder, "nefconc.exe");
            // Writes distinctive settings so that the later exact comparison can only pass if
            // activation copied this file.
            File.WriteAllText(settingsSource, "<vdd_settings><monitors><count>2</count></monitors></vdd_settings>");
            // Renaming hides nefconc.exe so activation takes the path where the tool is missing,
            // and the finally block renames it back.
            File.Move(nefconPath, nefconPath + ".away");
            try
            {
                using (MainForm form = ShowForm())
                {
                    Click(form, "btnActivate", "Notice: nefconc.exe not found at: " + nefconPath);
                    Assert.Equal(File.ReadAllText(settingsSource), File.ReadAllText(SettingsTarget));
                    Assert.DoesNotContain("MttVDD", Xrandr("--listmonitors"));

                    // Adds the monitor by hand so that deactivation without nefconc.exe has
                    // something to remove.
                    Xrandr("--setmonitor MttVDD 1920/508x1080/286+1280+0 none");
                    Click(form, "btnDeactivate", "SUCCESS: Virtual Second Monitor removed from Windows.");
                    Assert.DoesNotContain("MttVDD", Xrandr("--listmonitors"));
                }
            }
            finally
            {
                // This runs even when an assert fails, so the shared driver folder is restored for
                // the other tests.
                File.Delete(settingsSource);
                File.Move(nefconPath + ".away", nefconPath);
            }
        }

        private static MainForm ShowForm()
        {
            MainForm form = new MainForm();
            form.Show();
            // Processes pending messages so the form's startup handling has run before any field
            // is read.
            Application.DoEvents();
            return form;
        }

        private static T Field<T>(MainForm form, string name)
        {
            // The name must match a private instance field exactly, otherwise GetValue is called
            // on null and throws.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // Clicks the button and pumps events until the job has logged the line and given the buttons back.
        private static void Click(MainForm form, string button, string logLine)
        {
            Field<Button>(form, button).PerformClick();
            TextBox log = Field<TextBox>(form, "txtLog");
            Button deactivate = Field<Button>(form, "btnDeactivate");
            Stopwatch watch = Stopwatch.StartNew();
            // Both conditions are needed because the log line can appear before btnDeactivate is
            // re-enabled. Polling runs every 20 ms for up to 30 seconds, after which the assert
            // below fails and shows the log.
            while (!(log.Text.Contains(logLine) && deactivate.Enabled) && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Contains(logLine, log.Text);
        }

        private static string Xrandr(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xrandr", args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // All output is read before WaitForExit so that a full pipe cannot block xrandr.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
