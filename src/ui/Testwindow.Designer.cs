namespace balls.ui {
    partial class Testwindow {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.b_shutdown = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // b_shutdown
            // 
            this.b_shutdown.Location = new System.Drawing.Point(57, 49);
            this.b_shutdown.Name = "b_shutdown";
            this.b_shutdown.Size = new System.Drawing.Size(75, 23);
            this.b_shutdown.TabIndex = 0;
            this.b_shutdown.Text = "Shutdown";
            this.b_shutdown.UseVisualStyleBackColor = true;
            this.b_shutdown.Click += new System.EventHandler(this.button1_Click);
            // 
            // Testwindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(178, 113);
            this.Controls.Add(this.b_shutdown);
            this.Name = "Testwindow";
            this.Text = "Testwindow";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button b_shutdown;

    }
}
