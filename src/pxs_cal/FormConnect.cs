/*
 * Startup dialog that finds VISA instruments over LAN or USB, checks that the chosen one answers
 * an identity query with "PWR", then opens Form1. Clicking a radio button lists all VISA
 * resources, keeps the ones matching that interface, preselects the first and enables Proceed only
 * when at least one matched. Proceed opens a short probe session on the combo box text and always
 * closes it. Form1 then gets the resource manager and formatted I/O objects created in the
 * constructor, plus the address.
 */
using System;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;
using System.Runtime.InteropServices; 

namespace pxs_cal
{
	public class FormConnect : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.RadioButton optUSB;
		private System.Windows.Forms.RadioButton optLAN;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox cboVisaAddress;
		private System.Windows.Forms.Button btnProceed;
		private System.Windows.Forms.Button btnQuit;

		/// <summary>
		/// Created once per dialog and passed into Form1, so both forms use these same instances.
		/// </summary>
		Ivi.Visa.Interop.IResourceManager3 rm;
		Ivi.Visa.Interop.IFormattedIO488 fmt488;

		ResourceManager _srm;
		System.ComponentModel.Container components = null;

		public FormConnect()
		{

			InitializeComponent();
			rm = new Ivi.Visa.Interop.ResourceManager();
			fmt488 = new Ivi.Visa.Interop.FormattedIO488();
			// Supplies the error text and title shown when VISA resource lookup fails in the
			// radio-button handlers.
			_srm = new ResourceManager("pxs_cal.pxs_cal", Assembly.GetExecutingAssembly());
		
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.cboVisaAddress = new System.Windows.Forms.ComboBox();
			this.btnProceed = new System.Windows.Forms.Button();
			this.btnQuit = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.optUSB = new System.Windows.Forms.RadioButton();
			this.optLAN = new System.Windows.Forms.RadioButton();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(14, 72);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(181, 14);
			this.label1.TabIndex = 3;
			this.label1.Text = "Select a device to calibrate:";
			// 
			// cboVisaAddress
			// 
			this.cboVisaAddress.FormattingEnabled = true;
			this.cboVisaAddress.Location = new System.Drawing.Point(12, 89);
			this.cboVisaAddress.Name = "cboVisaAddress";
			this.cboVisaAddress.Size = new System.Drawing.Size(409, 22);
			this.cboVisaAddress.TabIndex = 4;
			// 
			// btnProceed
			// 
			this.btnProceed.Enabled = false;
			this.btnProceed.Location = new System.Drawing.Point(243, 117);
			this.btnProceed.Name = "btnProceed";
			this.btnProceed.Size = new System.Drawing.Size(86, 25);
			this.btnProceed.TabIndex = 0;
			this.btnProceed.Text = "Proceed";
			this.btnProceed.UseVisualStyleBackColor = true;
			this.btnProceed.Click += new System.EventHandler(this.btnProceed_Click);
			// 
			// btnQuit
			// 
			this.btnQuit.Location = new System.Drawing.Point(335, 117);
			this.btnQuit.Name = "btnQuit";
			this.btnQuit.Size = new System.Drawing.Size(86, 25);
			this.btnQuit.TabIndex = 1;
			this.btnQuit.Text = "Quit";
			this.btnQuit.UseVisualStyleBackColor = true;
			this.btnQuit.Click += new System.EventHandler(this.btnQuit_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.optUSB);
			this.groupBox1.Controls.Add(this.optLAN);
			this.groupBox1.Location = new System.Drawing.Point(17, 13);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(404, 56);
			this.groupBox1.TabIndex = 2;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Select an interface";
			// 
			// optUSB
			// 
			this.optUSB.AutoSize = true;
			this.optUSB.Location = new System.Drawing.Point(98, 21);
			this.optUSB.Name = "optUSB";
			this.optUSB.Size = new System.Drawing.Size(50, 18);
			this.optUSB.TabIndex = 4;
			this.optUSB.TabStop = true;
			this.optUSB.Text = "USB";
			this.optUSB.UseVisualStyleBackColor = true;
			this.optUSB.Click += new System.EventHandler(this.optUSB_Click);
			// 
			// optLAN
			// 
			this.optLAN.AutoSize = true;
			this.optLAN.Location = new System.Drawing.Point(23, 21);
			this.optLAN.Name = "optLAN";
			this.optLAN.Size = new System.Drawing.Size(49, 18);
			this.optLAN.TabIndex = 3;
			this.optLAN.TabStop = true;
			this.optLAN.Text = "LAN";
			this.optLAN.UseVisualStyleBackColor = true;
			this.optLAN.Click += new System.EventHandler(this.optLAN_Click);
			// 
			// FormConnect
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 14F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.Gold;
			this.ClientSize = new System.Drawing.Size(431, 155);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.btnQuit);
			this.Controls.Add(this.btnProceed);
			this.Controls.Add(this.cboVisaAddress);
			this.Controls.Add(this.label1);
			this.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormConnect";
			this.Text = "DORVATIX PWR-01 Calibration Startup";
			this.Load += new System.EventHandler(this.FormConnect_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}


		private void btnProceed_Click(object sender, System.EventArgs e)
		{

			Ivi.Visa.Interop.IMessage cl = null;
			bool b_con = false;
			try
			{
			    cl = (Ivi.Visa.Interop.IMessage)rm.Open(cboVisaAddress.Text, 
					Ivi.Visa.Interop.AccessMode.LOAD_CONFIG, 0, "");
			    cl.Clear();
			    cl.WriteString("*IDN?\n");// ' model check
			    // ReadString(128) reads at most 128 characters, and the reply passes if "PWR"
			    // appears anywhere in it, compared case-sensitively.
			    if((cl.ReadString(128)).Contains("PWR")==false )
			    {
					MessageBox.Show("Please check a model of the control equipment.", 
						"Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					// Returning here still runs the finally block, which closes the session; b_con
					// is still false, so Form1 is not opened.
					return;
			    }
				b_con = true;
			}
			catch(System.Runtime.InteropServices.COMException)
			{
				b_con = false;
				MessageBox.Show("VISA: Failed to connect, Check interface settings.", 
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);

			}
			finally
			{
				if(cl != null)cl.Close();
				// Form1 opens only after the probe session is closed, and it receives the address
				// text rather than the open session.
				if(b_con)new Form1(this, rm, fmt488, cboVisaAddress.Text).Show();
			}
			

		}

		private void btnQuit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void optLAN_Click(object sender, System.EventArgs e)
		{

			cboVisaAddress.Items.Clear();
			string[] resources;
			try
			{
			    // "?*" lists every VISA resource, and filtering happens below. If the lookup
			    // throws, the list stays empty and Proceed is disabled.
			    resources = rm.FindRsrc("?*");
			}
			catch(System.Runtime.InteropServices.COMException)
			{
				// Literal backslash-n sequences in the resource text become CRLF line breaks for
				// the message box.
				MessageBox.Show(this._srm.GetString("Msg_Err_VisaNotFound").Replace("\\n","\r\n"),
					this._srm.GetString("AppName"),MessageBoxButtons.OK);
				btnProceed.Enabled = false;
				return;
			}			
			for(int i = 0; i < resources.Length; i++)
			{
			    string strRes = resources[i];		    
			    // Both substrings must appear, so "TCPIP0::host::inst0::INSTR" is kept while a
			    // "::SOCKET" resource is dropped.
			    if(strRes.Contains("TCPIP") == true &&
					strRes.Contains("INSTR") == true)
			    {
					cboVisaAddress.Items.Add(strRes);
			    }
			}

			if (cboVisaAddress.Items.Count > 0)
			{
			    cboVisaAddress.Text = cboVisaAddress.Items[0].ToString();
			}
			else
			{
			    cboVisaAddress.Text = "";
			}
			btnProceed.Enabled = cboVisaAddress.Items.Count > 0;
		
		}

		/// <summary>
		/// Same flow as optLAN_Click except for the filter below.
		/// </summary>
		private void optUSB_Click(object sender, System.EventArgs e)
		{

			cboVisaAddress.Items.Clear();
			string[] resources;
			try
			{
			    resources = rm.FindRsrc("?*");
			}
			catch(System.Runtime.InteropServices.COMException)
			{
				MessageBox.Show(this._srm.GetString("Msg_Err_VisaNotFound").Replace("\\n","\r\n"),
					this._srm.GetString("AppName"),MessageBoxButtons.OK);
				btnProceed.Enabled = false;
				return;
			}			
			for(int i = 0; i < resources.Length; i++)
			{
			    string strRes = resources[i];		    
			    // All three substrings are required, so a USB resource ending in "::INSTR" without
			    // "0x0B3E" is skipped.
			    if(strRes.Contains("USB")==true &&
					strRes.Contains("0x0B3E")==true &&
					strRes.Contains("INSTR")==true)
			    {
					cboVisaAddress.Items.Add(strRes);
			    }
			}

			if (cboVisaAddress.Items.Count > 0)
			{
			    cboVisaAddress.Text = cboVisaAddress.Items[0].ToString();
			}
			else
			{
			    cboVisaAddress.Text = "";
			}
			btnProceed.Enabled = cboVisaAddress.Items.Count > 0;
		
		}

		private void FormConnect_Load(object sender, System.EventArgs e)
		{
		
		}


		protected override void Dispose( bool disposing )
		{
			
		    if( disposing )
		    {
				// The finally block makes sure base.Dispose still runs if components.Dispose
				// throws.
				try
				{
					if (components != null)
					{
						components.Dispose();
					}
				}
			    finally
			    {
					base.Dispose( disposing );
			    }
		    }
		    else
		    {
				base.Dispose(disposing);
		    }
		}

	}
}
