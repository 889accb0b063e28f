/*
 * Runs the activation dialog. On load it shows a read-only installation ID taken from the disk
 * serial and fills the serial and unlocking-code boxes from public fields the caller sets before
 * showing the form. It then keeps the Activate and Ok buttons in step with which boxes hold text.
 * Activate and the two help links open a browser on vendor pages, passing the installation ID and
 * serial in the query. Ok and Cancel close the dialog through their DialogResult values.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace LicenseValidator
{
	public class AskUnlockingCodeForm : Form
	{
		/// <summary>
		/// True while the matching box holds at least one character; set only by that box's
		/// TextChanged handler.
		/// </summary>
		private bool hasSN;
		private bool hasUC;
		/// <summary>
		/// Read only in Load to fill the boxes, so values set after the form loads are not shown.
		/// </summary>
		public string serialNumber = "";
		public string unlockingCode = "";
		public string instanceId;
		public string instanceUC;
		public int prodId;
		private IContainer components;
		private Button ucCancel_button;
		private Button ucOK_button;
		public TextBox textBox_InstallationID;
		private Label installationID_label;
		public TextBox textBox_UnlockingCode;
		private Label insertUnlockingCode_label;
		public TextBox textBox_SerialNumber;
		private Label insertSerialNumber_label;
		private Label label2;
		private Label label1;
		private Button btnActivate;
		private Label label3;
		private LinkLabel linkActivationHelp;
		private Label label4;
		private Label label5;
		private LinkLabel linkBuyMoreTime;
		private TextBox textBox1;


		public AskUnlockingCodeForm()
		{
			this.InitializeComponent();
		}


		private void AskUnlockingCodeForm_Load(object sender, EventArgs e)
		{
			uint hdserial = VSDSupport.General.GetHDSerialNumber();
			// The unsigned serial appears in decimal. The box is read-only, so this is the
			// installation ID every URL sends.
			this.textBox_InstallationID.Text = hdserial.ToString();

			this.textBox_SerialNumber.Text = this.serialNumber;
			this.textBox_UnlockingCode.Text = this.unlockingCode;
			// Assigning an unchanged empty string raises no TextChanged. These explicit calls are
			// what disable the buttons when the form opens empty.
			this.SetActivateEnabled();
			this.SetOKEnabled();
		}


		private void btnActivate_Click(object sender, EventArgs e)
		{
			// Escaping keeps a serial containing & or = from breaking the query string.
			Process.Start("IExplore", "http://www.vendor.example/showdirector/ivActivation.asp?prodId=2&version=8.4.6&" +
				"installationID=" + Uri.EscapeDataString(textBox_InstallationID.Text) +
				"&serialNo=" + Uri.EscapeDataString(textBox_SerialNumber.Text));
		}





		private void ucOK_button_Click(object sender, EventArgs e)
		{
		}


		private void textBox_SerialNumber_TextChanged(object sender, EventArgs e)
		{
			if (this.textBox_SerialNumber.Text.Length > 0)
				this.hasSN = true;
			else
				this.hasSN = false;
			this.SetActivateEnabled();
			this.SetOKEnabled();
		}


		private void textBox_UnlockingCode_TextChanged(object sender, EventArgs e)
		{
			if (this.textBox_UnlockingCode.Text.Length > 0) {
				this.hasUC = true;
			}
			else {
				this.hasUC = false;
			}
			// The code box does not affect Activate, so only Ok is rechecked.
			this.SetOKEnabled();
		}



		private void SetActivateEnabled()
		{
				if (this.hasSN)
					this.btnActivate.Enabled = true;
				else
					this.btnActivate.Enabled = false;
		}


		/// <summary>
		/// Activate needs only a serial; Ok needs both a serial and a code.
		/// </summary>
		private void SetOKEnabled()
		{
				if (this.hasSN && this.hasUC)
					this.ucOK_button.Enabled = true;
				else
					this.ucOK_button.Enabled = false;
		}


		private void lstProducts_SelectedIndexChanged(object sender, EventArgs e)
		{
			this.SetActivateEnabled();
			this.SetOKEnabled();
		}


		private void linkActivationHelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("IExplore", "http://www.vendor.example/showdirector/ivActivationHelp.asp?prodId=2&version=8.4.6&" +
				"installationID=" + Uri.EscapeDataString(textBox_InstallationID.Text) +
				"&serialNo=" + Uri.EscapeDataString(textBox_SerialNumber.Text));
		}

		private void linkBuyMoreTime_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("IExplore", "http://www.vendor.example/showdirector/ivBuyTimeHelp.asp?prodId=2&version=8.4.6&" +
				"installationID=" + Uri.EscapeDataString(textBox_InstallationID.Text) +
				"&serialNo=" + Uri.EscapeDataString(textBox_SerialNumber.Text));
		}



		protected override void Dispose(bool disposing)
		{
			// The child controls are disposed by base.Dispose through the Controls collection.
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LicenseValidator.AskUnlockingCodeForm));
			this.ucCancel_button = new System.Windows.Forms.Button();
			this.ucOK_button = new System.Windows.Forms.Button();
			this.textBox_InstallationID = new System.Windows.Forms.TextBox();
			this.installationID_label = new System.Windows.Forms.Label();
			this.textBox_UnlockingCode = new System.Windows.Forms.TextBox();
			this.insertUnlockingCode_label = new System.Windows.Forms.Label();
			this.textBox_SerialNumber = new System.Windows.Forms.TextBox();
			this.insertSerialNumber_label = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.btnActivate = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.linkActivationHelp = new System.Windows.Forms.LinkLabel();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.linkBuyMoreTime = new System.Windows.Forms.LinkLabel();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// ucCancel_button
			// 
			this.ucCancel_button.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.ucCancel_button.Location = new System.Drawing.Point(365, 272);
			this.ucCancel_button.Name = "ucCancel_button";
			this.ucCancel_button.Size = new System.Drawing.Size(75, 23);
			this.ucCancel_button.TabIndex = 15;
			this.ucCancel_button.Text = "Cancel";
			this.ucCancel_button.UseVisualStyleBackColor = true;
			// 
			// ucOK_button
			// 
			this.ucOK_button.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.ucOK_button.Location = new System.Drawing.Point(446, 272);
			this.ucOK_button.Name = "ucOK_button";
			this.ucOK_button.Size = new System.Drawing.Size(75, 23);
			this.ucOK_button.TabIndex = 14;
			this.ucOK_button.Text = "Ok";
			this.ucOK_button.UseVisualStyleBackColor = true;
			this.ucOK_button.Click += new System.EventHandler(this.ucOK_button_Click);
			// 
			// textBox_InstallationID
			// 
			this.textBox_InstallationID.Location = new System.Drawing.Point(153, 192);
			this.textBox_InstallationID.Name = "textBox_InstallationID";
			this.textBox_InstallationID.ReadOnly = true;
			this.textBox_InstallationID.Size = new System.Drawing.Size(142, 20);
			this.textBox_InstallationID.TabIndex = 13;
			// 
			// installationID_label
			// 
			this.installationID_label.AutoSize = true;
			this.installationID_label.Location = new System.Drawing.Point(17, 195);
			this.installationID_label.Name = "installationID_label";
			this.installationID_label.Size = new System.Drawing.Size(71, 13);
			this.installationID_label.TabIndex = 12;
			this.installationID_label.Text = "Installation ID";
			// 
			// textBox_UnlockingCode
			// 
			this.textBox_UnlockingCode.Location = new System.Drawing.Point(153, 241);
			this.textBox_UnlockingCode.Name = "textBox_UnlockingCode";
			this.textBox_UnlockingCode.Size = new System.Drawing.Size(257, 20);
			this.textBox_UnlockingCode.TabIndex = 11;
			this.textBox_UnlockingCode.TextChanged += new System.EventHandler(this.textBox_UnlockingCode_TextChanged);
			// 
			// insertUnlockingCode_label
			// 
			this.insertUnlockingCode_label.AutoSize = true;
			this.insertUnlockingCode_label.Location = new System.Drawing.Point(17, 244);
			this.insertUnlockingCode_label.Name = "insertUnlockingCode_label";
			this.insertUnlockingCode_label.Size = new System.Drawing.Size(112, 13);
			this.insertUnlockingCode_label.TabIndex = 10;
			this.insertUnlockingCode_label.Text = "Insert Unlocking Code";
			// 
			// textBox_SerialNumber
			// 
			this.textBox_SerialNumber.Location = new System.Drawing.Point(153, 217);
			this.textBox_SerialNumber.Name = "textBox_SerialNumber";
			this.textBox_SerialNumber.Size = new System.Drawing.Size(257, 20);
			this.textBox_SerialNumber.TabIndex = 9;
			this.textBox_SerialNumber.TextChanged += new System.EventHandler(this.textBox_SerialNumber_TextChanged);
			// 
			// insertSerialNumber_label
			// 
			this.insertSerialNumber_label.AutoSize = true;
			this.insertSerialNumber_label.Location = new System.Drawing.Point(17, 220);
			this.insertSerialNumber_label.Name = "insertSerialNumber_label";
			this.insertSerialNumber_label.Size = new System.Drawing.Size(102, 13);
			this.insertSerialNumber_label.TabIndex = 8;
			this.insertSerialNumber_label.Text = "Insert Serial Number";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(13, 167);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(0, 13);
			this.label2.TabIndex = 16;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(13, 189);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(0, 13);
			this.label1.TabIndex = 17;
			// 
			// btnActivate
			// 
			this.btnActivate.Location = new System.Drawing.Point(416, 215);
			this.btnActivate.Name = "btnActivate";
			this.btnActivate.Size = new System.Drawing.Size(105, 22);
			this.btnActivate.TabIndex = 18;
			this.btnActivate.Text = "Activate";
			this.btnActivate.UseVisualStyleBackColor = true;
			this.btnActivate.Click += new System.EventHandler(this.btnActivate_Click);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(14, 19);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(480, 91);
			this.label3.TabIndex = 19;
			this.label3.Text = resources.GetString("label3.Text");
			// 
			// linkActivationHelp
			// 
			this.linkActivationHelp.AutoSize = true;
			this.linkActivationHelp.Location = new System.Drawing.Point(217, 97);
			this.linkActivationHelp.Name = "linkActivationHelp";
			this.linkActivationHelp.Size = new System.Drawing.Size(79, 13);
			this.linkActivationHelp.TabIndex = 20;
			this.linkActivationHelp.TabStop = true;
			this.linkActivationHelp.Text = "Activation Help";
			this.linkActivationHelp.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkActivationHelp_LinkClicked);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(17, 170);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(44, 13);
			this.label4.TabIndex = 22;
			this.label4.Text = "Product";
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(19, 123);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(277, 13);
			this.label5.TabIndex = 23;
			this.label5.Text = "If you need to buy more time for your Online version, Click";
			// 
			// linkBuyMoreTime
			// 
			this.linkBuyMoreTime.AutoSize = true;
			this.linkBuyMoreTime.Location = new System.Drawing.Point(292, 123);
			this.linkBuyMoreTime.Name = "linkBuyMoreTime";
			this.linkBuyMoreTime.Size = new System.Drawing.Size(78, 13);
			this.linkBuyMoreTime.TabIndex = 24;
			this.linkBuyMoreTime.TabStop = true;
			this.linkBuyMoreTime.Text = "Buy More Time";
			this.linkBuyMoreTime.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkBuyMoreTime_LinkClicked);
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(153, 164);
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.Size = new System.Drawing.Size(172, 20);
			this.textBox1.TabIndex = 25;
			this.textBox1.Text = "PyroCreator/FXGenerator Online";
			// 
			// AskUnlockingCodeForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(534, 308);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.linkBuyMoreTime);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.linkActivationHelp);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.btnActivate);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.ucCancel_button);
			this.Controls.Add(this.ucOK_button);
			this.Controls.Add(this.textBox_InstallationID);
			this.Controls.Add(this.installationID_label);
			this.Controls.Add(this.textBox_UnlockingCode);
			this.Controls.Add(this.insertUnlockingCode_label);
			this.Controls.Add(this.textBox_SerialNumber);
			this.Controls.Add(this.insertSerialNumber_label);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AskUnlockingCodeForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Vendor Software Activation Form";
			this.Load += new System.EventHandler(this.AskUnlockingCodeForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
