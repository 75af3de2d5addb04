namespace MarineLib.Peripherals.MRU
{
    partial class TeledyneMRUDisplay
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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.statusTextBox = new System.Windows.Forms.TextBox();
            this.horizonalAccTextBox = new System.Windows.Forms.TextBox();
            this.verticalAccTextBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.heaveTextBox = new System.Windows.Forms.TextBox();
            this.pitchTextBox = new System.Windows.Forms.TextBox();
            this.rollTextBox = new System.Windows.Forms.TextBox();
            this.timestampTextBox = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            //
            // statusTextBox
            //
            this.statusTextBox.Location = new System.Drawing.Point(138, 12);
            this.statusTextBox.Name = "statusTextBox";
            this.statusTextBox.ReadOnly = true;
            this.statusTextBox.Size = new System.Drawing.Size(100, 20);
            this.statusTextBox.TabIndex = 0;
            this.statusTextBox.TabStop = false;
            //
            // horizonalAccTextBox
            //
            this.horizonalAccTextBox.Location = new System.Drawing.Point(138, 38);
            this.horizonalAccTextBox.Name = "horizonalAccTextBox";
            this.horizonalAccTextBox.ReadOnly = true;
            this.horizonalAccTextBox.Size = new System.Drawing.Size(63, 20);
            this.horizonalAccTextBox.TabIndex = 1;
            this.horizonalAccTextBox.TabStop = false;
            //
            // verticalAccTextBox
            //
            this.verticalAccTextBox.Location = new System.Drawing.Point(138, 64);
            this.verticalAccTextBox.Name = "verticalAccTextBox";
            this.verticalAccTextBox.ReadOnly = true;
            this.verticalAccTextBox.Size = new System.Drawing.Size(63, 20);
            this.verticalAccTextBox.TabIndex = 2;
            this.verticalAccTextBox.TabStop = false;
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(16, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "Status Flag";
            //
            // label2
            //
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(16, 41);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(116, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Horizontal Acceleration";
            //
            // label3
            //
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(16, 67);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(104, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Vertical Acceleration";
            //
            // label4
            //
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(16, 93);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(39, 13);
            this.label4.TabIndex = 6;
            this.label4.Text = "Heave";
            //
            // heaveTextBox
            //
            this.heaveTextBox.Location = new System.Drawing.Point(138, 90);
            this.heaveTextBox.Name = "heaveTextBox";
            this.heaveTextBox.ReadOnly = true;
            this.heaveTextBox.Size = new System.Drawing.Size(63, 20);
            this.heaveTextBox.TabIndex = 7;
            this.heaveTextBox.TabStop = false;
            //
            // pitchTextBox
            //
            this.pitchTextBox.Location = new System.Drawing.Point(138, 116);
            this.pitchTextBox.Name = "pitchTextBox";
            this.pitchTextBox.ReadOnly = true;
            this.pitchTextBox.Size = new System.Drawing.Size(63, 20);
            this.pitchTextBox.TabIndex = 8;
            this.pitchTextBox.TabStop = false;
            //
            // rollTextBox
            //
            this.rollTextBox.Location = new System.Drawing.Point(138, 142);
            this.rollTextBox.Name = "rollTextBox";
            this.rollTextBox.ReadOnly = true;
            this.rollTextBox.Size = new System.Drawing.Size(63, 20);
            this.rollTextBox.TabIndex = 9;
            this.rollTextBox.TabStop = false;
            //
            // timestampTextBox
            //
            this.timestampTextBox.Location = new System.Drawing.Point(138, 168);
            this.timestampTextBox.Name = "timestampTextBox";
            this.timestampTextBox.ReadOnly = true;
            this.timestampTextBox.Size = new System.Drawing.Size(177, 20);
            this.timestampTextBox.TabIndex = 10;
            this.timestampTextBox.TabStop = false;
            //
            // label5
            //
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(16, 119);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(31, 13);
            this.label5.TabIndex = 11;
            this.label5.Text = "Pitch";
            //
            // label6
            //
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(16, 145);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(25, 13);
            this.label6.TabIndex = 12;
            this.label6.Text = "Roll";
            //
            // label7
            //
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(16, 171);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(58, 13);
            this.label7.TabIndex = 13;
            this.label7.Text = "Timestamp";
            //
            // label8
            //
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(207, 41);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(31, 13);
            this.label8.TabIndex = 14;
            this.label8.Text = "m / s";
            //
            // label9
            //
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(207, 67);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(31, 13);
            this.label9.TabIndex = 15;
            this.label9.Text = "m / s";
            //
            // label10
            //
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(207, 93);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(15, 13);
            this.label10.TabIndex = 16;
            this.label10.Text = "m";
            //
            // label11
            //
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(207, 119);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(11, 13);
            this.label11.TabIndex = 17;
            this.label11.Text = "°";
            //
            // label12
            //
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(207, 145);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(11, 13);
            this.label12.TabIndex = 18;
            this.label12.Text = "°";
            //
            // TeledyneMRUDisplay
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label12);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.timestampTextBox);
            this.Controls.Add(this.rollTextBox);
            this.Controls.Add(this.pitchTextBox);
            this.Controls.Add(this.heaveTextBox);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.verticalAccTextBox);
            this.Controls.Add(this.horizonalAccTextBox);
            this.Controls.Add(this.statusTextBox);
            this.Name = "TeledyneMRUDisplay";
            this.Size = new System.Drawing.Size(329, 205);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox statusTextBox;
        private System.Windows.Forms.TextBox horizonalAccTextBox;
        private System.Windows.Forms.TextBox verticalAccTextBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox heaveTextBox;
        private System.Windows.Forms.TextBox pitchTextBox;
        private System.Windows.Forms.TextBox rollTextBox;
        private System.Windows.Forms.TextBox timestampTextBox;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label12;
    }
}
