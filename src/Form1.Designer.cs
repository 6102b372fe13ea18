namespace CS
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// INT1 and INT2 send the WRITE text to interfaces 0 and 1, and the reply is shown in READ.
        /// </summary>
        private System.Windows.Forms.Button INT1;
        private System.Windows.Forms.TextBox WRITE;
        private System.Windows.Forms.TextBox READ;
        private System.Windows.Forms.Button INT2;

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
            this.INT1 = new System.Windows.Forms.Button();
            this.WRITE = new System.Windows.Forms.TextBox();
            this.READ = new System.Windows.Forms.TextBox();
            this.INT2 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // INT1
            // 
            this.INT1.Location = new System.Drawing.Point(131, 10);
            this.INT1.Name = "INT1";
            this.INT1.Size = new System.Drawing.Size(56, 23);
            this.INT1.TabIndex = 0;
            this.INT1.Text = "INT1";
            this.INT1.UseVisualStyleBackColor = true;
            this.INT1.Click += new System.EventHandler(this.INT1_Click);
            // 
            // WRITE
            // 
            this.WRITE.Location = new System.Drawing.Point(12, 12);
            this.WRITE.Name = "WRITE";
            this.WRITE.Size = new System.Drawing.Size(100, 19);
            this.WRITE.TabIndex = 1;
            // 
            // READ
            // 
            this.READ.Location = new System.Drawing.Point(12, 47);
            this.READ.Name = "READ";
            this.READ.Size = new System.Drawing.Size(100, 19);
            this.READ.TabIndex = 1;
            // 
            // INT2
            // 
            this.INT2.Location = new System.Drawing.Point(131, 45);
            this.INT2.Name = "INT2";
            this.INT2.Size = new System.Drawing.Size(56, 23);
            this.INT2.TabIndex = 0;
            this.INT2.Text = "INT2";
            this.INT2.UseVisualStyleBackColor = true;
            this.INT2.Click += new System.EventHandler(this.INT2_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(196, 86);
            this.Controls.Add(this.READ);
            this.Controls.Add(this.WRITE);
            this.Controls.Add(this.INT2);
            this.Controls.Add(this.INT1);
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Form1";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

    }
}
