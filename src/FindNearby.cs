/*
 * Lists nearby Bluetooth devices found by discovery and, for a chosen device, reports whether its
 * formatted address matches a record returned by db.GetVehicles. On load the form pauses, then
 * runs the same refresh as the Refresh button. That refresh fills aryBDI and the list box in the
 * same order. Selecting an entry enables Properties. Properties looks the device up in the data
 * set and shows its name and serial number.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;

using System.Threading;


namespace BlueADL2
{
	public class FindNearby : System.Windows.Forms.Form
	{
		/// <summary>
		/// Filled by each refresh; entry i is the device shown at list index i, and the selection
		/// and Properties handlers rely on that match.
		/// </summary>
		InTheHand.Net.Sockets.BluetoothDeviceInfo[] aryBDI;

		dbLayer db = new dbLayer();
		TMIBT tmibt = new TMIBT();
		
		private System.Windows.Forms.Button btnProperties;
		private System.Windows.Forms.Button btnRefresh;
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.TextBox serviceList;
		private System.Windows.Forms.ListBox lbDevices;
		private System.ComponentModel.Container components = null;

		public FindNearby()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lbDevices = new System.Windows.Forms.ListBox();
			this.btnProperties = new System.Windows.Forms.Button();
			this.btnRefresh = new System.Windows.Forms.Button();
			this.lblStatus = new System.Windows.Forms.Label();
			this.serviceList = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// lbDevices
			// 
			this.lbDevices.Location = new System.Drawing.Point(24, 192);
			this.lbDevices.Name = "lbDevices";
			this.lbDevices.Size = new System.Drawing.Size(256, 147);
			this.lbDevices.TabIndex = 7;
			this.lbDevices.SelectedIndexChanged += new System.EventHandler(this.lbDevices_SelectedIndexChanged);
			// 
			// btnProperties
			// 
			this.btnProperties.Enabled = false;
			this.btnProperties.Location = new System.Drawing.Point(24, 8);
			this.btnProperties.Name = "btnProperties";
			this.btnProperties.TabIndex = 8;
			this.btnProperties.Text = "Properties";
			this.btnProperties.Click += new System.EventHandler(this.btnProperties_Click);
			// 
			// btnRefresh
			// 
			this.btnRefresh.Location = new System.Drawing.Point(128, 8);
			this.btnRefresh.Name = "btnRefresh";
			this.btnRefresh.TabIndex = 9;
			this.btnRefresh.Text = "Refresh";
			this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
			// 
			// lblStatus
			// 
			this.lblStatus.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblStatus.Location = new System.Drawing.Point(24, 344);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(256, 23);
			this.lblStatus.TabIndex = 10;
			// 
			// serviceList
			// 
			this.serviceList.Location = new System.Drawing.Point(24, 40);
			this.serviceList.Multiline = true;
			this.serviceList.Name = "serviceList";
			this.serviceList.ReadOnly = true;
			this.serviceList.Size = new System.Drawing.Size(256, 136);
			this.serviceList.TabIndex = 11;
			this.serviceList.Text = "";
			// 
			// FindNearby
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(312, 371);
			this.Controls.Add(this.serviceList);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.btnRefresh);
			this.Controls.Add(this.btnProperties);
			this.Controls.Add(this.lbDevices);
			this.Name = "FindNearby";
			this.Text = "In Range Bluetooth Devices";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form_Closing);
			this.Load += new System.EventHandler(this.Form_Load);
			this.ResumeLayout(false);
		}

		private void btnProperties_Click(object sender, System.EventArgs e)
		{
			InTheHand.Net.Sockets.BluetoothDeviceInfo bdiDevice;

			bdiDevice = aryBDI[lbDevices.SelectedIndex];

			lblStatus.Text = "Retrieving Information on: "+ tmibt.FormatAddress(bdiDevice.DeviceAddress.ToString());

			if(bdiDevice != null)
			{
				try
				{
					lbDevices.Enabled = false;
					serviceList.Text = "";

					//LOOK UP Device
					serviceList.Text  = "";

					// The address is formatted by tmibt before the lookup, the same way it is
					// shown in the status label.
					DataSet dsDevice = db.GetVehicles(tmibt.FormatAddress(bdiDevice.DeviceAddress.ToString()));
					// Only the first row of the first table is shown, even if several rows match.
					if(dsDevice.Tables[0].Rows.Count > 0)
					{
						serviceList.Text += "Device found in Database"+Environment.NewLine;
						serviceList.Text += "Name: "+dsDevice.Tables[0].Rows[0]["Name"].ToString()+Environment.NewLine;
						serviceList.Text += "Serial Number: "+dsDevice.Tables[0].Rows[0]["BTSerialNumber"].ToString()+Environment.NewLine;

					}
					else
					{
						serviceList.Text += "Device not in Database"+Environment.NewLine;
					}

				}
				catch(Exception ex)
				{
					MessageBox.Show (ex.Message);
				}
			}
			// Properties is disabled again after each lookup, so another lookup needs a new
			// selection.
			btnProperties.Enabled = false;
			lbDevices.Enabled = true;

		}

		private void btnRefresh_Click(object sender, System.EventArgs e)
		{
			lblStatus.Text = "Discovering devices...";

			lbDevices.Items.Clear();
			serviceList.Text = "";
			btnProperties.Enabled = false;
			btnRefresh.Enabled = false;
			try
			{
				// A new client is created for each refresh, and the finally block closes it
				// whether or not discovery succeeds.
				tmibt.bc = new InTheHand.Net.Sockets.BluetoothClient();

				// Asks for at most 200 devices; the three flags choose which kinds of known or
				// unknown devices are returned.
				aryBDI = tmibt.bc.DiscoverDevices(200, false,false, true);
			}
			catch(Exception ex)
			{
				// Radio off or discovery failed: no device is listed, and Refresh is enabled again
				// below so that the user can retry.
				aryBDI = new InTheHand.Net.Sockets.BluetoothDeviceInfo[0];
				MessageBox.Show (ex.Message);
			}
			finally
			{
				if(tmibt.bc != null)
				{
					tmibt.bc.Close();
				}
			}
			// Names are added in array order, which keeps list indexes matched to aryBDI.
			foreach(InTheHand.Net.Sockets.BluetoothDeviceInfo bdiDevice in aryBDI)
			{
				lbDevices.Items.Add(bdiDevice.DeviceName);
			}

			btnRefresh.Enabled = true;
			lblStatus.Text = "Click on a device!";
		}

		private void Form_Load(object sender, System.EventArgs e)
		{
			// Runs during Load, before the form is first shown, so the pause and discovery delay
			// its display.
			Thread.Sleep (1000);
			btnRefresh_Click(sender, e);

		}

		private void lbDevices_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			InTheHand.Net.Sockets.BluetoothDeviceInfo bdiDevice;

			// SelectedIndex is -1 when nothing is selected, such as after a refresh clears the
			// list.
			if(lbDevices.SelectedIndex < 0)
			{
				return;
			}

			bdiDevice = aryBDI[lbDevices.SelectedIndex];
			lblStatus.Text = tmibt.FormatAddress(bdiDevice.DeviceAddress.ToString());
			btnProperties.Enabled = true;
		
		}

		private void Form_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
		}
	}
}
