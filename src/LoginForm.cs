/*
 * Collects a user name and a masked password in a fixed-border dialog, with a remember checkbox.
 * The Ok and Cancel buttons carry DialogResult values, and Enter and Escape are mapped to them, so
 * closing the modal dialog reports OK or Cancel. Callers can prefill and read back the two text
 * fields.
 */
using System.Windows.Forms;
using System.Drawing;

namespace SybeRo
{
	internal class LoginForm : Form
	{
		#region Member
		#region Dispose
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Disposes designer components only on an explicit dispose, then lets Form release its
		/// controls.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Windows Forms Designer generated code
		private System.Windows.Forms.TextBox _userName;
		private System.Windows.Forms.Label _userNameCaption;
		private System.Windows.Forms.TextBox _password;
		private System.Windows.Forms.Label _passwordCaption;
		private System.Windows.Forms.CheckBox _rememberAnswer;
		private System.Windows.Forms.Button _ok;
		private System.Windows.Forms.Button _cancelButton;

		private void InitializeComponent()
		{
			this._userName = new System.Windows.Forms.TextBox();
			this._userNameCaption = new System.Windows.Forms.Label();
			this._password = new System.Windows.Forms.TextBox();
			this._passwordCaption = new System.Windows.Forms.Label();
			this._rememberAnswer = new System.Windows.Forms.CheckBox();
			this._ok = new System.Windows.Forms.Button();
			this._cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// _userName
			// 
			this._userName.Location = new System.Drawing.Point(124, 12);
			this._userName.Name = "_userName";
			this._userName.Size = new System.Drawing.Size(319, 20);
			this._userName.TabIndex = 0;
			// 
			// _userNameCaption
			// 
			this._userNameCaption.AutoSize = true;
			this._userNameCaption.Location = new System.Drawing.Point(12, 19);
			this._userNameCaption.Name = "_userNameCaption";
			this._userNameCaption.Size = new System.Drawing.Size(106, 13);
			this._userNameCaption.TabIndex = 1;
			this._userNameCaption.Text = "Имя пользователя:";
			// 
			// _password
			// 
			this._password.Location = new System.Drawing.Point(124, 38);
			this._password.Name = "_password";
			this._password.Size = new System.Drawing.Size(319, 20);
			this._password.TabIndex = 2;
			this._password.UseSystemPasswordChar = true;
			// 
			// _passwordCaption
			// 
			this._passwordCaption.AutoSize = true;
			this._passwordCaption.Location = new System.Drawing.Point(70, 45);
			this._passwordCaption.Name = "_passwordCaption";
			this._passwordCaption.Size = new System.Drawing.Size(48, 13);
			this._passwordCaption.TabIndex = 3;
			this._passwordCaption.Text = "Пароль:";
			// 
			// _rememberAnswer
			// 
			this._rememberAnswer.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this._rememberAnswer.AutoSize = true;
			this._rememberAnswer.Location = new System.Drawing.Point(12, 72);
			this._rememberAnswer.Name = "_rememberAnswer";
			this._rememberAnswer.Size = new System.Drawing.Size(88, 17);
			this._rememberAnswer.TabIndex = 4;
			this._rememberAnswer.Text = "Запомнить?";
			this._rememberAnswer.UseVisualStyleBackColor = true;
			// 
			// _ok
			// 
			this._ok.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this._ok.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._ok.Location = new System.Drawing.Point(287, 66);
			this._ok.Name = "_ok";
			this._ok.Size = new System.Drawing.Size(75, 23);
			this._ok.TabIndex = 5;
			this._ok.Text = "Ok";
			this._ok.UseVisualStyleBackColor = true;
			// 
			// _cancelButton
			// 
			this._cancelButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cancelButton.Location = new System.Drawing.Point(368, 66);
			this._cancelButton.Name = "_cancelButton";
			this._cancelButton.Size = new System.Drawing.Size(75, 23);
			this._cancelButton.TabIndex = 6;
			this._cancelButton.Text = "Отмена";
			this._cancelButton.UseVisualStyleBackColor = true;
			// 
			// LoginForm
			// 
			this.AcceptButton = this._ok;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this._cancelButton;
			this.ClientSize = new System.Drawing.Size(455, 101);
			this.Controls.Add(this._cancelButton);
			this.Controls.Add(this._ok);
			this.Controls.Add(this._rememberAnswer);
			this.Controls.Add(this._passwordCaption);
			this.Controls.Add(this._password);
			this.Controls.Add(this._userNameCaption);
			this.Controls.Add(this._userName);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "LoginForm";
			this.Text = "Form title";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		#endregion

		#region Stuff

		internal LoginForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Maps straight onto the text box, so a value set before showing appears prefilled.
		/// </summary>
		internal string UserName
		{
			get
			{
				return _userName.Text;
			}
			set
			{
				_userName.Text = value;
			}
		}

		internal string Password
		{
			get
			{
				return _password.Text;
			}
			set
			{
				_password.Text = value;
			}
		}

		/// <summary>
		/// Has no setter, so callers can read the checkbox state but cannot preset it.
		/// </summary>
		internal bool RememberMeChecked
		{
			get
			{
				return _rememberAnswer.Checked;
			}
		}
		#endregion
	}

}
