/*
 * Builds the main window of an order-sync tool that turns downloaded online orders into POS
 * tickets through GraphQL mutation templates, adding many controls at runtime on top of the
 * designer layout. Both constructors run the same chain of initializers: close protection and tray
 * icon, two printer-setup buttons, the dine-in queue, the daily archive, the save button, the
 * brand panel and a startup delay timer, then form styling. The order matters, because the dine-in
 * initializer brings the two printer-setup buttons to the front, so they must already exist. The
 * licensed constructor also enables the batch and startup timers and fetches a token. Closing the
 * window requires an authorization dialog unless Windows shutdown or Task Manager ends the
 * process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Windows.Forms;
using GraphQL;
using GraphQL.Client;
using GraphQL.Client.Http;
using Microsoft.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace SambaPOSExt
{
    public partial class FormMain : Form
    {
        private JToken batchSambaProducts;
        private bool mergeInProgress;
        private bool hideMergeFunction;
        private Button mergePrintSettingsButton;
        private Button pickupDeliveryPrintSettingsButton;
        private Button mainSaveButton;
        private Button pendingTablesButton;
private DineInQueueStore dineInQueue;
private Button reprintButton;
        private Button exportDiagnosticsButton;
        private Button mapProblemFoodButton;
        private Button savedMappingsButton;
        private PictureBox brandLogo;
        private Label brandWebsite;
        private Label brandEmail;
        private Label dineInTitleLabel;
        private Timer timerDineInBatch;
        /// <summary>
        /// Compile-time constant, so any test of it is fixed when the program is built.
        /// </summary>
        private const bool DineInBatchMode = true;
        private Timer timerStartupSyncDelay;
        private bool tableEntityQueryUnavailable;
        private DailyOrderArchive dailyOrderArchive;
        private bool dineInSeparateTablePrinter;
        /// <summary>
        /// Created once per form and kept for the form's lifetime, so every dine-in operation on
        /// this form goes through the same gate instance.
        /// </summary>
        private readonly DineInOperationGate dineInOperationGate = new DineInOperationGate();
        /// <summary>
        /// Defaults are in seconds and counts: 600 seconds is a ten-minute window, and 5 retries
        /// spaced 30 seconds apart cover 150 seconds.
        /// </summary>
        private int dineInBatchWindowSeconds = 600;
        private int dineInRetryIntervalSeconds = 30;
        private int dineInRetryCount = 5;
        private bool dineInStripFees = true;
        /// <summary>
        /// 131072 bytes is 128 KiB.
        /// </summary>
        private const int MaxDineInOrderPayloadBytes = 131072;
        private const int MaxLogCharacters = 4000;
        /// <summary>
        /// 2097152 bytes is 2 MiB.
        /// </summary>
        private const long MaxErrorLogBytes = 2097152L;
        private readonly List<string> lastSambaProductNames = new List<string>();
        /// <summary>
        /// All three sets use ordinal comparison, so keys that differ only in letter case count as
        /// separate entries.
        /// </summary>
        private readonly HashSet<string> needsAttentionAlerts = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> knownTicketOrders = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> inflightWriteBlocked = new HashSet<string>(StringComparer.Ordinal);
        private bool operatorMappingActive;
        private bool lastSambaProductQuerySucceeded;
        /// <summary>
        /// Stays null until a query time is recorded, so readers must handle the "never queried"
        /// case.
        /// </summary>
        private DateTime? lastSambaProductQueryUtc;
        private bool syncHistorySourceLogged;
        /// <summary>
        /// Once this is set to true it stays true, and every later close request skips the
        /// authorization dialog.
        /// </summary>
        private bool allowProtectedExit;
        /// <summary>
        /// Re-entry guard, true only while the close authorization dialog is on screen.
        /// </summary>
        private bool closeAuthorizationVisible;
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;

        private IContainer components;
        private GroupBox groupBox1;
        private ListView listViewOrders;
        private TextBox textBoxDate;
        private Label label1;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private TextBox textBoxCustomer;
        private Label label2;
        private TextBox textBoxPhone;
        private Label label3;
        private TextBox textBoxItem;
        private Label label5;
        private TextBox textBoxAddress;
        private Label label4;
        private Button buttonSyncThis;
        private TextBox textBoxNote;
        private Label label6;
        private Button buttonSyncSelected;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem downloadOrdersToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem uploadToSambaPOSToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem2;
        private ToolStripMenuItem exitToolStripMenuItem;
        private Button buttonExit;
        private TextBox textBoxTotal;
        private Label label7;
        private Timer timer1;
        private TextBox textBoxLog;
        private TextBox textBoxQuantity;
        private Label label8;
        private TextBox textBoxOrderType;
        private Label label9;
        private ListView listViewDish;
        private ColumnHeader columnHeader5;
        private ColumnHeader columnHeader6;
        private ColumnHeader columnHeader7;
        private ColumnHeader columnHeader8;
        private TextBox textBoxPayment;
        private Label label10;
        private TextBox textBoxDiscount;
        private Label label11;
        private TextBox textBoxDelivery;
        private Label label12;
        private TextBox textBoxMenuName;
        private Label label13;
        private Button button1;
        private Label label14;
        private Button buttonSyncProduct;
        private ListView listView1;
        private ColumnHeader columnHeader9;
        private ColumnHeader columnHeader10;
        private ColumnHeader columnHeader11;
        private ColumnHeader columnHeader12;
        private Label label15;
        private CheckBox checkBoxAutoPrint1;
        private TextBox textBoxPrint1;
        private Label label16;
        private ComboBox comboBoxPrinter1;
        private Label label17;
        private ComboBox comboBoxPrinter2;
        private TextBox textBoxPrint2;
        private CheckBox checkBoxAutoPrint2;
        private Label label18;
        private CheckBox checkBoxPrinntTable;
        private CheckBox checkBoxAutoPrint3;
        private Label label19;
        private ComboBox comboBoxPrinter3;
        private TextBox textBoxPrint3;
        private Label label20;
        private Label label21;
        private Label label23;
        private ComboBox comboBoxPickupPrepringTime;
        private Label label22;
        private Label label24;
        private ComboBox comboBoxDeliveryPrepringTime;
        private Label label25;
        private ComboBox comboBoxMaxQueue;
        private Label label26;
        private GroupBox groupBox2;
        private Button buttonManualMerge;
        private Label label28;
        private ComboBox comboBoxMergeDuration;
        private Label label27;
        private Timer timerMerge;
        private CheckBox checkBoxMergeActivate;
        private BackgroundWorker BWProcess;
        private ToolStripMenuItem toolStripMenuItem3;
        private ToolStripSeparator toolStripSeparator1;
        private Timer timerLicense;
        private BackgroundWorker BWCloudDownload;
        private ToolStripMenuItem toolStripMenuItem4;
        private CheckBox checkBoxDisableMerge;
        private Timer timerHelper;

        /// <summary>
        /// Native user32 imports. The menu handle is kept as an int, as in systemMenuHandle, which
        /// starts at 0.
        /// </summary>
        [DllImport("user32", EntryPoint = "GetSystemMenu")]
        static extern int GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32", EntryPoint = "DeleteMenu")]
        static extern bool DeleteMenu(int hMenu, int uPosition, int uFlags);

        /// <summary>
        /// A System.Timers.Timer raises its events on a thread-pool thread, not the UI thread,
        /// unlike the WinForms timers declared above. StopSyncForExit disables it together with
        /// them.
        /// </summary>
        private System.Timers.Timer timer;
        private int systemMenuHandle = 0;
        private bool poolMerge = false;

        public string Token { get; set; }
        private List<OrderClass> CloudOrders;
        private int intServiceCheck = 0;
        private string syncMarkerToken = null;
        private const string SAMBASERVICE = "SambaPOS-MessagingServer";
        private int countMergeDuration = 0;

        /// <summary>
        /// The file is checked on every read and its content is ignored. Creating or deleting
        /// SAFE-TEST-MODE.txt in the startup folder switches the mode without a restart.
        /// </summary>
        private bool IsSafeTestMode
        {
            get
            {
                return File.Exists(Path.Combine(Application.StartupPath, "SAFE-TEST-MODE.txt"));
            }
        }

        /// <summary>
        /// Mutation templates: each bracketed token is replaced by a value before sending. Doubled
        /// quotes in these verbatim strings become single quotes in the GraphQL text.
        /// </summary>
        string commandProduct = @"mutation m{addProduct(name:""[NAME]"",groupCode:""[GROUP]"",portions:[PORTION]){id}}";
        string commandPrice = @"mutation m {updateProductPrice(name: ""[NAME]"", portion: ""Normal"", price: [PRICE], priceTag: """", notifyClients: true){id}} ";
        string commandEntity = @"mutation m{     addEntity(entity:{     entityType: ""Customers"", name: ""[NAME]"",customData:[ { name: ""Phone"",value: ""[PHONE]""}, { name: ""Address"",value: ""[ADDRESS]""}, { name: ""EMail"",value: """"}]}){ name}    }";
        /// <summary>
        /// Not a mutation but a single order object. Filled copies of it are joined and placed into
        /// the [ORDERS] slot of commandTicket.
        /// </summary>
        string commandOrder = @"{        name:""[PRODUCT]"",        menuItemName:""[MENU]"",        quantity:[QUANTITY],        tags: [TAGS],        note: ""[NOTE]"",        price:[PRICE],        portion:[PORTIONS],        states:[ {stateName:""Status"", state:""[SUBMITTED]""}]    }";
        /// <summary>
        /// [DELIVERYFEE] sits directly before the Discount object in the calculations list. Its
        /// replacement must therefore be either empty or a complete calculation object that ends
        /// with a comma.
        /// </summary>
        string commandTicket = @"mutation m{addTicket(    ticket:{type:""[TICKET]"",    department:""[DEPARTMENT]"",    user:""[USER]"",    terminal:""[TERMINAL]"",    entities:[{entityType:""[ENTITIES]"",name:""[CUSTOMER]""}],            states:[                {stateName:""Status"",state:""[PAYMENT]""},                {stateName:""Source"",state:""Website""},                {stateName:""Delivery"",state:""[ORDERTYPE]""},                {stateName:""Note"",state:""[NOTE]""}            ],    calculations:[[DELIVERYFEE]{name:""Discount"", amount: [DISCOUNT]},{name:""Tip"", amount: [TIP]},{name:""Service Charge"", amount: [CHARGE]}, ],    orders:[[ORDERS]]}){id}}";
        private string runningLockPath = Application.StartupPath + "\\running-lock.txt";
        /// <summary>
        /// A default of 10 matches the "10" fallback used when Merge Duration is saved.
        /// </summary>
        private int intMergeDuration = 10;

        /// <summary>
        /// Parameterless path: it builds the same UI as the licensed constructor but leaves
        /// Licensed false, does not touch timer states and does not fetch a token.
        /// </summary>
        public FormMain()
        {
            InitializeComponent();
            InitializeProtectedLifecycle();
            InitializeMergePrintButton();
            InitializePickupDeliveryPrintButton();
            InitializeDineInQueue();
            InitializeDailyOrderArchive();
            InitializeMainSaveButton();
            InitializeBrandPanel();
            InitializeStartupSyncDelay();
            UiStyle.Apply(this);
            // The handler is attached here in code, once per constructor, so it is attached
            // exactly once whichever constructor runs.
            BWCloudDownload.RunWorkerCompleted += BWCloudDownload_RunWorkerCompleted;
        }

        public bool Licensed { get; set; }

        /// <summary>
        /// Licensed path: the same initialization, after which the license flag controls which
        /// timers and buttons are live.
        /// </summary>
        public FormMain(bool licensed)
        {
            InitializeComponent();
            InitializeProtectedLifecycle();
            InitializeMergePrintButton();
            InitializePickupDeliveryPrintButton();
            InitializeDineInQueue();
            InitializeDailyOrderArchive();
            InitializeMainSaveButton();
            InitializeBrandPanel();
            InitializeStartupSyncDelay();
            UiStyle.Apply(this);
            BWCloudDownload.RunWorkerCompleted += BWCloudDownload_RunWorkerCompleted;

            Licensed = licensed;
            timerDineInBatch.Enabled = licensed;
            // The periodic sync timer starts disabled. The first sync comes from
            // timerStartupSyncDelay, 10 seconds after construction, which calls timer1_Tick
            // directly.
            timer1.Enabled = false;
            timerStartupSyncDelay.Enabled = licensed;
            buttonSyncThis.Enabled = licensed;
            timerMerge.Enabled = false;
            buttonManualMerge.Enabled = licensed && false;

            Logger("Getting Token at first time");
            // The token is fetched synchronously in the constructor, before the form is shown, so
            // a slow token request delays the window from opening.
            Token = GetToken();
        }

        /// <summary>
        /// Coordinates are relative to groupBox2, which must already exist from
        /// InitializeComponent. At x=332 with width 120, this button sits to the right of the
        /// pickup/delivery button at x=207.
        /// </summary>
        private void InitializeMergePrintButton()
        {
            mergePrintSettingsButton = new Button();
            mergePrintSettingsButton.Name = "buttonMergePrintSettings";
            mergePrintSettingsButton.Text = "DINE-IN / MERGE\nPRINTER SETUP";
            mergePrintSettingsButton.Location = new Point(332, 45);
            mergePrintSettingsButton.Size = new Size(120, 100);
            mergePrintSettingsButton.UseVisualStyleBackColor = true;
            mergePrintSettingsButton.Click += ShowMergePrintSettings;
            groupBox2.Controls.Add(mergePrintSettingsButton);
        }

        private void InitializePickupDeliveryPrintButton()
        {
            pickupDeliveryPrintSettingsButton = new Button
            {
                Name = "buttonPickupDeliveryPrintSettings",
                Text = "PICKUP / DELIVERY\nPRINTER SETUP",
                Location = new Point(207, 45),
                Size = new Size(120, 100),
                UseVisualStyleBackColor = true
            };
            pickupDeliveryPrintSettingsButton.Click += ShowPickupDeliveryPrintSettings;
            groupBox2.Controls.Add(pickupDeliveryPrintSettingsButton);
        }

        /// <summary>
        /// The button starts hidden, so SaveMainSettings_Click can only be reached by a click after
        /// Visible is set to true.
        /// </summary>
        private void InitializeMainSaveButton()
        {
            mainSaveButton = new Button();
            mainSaveButton.Name = "buttonSaveMainSettings";
            mainSaveButton.Text = "Save";
            mainSaveButton.Location = new Point(180, 755);
            mainSaveButton.Size = new Size(145, 35);
            mainSaveButton.UseVisualStyleBackColor = true;
            mainSaveButton.Visible = false;
            mainSaveButton.Click += SaveMainSettings_Click;
            groupBox1.Controls.Add(mainSaveButton);
            // BringToFront keeps it above designer controls that overlap the same area of
            // groupBox1.
            mainSaveButton.BringToFront();
        }

        /// <summary>
        /// Hides the log text box and label14, then places a drawn logo and two centered text
        /// labels over the right-hand area of the form.
        /// </summary>
        private void InitializeBrandPanel()
        {
            textBoxLog.Visible = false;
            label14.Visible = false;
            brandLogo = new PictureBox();
            brandLogo.Name = "pictureBoxOnlineFoodLogo";
            brandLogo.Location = new Point(620, 342);
            brandLogo.Size = new Size(280, 175);
            brandLogo.SizeMode = PictureBoxSizeMode.Zoom;
            brandLogo.BackColor = Color.Transparent;
            // A drawing failure is written to the error log, and the panel is still built without
            // an image.
            try { brandLogo.Image = CreateSafeBrandLogo(); } catch (Exception exception) { RuntimeErrorLogger.Write("Brand logo", exception); }
            brandWebsite = new Label();
            brandWebsite.Name = "labelBrandWebsite";
            brandWebsite.Text = "www.selrimex.example";
            brandWebsite.Location = new Point(528, 515);
            brandWebsite.Size = new Size(473, 34);
            brandWebsite.TextAlign = ContentAlignment.MiddleCenter;
            brandWebsite.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 12f, FontStyle.Bold);
            brandEmail = new Label();
            brandEmail.Name = "labelBrandEmail";
            brandEmail.Text = "sales@selrimex.example";
            brandEmail.Location = new Point(528, 553);
            brandEmail.Size = new Size(473, 34);
            brandEmail.TextAlign = ContentAlignment.MiddleCenter;
            brandEmail.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 11f, FontStyle.Regular);
            this.Controls.Add(brandLogo);
            this.Controls.Add(brandWebsite);
            this.Controls.Add(brandEmail);
            brandLogo.BringToFront();
            brandWebsite.BringToFront();
            brandEmail.BringToFront();
        }

        /// <summary>
        /// Each word is drawn in gray, and its first letter is then redrawn in orange a few pixels
        /// to the left on top of it. The caller owns the returned bitmap. At 280x235 it is taller
        /// than the 280x175 PictureBox, and Zoom mode scales it down to fit.
        /// </summary>
        private static Bitmap CreateSafeBrandLogo()
        {
            Bitmap bitmap = new Bitmap(280, 235);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font firstFont = new Font("Arial", 34f, FontStyle.Bold))
            using (Font secondFont = new Font("Arial", 38f, FontStyle.Bold))
            using (Pen penColour = new Pen(Color.Silver, 4f))
            using (Brush orange = new SolidBrush(Color.DarkOrange))
            using (Brush gray = new SolidBrush(Color.DimGray))
            {
                // A new Bitmap defaults to 32-bit ARGB, so clearing to Transparent leaves every
                // pixel outside the drawing see-through.
                graphics.Clear(Color.Transparent);
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                graphics.DrawString("Online", firstFont, gray, 48f, 34f);
                graphics.DrawString("O", firstFont, orange, 43f, 34f);
                graphics.DrawString("Food", secondFont, gray, 69f, 87f);
                graphics.DrawString("F", secondFont, orange, 65f, 87f);
                // The silver arc and the line at y=190 form the underline shape below the two
                // words.
                graphics.DrawArc(penColour, 46, 153, 188, 42, 5, 170);
                graphics.DrawLine(penColour, 70, 190, 210, 190);
            }
            return bitmap;
        }

        /// <summary>
        /// Example: "  15 " returns "15", while "" or "   " returns the fallback. Null also returns
        /// the fallback.
        /// </summary>
        private string MainSettingOrDefault(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

/// <summary>
/// The timer is one-shot in effect because the Tick handler stops it before doing anything else.
/// Its 10000 ms interval means the first sync starts 10 seconds after the timer is enabled.
/// </summary>
private void InitializeStartupSyncDelay()
        {
            timerStartupSyncDelay = new Timer(components);
            timerStartupSyncDelay.Interval = 10000;
            timerStartupSyncDelay.Tick += (sender, e) =>
            {
                timerStartupSyncDelay.Stop();
                Logger("Startup delay completed; first sync is starting.");
                // Calls the periodic sync handler directly with a null sender, so that handler
                // must not rely on the sender.
                timer1_Tick(null, EventArgs.Empty);
            };
        }

        private void InitializeProtectedLifecycle()
        {
            ShowInTaskbar = true;
            FormClosing += FormMain_ProtectedClosing;
            InitializeSystemTray();
        }

        /// <summary>
        /// The tray icon is visible from startup, not only while minimized. Its Exit item goes
        /// through StopSyncAndClose, so it passes the same authorization as the window's close
        /// button.
        /// </summary>
        private void InitializeSystemTray()
        {
            trayMenu = new ContextMenuStrip(components);
            var openItem = new ToolStripMenuItem("Open Online Order Me");
            openItem.Click += (s, a) => RestoreFromTray();
            var exitItem = new ToolStripMenuItem("Exit");
            exitItem.Click += (s, a) => StopSyncAndClose();
            trayMenu.Items.Add(openItem);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(exitItem);
            trayIcon = new NotifyIcon(components);
            trayIcon.Icon = SystemIcons.Application;
            trayIcon.Text = "Online Order Me - Syncing";
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.Visible = true;
            trayIcon.DoubleClick += (s, a) => RestoreFromTray();
            // Minimizing is handled in Resize and sends the window to the tray instead of the
            // taskbar.
            this.Resize += FormMain_TrayResize;
        }

        private void FormMain_TrayResize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized) MinimizeToTray();
        }

        /// <summary>
        /// Hiding the form and clearing ShowInTaskbar removes it from the taskbar. The balloon tip
        /// asks for a 3000 ms display.
        /// </summary>
        private void MinimizeToTray()
        {
            ShowInTaskbar = false;
            this.Hide();
            if (trayIcon != null)
            {
                trayIcon.Visible = true;
                trayIcon.ShowBalloonTip(3000, "Online Order Me", "Order sync is running in the system tray.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Show runs before WindowState is set to Normal, because a hidden form must be visible
        /// again before it can be un-minimized and activated.
        /// </summary>
        private void RestoreFromTray()
        {
            ShowInTaskbar = true;
            this.Show();
            WindowState = FormWindowState.Normal;
            this.Activate();
            this.BringToFront();
        }
        /// <summary>
        /// Returns true at once if exit was already authorized. If a second close request arrives
        /// while the dialog is open, for example from the tray Exit item during a window close,
        /// that request gets false and is cancelled. Only an OK result latches allowProtectedExit.
        /// The finally block clears the guard even if the dialog throws.
        /// </summary>
        private bool ConfirmProtectedExit()
        {
            if (allowProtectedExit) return true;
            if (closeAuthorizationVisible) return false;
            closeAuthorizationVisible = true;
            try
            {
                using (CloseAuthorizationForm form = new CloseAuthorizationForm())
                {
                    if (form.ShowDialog(this) != DialogResult.OK) return false;
                    allowProtectedExit = true;
                    return true;
                }
            }
            finally
            {
                closeAuthorizationVisible = false;
            }
        }

        /// <summary>
        /// When exit is already authorized, the handler returns without stopping sync. This works
        /// because StopSyncAndClose and RestartAfterHistoryClear each call StopSyncForExit before
        /// the close. Windows shutdown and Task Manager skip the dialog so that they are never
        /// blocked. Any other close is cancelled unless authorization succeeds.
        /// </summary>
        private void FormMain_ProtectedClosing(object sender, FormClosingEventArgs e)
        {
            if (allowProtectedExit) return;
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing)
            {
                StopSyncForExit();
                return;
            }
            if (!ConfirmProtectedExit())
            {
                e.Cancel = true;
                return;
            }
            StopSyncForExit();
        }

        /// <summary>
        /// Disables every timer, asks BWProcess to cancel and hides the tray icon so it does not
        /// linger after exit. CancelAsync only sets a flag, and the running work must check it to
        /// stop. Only the two timers created in code are null-checked.
        /// </summary>
        private void StopSyncForExit()
        {
            timer.Enabled = false;
            BWProcess.CancelAsync();
            timer1.Enabled = false;
            timerMerge.Enabled = false;
            if (timerDineInBatch != null) timerDineInBatch.Enabled = false;
            if (timerStartupSyncDelay != null) timerStartupSyncDelay.Enabled = false;
            if (trayIcon != null) trayIcon.Visible = false;
            BWProcess.Dispose();
        }

        /// <summary>
        /// Sets the exit flag first, so the close that Application.Restart triggers passes the
        /// closing handler without showing the authorization dialog.
        /// </summary>
        internal void RestartAfterHistoryClear()
        {
            allowProtectedExit = true;
            StopSyncForExit();
            Application.Restart();
        }

        /// <summary>
        /// Example: the user confirms in the dialog, so allowProtectedExit becomes true, sync
        /// stops, and Close then passes the closing handler's first check.
        /// </summary>
        private void StopSyncAndClose()
        {
            if (!ConfirmProtectedExit()) return;
            StopSyncForExit();
            Close();
        }

/// <summary>
/// Rejects names that contain any of the three phrases, in any letter case. Example: "Kitchen Print
/// Job" returns the fallback, while " Bar " returns "Bar".
/// </summary>
private string WindowsPrinterOrDefault(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            string printer = value.Trim();
            if (printer.IndexOf("print job", StringComparison.OrdinalIgnoreCase) >= 0
                || printer.IndexOf("re-print orders", StringComparison.OrdinalIgnoreCase) >= 0
                || printer.IndexOf("cloud print", StringComparison.OrdinalIgnoreCase) >= 0)
                return fallback;
            return printer;
        }

        /// <summary>
        /// Index 1 gives "Receipt", and any other index, including 3, gives "Kitchen".
        /// </summary>
        private string DefaultWindowsPrinter(int index)
        {
            return index == 1 ? "Receipt" : "Kitchen";
        }

        /// <summary>
        /// Writes the values one at a time, so an exception partway through leaves the earlier
        /// values saved. The Table entries copy the first two printer rows from the same controls,
        /// and booleans are stored as "True" or "False".
        /// </summary>
        private void SaveMainSettings_Click(object sender, EventArgs e)
        {
            try
            {
                SaveRegistry("CloudSync", "1.0", "Printer Job", WindowsPrinterOrDefault(comboBoxPrinter1.Text, DefaultWindowsPrinter(1)));
                SaveRegistry("CloudSync", "1.0", "Copy Print", MainSettingOrDefault(textBoxPrint1.Text, "1"));
                SaveRegistry("CloudSync", "1.0", "Auto Print", checkBoxAutoPrint1.Checked.ToString());
                SaveRegistry("CloudSync", "1.0", "Printer Job 2", WindowsPrinterOrDefault(comboBoxPrinter2.Text, DefaultWindowsPrinter(2)));
                SaveRegistry("CloudSync", "1.0", "Copy Print 2", MainSettingOrDefault(textBoxPrint2.Text, "1"));
                SaveRegistry("CloudSync", "1.0", "Auto Print 2", checkBoxAutoPrint2.Checked.ToString());
                SaveRegistry("CloudSync", "1.0", "Table Printer Job 1", WindowsPrinterOrDefault(comboBoxPrinter1.Text, DefaultWindowsPrinter(1)));
                SaveRegistry("CloudSync", "1.0", "Table Copy Print 1", MainSettingOrDefault(textBoxPrint1.Text, "1"));
                SaveRegistry("CloudSync", "1.0", "Table Auto Print 1", checkBoxAutoPrint1.Checked.ToString());
                SaveRegistry("CloudSync", "1.0", "Table Printer Job 2", WindowsPrinterOrDefault(comboBoxPrinter2.Text, DefaultWindowsPrinter(2)));
                SaveRegistry("CloudSync", "1.0", "Table Copy Print 2", MainSettingOrDefault(textBoxPrint2.Text, "1"));
                SaveRegistry("CloudSync", "1.0", "Table Auto Print 2", checkBoxAutoPrint2.Checked.ToString());
                // Index 2 is passed, so an empty or rejected third printer name falls back to
                // "Kitchen".
                SaveRegistry("CloudSync", "1.0", "Printer Job 3", WindowsPrinterOrDefault(comboBoxPrinter3.Text, DefaultWindowsPrinter(2)));
                SaveRegistry("CloudSync", "1.0", "Copy Print 3", MainSettingOrDefault(textBoxPrint3.Text, "1"));
                SaveRegistry("CloudSync", "1.0", "Auto Print 3", checkBoxAutoPrint3.Checked.ToString());
                SaveRegistry("CloudSync", "1.0", "Disable Print on Table", checkBoxPrinntTable.Checked.ToString());
                SaveRegistry("CloudSync", "1.0", "Pickup Preparing Time", MainSettingOrDefault(comboBoxPickupPrepringTime.Text, "20"));
                SaveRegistry("CloudSync", "1.0", "Delivery Preparing Time", MainSettingOrDefault(comboBoxDeliveryPrepringTime.Text, "20"));
                SaveRegistry("CloudSync", "1.0", "Max Processing Item", MainSettingOrDefault(comboBoxMaxQueue.Text, "20"));
                SaveRegistry("CloudSync", "1.0", "Merge Duration", MainSettingOrDefault(comboBoxMergeDuration.Text, "10"));
                Logger("Main settings saved.");
                MessageBox.Show(this, "Settings saved successfully.", "Save", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger("Main settings could not be saved: " + ex.Message);
                MessageBox.Show(this, "Settings could not be saved." + Environment.NewLine + Environment.NewLine + ex.Message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

/// <summary>
/// The queue is loaded from a file in the startup folder, and the cross-table repair runs before
/// the batch timer is created, so no tick can see unrepaired assignments. The new timer starts
/// disabled with a 30-second interval, and only the licensed constructor enables it.
/// </summary>
private void InitializeDineInQueue()
        {
            string queuePath = System.IO.Path.Combine(Application.StartupPath, "dinein-queue.json");
            dineInQueue = new DineInQueueStore(queuePath);
            int repaired = dineInQueue.RepairUnsafeCrossTableAssignments();
            if (repaired > 0)
            {
                Logger("Safety repair removed " + repaired.ToString() + " cross-table assignment(s). Those orders require Manual Assign.");
            }
            timerDineInBatch = new Timer(components);
            timerDineInBatch.Interval = 30000;
            timerDineInBatch.Tick += timerDineInBatch_Tick;
            pendingTablesButton = new Button
            {
                Name = "buttonPendingTables",
                Text = "OPEN PENDING TABLES",
                Location = new Point(20, 45),
                Size = new Size(182, 100),
                UseVisualStyleBackColor = false,
                TextAlign = ContentAlignment.MiddleCenter
            };
            dineInTitleLabel = new Label
            {
                Name = "labelDineInBatching",
                Text = "Dine-in Order Batching",
                AutoSize = false,
                Location = new Point(10, 10),
                Size = new Size(452, 30),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            };
            pendingTablesButton.Click += pendingTablesButton_Click;
            // Button rows run from y=45 to 145, 150 to 198, 203 to 251 and 256 to 304. The group
            // box height of 321 set below leaves room under the last row.
            reprintButton = new Button { Name = "buttonReprint", Text = "REPRINT TODAY'S ORDER", Location = new Point(20, 150), Size = new Size(432, 48), UseVisualStyleBackColor = true };
            reprintButton.Click += reprintButton_Click;
            exportDiagnosticsButton = new Button { Name = "buttonExportDiagnostics", Text = "EXPORT DIAGNOSTICS", Location = new Point(20, 203), Size = new Size(432, 48), UseVisualStyleBackColor = true };
            exportDiagnosticsButton.Click += exportDiagnosticsButton_Click;
            // In WinForms button text, "&&" shows as a single ampersand, because a lone "&" marks
            // a mnemonic.
            mapProblemFoodButton = new Button { Name = "buttonMapProblemFood", Text = "MAP PROBLEM FOOD && RETRY", Location = new Point(20, 256), Size = new Size(282, 48), UseVisualStyleBackColor = false, BackColor = Color.Firebrick, ForeColor = Color.White, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10f, FontStyle.Bold) };
            mapProblemFoodButton.Click += mapProblemFoodButton_Click;
            savedMappingsButton = new Button { Name = "buttonSavedMappings", Text = "SAVED MAPPINGS", Location = new Point(307, 256), Size = new Size(145, 48), UseVisualStyleBackColor = true };
            savedMappingsButton.Click += savedMappingsButton_Click;
            // The title label replaces the group box caption.
            groupBox2.Text = string.Empty;
            groupBox2.Controls.Add(dineInTitleLabel);
            groupBox2.Controls.Add(pendingTablesButton);
            groupBox2.Controls.Add(reprintButton);
            groupBox2.Controls.Add(exportDiagnosticsButton);
            groupBox2.Controls.Add(mapProblemFoodButton);
            groupBox2.Controls.Add(savedMappingsButton);
            groupBox2.Height = 321;
            pendingTablesButton.BringToFront();
            reprintButton.BringToFront();
            exportDiagnosticsButton.BringToFront();
            mapProblemFoodButton.BringToFront();
            savedMappingsButton.BringToFront();
            // These two buttons are created by earlier initializers, so this method must run after
            // InitializeMergePrintButton and InitializePickupDeliveryPrintButton, or these calls
            // fail on null.
            pickupDeliveryPrintSettingsButton.BringToFront();
            mergePrintSettingsButton.BringToFront();
            // Runs after all the dine-in controls have been added to groupBox2.
            ApplyReadableMainLayout();
        }

private void InitializeDailyOrderArchive()
{
    // The archive file is kept next to the executable, alongside the dine-in queue file.
    dailyOrderArchive = new DailyOrderArchive(Path.Combine(Application.StartupPath, "daily-orders.json"));
}
    }
}
