namespace Obrotro.RDPViewer
{
    public partial class RDPViewer : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private AxMSTSCLib.AxMsRdpClient7 axMsRdpClient71;
        private System.Windows.Forms.Panel panel1;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RDPViewer));
            this.axMsRdpClient71 = new AxMSTSCLib.AxMsRdpClient7();
            this.panel1 = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.axMsRdpClient71)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // axMsRdpClient71
            // 
            this.axMsRdpClient71.Dock = System.Windows.Forms.DockStyle.Fill;
            this.axMsRdpClient71.Enabled = true;
            this.axMsRdpClient71.Location = new System.Drawing.Point(0, 0);
            this.axMsRdpClient71.Name = "axMsRdpClient71";
            this.axMsRdpClient71.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axMsRdpClient71.OcxState")));
            this.axMsRdpClient71.Size = new System.Drawing.Size(284, 262);
            this.axMsRdpClient71.TabIndex = 0;
            this.axMsRdpClient71.OnRequestGoFullScreen += new System.EventHandler(this.RDP_Request_Enter_FullScreen);
            this.axMsRdpClient71.OnRequestContainerMinimize += new System.EventHandler(this.RDPViewer_Request_Minimize);
            this.axMsRdpClient71.OnConfirmClose += new AxMSTSCLib.IMsTscAxEvents_OnConfirmCloseEventHandler(this.ConfirmClose);
            this.axMsRdpClient71.OnConnected += new System.EventHandler(this.Connected);
            this.axMsRdpClient71.OnDisconnected += new AxMSTSCLib.IMsTscAxEvents_OnDisconnectedEventHandler(this.Disconnected);
            this.axMsRdpClient71.OnRequestLeaveFullScreen += new System.EventHandler(this.RDP_Request_Leave_FullScreen);
            // 
            // panel1
            // 
            this.panel1.AutoScroll = true;
            this.panel1.Controls.Add(this.axMsRdpClient71);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(284, 262);
            this.panel1.TabIndex = 1;
            // 
            // RDPViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Controls.Add(this.panel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "RDPViewer";
            this.Text = "Desktop Viewer (RDP)";
            this.Load += new System.EventHandler(this.RDPViewer_Load);
            this.Shown += new System.EventHandler(this.RDPViewer_Shown);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.RDP_Viewer_Closed);
            ((System.ComponentModel.ISupportInitialize)(this.axMsRdpClient71)).EndInit();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
