using System;
using System.ComponentModel;
using System.Drawing;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Windows.Forms;
using AxDSOFramer;
using SHDocVw;

namespace LormeLin
{
    partial class OfficeDocumnetViewerAx
    {

        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OfficeDocumnetViewerAx));
            this.axFramerMain = new AxDSOFramer.AxFramerControl();
            ((System.ComponentModel.ISupportInitialize)(this.axFramerMain)).BeginInit();
            this.SuspendLayout();
            // 
            // axFramerMain
            // 
            this.axFramerMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.axFramerMain.Enabled = true;
            this.axFramerMain.Location = new System.Drawing.Point(0, 0);
            this.axFramerMain.Name = "axFramerMain";
            this.axFramerMain.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axFramerMain.OcxState")));
            this.axFramerMain.Size = new System.Drawing.Size(150, 150);
            this.axFramerMain.TabIndex = 4;
            // 
            // OfficeDocumnetViewerAx
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.axFramerMain);
            this.Name = "OfficeDocumnetViewerAx";
            this.Load += new System.EventHandler(this.OfficeDocumnetViewerAx_Load);
            ((System.ComponentModel.ISupportInitialize)(this.axFramerMain)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion

        private AxDSOFramer.AxFramerControl axFramerMain;


    }
}
