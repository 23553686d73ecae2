namespace Evrivik.Controls
{
    partial class DatabaseCommSettingsControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DatabaseCommSettingsControl));
            this.labelName = new System.Windows.Forms.Label();
            this.labelServer = new System.Windows.Forms.Label();
            this.labelDatabase = new System.Windows.Forms.Label();
            this.labelLogin = new System.Windows.Forms.Label();
            this.labelPassword = new System.Windows.Forms.Label();
            this.textboxName = new System.Windows.Forms.TextBox();
            this.textboxServer = new System.Windows.Forms.TextBox();
            this.textboxDatabase = new System.Windows.Forms.TextBox();
            this.textboxLogin = new System.Windows.Forms.TextBox();
            this.textboxPassword = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // labelName
            // 
            resources.ApplyResources(this.labelName, "labelName");
            this.labelName.Name = "labelName";
            // 
            // labelServer
            // 
            resources.ApplyResources(this.labelServer, "labelServer");
            this.labelServer.Name = "labelServer";
            // 
            // labelDatabase
            // 
            resources.ApplyResources(this.labelDatabase, "labelDatabase");
            this.labelDatabase.Name = "labelDatabase";
            // 
            // labelLogin
            // 
            resources.ApplyResources(this.labelLogin, "labelLogin");
            this.labelLogin.Name = "labelLogin";
            // 
            // labelPassword
            // 
            resources.ApplyResources(this.labelPassword, "labelPassword");
            this.labelPassword.Name = "labelPassword";
            // 
            // textboxName
            // 
            resources.ApplyResources(this.textboxName, "textboxName");
            this.textboxName.Name = "textboxName";
            // 
            // textboxServer
            // 
            resources.ApplyResources(this.textboxServer, "textboxServer");
            this.textboxServer.Name = "textboxServer";
            // 
            // textboxDatabase
            // 
            resources.ApplyResources(this.textboxDatabase, "textboxDatabase");
            this.textboxDatabase.Name = "textboxDatabase";
            // 
            // textboxLogin
            // 
            resources.ApplyResources(this.textboxLogin, "textboxLogin");
            this.textboxLogin.Name = "textboxLogin";
            // 
            // textboxPassword
            // 
            resources.ApplyResources(this.textboxPassword, "textboxPassword");
            this.textboxPassword.Name = "textboxPassword";
            // 
            // DatabaseCommSettingsControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelName);
            this.Controls.Add(this.textboxName);
            this.Controls.Add(this.labelServer);
            this.Controls.Add(this.textboxServer);
            this.Controls.Add(this.labelDatabase);
            this.Controls.Add(this.textboxDatabase);
            this.Controls.Add(this.labelLogin);
            this.Controls.Add(this.textboxLogin);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.textboxPassword);
            this.Name = "DatabaseCommSettingsControl";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label labelName;
        private System.Windows.Forms.Label labelServer;
        private System.Windows.Forms.Label labelDatabase;
        private System.Windows.Forms.Label labelLogin;
        private System.Windows.Forms.Label labelPassword;
        private System.Windows.Forms.TextBox textboxName;
        private System.Windows.Forms.TextBox textboxServer;
        private System.Windows.Forms.TextBox textboxDatabase;
        private System.Windows.Forms.TextBox textboxLogin;
        private System.Windows.Forms.TextBox textboxPassword;
    }
}
