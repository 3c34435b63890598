/*
 * Form that requests a record with a random id from a fixed local endpoint when the button is
 * pressed. Unchecked, the call blocks and the grid shows the record or the caught exception;
 * checked, the grid stays disabled until the callback hands the result or error to RenderItem.
 */
namespace WCFHelpers.Test.WindowsClient
{
	using System;
	using System.Windows.Forms;
	using System.ServiceModel;
	using System.ServiceModel.Channels;
	using WCFHelpers.Client;
	using WCFHelpers.Test.Contract;
	
	public class fSimpleClient : Form
	{
		private System.ComponentModel.IContainer components = null;
		private Button cmdRun;
		private Label lblRes;
		private PropertyGrid pGrid;
		private CheckBox chkAsync;
	
		public fSimpleClient()
		{
			InitializeComponent();
		}
		
		private void cmdRun_Click(object sender, EventArgs e)
		{
			var binding	= new BasicHttpBinding();
	  	var address	= new EndpointAddress("http://localhost:1210/SimpleService.svc");
	  	var client = new SimpleClient(binding, address);
	  	// Next(0, 5) yields an id from 0 to 4, since the upper bound is exclusive.
	  	var rnd	= new Random();
	  	
	  	if(!chkAsync.Checked)
	  	{
	  		try
	  		{
		  	 	var info = client.GetSimpleInfoDirect(rnd.Next(0, 5));
			  	pGrid.SelectedObject = info;
			  	return;
	  		}
	  		catch(Exception ex)
	  		{
	  			pGrid.SelectedObject = ex;
	  			return;
	  		}
	  	}
	  	
	  	lblRes.Text	= "Fetching...";
	  	pGrid.Enabled = false;
	  	client.GetSimpleInfoAsync(rnd.Next(0, 5), 
	  		(s, re) => {
	  			// The cast to object gives both branches of the conditional a common type.
	  			var item = re.Exception == null ? (object)re.GetResult<SimpleInfo>() : re.Exception;
	  			RenderItem(item);
	  		}
	  		, null);
		}
		
		private void RenderItem(Object Item)
		{
  		// BeginInvoke queues the update on the grid's thread, whichever thread the callback
  		// arrives on.
  		pGrid.BeginInvoke((MethodInvoker)(() => {
				lblRes.Text	= "Result: " + Item.GetType().Name;
				pGrid.Enabled = true;
				pGrid.SelectedObject = Item;
  		}));
		}
		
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
			this.cmdRun = new System.Windows.Forms.Button();
			this.lblRes = new System.Windows.Forms.Label();
			this.pGrid = new System.Windows.Forms.PropertyGrid();
			this.chkAsync = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// cmdRun
			// 
			this.cmdRun.Dock = System.Windows.Forms.DockStyle.Top;
			this.cmdRun.Location = new System.Drawing.Point(0, 0);
			this.cmdRun.Name = "cmdRun";
			this.cmdRun.Size = new System.Drawing.Size(468, 23);
			this.cmdRun.TabIndex = 0;
			this.cmdRun.Text = "Get Information";
			this.cmdRun.UseVisualStyleBackColor = true;
			this.cmdRun.Click += new System.EventHandler(this.cmdRun_Click);
			// 
			// lblRes
			// 
			this.lblRes.AutoSize = true;
			this.lblRes.Dock = System.Windows.Forms.DockStyle.Top;
			this.lblRes.Location = new System.Drawing.Point(0, 40);
			this.lblRes.Name = "lblRes";
			this.lblRes.Size = new System.Drawing.Size(40, 13);
			this.lblRes.TabIndex = 1;
			this.lblRes.Text = "Result:";
			// 
			// pGrid
			// 
			this.pGrid.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pGrid.Location = new System.Drawing.Point(0, 53);
			this.pGrid.Name = "pGrid";
			this.pGrid.Size = new System.Drawing.Size(468, 308);
			this.pGrid.TabIndex = 2;
			// 
			// chkAsync
			// 
			this.chkAsync.AutoSize = true;
			this.chkAsync.Dock = System.Windows.Forms.DockStyle.Top;
			this.chkAsync.Location = new System.Drawing.Point(0, 23);
			this.chkAsync.Name = "chkAsync";
			this.chkAsync.Size = new System.Drawing.Size(468, 17);
			this.chkAsync.TabIndex = 3;
			this.chkAsync.Text = "Run Async";
			this.chkAsync.UseVisualStyleBackColor = true;
			// 
			// fSimpleClient
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(468, 361);
			this.Controls.Add(this.pGrid);
			this.Controls.Add(this.lblRes);
			this.Controls.Add(this.chkAsync);
			this.Controls.Add(this.cmdRun);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "fSimpleClient";
			this.Text = "Simple Client";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
