/*
 * A window that shows the shared Logger text and saves it to a text file. It starts from the full
 * log, then appends each new entry from LogUpdated, and reloads everything on LogResized, which
 * follows a trim of old text. The logger may raise these events on any thread, so both update
 * paths re-post themselves to the UI thread with BeginInvoke.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MarineLib.Logger
{
	public class LogForm : Form
    {

		private System.ComponentModel.IContainer components;
		private RichTextBox richTextBox;
		private Button saveButton;
        public LogForm() {
			
			InitializeComponent();
			Logger logger = Logger.Instance;
			richTextBox.Text = logger.GetLog();

			// The form subscribes to the process-wide logger, which would otherwise keep this form
			// reachable and keep calling it after close; OnClosing detaches it.
			logger.LogUpdated += logger_LogUpdated;
            logger.LogResized += logger_LogResized;
		}



		// remove event handlers
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			Logger.Instance.LogUpdated -= logger_LogUpdated;
            Logger.Instance.LogResized -= logger_LogResized;
			base.OnClosing(e);
		}



		// Events

		private void logger_LogUpdated(object sender, StringEventArgs e) {
			UpdateRichTextBox(e.String);
		}

        private void logger_LogResized(object sender, EventArgs e) {
            RefreshRichTextBox();
        }


		// 3rd thread cant access to windows form gui elements
		private void UpdateRichTextBox(string str) {
			

			// On a foreign thread the call is queued to the UI thread. An ObjectDisposedException,
			// raised once the form is gone, is swallowed so logging threads are not disturbed.
			if (this.InvokeRequired) {
				try
				{
					this.BeginInvoke(new Action<string>(UpdateRichTextBox), new object[] { str });
				}
				catch (System.ObjectDisposedException)
				{
				}
			} else {
				richTextBox.AppendText(str);
				// Moves the caret to the end and scrolls, so the newest entry stays visible.
				richTextBox.SelectionStart = richTextBox.Text.Length - 1;
				richTextBox.ScrollToCaret();
			}
        }

        private void RefreshRichTextBox() {
            if (this.InvokeRequired) {
                try
                {
                    this.BeginInvoke(new Action(RefreshRichTextBox));
                }
                catch (System.ObjectDisposedException)
                {
                }
            } else {
                // A full reload is needed because the start of the buffer was cut away; appending
                // alone would keep the removed text.
                richTextBox.Clear();
                richTextBox.AppendText(Logger.Instance.GetLog());
            }
        }



		private void saveButton_Click(object sender, EventArgs e) {
			// The file gets a snapshot of the log taken at click time; text logged after that is
			// not included.
			SaveFileDialog saveDialog = new SaveFileDialog();

			saveDialog.Filter = "Text File (*.txt)|*.txt";

			if (saveDialog.ShowDialog() == DialogResult.OK) {
				System.IO.FileInfo fileInfo = new System.IO.FileInfo(saveDialog.FileName);
				var fileStream = fileInfo.Create();
				System.IO.StreamWriter writer = new System.IO.StreamWriter(fileStream);
				writer.Write(Logger.Instance.GetLog());
				writer.Close();
			}
		}




		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.richTextBox = new System.Windows.Forms.RichTextBox();
			this.saveButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// richTextBox
			// 
			this.richTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.richTextBox.Location = new System.Drawing.Point(-2, 0);
			this.richTextBox.Name = "richTextBox";
			this.richTextBox.ReadOnly = true;
			this.richTextBox.Size = new System.Drawing.Size(471, 346);
			this.richTextBox.TabIndex = 0;
			this.richTextBox.Text = "";
			this.richTextBox.WordWrap = false;
			// 
			// saveButton
			// 
			this.saveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.saveButton.Location = new System.Drawing.Point(12, 352);
			this.saveButton.Name = "saveButton";
			this.saveButton.Size = new System.Drawing.Size(69, 23);
			this.saveButton.TabIndex = 1;
			this.saveButton.Text = "Save";
			this.saveButton.UseVisualStyleBackColor = true;
			this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
			// 
			// LogForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(469, 380);
			this.Controls.Add(this.saveButton);
			this.Controls.Add(this.richTextBox);
			this.Name = "LogForm";
			this.ShowIcon = false;
			this.Text = "Log";
			this.ResumeLayout(false);
		}
	}
}
