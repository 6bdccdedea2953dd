namespace BelraNor.Shell {
    using System;
    
    
    /// <summary>
    ///Represents the simple interface that provides the Control Host for WPF UserControls.
    /// <seealso cref="T:System.Windows.Forms.UserControl" />
    /// </summary>
    public partial class WPFHost {
        
        private System.ComponentModel.IContainer components = null;
        
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if ((disposing && (this.components != null))) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        #region Component Designer generated code
        
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.SuspendLayout();
            // 
            // WPFHost
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "WPFHost";
            this.Load += new System.EventHandler(this.WPFHost_Load);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
