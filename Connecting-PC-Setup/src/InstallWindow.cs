/*
 * Builds a fixed-size install dialog whose one button first runs the install and then becomes an
 * open button. A click checks the payload and extracts it into a new release folder off the UI
 * thread, sending progress back through BeginInvoke. It then creates shortcuts, registers the
 * uninstall entry and commits the startup migration. The installed field switches later clicks to
 * launching, and installing blocks closing while a run is in progress.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class InstallWindow : Form {
    private readonly Button install = new Button();
    private readonly CheckBox desktop = new CheckBox();
    private readonly CheckBox open = new CheckBox();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Label status = new Label();
    private bool installing;
    private string installed;
    public InstallWindow() {
        Text = "Installa Connecting PC"; ClientSize = new Size(590, 435);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10.0f);
        BackColor = Color.White;
        Label title = new Label { Text = "Connecting PC", AutoSize = true, Font = new Font("Segoe UI", 22.0f, FontStyle.Bold), Location = new Point(28, 26) };
        Label subtitle = new Label { Text = "Il tuo computer, dal telefono.", AutoSize = true, Location = new Point(30, 80) };
        Label details = new Label { Text = "Installa l’app Windows per il tuo utente.\nPython è già incluso: non devi installarlo.\nNon servono permessi di amministratore.\n\nPer collegarti segui la configurazione nell’app.\nIl PC deve restare acceso e connesso a Internet.", Location = new Point(30, 117), Size = new Size(530, 139) };
        desktop.Text = "Crea un collegamento sul desktop"; desktop.Checked = true; desktop.Location = new Point(30, 268); desktop.AutoSize = true;
        open.Text = "Apri Connecting PC al termine"; open.Checked = true; open.Location = new Point(30, 298); open.AutoSize = true;
        progress.Location = new Point(30, 338); progress.Size = new Size(530, 8);
        status.Text = "Nessun abbonamento o addebito viene attivato."; status.Location = new Point(30, 358); status.Size = new Size(348, 58);
        install.Text = "Installa"; install.Location = new Point(408, 367); install.Size = new Size(152, 40);
        install.Click += async delegate {
            // Once installed is set, a click only launches and closes; a failed launch shows the
            // error and leaves the window open for another try.
            if (installed != null) { try { Setup.Launch(installed); Close(); } catch (Exception exception) { MessageBox.Show(this, exception.Message, "Connecting PC", MessageBoxButtons.OK, MessageBoxIcon.Error); } return; }
            installing = true; install.Enabled = false; desktop.Enabled = false; open.Enabled = false; status.Text = "Preparazione dell’app…";
            // The choices are read before the await, while the checkboxes are disabled, so they
            // stay fixed for this run.
            bool createDesktop = desktop.Checked; bool launch = open.Checked;
            try {
                string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Connecting PC");
                // This is called again after extraction, so the check also covers the time the
                // background work takes.
                Setup.EnsureApplicationClosed();
                // Each attempt gets its own folder, e.g. "0.7.7-preview-3f2a9c1d" from the first 8
                // hex digits of a new GUID, so a retry never writes into a folder left by a failed
                // run.
                string release = Path.Combine(local, "releases", BuildInfo.Version + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                await Task.Run(delegate {
                    Setup.VerifyPayload();
                    // The callback runs on the worker thread, so BeginInvoke posts each update to
                    // the UI thread; percent must stay within the bar's default 0 to 100 range.
                    Setup.Extract(release, percent => BeginInvoke(new Action(() => progress.Value = percent)));
                });
                Setup.EnsureApplicationClosed();
                string executable = Path.Combine(release, "Connecting-PC", "Connecting-PC.exe");
                // Commit is reached only if the shortcuts and the uninstall registration succeed;
                // an exception before it disposes the migration without committing.
                using (Setup.StartupMigration startup = Setup.MigrateExistingStartup(executable)) {
                    Setup.Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Connecting PC.lnk"), executable);
                    if (createDesktop) Setup.Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Connecting PC.lnk"), executable);
                    Setup.RegisterUninstall(executable);
                    startup.Commit();
                }
                // From here on the button launches this executable instead of reinstalling.
                installed = executable;
                progress.Value = 100; status.Text = "Installazione completata. Trovi Connecting PC nel menu Start.";
                install.Text = "Apri l’app"; install.Enabled = true; installing = false;
                // The install is done, so the start goes through the button's open path: a failed start
                // shows its own error and the button stays to retry it.
                if (launch) install.PerformClick();
            } catch (Exception exception) {
                // Controls are re-enabled and installed stays null, so the next click reruns the
                // whole install into a fresh release folder.
                installing = false; install.Enabled = true; desktop.Enabled = true; open.Enabled = true;
                status.Text = "Installazione non completata. Puoi riprovare.";
                MessageBox.Show(this, exception.Message, "Connecting PC", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        // Closing is refused only while a run is active; both the success and failure paths reset
        // installing.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (installing) e.Cancel = true; };
        Controls.AddRange(new Control[] { title, subtitle, details, desktop, open, progress, status, install });
        AcceptButton = install;
    }
}
