/*
 * Runs the calibration of a voltage and current source instrument over one VISA session from a
 * Windows form. The constructor opens the session, reads the instrument's identity, limits and
 * options, and builds a table of calibration items whose setup commands are scaled from those
 * limits. Picking an item sends its setup and reads the stored constant back. Set, Up and Down
 * write a clamped new constant and read it back, and the data stays marked uncommitted until
 * Commit saves it on the instrument. The File menu copies every constant to an XML file or sends
 * them back from one. All exchanges share _fmt488, and sel gates the edit buttons.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Data;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Ivi.Visa.Interop;
using System.Windows.Forms;
using System.Globalization;
using System.Resources;
using System.Text;

namespace pxs_cal
{
	public partial class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// One entry per calibration step, in the same order as the list box rows. The array has 8
		/// entries normally and 10 when the first command-line argument is dev.
		/// </summary>
		private CalItem[] calItems;
		private string appname;
		private Form caller;
		private Ivi.Visa.Interop.IResourceManager3 _rm;
		/// <summary>
		/// Formatted I/O used by every exchange with the instrument. Its IO session is attached in
		/// the constructor and closed in dispose_resources.
		/// </summary>
		private Ivi.Visa.Interop.IFormattedIO488 _fmt488;
		private string _visaaddress;
        private string _modelname;
        private string _serialnumber;
        /// <summary>
        /// Instrument limits read in the constructor: the reported maximums divided by 1.05. They
        /// stay 0 if the constructor's COM exchange fails before them.
        /// </summary>
        private double _maxvolt;
        private double _maxcurr;
        /// <summary>
        /// Maximum resistance reported by the instrument, or 0 when the ISR option is absent. The
        /// ISR setup strings scale from it.
        /// </summary>
        private double _maxisr;
        private bool _hasIsrOption;
		/// <summary>
		/// Index of the selected item, or -1 until a row is picked. The Set, Up and Down handlers
		/// do nothing while it is negative.
		/// </summary>
		private int  sel;
		/// <summary>
		/// Set after any constant is written or a file is sent. It is cleared only after CAL:SAVE
		/// is written without a COM error, and while it is set, closing the form asks whether to
		/// commit.
		/// </summary>
		private bool _isEepDirty;
        private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox txtCalVal;
		private System.Windows.Forms.Button btnDown;
		private System.Windows.Forms.Button btnUp;
		private System.Windows.Forms.Button btnSet;
		private System.Windows.Forms.Label lblRangeHelp;
		private System.Windows.Forms.CheckBox chkOutput;
		private System.Windows.Forms.CheckBox chkFineAdj;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.TextBox txtDescription;
		private System.Windows.Forms.TextBox txtInstruction;
		private System.Windows.Forms.ListBox lstDaItems;
		private System.Windows.Forms.ToolStripMenuItem dataToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem commitToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;	
		private System.Windows.Forms.ToolStripMenuItem saveAsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem manualENGToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem manualJAPANESEToolStripMenuItem;
		private System.Resources.ResourceManager _srm;
		private MenuStrip menuStrip1;
		private ToolStripMenuItem fileToolStripMenuItem;
		private ToolStripMenuItem exitToolStripMenuItem;
		private ToolStripMenuItem editToolStripMenuItem;
		private ToolStripMenuItem preferencesToolStripMenuItem;
		private ToolStripMenuItem helpToolStripMenuItem;
		private ToolStripMenuItem aboutToolStripMenuItem;

		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Takes over an already created resource manager and formatted I/O object, then opens
		/// visaaddress on them. The caller form is hidden until this form is disposed.
		/// </summary>
		public Form1(Form c,Ivi.Visa.Interop.IResourceManager3 rm,Ivi.Visa.Interop.IFormattedIO488 fmt488,string visaaddress)
		{
            // Base name of the embedded string table; the message texts and the dd/ii format
            // strings used below come from it.
            _srm = new System.Resources.ResourceManager("pxs_cal.pxs_cal", Assembly.GetExecutingAssembly());
            // Invariant culture makes the {0:F} formats below write '.' as the decimal mark
            // whatever the system locale. The invariant UI culture makes _srm return its neutral
            // strings.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            caller = c;
            _rm = rm;
            _fmt488 = fmt488;
            _visaaddress = visaaddress;

			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
			
            // If a COM call fails here, its error is shown and the fields that have not been set
            // yet stay at their defaults. The setup strings below would then carry 0 V / 0 A, and
            // the model and serial would be null.
            try
            {
                // Any session already attached to the shared I/O object is closed before a new one
                // replaces it, so only one session is open through _fmt488.
                if (_fmt488.IO != null)
                {
                    _fmt488.IO.Close();
                }
                _fmt488.IO = (IMessage)rm.Open(visaaddress, AccessMode.LOAD_CONFIG, 0, "");

                // A *IDN? reply is a comma-separated list, so ReadList gives an array whose second
                // and third fields are taken as the model and serial.
                _fmt488.WriteString("*RST;*IDN?");
                String[] idnAr = (String[])_fmt488.ReadList(IEEEASCIIType.ASCIIType_BSTR, ",");
                _modelname = idnAr[1];
                _serialnumber = idnAr[2];

                // A second reset and configuration commands run before the MAX queries, so the
                // limits are read in that state.
                _fmt488.WriteString("*RST;:OUTP:EXT 0;:CURR:EXT:SOUR NONE;:VOLT:EXT:SOUR NONE;:SYST:CONF:BLE NORM");

                _fmt488.WriteString(":VOLT? MAX");
                // For a reported maximum of 21.0 V, _maxvolt becomes 21.0 / 1.05 = 20.0.
                _maxvolt = (Double)_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_R8, true);
                _maxvolt /= 1.05D; // 5% overscan

                _fmt488.WriteString(":CURR? MAX");
                _maxcurr = (Double)_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_R8, true);
                _maxcurr /= 1.05D; // 5% overscan

                _fmt488.WriteString("*OPT?");
                String optStr = _fmt488.ReadString();

                // check for 'ISR' option
                char[] Seps = ",\n".ToCharArray();
                // The option reply is split at commas and newlines, and only an exact ISR token
                // counts. For example, "ISR\n" gives "ISR" and "", which matches, while " ISR"
                // with a leading space would not.
                string[] sAr = optStr.Split(Seps);
                _hasIsrOption = false;
                foreach (String s in sAr)
                {
                    if (s == "ISR")
                    {
                        _hasIsrOption = true;
                        break;
                    }
                }
                if (_hasIsrOption)
                {
                    _fmt488.WriteString(":RES? MAX");
                    _maxisr = (Double)_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_R8, true);
                }
                else
                {
                    _maxisr = 0;
                }

            }
            catch (COMException ue)
            {
                // The title shows ErrorCode as unsigned hex; -1 would appear as error 0xffffffff.
                MessageBox.Show(ue.Message,"error 0x" + Convert.ToString(ue.ErrorCode ,16));
            }
            // args[0] is the program path, so args[1] is the first user argument, and only the
            // exact, case-sensitive text dev adds the two ISR items.
            string[] args = Environment.GetCommandLineArgs();
			// main commanline contains application directory , excutable name and arguments.
			// in this case we have 2 more options , 'dev' adds IsrGain, IsrOfst.
			if (args.Length > 1)
			{
                if (String.Compare(args[1], "dev") == 0)
                {
                    calItems = new CalItem[10];
                }
                else
                {
                    calItems = new CalItem[8];
                }
			}
			else
			{
				calItems = new CalItem[8];
            }

            #region "setup Calitem "
            Double V;
			Double I;

            V = _maxvolt;
			I = _maxcurr;
			// With _maxvolt 20 and _maxcurr 5, o1 is ":OUTP 0;:VOLT 20.00;:CURR 5.00", with ";:RES
			// 0" appended when the option exists. Every setup string starts with :OUTP 0, so
			// choosing an item turns the output off first.
			String o1 = String.Format(":OUTP 0;:VOLT {0:F};:CURR {1:F}", V, I);
			if (_hasIsrOption)
			{
				o1 += ";:RES 0";
            }
			// The arguments are the index, list title, setup commands, calibration command,
			// description, instruction and the valid range. DAC items use 0 to 65535 and ADC items
			// use -32767 to 32767.
			calItems[0] = new CalItem(      0 , "VOLTAGE SET (GAIN)" , 
				o1,":CAL:DAC:VOLT:GAIN",
				String.Format(_srm.GetString("dd0"),V) ,String.Format(_srm.GetString("ii0"),V) , 
				0,65535);


            // The offset step uses one tenth of the gain point, e.g. 2.00 V for a 20 V maximum.
            V = _maxvolt * 0.1;
            I = _maxcurr;
			String o2 = String.Format(":OUTP 0;:VOLT {0:F};:CURR {1:F}", V, I);
			if (_hasIsrOption)
			{
				o2 += ";:RES 0";
            }
			calItems[1] = new CalItem(      1 , "VOLTAGE SET (OFST)" , 
				o2,":CAL:DAC:VOLT:OFFS",
				String.Format(_srm.GetString("dd1"),V) ,String.Format(_srm.GetString("ii1"),V) , 
				0,65535);

            V = _maxvolt;
            I = _maxcurr;
			String o3 = String.Format(":OUTP 0;:VOLT {0:F};:CURR {1:F}", V, I);
			if (_hasIsrOption)
			{
				o3 += ";:RES 0";
            }
			calItems[2] = new CalItem(      2 , "VOLTMETER (GAIN)" , 
				o3,":CAL:ADC:VOLT:GAIN",
				String.Format(_srm.GetString("dd2"),V) ,String.Format(_srm.GetString("ii2"),V) , 
				-32767,32767);

            // The voltmeter offset step sets 0 V, formatted as 0.00.
            V = _maxvolt * 0.0;
            I = _maxcurr;
			String o4 = String.Format(":OUTP 0;:VOLT {0:F};:CURR {1:F}", V, I);
			if (_hasIsrOption)
			{
				o4 += ";:RES 0";
            }
			calItems[3] = new CalItem(      3 , "VOLTMETER (OFST)" , 
				o4,":CAL:ADC:VOLT:OFFS",
				String.Format(_srm.GetString("dd3"),V) ,String.Format(_srm.GetString("ii3"),V) , 
				-32767,32767);

            // Current steps limit the voltage to the smaller of one tenth of the maximum and 50: a
            // 20 V maximum gives 2.00, and 1000 V gives 50.00.
            V = Math.Min(_maxvolt * 0.1, 50);
            I = _maxcurr;
			// Current steps set the current before the voltage and format it with three decimals,
			// so 5 A is written as 5.000. Their texts take the current instead of the voltage.
			String o5 = String.Format(":OUTP 0;:CURR {0:F3};:VOLT {1:F}", I, V);
			if (_hasIsrOption)
			{
				o5 += ";:RES 0";
            }
			calItems[4] = new CalItem(      4 , "CURRENT SET (GAIN)" , 
				o5,":CAL:DAC:CURR:GAIN",
				String.Format(_srm.GetString("dd4"),I) ,String.Format(_srm.GetString("ii4"),I) , 
				0,65535);

            V = Math.Min(_maxvolt * 0.1,50);
			I = _maxcurr * 0.1;
			String o6 = String.Format(":OUTP 0;:CURR {0:F3};:VOLT {1:F}", I, V);
			if (_hasIsrOption)
			{
				o6 += ";:RES 0";
            }
			calItems[5] = new CalItem(      5 , "CURRENT SET (OFST)" , 
				o6,":CAL:DAC:CURR:OFFS",
				String.Format(_srm.GetString("dd5"),I) ,String.Format(_srm.GetString("ii5"),I) , 
				0,65535);

            V = Math.Min(_maxvolt * 0.1, 50);
            I = _maxcurr;
			String o7 = String.Format(":OUTP 0;:CURR {0:F3};:VOLT {1:F}", I, V);
			if (_hasIsrOption)
			{
				o7 += ";:RES 0";
            }
			calItems[6] = new CalItem(      6 , "AMMETER (GAIN)" , 
				o7,":CAL:ADC:CURR:GAIN",
				String.Format(_srm.GetString("dd6"),I) ,String.Format(_srm.GetString("ii6"),I) , 
				-32767,32767);

            V = Math.Min(_maxvolt * 0.1, 50);
            I = _maxcurr * 0.0;
			// At zero current this item formats the current with two decimals, as 0.00.
			String o8 = String.Format(":OUTP 0;:CURR {0:F};:VOLT {1:F}", I, V);
			if (_hasIsrOption)
			{
				o8 += ";:RES 0";
            }
			calItems[7] = new CalItem(      7 , "AMMETER (OFST)" , 
				o8,":CAL:ADC:CURR:OFFS",
				String.Format(_srm.GetString("dd7"),I) ,String.Format(_srm.GetString("ii7"),I) , 
				-32767,32767);

			if (args.Length > 1)
			{
                if (String.Compare(args[1], "dev") == 0)
                {
                    V = _maxvolt;
                    I = _maxcurr;
                    // The ISR gain step sets a resistance of 0.9 times _maxisr, e.g. 9.00 for a
                    // maximum of 10. Without the option _maxisr is 0, so 0.00 is sent.
                    Double Rs = _maxisr * 0.9;
                    String o9 = String.Format(":OUTP 0;:VOLT {0:F};:CURR {1:F};RES {2:F}", V, I, Rs);
                    calItems[8] = new CalItem(8, "ISR (GAIN)",
                        o9, ":CAL:DAC:ISR:GAIN",
                        String.Format(_srm.GetString("dd8"), V), String.Format(_srm.GetString("ii8"), V),
                        0, 65535);

                    V = _maxvolt * 0.5;
                    I = _maxcurr;
                    // The ISR offset step uses half the maximum voltage and 0.1 times _maxisr,
                    // e.g. 10.00 V and 1.00 for maximums of 20 and 10.
                    Rs = _maxisr * 0.1;
                    String o10 = String.Format(":OUTP 0;:VOLT {0:F};:CURR {1:F};RES {2:F}", V, I, Rs);
                    calItems[9] = new CalItem(9, "ISR (OFST)",
                        o10, ":CAL:DAC:ISR:OFFS",
                        String.Format(_srm.GetString("dd9"), V), String.Format(_srm.GetString("ii9"), V),
                        0, 65535);
                }
			}

			// Used as the caption of the message boxes below.
			appname = _srm.GetString("AppName");
			sel = -1;
            // The caller stays hidden for the life of this form. It is closed from dispose_resources
            // during Dispose.
            caller.Hide();
			GC.KeepAlive(this);
		}

        /// <summary>
        /// Called only from Dispose(true). It closes the VISA session if one is attached and
        /// disposes the designer components before closing the caller.
        /// </summary>
        void dispose_resources()
        {
			if (_fmt488.IO != null)
			{
				_fmt488.IO.Close();
			}
			
			if (components != null) 
			{
				components.Dispose();
			}
            caller.Close();
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Designer layout. It also wires the list selection, the Set, Up and Down buttons, the
        /// output check box, the menu items, Load and FormClosing to the handlers below.
        /// </summary>
        private void InitializeComponent()
		{
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.editToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.preferencesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dataToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.commitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.manualENGToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.manualJAPANESEToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.chkFineAdj = new System.Windows.Forms.CheckBox();
            this.chkOutput = new System.Windows.Forms.CheckBox();
            this.lblRangeHelp = new System.Windows.Forms.Label();
            this.btnSet = new System.Windows.Forms.Button();
            this.btnDown = new System.Windows.Forms.Button();
            this.btnUp = new System.Windows.Forms.Button();
            this.txtCalVal = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.lstDaItems = new System.Windows.Forms.ListBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.txtInstruction = new System.Windows.Forms.TextBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.txtDescription = new System.Windows.Forms.TextBox();
            this.menuStrip1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.editToolStripMenuItem,
            this.dataToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Padding = new System.Windows.Forms.Padding(8, 2, 0, 2);
            this.menuStrip1.Size = new System.Drawing.Size(579, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem,
            this.saveAsToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.Size = new System.Drawing.Size(239, 22);
            this.openToolStripMenuItem.Text = "&Send  CAL Data from XML File...";
            this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            // 
            // saveAsToolStripMenuItem
            // 
            this.saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
            this.saveAsToolStripMenuItem.Size = new System.Drawing.Size(239, 22);
            this.saveAsToolStripMenuItem.Text = "&Backup CAL Data to XML File...";
            this.saveAsToolStripMenuItem.Click += new System.EventHandler(this.saveAsToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(239, 22);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // editToolStripMenuItem
            // 
            this.editToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.preferencesToolStripMenuItem});
            this.editToolStripMenuItem.Name = "editToolStripMenuItem";
            this.editToolStripMenuItem.Size = new System.Drawing.Size(39, 20);
            this.editToolStripMenuItem.Text = "&Edit";
            // 
            // preferencesToolStripMenuItem
            // 
            this.preferencesToolStripMenuItem.Enabled = false;
            this.preferencesToolStripMenuItem.Name = "preferencesToolStripMenuItem";
            this.preferencesToolStripMenuItem.Size = new System.Drawing.Size(144, 22);
            this.preferencesToolStripMenuItem.Text = "&Preferences...";
            // 
            // dataToolStripMenuItem
            // 
            this.dataToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.commitToolStripMenuItem});
            this.dataToolStripMenuItem.Name = "dataToolStripMenuItem";
            this.dataToolStripMenuItem.Size = new System.Drawing.Size(43, 20);
            this.dataToolStripMenuItem.Text = "&Data";
            // 
            // commitToolStripMenuItem
            // 
            this.commitToolStripMenuItem.Name = "commitToolStripMenuItem";
            this.commitToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
            this.commitToolStripMenuItem.Text = "&Commit EEPROM";
            this.commitToolStripMenuItem.Click += new System.EventHandler(this.commitToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.manualENGToolStripMenuItem,
            this.manualJAPANESEToolStripMenuItem,
            this.aboutToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // manualENGToolStripMenuItem
            // 
            this.manualENGToolStripMenuItem.Name = "manualENGToolStripMenuItem";
            this.manualENGToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
            this.manualENGToolStripMenuItem.Text = "Manual &ENGLISH";
            this.manualENGToolStripMenuItem.Click += new System.EventHandler(this.manualENGToolStripMenuItem_Click);
            // 
            // manualJAPANESEToolStripMenuItem
            // 
            this.manualJAPANESEToolStripMenuItem.Name = "manualJAPANESEToolStripMenuItem";
            this.manualJAPANESEToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
            this.manualJAPANESEToolStripMenuItem.Text = "Manual &JAPANESE";
            this.manualJAPANESEToolStripMenuItem.Click += new System.EventHandler(this.manualJAPANESEToolStripMenuItem_Click);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
            this.aboutToolStripMenuItem.Text = "&About...";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.chkFineAdj);
            this.groupBox1.Controls.Add(this.chkOutput);
            this.groupBox1.Controls.Add(this.lblRangeHelp);
            this.groupBox1.Controls.Add(this.btnSet);
            this.groupBox1.Controls.Add(this.btnDown);
            this.groupBox1.Controls.Add(this.btnUp);
            this.groupBox1.Controls.Add(this.txtCalVal);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.lstDaItems);
            this.groupBox1.Location = new System.Drawing.Point(14, 40);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.groupBox1.Size = new System.Drawing.Size(552, 199);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "CAL Items";
            // 
            // chkFineAdj
            // 
            this.chkFineAdj.AutoSize = true;
            this.chkFineAdj.Location = new System.Drawing.Point(434, 102);
            this.chkFineAdj.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.chkFineAdj.Name = "chkFineAdj";
            this.chkFineAdj.Size = new System.Drawing.Size(96, 18);
            this.chkFineAdj.TabIndex = 8;
            this.chkFineAdj.Text = "Fine Adjust";
            this.chkFineAdj.UseVisualStyleBackColor = true;
            // 
            // chkOutput
            // 
            this.chkOutput.AutoSize = true;
            this.chkOutput.Location = new System.Drawing.Point(218, 153);
            this.chkOutput.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.chkOutput.Name = "chkOutput";
            this.chkOutput.Size = new System.Drawing.Size(133, 18);
            this.chkOutput.TabIndex = 6;
            this.chkOutput.Text = "Generate Output";
            this.chkOutput.UseVisualStyleBackColor = true;
            this.chkOutput.CheckedChanged += new System.EventHandler(this.chkOutput_CheckedChanged);
            // 
            // lblRangeHelp
            // 
            this.lblRangeHelp.AutoSize = true;
            this.lblRangeHelp.Location = new System.Drawing.Point(218, 74);
            this.lblRangeHelp.Name = "lblRangeHelp";
            this.lblRangeHelp.Size = new System.Drawing.Size(118, 14);
            this.lblRangeHelp.TabIndex = 7;
            this.lblRangeHelp.Text = "(range help here)";
            // 
            // btnSet
            // 
            this.btnSet.Location = new System.Drawing.Point(341, 41);
            this.btnSet.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnSet.Name = "btnSet";
            this.btnSet.Size = new System.Drawing.Size(86, 24);
            this.btnSet.TabIndex = 6;
            this.btnSet.Text = "Set";
            this.btnSet.UseVisualStyleBackColor = true;
            this.btnSet.Click += new System.EventHandler(this.btnSet_Click);
            // 
            // btnDown
            // 
            this.btnDown.Location = new System.Drawing.Point(450, 71);
            this.btnDown.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnDown.Name = "btnDown";
            this.btnDown.Size = new System.Drawing.Size(86, 24);
            this.btnDown.TabIndex = 5;
            this.btnDown.Text = "Down";
            this.btnDown.UseVisualStyleBackColor = true;
            this.btnDown.Click += new System.EventHandler(this.btnDnDa_Click);
            // 
            // btnUp
            // 
            this.btnUp.Location = new System.Drawing.Point(450, 40);
            this.btnUp.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnUp.Name = "btnUp";
            this.btnUp.Size = new System.Drawing.Size(86, 24);
            this.btnUp.TabIndex = 4;
            this.btnUp.Text = "Up";
            this.btnUp.UseVisualStyleBackColor = true;
            this.btnUp.Click += new System.EventHandler(this.btnUpDa_Click);
            // 
            // txtCalVal
            // 
            this.txtCalVal.Location = new System.Drawing.Point(218, 42);
            this.txtCalVal.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.txtCalVal.Name = "txtCalVal";
            this.txtCalVal.Size = new System.Drawing.Size(114, 22);
            this.txtCalVal.TabIndex = 3;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(218, 24);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(74, 14);
            this.label3.TabIndex = 2;
            this.label3.Text = "CAL Value:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(18, 24);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(78, 14);
            this.label2.TabIndex = 2;
            this.label2.Text = "Select one:";
            // 
            // lstDaItems
            // 
            this.lstDaItems.FormattingEnabled = true;
            this.lstDaItems.ItemHeight = 14;
            this.lstDaItems.Location = new System.Drawing.Point(17, 41);
            this.lstDaItems.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.lstDaItems.Name = "lstDaItems";
            this.lstDaItems.Size = new System.Drawing.Size(186, 144);
            this.lstDaItems.TabIndex = 1;
            this.lstDaItems.SelectedIndexChanged += new System.EventHandler(this.lstDaItems_SelectedIndexChanged);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.txtInstruction);
            this.groupBox2.Location = new System.Drawing.Point(14, 416);
            this.groupBox2.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.groupBox2.Size = new System.Drawing.Size(552, 74);
            this.groupBox2.TabIndex = 7;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Operatinig Instructions";
            // 
            // txtInstruction
            // 
            this.txtInstruction.BackColor = System.Drawing.Color.Gold;
            this.txtInstruction.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtInstruction.Location = new System.Drawing.Point(17, 23);
            this.txtInstruction.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.txtInstruction.Multiline = true;
            this.txtInstruction.Name = "txtInstruction";
            this.txtInstruction.ReadOnly = true;
            this.txtInstruction.Size = new System.Drawing.Size(519, 44);
            this.txtInstruction.TabIndex = 0;
            // 
            // groupBox3
            // 
            this.groupBox3.BackColor = System.Drawing.Color.Gold;
            this.groupBox3.Controls.Add(this.txtDescription);
            this.groupBox3.Location = new System.Drawing.Point(14, 247);
            this.groupBox3.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.groupBox3.Size = new System.Drawing.Size(552, 161);
            this.groupBox3.TabIndex = 8;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Description";
            // 
            // txtDescription
            // 
            this.txtDescription.BackColor = System.Drawing.Color.Gold;
            this.txtDescription.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtDescription.Location = new System.Drawing.Point(17, 23);
            this.txtDescription.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.txtDescription.Multiline = true;
            this.txtDescription.Name = "txtDescription";
            this.txtDescription.ReadOnly = true;
            this.txtDescription.Size = new System.Drawing.Size(519, 130);
            this.txtDescription.TabIndex = 0;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Gold;
            this.ClientSize = new System.Drawing.Size(579, 503);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.menuStrip1);
            this.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MainMenuStrip = this.menuStrip1;
            this.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Dorvatix PWR-01 Calibration";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

		private void Form1_Load(object sender, System.EventArgs e)
		{
			int i;

			// Titles are added in calItems order, so a list row index is the calItems index that
			// sel later uses.
			for(i=0;i<calItems.Length;i++)
			{
				lstDaItems.Items.Add(calItems[i]._title);
			}
			String rg;
			// For limits of 20 and 5 this gives "[20.00V, 5.00A]". The model and serial are empty
			// here if the identity query failed.
			rg = "[" + _maxvolt.ToString("F2") + "V, " + _maxcurr.ToString("F2") + "A]";
			this.Text = "DORVATIX PWR-01 Calibration" + " - " + _modelname + " " + rg + " - " + _serialnumber;
			GC.KeepAlive(this);
		}
		
		private void Form1_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			// Yes commits before closing, No closes without saving, and Cancel keeps the form
			// open.
			if (_isEepDirty)
			{
				DialogResult dr;
				dr = MessageBox.Show(_srm.GetString("Msg_Wish_To_Save_Eeprom").Replace("\\n","\r\n"),appname,MessageBoxButtons.YesNoCancel);
				if (dr == DialogResult.Cancel)
				{
					e.Cancel = true;
				}
				else if (dr == DialogResult.Yes)
				{
					this.commitToolStripMenuItem_Click(sender,e); // like eeprom committed!
				}
			}
			GC.KeepAlive(this);
		}

		private void lstDaItems_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			sel = lstDaItems.SelectedIndex;
			// SelectedIndex is -1 when no row is selected, and then nothing is sent to the
			// instrument.
			if (sel >= 0)
			{
				this.prepare_cal_setup();
			}
		}

		/// <summary>
		/// Sends the selected item's setup commands together with its calibration query and shows
		/// the constant the instrument holds. If the exchange raises a COM error, _calval and the
		/// text box keep their previous contents, but the range, description and instruction still
		/// change.
		/// </summary>
		private void prepare_cal_setup()
		{
			CalItem ci = calItems[sel];
			int val;
			String rg,cmd;
	
			try
			{
				// For item 0 with limits 20 and 5 this is ":OUTP 0;:VOLT 20.00;:CURR
				// 5.00;:CAL:DAC:VOLT:GAIN?", so the setup and the query travel as one message.
				cmd = ci._setup_cmd + ";" + ci._cal_cmd + "?";
				_fmt488.WriteString(cmd);
				val = Convert.ToInt32(_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_I4, true));

				ci._calval = val;
				txtCalVal.Text = val.ToString();
			}
			catch (COMException ue)
			{
				MessageBox.Show(ue.Message,"error 0x" + Convert.ToString(ue.ErrorCode ,16));
			}

			rg = "Valid Range : " + ci._minval.ToString() + " ~ "  + ci._maxval.ToString();
			lblRangeHelp.Text = rg;

			// The resource texts hold a literal backslash-n, which is turned into a line break for
			// the multiline boxes.
			txtDescription.Text  = ci._description.Replace("\\n","\r\n");
			txtInstruction.Text  = ci._instruction.Replace("\\n","\r\n");
			// Unchecking raises chkOutput_CheckedChanged only if the box was checked, and then
			// OUTP 0 is sent, which matches the :OUTP 0 in the setup.
			chkOutput.Checked = false;
            GC.KeepAlive(this);
        }

		/// <summary>
		/// Writes the selected item's _calval to the instrument and reads the value back. The
		/// read-back value, not the requested one, becomes _calval and the shown text.
		/// </summary>
		private void set_cal_data()
		{
			CalItem ci = calItems[sel];
			try
			{
				int val;
				String cmd = ci._cal_cmd;
				// Passing false leaves the message open, so the number written next completes it,
				// e.g. ":CAL:DAC:VOLT:GAIN 32768".
				_fmt488.WriteString(cmd + " ",false);
				_fmt488.WriteNumber(ci._calval,IEEEASCIIType.ASCIIType_I4 , true);
				_fmt488.WriteString(cmd + "?");
				val = Convert.ToInt32(_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_I4, true));
				ci._calval = val;
				txtCalVal.Text = val.ToString();
			}
			catch (COMException uc)
			{
				MessageBox.Show(uc.Message,"error 0x" + Convert.ToString(uc.ErrorCode ,16));
			}
			// The flag is set whether or not the exchange raised an error, so closing will still
			// ask about committing.
			_isEepDirty = true;
		}

		/// <summary>
		/// Parses the typed constant, clamps it to the item's range and hands it to set_cal_data.
		/// With a range of 0 to 65535, typing 70000 sends 65535 and typing -3 sends 0.
		/// </summary>
		private void btnSet_Click(object sender, System.EventArgs e)
		{
			CalItem ci;
			int max,min,cal;
			if (sel >= 0)
			{
				ci = calItems[sel];
				// A value that is not a whole number shows the valid range and is not sent.
				if (!Int32.TryParse(txtCalVal.Text, out cal))
				{
					MessageBox.Show(lblRangeHelp.Text, appname);
					return;
				}
				ci._calval = cal;
				min = ci._minval;
				if (cal < min)
				{
					ci._calval = min;
				}
				max = ci._maxval;
				if (ci._calval > max)
				{
					ci._calval = max;
				}
				this.set_cal_data();
			}
		}

		/// <summary>
		/// Lowers the constant by 10, or by 1 with Fine Adjust checked, without going below the
		/// minimum. For example, 5 - 10 = -5 becomes 0 on a 0 to 65535 item.
		/// </summary>
		private void btnDnDa_Click(object sender, System.EventArgs e)
		{
			CalItem ci;
			int min,cal,step;
			if (sel >= 0)
			{
				ci = calItems[sel];
				if (!chkFineAdj.Checked)
				{
					step = 10;
				}
				else
				{
					step = 1;
				}

				cal = ci._calval - step;
				ci._calval = cal;
				min = ci._minval;
				if (cal < min)
				{
					ci._calval = min;
				}
				this.set_cal_data();
			}
		}

		/// <summary>
		/// Raises the constant by 10, or by 1 with Fine Adjust checked, without going above the
		/// maximum. For example, 65530 + 10 = 65540 becomes 65535.
		/// </summary>
		private void btnUpDa_Click(object sender, System.EventArgs e)
		{
			CalItem ci;
			int max,cal,step;
			if (sel >= 0)
			{
				ci = calItems[sel];

				if (!chkFineAdj.Checked)
				{
					step = 10;
				}
				else
				{
					step = 1;
				}
				cal = ci._calval + step;
				ci._calval = cal;
				max = ci._maxval;
				if (cal > max)
				{
					ci._calval = max;
				}
				this.set_cal_data();
			}
		}

		/// <summary>
		/// Turns the output on or off to match the box. This also runs when prepare_cal_setup
		/// unchecks a checked box.
		/// </summary>
		private void chkOutput_CheckedChanged(object sender, System.EventArgs e)
		{
			try
			{
				String cmd;
				if (chkOutput.Checked)
				{
					cmd = "OUTP 1";
				}
				else
				{
					cmd = "OUTP 0";
				}
				this._fmt488.WriteString(cmd);
			}
			catch(COMException uc)
			{
				MessageBox.Show(uc.Message,"error 0x" + Convert.ToString(uc.ErrorCode ,16));
			}
			GC.KeepAlive(this);
		}

		private void aboutToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			MessageBox.Show("DORVATIX PWR-01 Calibration " + Application.ProductVersion + "\n" +
				"(c)2017 DORVATIX ELECTRONICS, CORP."
				);
			GC.KeepAlive(this);
		}

		private void manualENGToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.open_manual("manual_en.txt");
		}

		private void manualJAPANESEToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.open_manual("manual_ja.txt");
		}

		/// <summary>
		/// A missing file or a file with no associated program raises Win32Exception, and its
		/// message is shown with the code in hex.
		/// </summary>
		private void open_manual(String fileName)
		{
			try
			{
				// The system's viewer opens the manual that is installed beside the program.
				System.Diagnostics.Process.Start(Path.Combine(Application.StartupPath, fileName));
			}
			catch(System.ComponentModel.Win32Exception ue)
			{
				MessageBox.Show(ue.Message,"error 0x" + Convert.ToString(ue.ErrorCode ,16));
			}
			GC.KeepAlive(this);
		}

		private void exitToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Writes CAL:SAVE and clears _isEepDirty only if that write raised no COM error.
		/// Form1_FormClosing also calls it when the user chooses Yes.
		/// </summary>
		private void commitToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				_fmt488.WriteString("CAL:SAVE");
				_isEepDirty = false;
				MessageBox.Show(_srm.GetString("Msg_Eeprom_Committed").Replace("\\n","\r\n"),this.appname,MessageBoxButtons.OK);
			}
			catch(COMException ue)
			{
				MessageBox.Show(ue.Message,"error 0x" + Convert.ToString(ue.ErrorCode ,16));
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Reads calibration constants from an XML file of the layout that
		/// saveAsToolStripMenuItem_Click writes. After a signature check and a confirmation, it
		/// writes each constant to the instrument.
		/// </summary>
		private void openToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            openFileDialog1.InitialDirectory = "C:\\Users\\Public\\Documents\\PWR-01Calibration";
            openFileDialog1.Filter = "xml files (*.xml)|*.xml";
			openFileDialog1.FilterIndex = 0 ;
			openFileDialog1.RestoreDirectory = true ;

			CalDataOnXml cData = new CalDataOnXml();
			if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				String readFile = openFileDialog1.FileName ;
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;

                settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessInlineSchema;
                settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
                settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(MyValidationEventHandler);

                // Only XmlException is caught below. It shows the bad-format message and returns
                // before anything is sent, and the finally block closes the reader on both paths.
                using (XmlReader reader = XmlReader.Create(readFile,settings))
				{
					try
					{
						while(reader.Read())
						{
							if(reader.NodeType == XmlNodeType.Element)
							{
								String name = reader.LocalName;
								// Elements are matched by local name wherever they appear. Model,
								// Serial and Date are stored in cData, but the send below uses
								// only the DAC and ADC values.
								if (name == "Signature")
								{
									cData._signature = reader.ReadString();
								}
								else if (name == "Model")
								{
									cData._model = reader.ReadString();
								}
								else if (name == "Serial")
								{
									cData._serial = reader.ReadString();
								}
								else if (name == "Date")
								{
									cData._date = reader.ReadString();
								}
								else if (name == "DAC")
								{
									// Reads the children of the DAC element into the DAC pairs and
									// leaves this loop at the first end tag it meets, after which
									// the outer loop resumes.
									while(reader.Read())
									{
										if(reader.NodeType == XmlNodeType.Element)
										{
											name = reader.LocalName;
											if (name == "VoltageOffset")
											{
												cData._dac_volt._offset = Convert.ToInt32(reader.ReadString());
											}
											if (name == "VoltageGain")
											{
												cData._dac_volt._gain = Convert.ToInt32(reader.ReadString());
											}
											if (name == "CurrentOffset")
											{
												cData._dac_curr._offset = Convert.ToInt32(reader.ReadString());
											}
											if (name == "CurrentGain")
											{
												cData._dac_curr._gain = Convert.ToInt32(reader.ReadString());
											}
											if (name == "IsrOffset")
											{
												cData._dac_isr._offset = Convert.ToInt32(reader.ReadString());
											}
											if (name == "IsrGain")
											{
												cData._dac_isr._gain = Convert.ToInt32(reader.ReadString());
											}
										}
										else if(reader.NodeType == XmlNodeType.EndElement)
										{
											break;
										}
									}
								}
								else if (name == "ADC")
								{
									// Reads the ADC children the same way. There is no Isr pair
									// here, so ISR values come only from the DAC section.
									while(reader.Read())
									{
										if(reader.NodeType == XmlNodeType.Element)
										{
											name = reader.LocalName;
											if (name == "VoltageOffset")
											{
												cData._adc_volt._offset = Convert.ToInt32(reader.ReadString());
											}
											if (name == "VoltageGain")
											{
												cData._adc_volt._gain = Convert.ToInt32(reader.ReadString());
											}
											if (name == "CurrentOffset")
											{
												cData._adc_curr._offset = Convert.ToInt32(reader.ReadString());
											}
											if (name == "CurrentGain")
											{
												cData._adc_curr._gain = Convert.ToInt32(reader.ReadString());
											}

										}
										else if(reader.NodeType == XmlNodeType.EndElement)
										{
											break;
										}
									}
								}
							}
						}
					}
					catch(XmlException)
					{
						MessageBox.Show(_srm.GetString("Msg_Err_Xml_BadFormat").Replace("\\n","\r\n"),this.appname,MessageBoxButtons.OK);
						return;
					}
					finally
					{
						reader.Close();
					}
				}
				// A file that failed to parse has ended above; one with no Signature element ends
				// here, so nothing is sent to the device.
				if (cData._signature != "PWX")
				{
					MessageBox.Show(_srm.GetString("Msg_Err_Xml_BadFormat").Replace("\\n","\r\n"),this.appname,MessageBoxButtons.OK);
					GC.KeepAlive(this);
					return;
				}
				// Nothing is written unless the user confirms with Yes.
				if (MessageBox.Show(_srm.GetString("Msg_Wish_To_Send").Replace("\\n","\r\n"),this.appname,MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					try
					{
						// The flag is set before the first write, so a send that fails partway
						// still counts as uncommitted. Values the file did not supply are sent as
						// cData held them from construction.
						_isEepDirty = true;
						_fmt488.WriteString(":CAL:DAC:VOLT:OFFS ",false);
						_fmt488.WriteNumber(cData._dac_volt._offset,IEEEASCIIType.ASCIIType_I4, true);

						_fmt488.WriteString(":CAL:DAC:VOLT:GAIN ",false);
						_fmt488.WriteNumber(cData._dac_volt._gain,IEEEASCIIType.ASCIIType_I4, true);

						_fmt488.WriteString(":CAL:DAC:CURR:OFFS ",false);
						_fmt488.WriteNumber(cData._dac_curr._offset,IEEEASCIIType.ASCIIType_I4, true);

						_fmt488.WriteString(":CAL:DAC:CURR:GAIN ",false);
						_fmt488.WriteNumber(cData._dac_curr._gain,IEEEASCIIType.ASCIIType_I4, true);

                        // ISR constants are sent only when the connected instrument reported the
                        // option. Other files' ISR values are ignored.
                        if (_hasIsrOption)
                        {
                            _fmt488.WriteString(":CAL:DAC:ISR:OFFS ", false);
                            _fmt488.WriteNumber(cData._dac_isr._offset, IEEEASCIIType.ASCIIType_I4, true);

                            _fmt488.WriteString(":CAL:DAC:ISR:GAIN ", false);
							_fmt488.WriteNumber(cData._dac_isr._gain, IEEEASCIIType.ASCIIType_I4, true);
                        }

                        _fmt488.WriteString(":CAL:ADC:VOLT:OFFS ",false);
						_fmt488.WriteNumber(cData._adc_volt._offset,IEEEASCIIType.ASCIIType_I4, true);

						_fmt488.WriteString(":CAL:ADC:VOLT:GAIN ",false);
						_fmt488.WriteNumber(cData._adc_volt._gain,IEEEASCIIType.ASCIIType_I4, true);

						_fmt488.WriteString(":CAL:ADC:CURR:OFFS ",false);
						_fmt488.WriteNumber(cData._adc_curr._offset,IEEEASCIIType.ASCIIType_I4, true);

						_fmt488.WriteString(":CAL:ADC:CURR:GAIN ",false);
						_fmt488.WriteNumber(cData._adc_curr._gain,IEEEASCIIType.ASCIIType_I4, true);
					}
					catch(COMException uc)
					{
						MessageBox.Show(uc.Message,"error 0x" + Convert.ToString(uc.ErrorCode ,16));
					}
				}
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Queries every calibration constant and writes them to an XML file that
		/// openToolStripMenuItem_Click can read back. The file is created only after all queries
		/// succeed.
		/// </summary>
		private void saveAsToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.SaveFileDialog saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog1.InitialDirectory = "C:\\Users\\Public\\Documents\\PWR-01Calibration";
			saveFileDialog1.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*" ;
			saveFileDialog1.FilterIndex = 0 ;
			saveFileDialog1.RestoreDirectory = true ;

			if (saveFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				String fileName = saveFileDialog1.FileName;
             
				CalDataOnXml cData = new CalDataOnXml();

			try
			{
				// If any query fails, its error is shown and no file is written.
				_fmt488.WriteString(":CAL:DAC:VOLT:OFFS?");
				cData._dac_volt._offset = Convert.ToInt32(_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_I4, true));
				_fmt488.WriteString(":CAL:DAC:VOLT:GAIN?");
				cData._dac_volt._gain = Convert.ToInt32(_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_I4, true));
				_fmt488.WriteString(":CAL:DAC:CURR:OFFS?");
				cData._dac_curr._offset = Convert.ToInt32(_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_I4, true));
				_fmt488.WriteString(":CAL:DAC:CURR:GAIN?");
				cData._dac_curr._gain = Convert.ToInt32(_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_I4, true));
                // ISR constants are queried only with the option. Without it, the IsrOffset and
                // IsrGain written below come from cData as constructed.
                if (_hasIsrOption)
                {
					_fmt488.WriteString(":CAL:DAC:ISR:OFFS?");
					cData._dac_isr._offset = Convert.ToInt32(_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_I4, true));

					_fmt488.WriteString(":CAL:DAC:ISR:GAIN?");
					cData._dac_isr._gain = Convert.ToInt32(_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_I4, true));
				}
				_fmt488.WriteString(":CAL:ADC:VOLT:OFFS?");
				cData._adc_volt._offset = Convert.ToInt32(_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_I4, true));
				_fmt488.WriteString(":CAL:ADC:VOLT:GAIN?");
				cData._adc_volt._gain = Convert.ToInt32(_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_I4, true));
				_fmt488.WriteString(":CAL:ADC:CURR:OFFS?");
				cData._adc_curr._offset = Convert.ToInt32(_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_I4, true));
				_fmt488.WriteString(":CAL:ADC:CURR:GAIN?");
				cData._adc_curr._gain = Convert.ToInt32(_fmt488.ReadNumber(IEEEASCIIType.ASCIIType_I4, true));
			}
			catch(COMException uc)
			{
				MessageBox.Show(uc.Message,"error 0x" + Convert.ToString(uc.ErrorCode ,16));
				return;
			}
                // The file is written in UTF-8 at the chosen path, replacing any existing file.
                XmlTextWriter textWriter = new XmlTextWriter(fileName,System.Text.Encoding.UTF8);
				textWriter.WriteStartDocument();
				textWriter.WriteStartElement("PxsCalData");
				// Adds the schema-instance namespace and a schema location to the root, which lets
				// readers validate the file against that schema.
				textWriter.WriteStartAttribute("xmlns:xsi","");
                textWriter.WriteString("http://www.w3.org/2001/XMLSchema-instance");
                textWriter.WriteEndAttribute();
				textWriter.WriteStartAttribute("xsi:noNamespaceSchemaLocation","");
                textWriter.WriteString("pxscal.xsd");
                textWriter.WriteEndAttribute();
				textWriter.WriteWhitespace("\r\n");
				// The open handler refuses any file whose Signature text differs from this value.
				textWriter.WriteElementString("Signature","PWX");
				textWriter.WriteWhitespace("\r\n");
				textWriter.WriteElementString("Model",_modelname);
				textWriter.WriteWhitespace("\r\n");
				textWriter.WriteElementString("Serial",_serialnumber);
				textWriter.WriteWhitespace("\r\n");
				// Date is written empty and marked xsi:nil, so a file read back gets an empty
				// date.
				textWriter.WriteStartElement("", "Date", "");
				textWriter.WriteAttributeString("xsi:nil","","true");
                textWriter.WriteEndElement();


                textWriter.WriteWhitespace("\r\n");

                #region dac
                textWriter.WriteStartElement("","DAC","");
				textWriter.WriteWhitespace("\r\n");
				textWriter.WriteElementString("VoltageOffset",cData._dac_volt._offset.ToString());
				textWriter.WriteWhitespace("\r\n");
				textWriter.WriteElementString("VoltageGain",cData._dac_volt._gain.ToString());
				textWriter.WriteWhitespace("\r\n");
				textWriter.WriteElementString("CurrentOffset",cData._dac_curr._offset.ToString());
				textWriter.WriteWhitespace("\r\n");
				textWriter.WriteElementString("CurrentGain",cData._dac_curr._gain.ToString());
				textWriter.WriteWhitespace("\r\n");
				// IsrOffset and IsrGain are always written. The open handler sends them back only
				// to an instrument with the ISR option.
				textWriter.WriteElementString("IsrOffset",cData._dac_isr._offset.ToString());
				textWriter.WriteWhitespace("\r\n");
				textWriter.WriteElementString("IsrGain",cData._dac_isr._gain.ToString());

                textWriter.WriteEndElement();
				textWriter.WriteWhitespace("\r\n");
                #endregion

                #region adc
                textWriter.WriteStartElement("","ADC","");
				textWriter.WriteWhitespace("\r\n");
				textWriter.WriteElementString("VoltageOffset",cData._adc_volt._offset.ToString());
				textWriter.WriteWhitespace("\r\n");
				textWriter.WriteElementString("VoltageGain",cData._adc_volt._gain.ToString());
				textWriter.WriteWhitespace("\r\n");
				textWriter.WriteElementString("CurrentOffset",cData._adc_curr._offset.ToString());
				textWriter.WriteWhitespace("\r\n");
				textWriter.WriteElementString("CurrentGain",cData._adc_curr._gain.ToString());
				textWriter.WriteEndElement();
				textWriter.WriteWhitespace("\r\n");
                #endregion

                textWriter.WriteEndDocument();
				textWriter.Close();
			}
			GC.KeepAlive(this);
		}
        private static void MyValidationEventHandler(object sender, System.Xml.Schema.ValidationEventArgs ex)
        {
        }
		/// <summary>
		/// On disposal from code, it releases the session, components and caller through
		/// dispose_resources. The base Dispose runs in finally, so the form is still disposed if
		/// that cleanup throws.
		/// </summary>
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { dispose_resources(); }
                finally { base.Dispose(true); }
            }
            else
                base.Dispose(false);
        }
    }
}
