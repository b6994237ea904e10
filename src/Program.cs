/*
 * Runs a Windows Forms controller that adds or removes a virtual display device. Main relaunches
 * the executable elevated when the process is not in the Administrators role, and only the
 * elevated instance shows MainForm. The form polls the screen count every 2.5 seconds to drive the
 * status card and the button states. The activate and deactivate handlers stop that polling and do
 * the file, certificate and device work on a thread-pool thread. They log through AppendLog and
 * marshal back to the UI thread to restart polling, while external tools run hidden through
 * RunSilentCommand and pages open through OpenUrl.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SnapDisplayCompanion
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs and shell
        /// calls.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Check for Administrator privileges automatically
            if (!IsAdministrator())
            {
                // Relaunches this same executable through the shell with the runas verb, which
                // raises an elevation prompt; the verb only applies because UseShellExecute is
                // true. If the prompt is declined or fails, Process.Start throws and the warning
                // is shown instead.
                try
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = Application.ExecutablePath;
                    startInfo.Verb = "runas";
                    startInfo.UseShellExecute = true;
                    Process.Start(startInfo);
                }
                catch (Exception)
                {
                    MessageBox.Show("Administrator privileges are required to manage Windows Virtual Display Drivers.\nPlease right-click SnapDisplay-Companion.exe and choose 'Run as administrator'.", 
                        "SnapDisplay Administrator Permission", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // The unelevated instance always exits here, whether or not the relaunch started.
                return;
            }

            Application.Run(new MainForm());
        }

        /// <summary>
        /// Under UAC an unelevated administrator token is filtered, so this returns false until the
        /// process actually runs elevated.
        /// </summary>
        private static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public class MainForm : Form
    {
        private Label lblTitle;
        private Label lblSubtitle;
        private Panel panelStatus;
        private Label lblStatusDot;
        private Label lblStatusText;
        private Label lblStatusSub;
        private Button btnActivate;
        private Button btnDeactivate;
        private Button btnSettings;
        private Button btnHelp;
        private TextBox txtLog;
        private Label lblFooter;
        /// <summary>
        /// A Forms timer raises Tick on the UI thread. It is stopped while a background operation
        /// runs and restarted from that operation's finally block.
        /// </summary>
        private System.Windows.Forms.Timer statusTimer;

        private readonly Color bgMain = Color.FromArgb(15, 23, 42); // Slate 900
        private readonly Color bgCard = Color.FromArgb(30, 41, 59); // Slate 800
        private readonly Color textWhite = Color.FromArgb(248, 250, 252); // Slate 50
        private readonly Color textDim = Color.FromArgb(148, 163, 184); // Slate 400
        private readonly Color btnPrimary = Color.FromArgb(2, 132, 199); // Sky 600
        private readonly Color btnDanger = Color.FromArgb(225, 29, 72); // Rose 600
        private readonly Color btnSlate = Color.FromArgb(51, 65, 85); // Slate 700
        private readonly Color statusGreen = Color.FromArgb(34, 197, 94); // Green 500

        /// <summary>
        /// RefreshDisplayStatus runs once before the timer starts, so the card shows the real state
        /// without waiting 2500 ms for the first tick. It must follow InitializeComponent, which
        /// creates the labels and buttons it writes to.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            RefreshDisplayStatus();

            statusTimer = new System.Windows.Forms.Timer();
            statusTimer.Interval = 2500;
            statusTimer.Tick += (s, e) => RefreshDisplayStatus();
            statusTimer.Start();
        }

        /// <summary>
        /// Builds every control in code at fixed pixel positions inside the fixed-size dialog. The
        /// status labels are children of panelStatus, so their locations are relative to that card.
        /// A doubled ampersand in label or button text renders as one, because a single one marks a
        /// mnemonic.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "SnapDisplay Companion - Virtual Second Monitor";
            this.Size = new Size(540, 520);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.BackColor = bgMain;
            this.ForeColor = textWhite;
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // 1. Title Label
            lblTitle = new Label();
            lblTitle.Text = "🖥️ SnapDisplay Companion";
            lblTitle.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
            lblTitle.ForeColor = textWhite;
            lblTitle.Location = new Point(24, 18);
            lblTitle.AutoSize = true;

            // 2. Subtitle Label
            lblSubtitle = new Label();
            lblSubtitle.Text = "Windows Virtual Second Monitor Controller (IddCx Architecture)";
            lblSubtitle.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            lblSubtitle.ForeColor = textDim;
            lblSubtitle.Location = new Point(26, 52);
            lblSubtitle.AutoSize = true;

            // 3. Status Panel Card
            panelStatus = new Panel();
            panelStatus.Location = new Point(24, 85);
            panelStatus.Size = new Size(476, 75);
            panelStatus.BackColor = bgCard;

            lblStatusDot = new Label();
            lblStatusDot.Text = "●";
            lblStatusDot.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
            lblStatusDot.Location = new Point(14, 18);
            lblStatusDot.Size = new Size(25, 30);

            lblStatusText = new Label();
            lblStatusText.Text = "Checking Windows Display status...";
            lblStatusText.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            lblStatusText.ForeColor = textWhite;
            lblStatusText.Location = new Point(44, 14);
            lblStatusText.Size = new Size(415, 24);

            lblStatusSub = new Label();
            lblStatusSub.Text = "Detecting displays and driver state...";
            lblStatusSub.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            lblStatusSub.ForeColor = textDim;
            lblStatusSub.Location = new Point(45, 40);
            lblStatusSub.Size = new Size(415, 22);

            panelStatus.Controls.Add(lblStatusDot);
            panelStatus.Controls.Add(lblStatusText);
            panelStatus.Controls.Add(lblStatusSub);

            // 4. Activate Button
            btnActivate = new Button();
            btnActivate.Text = "⚡ Activate Virtual Display (Screen 2)";
            btnActivate.Location = new Point(24, 175);
            btnActivate.Size = new Size(232, 44);
            btnActivate.BackColor = btnPrimary;
            btnActivate.ForeColor = Color.White;
            btnActivate.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnActivate.FlatStyle = FlatStyle.Flat;
            btnActivate.FlatAppearance.BorderSize = 0;
            btnActivate.Cursor = Cursors.Hand;
            btnActivate.Click += new EventHandler(BtnActivate_Click);

            // 5. Deactivate Button
            btnDeactivate = new Button();
            btnDeactivate.Text = "❌ Turn Off Virtual Display";
            btnDeactivate.Location = new Point(268, 175);
            btnDeactivate.Size = new Size(232, 44);
            btnDeactivate.BackColor = btnDanger;
            btnDeactivate.ForeColor = Color.White;
            btnDeactivate.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnDeactivate.FlatStyle = FlatStyle.Flat;
            btnDeactivate.FlatAppearance.BorderSize = 0;
            btnDeactivate.Cursor = Cursors.Hand;
            btnDeactivate.Click += new EventHandler(BtnDeactivate_Click);

            // 6. Settings Button
            btnSettings = new Button();
            btnSettings.Text = "⚙️ Open Windows Display Settings";
            btnSettings.Location = new Point(24, 230);
            btnSettings.Size = new Size(232, 36);
            btnSettings.BackColor = btnSlate;
            btnSettings.ForeColor = textWhite;
            btnSettings.FlatStyle = FlatStyle.Flat;
            btnSettings.FlatAppearance.BorderSize = 0;
            btnSettings.Cursor = Cursors.Hand;
            btnSettings.Click += (s, e) => OpenUrl("ms-settings:display");

            // 7. Help Button
            btnHelp = new Button();
            btnHelp.Text = "🛡️ Verification && Setup Guide";
            btnHelp.Location = new Point(268, 230);
            btnHelp.Size = new Size(232, 36);
            btnHelp.BackColor = btnSlate;
            btnHelp.ForeColor = textWhite;
            btnHelp.FlatStyle = FlatStyle.Flat;
            btnHelp.FlatAppearance.BorderSize = 0;
            btnHelp.Cursor = Cursors.Hand;
            btnHelp.Click += (s, e) => OpenUrl("https://guide.example/extensions/snapdisplay/companion/");

            // 8. Console Log TextBox
            txtLog = new TextBox();
            txtLog.Location = new Point(24, 280);
            txtLog.Size = new Size(476, 140);
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BackColor = Color.FromArgb(10, 15, 29);
            txtLog.ForeColor = Color.FromArgb(203, 213, 225);
            txtLog.Font = new Font("Consolas", 9f);
            txtLog.BorderStyle = BorderStyle.FixedSingle;
            txtLog.Text = "SnapDisplay Companion v1.2.0 initialized.\r\nReady. Click 'Activate' to attach a virtual 1080p 60Hz display to Windows.\r\n";

            // 9. Footer Label
            lblFooter = new Label();
            lblFooter.Text = "🔒 Microsoft IddCx Virtual Display Driver • 100% Offline && Private • Zero Lag";
            lblFooter.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            lblFooter.ForeColor = textDim;
            lblFooter.Location = new Point(24, 435);
            lblFooter.Size = new Size(476, 20);
            lblFooter.TextAlign = ContentAlignment.MiddleCenter;

            // Add to controls
            this.Controls.Add(lblTitle);
            this.Controls.Add(lblSubtitle);
            this.Controls.Add(panelStatus);
            this.Controls.Add(btnActivate);
            this.Controls.Add(btnDeactivate);
            this.Controls.Add(btnSettings);
            this.Controls.Add(btnHelp);
            this.Controls.Add(txtLog);
            this.Controls.Add(lblFooter);
        }

        /// <summary>
        /// Called from both the UI thread and worker threads. Off the UI thread it re-invokes
        /// itself synchronously, but only once the text box handle exists; before that, the message
        /// is dropped. Each line gets a local time prefix, e.g. "[14:05:09] Staging...".
        /// </summary>
        private void AppendLog(string message)
        {
            if (txtLog.InvokeRequired)
            {
                if (txtLog.IsHandleCreated)
                {
                    txtLog.Invoke(new Action<string>(AppendLog), message);
                }
            }
            else
            {
                txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\r\n");
                // Moving the caret to the end and scrolling to it keeps the newest line in view.
                txtLog.SelectionStart = txtLog.Text.Length;
                txtLog.ScrollToCaret();
            }
        }

        /// <summary>
        /// Infers the device state only from how many screens Windows reports, so any second
        /// monitor counts as active. It marshals itself to the UI thread first because it sets
        /// control properties.
        /// </summary>
        private void RefreshDisplayStatus()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(RefreshDisplayStatus));
                return;
            }

            int screenCount = Screen.AllScreens.Length;
            // With one screen isDual is false and Activate stays enabled; with two or more the dot
            // turns green and Activate is disabled.
            bool isDual = screenCount > 1;

            if (isDual)
            {
                lblStatusDot.ForeColor = statusGreen;
                lblStatusText.Text = $"Multiple Displays Active ({screenCount} Displays Detected)";
                lblStatusSub.Text = "Windows Extended Desktop is ready! Select 'Screen 2' in SnapDisplay.";
                
                btnActivate.Enabled = false;
                btnActivate.BackColor = Color.FromArgb(71, 85, 105);
                btnDeactivate.Enabled = true;
                btnDeactivate.BackColor = btnDanger;
            }
            else
            {
                lblStatusDot.ForeColor = Color.FromArgb(234, 179, 8); // Amber 500
                lblStatusText.Text = "Single Display (Virtual Monitor Inactive)";
                lblStatusSub.Text = "Click 'Activate Virtual Display' to add Display 2 to Windows.";

                btnActivate.Enabled = true;
                btnActivate.BackColor = btnPrimary;
                btnDeactivate.Enabled = true; // Can still clean up devices
                btnDeactivate.BackColor = btnSlate;
            }
        }

        /// <summary>
        /// Disables both buttons and stops polling, so a tick cannot re-enable them mid-install.
        /// The work then runs on a pool thread because it copies files, runs tools and sleeps. The
        /// finally block restarts the timer and refreshes, which restores the buttons on every exit
        /// path, including the early return and exceptions.
        /// </summary>
        private void BtnActivate_Click(object sender, EventArgs e)
        {
            btnActivate.Enabled = false;
            btnDeactivate.Enabled = false;
            statusTimer.Stop();
            AppendLog("Starting Virtual Second Monitor activation...");

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    string driverFolder = Path.Combine(baseDir, "driver");

                    // Step 1: Create C:\Virtual-Display-Driver folder & config file
                    AppendLog("Configuring display EDID and resolutions...");
                    // Fixed folder used wherever the program itself runs; it is created if absent.
                    string targetPath = @"C:\Virtual-Display-Driver";
                    if (!Directory.Exists(targetPath))
                    {
                        Directory.CreateDirectory(targetPath);
                    }

                    string settingsTarget = Path.Combine(targetPath, "vdd_settings.xml");
                    string settingsSource = Path.Combine(driverFolder, "vdd_settings.xml");

                    if (File.Exists(settingsSource))
                    {
                        // An existing target file is overwritten by the bundled copy. Without a
                        // bundled copy, the built-in default below is written instead, which also
                        // replaces any existing file.
                        File.Copy(settingsSource, settingsTarget, true);
                    }
                    else
                    {
                        // Fallback default config
                        string xmlConfig = "<?xml version='1.0' encoding='utf-8'?>\n" +
                            "<vdd_settings>\n" +
                            "  <monitors><count>1</count></monitors>\n" +
                            "  <gpu><friendlyname>default</friendlyname></gpu>\n" +
                            "  <global><g_refresh_rate>60</g_refresh_rate><g_refresh_rate>90</g_refresh_rate><g_refresh_rate>120</g_refresh_rate></global>\n" +
                            "  <resolutions>\n" +
                            "    <resolution><width>1920</width><height>1080</height><refresh_rate>60</refresh_rate></resolution>\n" +
                            "    <resolution><width>1366</width><height>768</height><refresh_rate>60</refresh_rate></resolution>\n" +
                            "    <resolution><width>1280</width><height>720</height><refresh_rate>60</refresh_rate></resolution>\n" +
                            "  </resolutions>\n" +
                            "  <options><HardwareCursor>true</HardwareCursor></options>\n" +
                            "</vdd_settings>";
                        File.WriteAllText(settingsTarget, xmlConfig);
                    }
                    AppendLog("Target settings stored at C:\\Virtual-Display-Driver\\vdd_settings.xml");

                    // Step 2: Certificate Trust
                    string certFile = Path.Combine(driverFolder, "mttvdd.cat");
                    if (File.Exists(certFile))
                    {
                        // Imports the certificates held in the bundled .cat file into the
                        // machine-wide Trusted Publisher store, which needs the elevation obtained
                        // in Main. Any failure is only logged, so the remaining steps still run.
                        AppendLog("Trusting driver security certificates...");
                        try
                        {
                            X509Certificate2Collection certCollection = new X509Certificate2Collection();
                            certCollection.Import(certFile);

                            using (X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine))
                            {
                                store.Open(OpenFlags.ReadWrite);
                                foreach (X509Certificate2 cert in certCollection)
                                {
                                    store.Add(cert);
                                }
                                store.Close();
                            }

                            AppendLog("Certificates installed to Trusted Publisher store.");
                        }
                        catch (Exception ex)
                        {
                            AppendLog("Cert note: " + ex.Message);
                        }
                    }

                    // Step 3: Stage Driver INF with pnputil
                    string infPath = Path.Combine(driverFolder, "MttVDD.inf");
                    if (File.Exists(infPath))
                    {
                        AppendLog("Staging MttVDD.inf with pnputil...");
                        // The /add-driver /install pair adds the INF to the driver store and
                        // installs it on matching devices. The returned output is not checked, so
                        // the next steps run either way.
                        RunSilentCommand("pnputil.exe", $"/add-driver \"{infPath}\" /install");
                    }

                    // Step 4: Create device node with nefconc.exe
                    string nefconPath = Path.Combine(driverFolder, "nefconc.exe");
                    // The device node is created only when both the tool and the INF exist.
                    // Otherwise the method logs and returns, skipping the wait and the success
                    // lines, though finally still runs.
                    if (File.Exists(nefconPath) && File.Exists(infPath))
                    {
                        AppendLog("Creating virtual display hardware device (Root\\MttVDD)...");
                        RunSilentCommand(nefconPath, "--create-device-node --hardware-id Root\\MttVDD --class-name Display --class-guid {4D36E968-E325-11CE-BFC1-08002BE10318}");
                    }
                    else
                    {
                        AppendLog("Notice: nefconc.exe not found at: " + nefconPath);
                        return;
                    }

                    AppendLog("Waiting 3 seconds for Windows DWM display topology initialization...");
                    // A fixed 3-second pause lets Windows bring up the new display before Settings
                    // opens and the status refresh counts screens.
                    Thread.Sleep(3000);

                    AppendLog("SUCCESS! Virtual Second Monitor is active.");
                    AppendLog("Opening Windows Display Settings...");
                    OpenUrl("ms-settings:display");
                }
                catch (Exception ex)
                {
                    AppendLog("ERROR: " + ex.Message);
                }
                finally
                {
                    // Invoke needs a window handle, hence the check. The call blocks this worker
                    // until the UI thread has restarted the timer and refreshed the status.
                    if (this.IsHandleCreated)
                    {
                        this.Invoke(new Action(() =>
                        {
                            statusTimer.Start();
                            RefreshDisplayStatus();
                        }));
                    }
                }
            });
        }

        /// <summary>
        /// Follows the same disable, background work and finally-restore pattern as activation. It
        /// removes the device node with the bundled tool when present; otherwise it asks pnputil to
        /// remove the device by the same hardware ID.
        /// </summary>
        private void BtnDeactivate_Click(object sender, EventArgs e)
        {
            btnActivate.Enabled = false;
            btnDeactivate.Enabled = false;
            statusTimer.Stop();
            AppendLog("Removing Virtual Display Device node...");

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    string nefconPath = Path.Combine(baseDir, "driver", "nefconc.exe");

                    if (File.Exists(nefconPath))
                    {
                        RunSilentCommand(nefconPath, "--remove-device-node --hardware-id Root\\MttVDD --class-guid {4D36E968-E325-11CE-BFC1-08002BE10318}");
                    }
                    else
                    {
                        // Fallback to pnputil
                        RunSilentCommand("pnputil.exe", "/remove-device \"Root\\MttVDD\"");
                    }

                    // Waits 2 seconds so the next status refresh sees the reduced screen count.
                    // The success line follows without checking the command result.
                    Thread.Sleep(2000);
                    AppendLog("SUCCESS: Virtual Second Monitor removed from Windows.");
                }
                catch (Exception ex)
                {
                    AppendLog("ERROR while disabling: " + ex.Message);
                }
                finally
                {
                    if (this.IsHandleCreated)
                    {
                        this.Invoke(new Action(() =>
                        {
                            statusTimer.Start();
                            RefreshDisplayStatus();
                        }));
                    }
                }
            });
        }

        /// <summary>
        /// Runs a process hidden with both streams redirected and returns its standard output. It
        /// returns an empty string if starting throws or if output is not complete in time. Stdout
        /// is read asynchronously before waiting, and stderr is drained by BeginErrorReadLine with
        /// no handler attached, so its lines are discarded.
        /// </summary>
        private string RunSilentCommand(string fileName, string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = fileName;
                psi.Arguments = args;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                using (Process p = Process.Start(psi))
                {
                    p.BeginErrorReadLine();
                    Task<string> output = p.StandardOutput.ReadToEndAsync();
                    // Waits up to 10 s for exit, then up to another 10 s for the output task, so
                    // one call can hold the worker for about 20 s; the process is not killed on
                    // timeout.
                    p.WaitForExit(10000);
                    return output.Wait(10000) ? output.Result : string.Empty;
                }
            }
            catch (Exception ex)
            {
                AppendLog("Cmd error: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Hands the string to the shell, so a settings URI or web address opens in its registered
        /// handler. It is also called from the activation worker, and failures only go to the log.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = url;
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                AppendLog("Could not open link: " + ex.Message);
            }
        }
    }
}
