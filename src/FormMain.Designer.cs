namespace SambaPOSExt
{
    partial class FormMain
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.downloadOrdersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.listViewOrders = new System.Windows.Forms.ListView();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxDate = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.textBoxOrderType = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxCustomer = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxPhone = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textBoxAddress = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.textBoxNote = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.textBoxPayment = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.textBoxDiscount = new System.Windows.Forms.TextBox();
            this.label12 = new System.Windows.Forms.Label();
            this.textBoxDelivery = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.textBoxTotal = new System.Windows.Forms.TextBox();
            this.listViewDish = new System.Windows.Forms.ListView();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
            this.buttonSyncThis = new System.Windows.Forms.Button();
            this.label15 = new System.Windows.Forms.Label();
            this.checkBoxAutoPrint1 = new System.Windows.Forms.CheckBox();
            this.comboBoxPrinter1 = new System.Windows.Forms.ComboBox();
            this.label16 = new System.Windows.Forms.Label();
            this.textBoxPrint1 = new System.Windows.Forms.TextBox();
            this.checkBoxAutoPrint2 = new System.Windows.Forms.CheckBox();
            this.comboBoxPrinter2 = new System.Windows.Forms.ComboBox();
            this.label17 = new System.Windows.Forms.Label();
            this.textBoxPrint2 = new System.Windows.Forms.TextBox();
            this.checkBoxAutoPrint3 = new System.Windows.Forms.CheckBox();
            this.comboBoxPrinter3 = new System.Windows.Forms.ComboBox();
            this.label18 = new System.Windows.Forms.Label();
            this.textBoxPrint3 = new System.Windows.Forms.TextBox();
            this.checkBoxPrinntTable = new System.Windows.Forms.CheckBox();
            this.label22 = new System.Windows.Forms.Label();
            this.comboBoxPickupPrepringTime = new System.Windows.Forms.ComboBox();
            this.label24 = new System.Windows.Forms.Label();
            this.comboBoxDeliveryPrepringTime = new System.Windows.Forms.ComboBox();
            this.label25 = new System.Windows.Forms.Label();
            this.comboBoxMaxQueue = new System.Windows.Forms.ComboBox();
            this.label27 = new System.Windows.Forms.Label();
            this.comboBoxMergeDuration = new System.Windows.Forms.ComboBox();
            this.label13 = new System.Windows.Forms.Label();
            this.textBoxMenuName = new System.Windows.Forms.TextBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.buttonManualMerge = new System.Windows.Forms.Button();
            this.label14 = new System.Windows.Forms.Label();
            this.textBoxLog = new System.Windows.Forms.TextBox();
            this.buttonExit = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timerMerge = new System.Windows.Forms.Timer(this.components);
            this.timer = new System.Timers.Timer();
            this.BWProcess = new System.ComponentModel.BackgroundWorker();
            this.BWCloudDownload = new System.ComponentModel.BackgroundWorker();
            this.menuStrip1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.fileToolStripMenuItem });
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(1014, 24);
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.downloadOrdersToolStripMenuItem,
            this.toolStripMenuItem1,
            this.toolStripMenuItem3,
            this.toolStripMenuItem4,
            this.toolStripMenuItem2,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Text = "&File";
            this.downloadOrdersToolStripMenuItem.Name = "downloadOrdersToolStripMenuItem";
            this.downloadOrdersToolStripMenuItem.Text = "&Download Orders";
            this.downloadOrdersToolStripMenuItem.Click += new System.EventHandler(this.downloadOrdersToolStripMenuItem_Click);
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Text = "Receipt &Templates...";
            this.toolStripMenuItem3.Click += new System.EventHandler(this.toolStripMenuItem3_Click);
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            this.toolStripMenuItem4.Text = "&Clear Sync History...";
            this.toolStripMenuItem4.Click += new System.EventHandler(this.toolStripMenuItem4_Click);
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.listViewOrders);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.textBoxDate);
            this.groupBox1.Controls.Add(this.label9);
            this.groupBox1.Controls.Add(this.textBoxOrderType);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.textBoxCustomer);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.textBoxPhone);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.textBoxAddress);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.textBoxNote);
            this.groupBox1.Controls.Add(this.label10);
            this.groupBox1.Controls.Add(this.textBoxPayment);
            this.groupBox1.Controls.Add(this.label11);
            this.groupBox1.Controls.Add(this.textBoxDiscount);
            this.groupBox1.Controls.Add(this.label12);
            this.groupBox1.Controls.Add(this.textBoxDelivery);
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Controls.Add(this.textBoxTotal);
            this.groupBox1.Controls.Add(this.listViewDish);
            this.groupBox1.Controls.Add(this.buttonSyncThis);
            this.groupBox1.Controls.Add(this.label15);
            this.groupBox1.Controls.Add(this.checkBoxAutoPrint1);
            this.groupBox1.Controls.Add(this.comboBoxPrinter1);
            this.groupBox1.Controls.Add(this.label16);
            this.groupBox1.Controls.Add(this.textBoxPrint1);
            this.groupBox1.Controls.Add(this.checkBoxAutoPrint2);
            this.groupBox1.Controls.Add(this.comboBoxPrinter2);
            this.groupBox1.Controls.Add(this.label17);
            this.groupBox1.Controls.Add(this.textBoxPrint2);
            this.groupBox1.Controls.Add(this.checkBoxAutoPrint3);
            this.groupBox1.Controls.Add(this.comboBoxPrinter3);
            this.groupBox1.Controls.Add(this.label18);
            this.groupBox1.Controls.Add(this.textBoxPrint3);
            this.groupBox1.Controls.Add(this.checkBoxPrinntTable);
            this.groupBox1.Controls.Add(this.label22);
            this.groupBox1.Controls.Add(this.comboBoxPickupPrepringTime);
            this.groupBox1.Controls.Add(this.label24);
            this.groupBox1.Controls.Add(this.comboBoxDeliveryPrepringTime);
            this.groupBox1.Controls.Add(this.label25);
            this.groupBox1.Controls.Add(this.comboBoxMaxQueue);
            this.groupBox1.Controls.Add(this.label27);
            this.groupBox1.Controls.Add(this.comboBoxMergeDuration);
            this.groupBox1.Controls.Add(this.label13);
            this.groupBox1.Controls.Add(this.textBoxMenuName);
            this.groupBox1.Location = new System.Drawing.Point(12, 30);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(505, 800);
            this.groupBox1.Text = "Online Orders";
            // 
            // listViewOrders
            // 
            this.listViewOrders.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.columnHeader4, this.columnHeader1, this.columnHeader2, this.columnHeader3 });
            this.listViewOrders.FullRowSelect = true;
            this.listViewOrders.HideSelection = false;
            this.listViewOrders.Location = new System.Drawing.Point(10, 22);
            this.listViewOrders.MultiSelect = false;
            this.listViewOrders.Name = "listViewOrders";
            this.listViewOrders.Size = new System.Drawing.Size(485, 150);
            this.listViewOrders.View = System.Windows.Forms.View.Details;
            this.listViewOrders.SelectedIndexChanged += new System.EventHandler(this.listViewOrders_SelectedIndexChanged);
            this.columnHeader4.Text = "Date";
            this.columnHeader4.Width = 120;
            this.columnHeader1.Text = "Customer";
            this.columnHeader1.Width = 170;
            this.columnHeader2.Text = "Type";
            this.columnHeader2.Width = 90;
            this.columnHeader3.Text = "Total";
            this.columnHeader3.Width = 80;
            // 
            // order details
            // 
            this.label1.Location = new System.Drawing.Point(10, 183);
            this.label1.Size = new System.Drawing.Size(75, 20);
            this.label1.Text = "Date";
            this.textBoxDate.Location = new System.Drawing.Point(88, 180);
            this.textBoxDate.Name = "textBoxDate";
            this.textBoxDate.ReadOnly = true;
            this.textBoxDate.Size = new System.Drawing.Size(160, 22);
            this.label9.Location = new System.Drawing.Point(255, 183);
            this.label9.Size = new System.Drawing.Size(75, 20);
            this.label9.Text = "Order type";
            this.textBoxOrderType.Location = new System.Drawing.Point(333, 180);
            this.textBoxOrderType.Name = "textBoxOrderType";
            this.textBoxOrderType.ReadOnly = true;
            this.textBoxOrderType.Size = new System.Drawing.Size(162, 22);
            this.label2.Location = new System.Drawing.Point(10, 211);
            this.label2.Size = new System.Drawing.Size(75, 20);
            this.label2.Text = "Customer";
            this.textBoxCustomer.Location = new System.Drawing.Point(88, 208);
            this.textBoxCustomer.Name = "textBoxCustomer";
            this.textBoxCustomer.ReadOnly = true;
            this.textBoxCustomer.Size = new System.Drawing.Size(160, 22);
            this.label3.Location = new System.Drawing.Point(255, 211);
            this.label3.Size = new System.Drawing.Size(75, 20);
            this.label3.Text = "Phone";
            this.textBoxPhone.Location = new System.Drawing.Point(333, 208);
            this.textBoxPhone.Name = "textBoxPhone";
            this.textBoxPhone.ReadOnly = true;
            this.textBoxPhone.Size = new System.Drawing.Size(162, 22);
            this.label4.Location = new System.Drawing.Point(10, 239);
            this.label4.Size = new System.Drawing.Size(75, 20);
            this.label4.Text = "Address";
            this.textBoxAddress.Location = new System.Drawing.Point(88, 236);
            this.textBoxAddress.Name = "textBoxAddress";
            this.textBoxAddress.ReadOnly = true;
            this.textBoxAddress.Size = new System.Drawing.Size(407, 22);
            this.label6.Location = new System.Drawing.Point(10, 267);
            this.label6.Size = new System.Drawing.Size(75, 20);
            this.label6.Text = "Note";
            this.textBoxNote.Location = new System.Drawing.Point(88, 264);
            this.textBoxNote.Name = "textBoxNote";
            this.textBoxNote.ReadOnly = true;
            this.textBoxNote.Size = new System.Drawing.Size(407, 22);
            this.label10.Location = new System.Drawing.Point(10, 295);
            this.label10.Size = new System.Drawing.Size(75, 20);
            this.label10.Text = "Payment";
            this.textBoxPayment.Location = new System.Drawing.Point(88, 292);
            this.textBoxPayment.Name = "textBoxPayment";
            this.textBoxPayment.ReadOnly = true;
            this.textBoxPayment.Size = new System.Drawing.Size(160, 22);
            this.label11.Location = new System.Drawing.Point(255, 295);
            this.label11.Size = new System.Drawing.Size(75, 20);
            this.label11.Text = "Discount";
            this.textBoxDiscount.Location = new System.Drawing.Point(333, 292);
            this.textBoxDiscount.Name = "textBoxDiscount";
            this.textBoxDiscount.ReadOnly = true;
            this.textBoxDiscount.Size = new System.Drawing.Size(162, 22);
            this.label12.Location = new System.Drawing.Point(10, 323);
            this.label12.Size = new System.Drawing.Size(75, 20);
            this.label12.Text = "Delivery fee";
            this.textBoxDelivery.Location = new System.Drawing.Point(88, 320);
            this.textBoxDelivery.Name = "textBoxDelivery";
            this.textBoxDelivery.ReadOnly = true;
            this.textBoxDelivery.Size = new System.Drawing.Size(160, 22);
            this.label7.Location = new System.Drawing.Point(255, 323);
            this.label7.Size = new System.Drawing.Size(75, 20);
            this.label7.Text = "Total";
            this.textBoxTotal.Location = new System.Drawing.Point(333, 320);
            this.textBoxTotal.Name = "textBoxTotal";
            this.textBoxTotal.ReadOnly = true;
            this.textBoxTotal.Size = new System.Drawing.Size(162, 22);
            // 
            // listViewDish
            // 
            this.listViewDish.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.columnHeader5, this.columnHeader6, this.columnHeader7, this.columnHeader8 });
            this.listViewDish.FullRowSelect = true;
            this.listViewDish.Location = new System.Drawing.Point(10, 350);
            this.listViewDish.Name = "listViewDish";
            this.listViewDish.Size = new System.Drawing.Size(485, 130);
            this.listViewDish.View = System.Windows.Forms.View.Details;
            this.columnHeader5.Text = "Dish";
            this.columnHeader5.Width = 170;
            this.columnHeader6.Text = "Qty";
            this.columnHeader6.Width = 45;
            this.columnHeader7.Text = "Price";
            this.columnHeader7.Width = 65;
            this.columnHeader8.Text = "Options";
            this.columnHeader8.Width = 200;
            // 
            // buttonSyncThis
            // 
            this.buttonSyncThis.Location = new System.Drawing.Point(10, 486);
            this.buttonSyncThis.Name = "buttonSyncThis";
            this.buttonSyncThis.Size = new System.Drawing.Size(485, 32);
            this.buttonSyncThis.Text = "Sync This Order";
            this.buttonSyncThis.Click += new System.EventHandler(this.buttonSyncThis_Click);
            // 
            // printers
            // 
            this.label15.Location = new System.Drawing.Point(10, 528);
            this.label15.Size = new System.Drawing.Size(485, 20);
            this.label15.Text = "Pickup / delivery Windows printers (1: kitchen, 2: receipt)";
            this.checkBoxAutoPrint1.Location = new System.Drawing.Point(10, 551);
            this.checkBoxAutoPrint1.Name = "checkBoxAutoPrint1";
            this.checkBoxAutoPrint1.Size = new System.Drawing.Size(85, 24);
            this.checkBoxAutoPrint1.Text = "Printer 1";
            this.checkBoxAutoPrint1.CheckedChanged += new System.EventHandler(this.MainSetting_Changed);
            this.comboBoxPrinter1.Location = new System.Drawing.Point(100, 551);
            this.comboBoxPrinter1.Name = "comboBoxPrinter1";
            this.comboBoxPrinter1.Size = new System.Drawing.Size(270, 24);
            this.comboBoxPrinter1.TextChanged += new System.EventHandler(this.MainSetting_Changed);
            this.label16.Location = new System.Drawing.Point(380, 554);
            this.label16.Size = new System.Drawing.Size(55, 20);
            this.label16.Text = "Copies";
            this.textBoxPrint1.Location = new System.Drawing.Point(440, 551);
            this.textBoxPrint1.Name = "textBoxPrint1";
            this.textBoxPrint1.Size = new System.Drawing.Size(55, 22);
            this.textBoxPrint1.TextChanged += new System.EventHandler(this.MainSetting_Changed);
            this.checkBoxAutoPrint2.Location = new System.Drawing.Point(10, 579);
            this.checkBoxAutoPrint2.Name = "checkBoxAutoPrint2";
            this.checkBoxAutoPrint2.Size = new System.Drawing.Size(85, 24);
            this.checkBoxAutoPrint2.Text = "Printer 2";
            this.checkBoxAutoPrint2.CheckedChanged += new System.EventHandler(this.MainSetting_Changed);
            this.comboBoxPrinter2.Location = new System.Drawing.Point(100, 579);
            this.comboBoxPrinter2.Name = "comboBoxPrinter2";
            this.comboBoxPrinter2.Size = new System.Drawing.Size(270, 24);
            this.comboBoxPrinter2.TextChanged += new System.EventHandler(this.MainSetting_Changed);
            this.label17.Location = new System.Drawing.Point(380, 582);
            this.label17.Size = new System.Drawing.Size(55, 20);
            this.label17.Text = "Copies";
            this.textBoxPrint2.Location = new System.Drawing.Point(440, 579);
            this.textBoxPrint2.Name = "textBoxPrint2";
            this.textBoxPrint2.Size = new System.Drawing.Size(55, 22);
            this.textBoxPrint2.TextChanged += new System.EventHandler(this.MainSetting_Changed);
            this.checkBoxAutoPrint3.Location = new System.Drawing.Point(10, 607);
            this.checkBoxAutoPrint3.Name = "checkBoxAutoPrint3";
            this.checkBoxAutoPrint3.Size = new System.Drawing.Size(85, 24);
            this.checkBoxAutoPrint3.Text = "Printer 3";
            this.checkBoxAutoPrint3.CheckedChanged += new System.EventHandler(this.MainSetting_Changed);
            this.comboBoxPrinter3.Location = new System.Drawing.Point(100, 607);
            this.comboBoxPrinter3.Name = "comboBoxPrinter3";
            this.comboBoxPrinter3.Size = new System.Drawing.Size(270, 24);
            this.comboBoxPrinter3.TextChanged += new System.EventHandler(this.MainSetting_Changed);
            this.label18.Location = new System.Drawing.Point(380, 610);
            this.label18.Size = new System.Drawing.Size(55, 20);
            this.label18.Text = "Copies";
            this.textBoxPrint3.Location = new System.Drawing.Point(440, 607);
            this.textBoxPrint3.Name = "textBoxPrint3";
            this.textBoxPrint3.Size = new System.Drawing.Size(55, 22);
            this.textBoxPrint3.TextChanged += new System.EventHandler(this.MainSetting_Changed);
            this.checkBoxPrinntTable.Location = new System.Drawing.Point(10, 635);
            this.checkBoxPrinntTable.Name = "checkBoxPrinntTable";
            this.checkBoxPrinntTable.Size = new System.Drawing.Size(485, 24);
            this.checkBoxPrinntTable.Text = "Disable print on table";
            this.checkBoxPrinntTable.CheckedChanged += new System.EventHandler(this.MainSetting_Changed);
            // 
            // preparation and queue settings
            // 
            this.label22.Location = new System.Drawing.Point(10, 668);
            this.label22.Size = new System.Drawing.Size(160, 20);
            this.label22.Text = "Pickup preparing (min)";
            this.comboBoxPickupPrepringTime.Items.AddRange(new object[] { "10", "15", "20", "30", "45", "60" });
            this.comboBoxPickupPrepringTime.Location = new System.Drawing.Point(170, 665);
            this.comboBoxPickupPrepringTime.Name = "comboBoxPickupPrepringTime";
            this.comboBoxPickupPrepringTime.Size = new System.Drawing.Size(75, 24);
            this.comboBoxPickupPrepringTime.TextChanged += new System.EventHandler(this.MainSetting_Changed);
            this.label24.Location = new System.Drawing.Point(255, 668);
            this.label24.Size = new System.Drawing.Size(160, 20);
            this.label24.Text = "Delivery preparing (min)";
            this.comboBoxDeliveryPrepringTime.Items.AddRange(new object[] { "10", "15", "20", "30", "45", "60" });
            this.comboBoxDeliveryPrepringTime.Location = new System.Drawing.Point(420, 665);
            this.comboBoxDeliveryPrepringTime.Name = "comboBoxDeliveryPrepringTime";
            this.comboBoxDeliveryPrepringTime.Size = new System.Drawing.Size(75, 24);
            this.comboBoxDeliveryPrepringTime.TextChanged += new System.EventHandler(this.MainSetting_Changed);
            this.label25.Location = new System.Drawing.Point(10, 698);
            this.label25.Size = new System.Drawing.Size(160, 20);
            this.label25.Text = "Max processing items";
            this.comboBoxMaxQueue.Items.AddRange(new object[] { "5", "10", "20", "50" });
            this.comboBoxMaxQueue.Location = new System.Drawing.Point(170, 695);
            this.comboBoxMaxQueue.Name = "comboBoxMaxQueue";
            this.comboBoxMaxQueue.Size = new System.Drawing.Size(75, 24);
            this.comboBoxMaxQueue.TextChanged += new System.EventHandler(this.MainSetting_Changed);
            this.label27.Location = new System.Drawing.Point(255, 698);
            this.label27.Size = new System.Drawing.Size(160, 20);
            this.label27.Text = "Dine-in batch window (min)";
            this.comboBoxMergeDuration.Items.AddRange(new object[] { "1", "5", "10", "15", "20", "30" });
            this.comboBoxMergeDuration.Location = new System.Drawing.Point(420, 695);
            this.comboBoxMergeDuration.Name = "comboBoxMergeDuration";
            this.comboBoxMergeDuration.Size = new System.Drawing.Size(75, 24);
            this.comboBoxMergeDuration.TextChanged += new System.EventHandler(this.MainSetting_Changed);
            this.label13.Location = new System.Drawing.Point(10, 728);
            this.label13.Size = new System.Drawing.Size(160, 20);
            this.label13.Text = "SambaPOS menu group";
            this.textBoxMenuName.Location = new System.Drawing.Point(170, 725);
            this.textBoxMenuName.Name = "textBoxMenuName";
            this.textBoxMenuName.Size = new System.Drawing.Size(325, 22);
            this.textBoxMenuName.Text = "Online";
            // 
            // groupBox2
            // 
            this.groupBox2.Location = new System.Drawing.Point(528, 27);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(473, 321);
            this.buttonManualMerge.Name = "buttonManualMerge";
            // 
            // log (hidden by the brand panel) and exit
            // 
            this.label14.Location = new System.Drawing.Point(528, 600);
            this.label14.Size = new System.Drawing.Size(100, 20);
            this.label14.Text = "Log";
            this.textBoxLog.Location = new System.Drawing.Point(528, 622);
            this.textBoxLog.Multiline = true;
            this.textBoxLog.Name = "textBoxLog";
            this.textBoxLog.ReadOnly = true;
            this.textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxLog.Size = new System.Drawing.Size(473, 150);
            this.buttonExit.Location = new System.Drawing.Point(856, 785);
            this.buttonExit.Name = "buttonExit";
            this.buttonExit.Size = new System.Drawing.Size(145, 35);
            this.buttonExit.Text = "Exit";
            this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
            // 
            // timers and workers
            // 
            this.timer1.Interval = 30000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            this.timerMerge.Interval = 60000;
            this.BWProcess.WorkerSupportsCancellation = true;
            this.BWCloudDownload.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BWCloudDownload_DoWork);
            // 
            // FormMain
            // 
            this.ClientSize = new System.Drawing.Size(1014, 842);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.label14);
            this.Controls.Add(this.textBoxLog);
            this.Controls.Add(this.buttonExit);
            this.Controls.Add(this.menuStrip1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MainMenuStrip = this.menuStrip1;
            this.MaximizeBox = false;
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Online Order Me";
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.menuStrip1.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
