/*
 * Designer-generated layout for a small fixed-size dialog: an ECU-type combo box, connect and
 * write buttons, a progress bar and two status labels. The two button clicks are wired to handlers
 * defined elsewhere in this class. The combo box strings set here are replaced by ComboBoxItem
 * entries in the constructor.
 */
using System;

namespace ME1797
{
    partial class ME1797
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
            // Owned components are released only on the explicit disposing path, not from a
            // finalizer.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            // Runs on both paths so the base form always releases its own handle and controls.
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonConnection = new System.Windows.Forms.Button();
            this.lblConnectionState = new System.Windows.Forms.Label();
            this.progressBarCurrentProgress = new System.Windows.Forms.ProgressBar();
            this.buttonWriteFlash = new System.Windows.Forms.Button();
            this.openFileDialogFlash = new System.Windows.Forms.OpenFileDialog();
            this.comboBoxECUType = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.labelPartProgress = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // buttonConnection
            // 
            this.buttonConnection.Location = new System.Drawing.Point(12, 46);
            this.buttonConnection.Name = "buttonConnection";
            this.buttonConnection.Size = new System.Drawing.Size(78, 23);
            this.buttonConnection.TabIndex = 1;
            this.buttonConnection.Text = "Подключиться";
            this.buttonConnection.UseVisualStyleBackColor = true;
            this.buttonConnection.Click += new System.EventHandler(this.buttonConnection_Click);
            // 
            // lblConnectionState
            // 
            this.lblConnectionState.AutoSize = true;
            this.lblConnectionState.Location = new System.Drawing.Point(202, 51);
            this.lblConnectionState.Name = "lblConnectionState";
            this.lblConnectionState.Size = new System.Drawing.Size(63, 13);
            this.lblConnectionState.TabIndex = 4;
            this.lblConnectionState.Text = "Отключено";
            // 
            // progressBarCurrentProgress
            // 
            this.progressBarCurrentProgress.Location = new System.Drawing.Point(96, 46);
            this.progressBarCurrentProgress.Name = "progressBarCurrentProgress";
            this.progressBarCurrentProgress.Size = new System.Drawing.Size(100, 23);
            this.progressBarCurrentProgress.TabIndex = 3;
            // 
            // buttonWriteFlash
            // 
            this.buttonWriteFlash.Location = new System.Drawing.Point(106, 79);
            this.buttonWriteFlash.Name = "buttonWriteFlash";
            this.buttonWriteFlash.Size = new System.Drawing.Size(80, 23);
            this.buttonWriteFlash.TabIndex = 2;
            this.buttonWriteFlash.Text = "Запись";
            this.buttonWriteFlash.UseVisualStyleBackColor = true;
            this.buttonWriteFlash.Click += new System.EventHandler(this.buttonWriteFlash_Click);
            // 
            // openFileDialogFlash
            // 
            this.openFileDialogFlash.DefaultExt = "bin";
            this.openFileDialogFlash.Filter = "FLASH Files (*.bin)|*.bin|All Files (*.*)|*.*";
            // 
            // comboBoxECUType
            // 
            this.comboBoxECUType.FormattingEnabled = true;
            this.comboBoxECUType.ItemHeight = 13;
            this.comboBoxECUType.Items.AddRange(new object[] {
            "ME17.9.7 - ВАЗ",
            "M17.9.7 - УАЗ Е3",
            "ME17.9.7 - УАЗ Е3",
            "M(E)17.9.7 - УАЗ Е4"});
            this.comboBoxECUType.Location = new System.Drawing.Point(96, 12);
            this.comboBoxECUType.Name = "comboBoxECUType";
            this.comboBoxECUType.Size = new System.Drawing.Size(142, 21);
            this.comboBoxECUType.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(36, 20);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(54, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Тип ЭБУ:";
            // 
            // labelPartProgress
            // 
            this.labelPartProgress.AutoSize = true;
            this.labelPartProgress.Location = new System.Drawing.Point(203, 64);
            this.labelPartProgress.Name = "labelPartProgress";
            this.labelPartProgress.Size = new System.Drawing.Size(0, 13);
            this.labelPartProgress.TabIndex = 6;
            // 
            // ME1797
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 114);
            this.Controls.Add(this.labelPartProgress);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBoxECUType);
            this.Controls.Add(this.buttonWriteFlash);
            this.Controls.Add(this.progressBarCurrentProgress);
            this.Controls.Add(this.lblConnectionState);
            this.Controls.Add(this.buttonConnection);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ME1797";
            this.Text = "ME1797 - ВАЗ";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Кнопка подключения - подключиться, выполняет запись
        /// </summary>
        private System.Windows.Forms.Button buttonConnection;
        /// <summary>
        /// Статус подключения
        /// </summary>
        private System.Windows.Forms.Label lblConnectionState;
        /// <summary>
        /// Прогресс выполнения текущей задачи
        /// </summary>
        private System.Windows.Forms.ProgressBar progressBarCurrentProgress;
        /// <summary>
        /// Запись во флэш
        /// </summary>
        private System.Windows.Forms.Button buttonWriteFlash;
        /// <summary>
        /// Выбор файлов для записи
        /// </summary>
        private System.Windows.Forms.OpenFileDialog openFileDialogFlash;
        /// <summary>
        /// After construction it holds only ComboBoxItem entries, which every handler relies on
        /// when casting SelectedItem.
        /// </summary>
        private System.Windows.Forms.ComboBox comboBoxECUType;
        /// <summary>
        /// Static caption beside the ECU-type selector.
        /// </summary>
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Starts with empty text and later shows the n/total position of the storage being run.
        /// </summary>
        private System.Windows.Forms.Label labelPartProgress;
    }
}
