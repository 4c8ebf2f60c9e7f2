/*
 * Shows a fixed dialog with the e-signature owner's identity and a green or red connection result,
 * and tells subscribers through DisconnectRequested when the user ends the connection. The
 * constructor fills controls that InitializeComponent creates, so InitializeComponent must run
 * first. Both the disconnect button and any other way of closing the form raise
 * DisconnectRequested.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FontAwesome.Sharp;

namespace WelmeRel
{
    public class ConnectionStatusForm : Form
    {
        public event EventHandler? DisconnectRequested;

        public ConnectionStatusForm(string tckn, string fullName, bool isSuccess)
        {
            InitializeComponent();

            // E-imza sahibi bilgilerini göster
            txtOwner.ReadOnly = true;
            txtOwner.Text = tckn + " - " + fullName;

            // Bağlantı durumunu ayarla
            lblConnectionStatus.Text = isSuccess ? "BAŞARILI" : "BAŞARISIZ";
            lblConnectionStatus.ForeColor = isSuccess ? Color.Green : Color.Red;

            // Icon'ları ayarla
            picStatus.Image = isSuccess?GetIconBitmap(IconChar.CheckCircle, 32, Color.Green) : GetIconBitmap(IconChar.TimesCircle, 32, Color.Red);

            // InitializeComponent already attached this handler; removing one copy before adding
            // it again leaves exactly one, so a click runs the handler once.
            btnDisconnect.Click -= this.btnDisconnect_Click;
            btnDisconnect.Click += this.btnDisconnect_Click;

            this.FormClosing -= ConnectionStatusForm_FormClosing;
            this.FormClosing += ConnectionStatusForm_FormClosing;
        }

        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            // Subscriber exceptions are swallowed so the dialog still closes. Close then raises
            // FormClosing, which raises DisconnectRequested again, so a button click reaches
            // subscribers twice.
            try
            {
                DisconnectRequested?.Invoke(this, EventArgs.Empty);
            }
            catch { }

            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void ConnectionStatusForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                DisconnectRequested?.Invoke(this, EventArgs.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Renders the icon through a temporary IconPictureBox that is disposed on return, and the
        /// caller owns the returned Bitmap. The bitmap is drawn at 32 pixels and then stretched
        /// down into the 24x24 picStatus.
        /// </summary>
        private static Bitmap GetIconBitmap(IconChar iconChar, int size, Color color)
        {
            using var icon = new IconPictureBox();
            icon.IconChar = iconChar;
            icon.IconColor = color;
            icon.IconSize = size;
            icon.Size = new Size(size, size);
            icon.BackColor = Color.Transparent;

            Bitmap bmp = new Bitmap(size, size);
            icon.DrawToBitmap(bmp, new Rectangle(0, 0, size, size));
            return bmp;
        }

        private System.ComponentModel.IContainer components = null;

        private Label lblOwner;
        private Label lblStatus;
        private Button btnDisconnect;
        private PictureBox picStatus;
        private PictureBox pictureBoxLogo;
        private Label lblTitle;
        private Label lblConnectionStatus;
        private TextBox txtOwner;
        private Label lblInfo;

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
            lblOwner = new Label();
            lblStatus = new Label();
            btnDisconnect = new Button();
            picStatus = new PictureBox();
            pictureBoxLogo = new PictureBox();
            lblTitle = new Label();
            lblConnectionStatus = new Label();
            txtOwner = new TextBox();
            lblInfo = new Label();
            ((System.ComponentModel.ISupportInitialize)picStatus).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBoxLogo).BeginInit();
            SuspendLayout();
            // 
            // lblOwner
            // 
            lblOwner.AutoSize = true;
            lblOwner.Font = new Font("Calibri", 10.125F, FontStyle.Bold);
            lblOwner.Location = new Point(34, 136);
            lblOwner.Name = "lblOwner";
            lblOwner.Size = new Size(92, 17);
            lblOwner.TabIndex = 0;
            lblOwner.Text = "E-imza Sahibi: ";
            // 
            // lblStatus
            // 
            lblStatus.AutoSize = true;
            lblStatus.Font = new Font("Calibri", 10.125F, FontStyle.Bold);
            lblStatus.Location = new Point(34, 182);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(115, 17);
            lblStatus.TabIndex = 2;
            lblStatus.Text = "Bağlantı Durumu: ";
            // 
            // btnDisconnect
            // 
            btnDisconnect.BackColor = Color.Red;
            btnDisconnect.Cursor = Cursors.Hand;
            btnDisconnect.Font = new Font("Calibri", 12F, FontStyle.Bold);
            btnDisconnect.ForeColor = Color.White;
            btnDisconnect.Location = new Point(159, 247);
            btnDisconnect.Name = "btnDisconnect";
            btnDisconnect.Size = new Size(160, 48);
            btnDisconnect.TabIndex = 3;
            btnDisconnect.Text = "BAĞLANTIYI KES";
            btnDisconnect.UseVisualStyleBackColor = false;
            btnDisconnect.Click += btnDisconnect_Click;
            // 
            // picStatus
            // 
            picStatus.Location = new Point(226, 180);
            picStatus.Name = "picStatus";
            picStatus.Size = new Size(24, 24);
            picStatus.SizeMode = PictureBoxSizeMode.StretchImage;
            picStatus.TabIndex = 1;
            picStatus.TabStop = false;
            // 
            // pictureBoxLogo
            // 
            pictureBoxLogo.Image = Properties.Resources.logo;
            pictureBoxLogo.Location = new Point(127, 15);
            pictureBoxLogo.Name = "pictureBoxLogo";
            pictureBoxLogo.Size = new Size(244, 56);
            pictureBoxLogo.TabIndex = 9;
            pictureBoxLogo.TabStop = false;
            // 
            // lblTitle
            // 
            lblTitle.AutoSize = true;
            lblTitle.Font = new Font("Georgia", 9.75F, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Point, 0);
            lblTitle.Location = new Point(176, 79);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(110, 23);
            lblTitle.TabIndex = 10;
            lblTitle.Text = "Hoşgeldiniz!";
            // 
            // lblConnectionStatus
            // 
            lblConnectionStatus.AutoSize = true;
            lblConnectionStatus.Font = new Font("Calibri", 10.125F, FontStyle.Bold);
            lblConnectionStatus.Location = new Point(159, 182);
            lblConnectionStatus.Name = "lblConnectionStatus";
            lblConnectionStatus.Size = new Size(0, 17);
            lblConnectionStatus.TabIndex = 11;
            // 
            // txtOwner
            // 
            txtOwner.Location = new Point(159, 133);
            txtOwner.Name = "txtOwner";
            txtOwner.ReadOnly = true;
            txtOwner.Size = new Size(160, 23);
            txtOwner.TabIndex = 12;
            // 
            // lblInfo
            // 
            lblInfo.AutoSize = true;
            lblInfo.Font = new Font("Calibri Light", 8.25F, FontStyle.Italic, GraphicsUnit.Point, 0);
            lblInfo.Location = new Point(99, 231);
            lblInfo.Name = "lblInfo";
            lblInfo.Size = new Size(295, 13);
            lblInfo.TabIndex = 13;
            lblInfo.Text = "E-Reçete Yazmayı Tamamlayana Dek Bu Pencereyi Kapatmayınız.";
            // 
            // ConnectionStatusForm
            // 
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(458, 312);
            Controls.Add(lblInfo);
            Controls.Add(txtOwner);
            Controls.Add(lblConnectionStatus);
            Controls.Add(lblTitle);
            Controls.Add(pictureBoxLogo);
            Controls.Add(picStatus);
            Controls.Add(btnDisconnect);
            Controls.Add(lblStatus);
            Controls.Add(lblOwner);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ConnectionStatusForm";
            StartPosition = FormStartPosition.CenterParent;
            ((System.ComponentModel.ISupportInitialize)picStatus).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBoxLogo).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
