namespace CharsToGifs
{
    partial class Form1
    {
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.tB_OutputImageDir = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tB_OutputAnimDir = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(13, 30);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(90, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = "открыть файл";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 84);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(172, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Папка для сохранения картинок";
            // 
            // tB_OutputImageDir
            // 
            this.tB_OutputImageDir.Location = new System.Drawing.Point(13, 101);
            this.tB_OutputImageDir.Name = "tB_OutputImageDir";
            this.tB_OutputImageDir.Size = new System.Drawing.Size(259, 20);
            this.tB_OutputImageDir.TabIndex = 2;
            this.tB_OutputImageDir.Text = "D:\\sprites\\sprite by images\\";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(13, 128);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(175, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Папка для сохранения анимации";
            // 
            // tB_OutputAnimDir
            // 
            this.tB_OutputAnimDir.Location = new System.Drawing.Point(16, 145);
            this.tB_OutputAnimDir.Name = "tB_OutputAnimDir";
            this.tB_OutputAnimDir.Size = new System.Drawing.Size(256, 20);
            this.tB_OutputAnimDir.TabIndex = 4;
            this.tB_OutputAnimDir.Text = "D:\\sprites\\animation\\";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Controls.Add(this.tB_OutputAnimDir);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.tB_OutputImageDir);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button1);
            this.Name = "Form1";
            this.Text = "Form1";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tB_OutputImageDir;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tB_OutputAnimDir;
    }
}
