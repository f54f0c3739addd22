namespace ASCOM.MaestroRotator
{
    partial class SetupDialogForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.cmdOK = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.picASCOM = new System.Windows.Forms.PictureBox();
            this.labelDriverVersion = new System.Windows.Forms.Label();
            ( (System.ComponentModel.ISupportInitialize)( this.picASCOM ) ).BeginInit();
            this.SuspendLayout();
            // 
            // cmdOK
            // 
            this.cmdOK.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.cmdOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.cmdOK.Location = new System.Drawing.Point( 180, 91 );
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.Size = new System.Drawing.Size( 59, 24 );
            this.cmdOK.TabIndex = 0;
            this.cmdOK.Text = "OK";
            this.cmdOK.UseVisualStyleBackColor = true;
            this.cmdOK.Click += new System.EventHandler( this.cmdOK_Click );
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point( 12, 9 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 165, 73 );
            this.label1.TabIndex = 2;
            this.label1.Text = "Maestro rotator settings are\r\nmade directly from the\r\nMaestro program.\r\n\r\nClick OK to continue.";
            // 
            // picASCOM
            // 
            this.picASCOM.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.picASCOM.Cursor = System.Windows.Forms.Cursors.Hand;
            this.picASCOM.Image = global::ASCOM.MaestroRotator.Properties.Resources.ASCOM;
            this.picASCOM.Location = new System.Drawing.Point( 191, 9 );
            this.picASCOM.Name = "picASCOM";
            this.picASCOM.Size = new System.Drawing.Size( 48, 56 );
            this.picASCOM.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.picASCOM.TabIndex = 3;
            this.picASCOM.TabStop = false;
            this.picASCOM.Click += new System.EventHandler( this.BrowseToAscom );
            this.picASCOM.DoubleClick += new System.EventHandler( this.BrowseToAscom );
            // 
            // labelDriverVersion
            // 
            this.labelDriverVersion.AutoSize = true;
            this.labelDriverVersion.Location = new System.Drawing.Point( 12, 97 );
            this.labelDriverVersion.Name = "labelDriverVersion";
            this.labelDriverVersion.Size = new System.Drawing.Size( 102, 13 );
            this.labelDriverVersion.TabIndex = 7;
            this.labelDriverVersion.Text = "Driver version: 0.0.0";
            // 
            // SetupDialogForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 251, 127 );
            this.Controls.Add( this.labelDriverVersion );
            this.Controls.Add( this.picASCOM );
            this.Controls.Add( this.label1 );
            this.Controls.Add( this.cmdOK );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetupDialogForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MaestroRotator Setup";
            ( (System.ComponentModel.ISupportInitialize)( this.picASCOM ) ).EndInit();
            this.ResumeLayout( false );
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button cmdOK;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.PictureBox picASCOM;
        private System.Windows.Forms.Label labelDriverVersion;
    }
}
