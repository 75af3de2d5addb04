using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MarineLib {
    partial class ShadeCtrl {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.groupBox1 = new GroupBox();
            this.triangleRadioButton = new RadioButton();
            this.hammingRadioButton = new RadioButton();
            this.rectangularRadioButton = new RadioButton();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.triangleRadioButton);
            this.groupBox1.Controls.Add(this.hammingRadioButton);
            this.groupBox1.Controls.Add(this.rectangularRadioButton);
            this.groupBox1.Location = new Point(3, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(173, 91);
            this.groupBox1.TabIndex = 19;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Window Type";
            // 
            // triangleRadioButton
            // 
            this.triangleRadioButton.AutoSize = true;
            this.triangleRadioButton.Location = new Point(15, 65);
            this.triangleRadioButton.Name = "triangleRadioButton";
            this.triangleRadioButton.Size = new Size(63, 17);
            this.triangleRadioButton.TabIndex = 2;
            this.triangleRadioButton.Text = "Triangle";
            this.triangleRadioButton.UseVisualStyleBackColor = true;
            // 
            // hammingRadioButton
            // 
            this.hammingRadioButton.AutoSize = true;
            this.hammingRadioButton.Location = new Point(15, 42);
            this.hammingRadioButton.Name = "hammingRadioButton";
            this.hammingRadioButton.Size = new Size(69, 17);
            this.hammingRadioButton.TabIndex = 1;
            this.hammingRadioButton.Text = "Hamming";
            this.hammingRadioButton.UseVisualStyleBackColor = true;
            // 
            // rectangularRadioButton
            // 
            this.rectangularRadioButton.AutoSize = true;
            this.rectangularRadioButton.Checked = true;
            this.rectangularRadioButton.Location = new Point(15, 19);
            this.rectangularRadioButton.Name = "rectangularRadioButton";
            this.rectangularRadioButton.Size = new Size(83, 17);
            this.rectangularRadioButton.TabIndex = 0;
            this.rectangularRadioButton.TabStop = true;
            this.rectangularRadioButton.Text = "Rectangular";
            this.rectangularRadioButton.UseVisualStyleBackColor = true;
            // 
            // ShadeCtrl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "ShadeCtrl";
            this.Size = new Size(187, 99);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }

        private GroupBox groupBox1;
        private System.Windows.Forms.RadioButton triangleRadioButton;
        private System.Windows.Forms.RadioButton hammingRadioButton;
        private System.Windows.Forms.RadioButton rectangularRadioButton;
    }
}
