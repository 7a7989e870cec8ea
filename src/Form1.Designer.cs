namespace FusionDocs
{
    public partial class Form1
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
            this.btnImport = new System.Windows.Forms.Button();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.txtFileName = new System.Windows.Forms.TextBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.lblResult = new System.Windows.Forms.Label();
            this.SuspendLayout();
            //
            // btnImport
            //
            this.btnImport.Location = new System.Drawing.Point( 325, 66 );
            this.btnImport.Margin = new System.Windows.Forms.Padding( 4 );
            this.btnImport.Name = "btnImport";
            this.btnImport.Size = new System.Drawing.Size( 112, 28 );
            this.btnImport.TabIndex = 9;
            this.btnImport.Text = "Import";
            this.btnImport.UseVisualStyleBackColor = true;
            this.btnImport.Click += new System.EventHandler( this.btnImport_Click );
            //
            // btnBrowse
            //
            this.btnBrowse.Location = new System.Drawing.Point( 687, 20 );
            this.btnBrowse.Margin = new System.Windows.Forms.Padding( 4 );
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size( 87, 30 );
            this.btnBrowse.TabIndex = 8;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler( this.btnBrowse_Click );
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point( 20, 27 );
            this.label1.Margin = new System.Windows.Forms.Padding( 4, 0, 4, 0 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 65, 17 );
            this.label1.TabIndex = 7;
            this.label1.Text = "CSV File:";
            //
            // txtFileName
            //
            this.txtFileName.Location = new System.Drawing.Point( 93, 24 );
            this.txtFileName.Margin = new System.Windows.Forms.Padding( 4 );
            this.txtFileName.Name = "txtFileName";
            this.txtFileName.Size = new System.Drawing.Size( 573, 22 );
            this.txtFileName.TabIndex = 6;
            //
            // lblResult
            //
            this.lblResult.AutoSize = true;
            this.lblResult.Location = new System.Drawing.Point( 259, 114 );
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size( 62, 17 );
            this.lblResult.TabIndex = 10;
            this.lblResult.Text = "lblResult";
            //
            // Form1
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF( 8F, 16F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 801, 149 );
            this.Controls.Add( this.lblResult );
            this.Controls.Add( this.btnImport );
            this.Controls.Add( this.btnBrowse );
            this.Controls.Add( this.label1 );
            this.Controls.Add( this.txtFileName );
            this.Name = "Form1";
            this.Text = "FusionDocs - Import Document Info from Rentero CSV Files";
            this.Load += new System.EventHandler( this.Form1_Load );
            this.ResumeLayout( false );
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnImport;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtFileName;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Label lblResult;
    }
}
