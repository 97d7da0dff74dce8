using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Windows.Forms;
using SupportLib;

namespace RevelTaskman
{
    /// <inheritdoc />
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Single, UseSynchronizationContext = false)]
    public class Form1 : Form, IRevelInteropCallback
    {
        readonly System.Timers.Timer _pingTimer = new System.Timers.Timer();
        RevelInteropService _interopService;
        public Form1()
        {
            InitializeComponent();
            ShowInTaskbar = false; // Remove from taskbar.
            Load += Form1_Load;
            _interopService = new RevelInteropService(this);
            _interopService.Opened += _interopService_Opened;
            _pingTimer.Elapsed += _pingTimer_Elapsed;
            _pingTimer.Interval = 30000;
            _pingTimer.AutoReset = true;
            _pingTimer.Start();
        }
        void _interopService_Opened(object sender, EventArgs e)
        {
            // Give the opened channel a moment to bind, then subscribe.
            System.Threading.Tasks.Task.Delay(100).ContinueWith(t => _interopService.Subscribe());
        }
        void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                _interopService.Ping();
            }
            catch
            {
            }
        }
        protected override void OnLoad(EventArgs e)
        {
            BeginInvoke(new MethodInvoker(Hide)); // Hide form window once Application.Run has shown it.
            base.OnLoad(e);
        }
        protected override void OnClosed(EventArgs e)
        {
            _pingTimer.Close();
            try { _interopService.Unsubscribe(); } catch { }
            base.OnClosed(e);
        }
        void _pingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                _interopService.Ping();
            }
            catch
            {
            }
        }
        public void StartProcess(string filename)
        {
            try
            {
                Process.Start(filename);
            }
            catch
            {
            }
        }
        public string SendCommand(string cmd, string arg)
        {
            return null;
        }

        public void Pong()
        {
        }

        public void SendCommandOneWay(string cmd, string arg)
        {
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 264);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Name = "Form1";
            this.Text = "Revel Task Manager";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
