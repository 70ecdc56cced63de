namespace RMSLib.UI
{
    partial class TakePhotoControl
    {
        /// <summary> 
        /// 필수 디자이너 변수입니다.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// 사용 중인 모든 리소스를 정리합니다.
        /// </summary>
        /// <param name="disposing">관리되는 리소스를 삭제해야 하면 true이고, 그렇지 않으면 false입니다.</param>
        protected override void Dispose(bool disposing)
        {

            DetachCamera();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 구성 요소 디자이너에서 생성한 코드

        /// <summary> 
        /// 디자이너 지원에 필요한 메서드입니다. 
        /// 이 메서드의 내용을 코드 편집기로 수정하지 마세요.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.panelButtons = new System.Windows.Forms.Panel();
            this.btnNextImage = new System.Windows.Forms.Button();
            this.btnPrevImage = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.btnTakePicture = new System.Windows.Forms.Button();
            this.labErrorMsg = new System.Windows.Forms.Label();
            this.panelViewContainer = new System.Windows.Forms.Panel();
            this.picImage = new System.Windows.Forms.PictureBox();
            this.picCamera = new System.Windows.Forms.PictureBox();
            this.labTime = new System.Windows.Forms.Label();
            this.timerBackToCaptureMode = new System.Windows.Forms.Timer(this.components);
            this.timerUpdateTime = new System.Windows.Forms.Timer(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnShowCameraView = new System.Windows.Forms.Button();
            this.btnShowPhotoView = new System.Windows.Forms.Button();
            this.panelButtons.SuspendLayout();
            this.panelViewContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picImage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picCamera)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelButtons
            // 
            this.panelButtons.Controls.Add(this.btnNextImage);
            this.panelButtons.Controls.Add(this.btnPrevImage);
            this.panelButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelButtons.Location = new System.Drawing.Point(0, 123);
            this.panelButtons.Margin = new System.Windows.Forms.Padding(6);
            this.panelButtons.Name = "panelButtons";
            this.panelButtons.Size = new System.Drawing.Size(274, 40);
            this.panelButtons.TabIndex = 0;
            // 
            // btnNextImage
            // 
            this.btnNextImage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnNextImage.Image = global::RMSLib.Properties.Resources.Gnome_Go_Down_32;
            this.btnNextImage.Location = new System.Drawing.Point(138, 0);
            this.btnNextImage.Margin = new System.Windows.Forms.Padding(6);
            this.btnNextImage.Name = "btnNextImage";
            this.btnNextImage.Size = new System.Drawing.Size(136, 40);
            this.btnNextImage.TabIndex = 1;
            this.btnNextImage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnNextImage.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnNextImage.UseVisualStyleBackColor = true;
            this.btnNextImage.Click += new System.EventHandler(this.btnNextImage_Click);
            // 
            // btnPrevImage
            // 
            this.btnPrevImage.Dock = System.Windows.Forms.DockStyle.Left;
            this.btnPrevImage.Image = global::RMSLib.Properties.Resources.Gnome_Go_Up_32;
            this.btnPrevImage.Location = new System.Drawing.Point(0, 0);
            this.btnPrevImage.Margin = new System.Windows.Forms.Padding(6);
            this.btnPrevImage.Name = "btnPrevImage";
            this.btnPrevImage.Size = new System.Drawing.Size(138, 40);
            this.btnPrevImage.TabIndex = 2;
            this.btnPrevImage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnPrevImage.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnPrevImage.UseVisualStyleBackColor = true;
            this.btnPrevImage.Click += new System.EventHandler(this.btnPrevImage_Click);
            // 
            // btnTakePicture
            // 
            this.btnTakePicture.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.btnTakePicture.Image = global::RMSLib.Properties.Resources.Photo_UI;
            this.btnTakePicture.Location = new System.Drawing.Point(0, 163);
            this.btnTakePicture.Margin = new System.Windows.Forms.Padding(6, 6, 0, 6);
            this.btnTakePicture.Name = "btnTakePicture";
            this.btnTakePicture.Size = new System.Drawing.Size(274, 40);
            this.btnTakePicture.TabIndex = 4;
            this.btnTakePicture.Text = "Take photo";
            this.btnTakePicture.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnTakePicture.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnTakePicture.UseVisualStyleBackColor = true;
            this.btnTakePicture.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btnTakePicture_MouseDown);
            // 
            // labErrorMsg
            // 
            this.labErrorMsg.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labErrorMsg.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labErrorMsg.ForeColor = System.Drawing.Color.Firebrick;
            this.labErrorMsg.Image = global::RMSLib.Properties.Resources.Photo_UI_Error;
            this.labErrorMsg.Location = new System.Drawing.Point(8, 28);
            this.labErrorMsg.Name = "labErrorMsg";
            this.labErrorMsg.Size = new System.Drawing.Size(258, 87);
            this.labErrorMsg.TabIndex = 8;
            this.labErrorMsg.Text = "CAMERA ERROR";
            this.labErrorMsg.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.labErrorMsg.Visible = false;
            // 
            // panelViewContainer
            // 
            this.panelViewContainer.Controls.Add(this.labErrorMsg);
            this.panelViewContainer.Controls.Add(this.picImage);
            this.panelViewContainer.Controls.Add(this.picCamera);
            this.panelViewContainer.Controls.Add(this.labTime);
            this.panelViewContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelViewContainer.Location = new System.Drawing.Point(0, 0);
            this.panelViewContainer.Margin = new System.Windows.Forms.Padding(0);
            this.panelViewContainer.Name = "panelViewContainer";
            this.panelViewContainer.Padding = new System.Windows.Forms.Padding(8);
            this.panelViewContainer.Size = new System.Drawing.Size(274, 123);
            this.panelViewContainer.TabIndex = 5;
            // 
            // picImage
            // 
            this.picImage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.picImage.Location = new System.Drawing.Point(8, 28);
            this.picImage.Name = "picImage";
            this.picImage.Size = new System.Drawing.Size(258, 87);
            this.picImage.TabIndex = 9;
            this.picImage.TabStop = false;
            // 
            // picCamera
            // 
            this.picCamera.Dock = System.Windows.Forms.DockStyle.Fill;
            this.picCamera.Location = new System.Drawing.Point(8, 28);
            this.picCamera.Name = "picCamera";
            this.picCamera.Size = new System.Drawing.Size(258, 87);
            this.picCamera.TabIndex = 11;
            this.picCamera.TabStop = false;
            // 
            // labTime
            // 
            this.labTime.BackColor = System.Drawing.Color.DarkGreen;
            this.labTime.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.labTime.Dock = System.Windows.Forms.DockStyle.Top;
            this.labTime.Font = new System.Drawing.Font("Courier New", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labTime.ForeColor = System.Drawing.Color.White;
            this.labTime.Location = new System.Drawing.Point(8, 8);
            this.labTime.Name = "labTime";
            this.labTime.Size = new System.Drawing.Size(258, 20);
            this.labTime.TabIndex = 10;
            this.labTime.Text = "12:23:34";
            this.labTime.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // timerBackToCaptureMode
            // 
            this.timerBackToCaptureMode.Interval = 1000;
            this.timerBackToCaptureMode.Tick += new System.EventHandler(this.timerBackToCaptureMode_Tick);
            // 
            // timerUpdateTime
            // 
            this.timerUpdateTime.Enabled = true;
            this.timerUpdateTime.Interval = 1000;
            this.timerUpdateTime.Tick += new System.EventHandler(this.timerUpdateTime_Tick);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnShowCameraView);
            this.panel1.Controls.Add(this.btnShowPhotoView);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Right;
            this.panel1.Location = new System.Drawing.Point(274, 0);
            this.panel1.Margin = new System.Windows.Forms.Padding(6);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(75, 203);
            this.panel1.TabIndex = 6;
            // 
            // btnShowCameraView
            // 
            this.btnShowCameraView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnShowCameraView.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnShowCameraView.Image = global::RMSLib.Properties.Resources.Photo_UI;
            this.btnShowCameraView.Location = new System.Drawing.Point(0, 102);
            this.btnShowCameraView.Margin = new System.Windows.Forms.Padding(6, 6, 0, 6);
            this.btnShowCameraView.Name = "btnShowCameraView";
            this.btnShowCameraView.Size = new System.Drawing.Size(75, 101);
            this.btnShowCameraView.TabIndex = 4;
            this.btnShowCameraView.Text = "Camera";
            this.btnShowCameraView.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnShowCameraView.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.btnShowCameraView.UseVisualStyleBackColor = true;
            this.btnShowCameraView.Click += new System.EventHandler(this.btnShowCameraView_Click);
            // 
            // btnShowPhotoView
            // 
            this.btnShowPhotoView.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnShowPhotoView.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnShowPhotoView.Image = global::RMSLib.Properties.Resources.Gnome_Emblem_Photos_32;
            this.btnShowPhotoView.Location = new System.Drawing.Point(0, 0);
            this.btnShowPhotoView.Margin = new System.Windows.Forms.Padding(6);
            this.btnShowPhotoView.Name = "btnShowPhotoView";
            this.btnShowPhotoView.Size = new System.Drawing.Size(75, 102);
            this.btnShowPhotoView.TabIndex = 1;
            this.btnShowPhotoView.Text = "No Photo";
            this.btnShowPhotoView.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnShowPhotoView.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.btnShowPhotoView.UseVisualStyleBackColor = true;
            this.btnShowPhotoView.Click += new System.EventHandler(this.btnShowPhotoView_Click);
            // 
            // TakePhotoControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(11F, 24F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelViewContainer);
            this.Controls.Add(this.panelButtons);
            this.Controls.Add(this.btnTakePicture);
            this.Controls.Add(this.panel1);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "TakePhotoControl";
            this.Size = new System.Drawing.Size(349, 203);
            this.panelButtons.ResumeLayout(false);
            this.panelViewContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picImage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picCamera)).EndInit();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panelButtons;
        private System.Windows.Forms.Button btnPrevImage;
        private System.Windows.Forms.Button btnNextImage;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Button btnTakePicture;
        private System.Windows.Forms.Label labErrorMsg;
        private System.Windows.Forms.Panel panelViewContainer;
        private System.Windows.Forms.PictureBox picImage;
        private System.Windows.Forms.Timer timerBackToCaptureMode;
        private System.Windows.Forms.Label labTime;
        private System.Windows.Forms.PictureBox picCamera;
        private System.Windows.Forms.Timer timerUpdateTime;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnShowCameraView;
        private System.Windows.Forms.Button btnShowPhotoView;
    }
}
