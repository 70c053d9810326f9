using System;
using System.Windows.Forms;

namespace ButterScrollUpdater
{
    partial class UpdaterForm
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private Label labelHeading;
        private Label labelIcon;
        private Label labelStatus;
        private ProgressBar progressBarUpdate;
        private Label labelProgress;

        /// <summary>
        ///  Clean up any resources being used.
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

        private System.Windows.Forms.Timer timerDemo;
        private System.Windows.Forms.Panel panel1;

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdaterForm));
            this.labelHeading = new Label();
            this.labelIcon = new Label();
            this.labelStatus = new Label();
            this.progressBarUpdate = new ProgressBar();
            this.labelProgress = new Label();
            this.timerDemo = new System.Windows.Forms.Timer(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            this.labelHeading.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelHeading.Location = new System.Drawing.Point(86, 39);
            this.labelHeading.Name = "labelHeading";
            this.labelHeading.Size = new System.Drawing.Size(355, 23);
            this.labelHeading.TabIndex = 0;
            this.labelHeading.Text = "Updating ButterScroll";
            this.labelIcon.Image = ButterScrollUpdater.Properties.Resources.butterscrollsmall1;
            this.labelIcon.Location = new System.Drawing.Point(16, 21);
            this.labelIcon.Name = "labelIcon";
            this.labelIcon.Size = new System.Drawing.Size(71, 54);
            this.labelIcon.TabIndex = 1;
            this.labelStatus.Location = new System.Drawing.Point(86, 81);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(373, 32);
            this.labelStatus.TabIndex = 2;
            this.labelStatus.Text = "Preparing update...";
            this.progressBarUpdate.Location = new System.Drawing.Point(40, 116);
            this.progressBarUpdate.Name = "progressBarUpdate";
            this.progressBarUpdate.Size = new System.Drawing.Size(419, 23);
            this.progressBarUpdate.TabIndex = 3;
            this.labelProgress.Location = new System.Drawing.Point(42, 150);
            this.labelProgress.Name = "labelProgress";
            this.labelProgress.Size = new System.Drawing.Size(415, 23);
            this.labelProgress.TabIndex = 4;
            this.labelProgress.Text = "0%";
            this.timerDemo.Interval = 80;
            this.panel1.Controls.Add(this.labelProgress);
            this.panel1.Controls.Add(this.labelHeading);
            this.panel1.Controls.Add(this.progressBarUpdate);
            this.panel1.Controls.Add(this.labelIcon);
            this.panel1.Controls.Add(this.labelStatus);
            this.panel1.Location = new System.Drawing.Point(-13, -13);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(538, 220);
            this.panel1.TabIndex = 5;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(472, 177);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdaterForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ButterScroll Updater";
            this.Load += new System.EventHandler(this.UpdaterForm_Load);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
