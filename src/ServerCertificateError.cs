/*
 * Modal prompt asking whether to accept a server certificate from an untrusted issuer. Yes and
 * Enter return OK; No and Escape return Cancel. The caller reads RememberAnswerChecked afterwards
 * to decide whether to persist the choice.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SybeRo
{
    internal class ServerCertificateError : Form
    {
        private IContainer components;
        private Label _errorType;
        private Label _errorDetails;
        private Label label1;
        private Button _no;
        private Button _yes;
        private CheckBox _rememberAnswer;

        internal ServerCertificateError()
        {
            InitializeComponent();
        }

        internal bool RememberAnswerChecked { get { return _rememberAnswer.Checked; } }

        /// <summary>
        /// Replaces the design-time placeholder in the second line with the caller's issuer text.
        /// </summary>
        internal void SetErrorDetailsText(string text)
        {
            _errorDetails.Text = text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._errorType = new System.Windows.Forms.Label();
            this._errorDetails = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this._no = new System.Windows.Forms.Button();
            this._yes = new System.Windows.Forms.Button();
            this._rememberAnswer = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // _errorType
            // 
            this._errorType.AutoSize = true;
            this._errorType.Location = new System.Drawing.Point(12, 9);
            this._errorType.Name = "_errorType";
            this._errorType.Size = new System.Drawing.Size(548, 13);
            this._errorType.TabIndex = 0;
            this._errorType.Text = "Сертификат, предоставленный сервером, не был выпущен доверенной сертификационной" +
                " организацией.";
            // 
            // _errorDetails
            // 
            this._errorDetails.AutoSize = true;
            this._errorDetails.Location = new System.Drawing.Point(12, 22);
            this._errorDetails.Name = "_errorDetails";
            this._errorDetails.Size = new System.Drawing.Size(88, 13);
            this._errorDetails.TabIndex = 1;
            this._errorDetails.Text = "[designTimeText]";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 35);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(129, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Все равно продолжить?";
            // 
            // _no
            // 
            this._no.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this._no.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._no.Location = new System.Drawing.Point(474, 63);
            this._no.Name = "_no";
            this._no.Size = new System.Drawing.Size(75, 23);
            this._no.TabIndex = 5;
            this._no.Text = "Нет";
            this._no.UseVisualStyleBackColor = true;
            // 
            // _yes
            // 
            this._yes.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this._yes.DialogResult = System.Windows.Forms.DialogResult.OK;
            this._yes.Location = new System.Drawing.Point(393, 63);
            this._yes.Name = "_yes";
            this._yes.Size = new System.Drawing.Size(75, 23);
            this._yes.TabIndex = 4;
            this._yes.Text = "Да";
            this._yes.UseVisualStyleBackColor = true;
            // 
            // _rememberAnswer
            // 
            this._rememberAnswer.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this._rememberAnswer.AutoSize = true;
            this._rememberAnswer.Location = new System.Drawing.Point(15, 69);
            this._rememberAnswer.Name = "_rememberAnswer";
            this._rememberAnswer.Size = new System.Drawing.Size(209, 17);
            this._rememberAnswer.TabIndex = 3;
            this._rememberAnswer.Text = "Всегда доверять этой организации.";
            this._rememberAnswer.UseVisualStyleBackColor = true;
            // 
            // ServerCertificateError
            // 
            this.AcceptButton = this._yes;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._no;
            this.ClientSize = new System.Drawing.Size(561, 98);
            this.Controls.Add(this._rememberAnswer);
            this.Controls.Add(this._yes);
            this.Controls.Add(this._no);
            this.Controls.Add(this.label1);
            this.Controls.Add(this._errorDetails);
            this.Controls.Add(this._errorType);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ServerCertificateError";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Ошибка серверного сертификата";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
