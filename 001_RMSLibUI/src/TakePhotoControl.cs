/*
 * A Windows Forms control that switches between a live view from a USB camera and a browser over a
 * list of photos, and adds each photo it takes to that list. Almost every change, whether a new
 * camera, a camera status event, a new view mode, a new selection, a resize or a new color scheme,
 * ends in UpdateButtonsStatus. That method lays out the side buttons and then hands off to
 * UpdateCameraView or UpdatePhotoView for the current mode. Photos come from the camera or from
 * FileManager by job number, share one list with the selected index, and FileManager must be set
 * before LoadPhotosForJob is called.
 */
using GenLib.Camera;
using GenLib.UI;
using GenLib.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace RMSLib.UI
{
    public partial class TakePhotoControl : UserControl
    {
        public TakePhotoControl()
        {
            InitializeComponent();
            // These two Paint handlers are attached here rather than in the designer code; they
            // draw the view frame and the photo index badge.
            picImage.Paint += picImage_Paint;
            panelViewContainer.Paint += panelViewContainer_Paint;
        }

        ColorScheme m_colorScheme = ColorScheme.Day;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ColorScheme ColorScheme
        {
            get
            {
                return m_colorScheme;
            }
            set
            {
                // A null scheme is ignored, so m_colorScheme is never null and UpdateCameraView
                // and UpdatePhotoView can read its colors without a check.
                if (value == null) return;
                m_colorScheme = value;
                OnColorSchemeChanged();
            }
        }

        void OnColorSchemeChanged()
        {
            // The scheme is applied first, and the button refresh runs after it, because the
            // refresh sets the view button back colors from the same scheme.
            ColorScheme.ApplyTo(this);
            UpdateButtonsStatus();
        }

        bool m_takePhotoButtonEnabled = true;
        public bool TakePhotoButtonEnabled
        {
            get
            {
                return m_takePhotoButtonEnabled;
            }
            set
            {
                m_takePhotoButtonEnabled = value;
                UpdateButtonsStatus();
            }
        }

        bool m_takePhotoButtonVisible = true;
        public bool TakePhotoButtonVisible
        {
            get
            {
                return m_takePhotoButtonVisible;
            }
            set
            {
                m_takePhotoButtonVisible = value;
                UpdateButtonsStatus();
            }
        }


        public int ButtonWidth
        {
            get
            {
                return this.panelButtons.ClientSize.Width;
            }
            set
            {
                // Out-of-range widths are ignored without an error. With a 349-pixel client width,
                // only 21 to 173 are accepted (349 / 2 = 174 in integer division).
                if (value <= 20) return;
                if (value >= ClientSize.Width/2) return;
                panelButtons.Width = value;
            }
        }



        UsbCamera m_camera;
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public UsbCamera Camera
        {
            get
            {
                return m_camera;
            }
            set
            {
                // A camera can be replaced but not cleared through this setter; only DetachCamera,
                // which Dispose calls, sets the field back to null.
                if (value == null)
                    throw new ArgumentNullException("Camera");

                // Assigning the same camera again returns here, so its event handler is not
                // subscribed a second time.
                if (m_camera == value)
                    return;

                var old = m_camera;
                m_camera = value;
                OnCameraChanged(old);
            }
        }

        private void DetachCamera()
        {
            if (m_camera != null)
            {
                Logger.Info("TakePhotoControl", string.Format("Detaching camera \"{0}\" (Status: \"{1}\")", m_camera.DevicePath, m_camera.Status));
                // The camera may outlive this control, so the handlers this control added and its
                // video window are removed before the reference is dropped.
                m_camera.RemoveAllEventHandlersdSubscribedBySubscriber(this);
                m_camera.VideoWindowControl = null;
                m_camera = null;
            }
        }

        private void OnCameraChanged(UsbCamera old)
        {
            if (old != null)
            {
                // This removes the status handler added to the previous camera, so that camera's
                // events no longer refresh this control.
                old.RemoveAllEventHandlersdSubscribedBySubscriber(this);
            }

            m_camera.VideoWindowControl = picCamera;
            m_camera.StatusChanged += m_camera_StatusChanged;

            // This redraws the selected photo, if there is one, and then refreshes the buttons for
            // the new camera's status.
            OnSelectedImageIndexChanged();

            UpdateButtonsStatus();
        }

        void m_camera_StatusChanged(object sender, CameraStatusEventArgs e)
        {
            // Status events can arrive on a thread other than the UI thread. The handler then
            // queues itself on the UI thread and returns, so the controls are only touched there.
            if (InvokeRequired)
            {
                BeginInvoke(new EventHandler<CameraStatusEventArgs>(m_camera_StatusChanged), sender, e);
                return;
            }
            UpdateButtonsStatus();
        }


        List<Photo> m_photos = new List<Photo>();

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ReadOnlyCollection<Photo> Photos
        {
            get
            {
                // AsReadOnly wraps the list and does not copy it, so callers see later additions
                // and reloads through the same collection.
                return m_photos.AsReadOnly();
            }
        }

        public enum ViewMode
        {
            CameraView = 0,
            PhotoView = 1
        }

        ViewMode m_currentViewMode;
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ViewMode CurrentViewMode
        {
            get { return m_currentViewMode; }
            set
            {
                // Setting the current mode again does nothing, so no refresh runs.
                if (m_currentViewMode == value) return;
                // With CameraViewOnly set, every request becomes CameraView. A PhotoView request
                // made while already in camera view still reaches OnViewModeChanged and refreshes
                // the buttons.
                if (CameraViewOnly)
                    m_currentViewMode = ViewMode.CameraView;
                else
                    m_currentViewMode = value;
                OnViewModeChanged();
            }
        }

        void OnViewModeChanged()
        {
            UpdateButtonsStatus();
        }

        public bool CameraViewOnly
        {
            get;
            set;
        }



        private void btnTakePicture_MouseDown(object sender, MouseEventArgs e)
        {
            // A press in photo view only switches back to the camera view and takes no photo.
            if (CurrentViewMode == ViewMode.PhotoView)
            {
                CurrentViewMode = ViewMode.CameraView;
                return;
            }

            // Photos are only taken from a connected camera, so a camera that is not connected is
            // asked to connect first.
            if (m_camera.Status == CameraStatus.NotConnected)
            {
                m_camera.Connect(null, picImage);
            }

            var img = m_camera.TakePhoto();

            // A null result from TakePhoto leaves the list and the selection unchanged.
            if (img == null) return;

            m_photos.Add(img);
            // The new photo becomes the selection. For example, after the third photo the index is
            // 2, and the photo button reads "Photo (3)" after the refresh below.
            SelectedImageIndex = m_photos.Count - 1;

            UpdateButtonsStatus();
        }

        void UpdateButtonsStatus()
        {
            // This method is reached from camera events and from BeginInvoke, so calls from other
            // threads are queued to the UI thread before any control is touched.
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(UpdateButtonsStatus));
                return;
            }

            if (CameraViewOnly)
            {
                panel1.Hide();
            }
            else
            {
                panel1.Show();

                // The two view buttons split panel1's height. With the designer's 203-pixel
                // height, each button is 101 pixels high.
                int buttonHeight = panel1.ClientSize.Height / 2;
                btnShowPhotoView.Height = buttonHeight;
                btnShowCameraView.Height = buttonHeight;

                btnShowPhotoView.Text = string.Format("Photo ({0})", m_photos.Count);
            }

            if (m_camera == null || m_camera.Status != CameraStatus.Connected)
            {
                btnShowCameraView.Image = Properties.Resources.Photo_UI_Error;
            }
            else
            {
                btnShowCameraView.Image = Properties.Resources.Photo_UI;
            }

            // The frame drawn by panelViewContainer_Paint depends on the mode, so the container is
            // repainted on every refresh.
            panelViewContainer.Invalidate();

            if (CurrentViewMode == ViewMode.CameraView)
            {
                UpdateCameraView();
            }
            else
            {
                UpdatePhotoView();
            }
        }



        void UpdateCameraView()
        {
            if (m_camera == null || m_camera.Status != CameraStatus.Connected)
            {
                btnShowCameraView.Image = Properties.Resources.Photo_UI_Error;

                btnTakePicture.Enabled = false;

                // "Preparing..." is the fallback for any status not named below, such as
                // NotConnected.
                string errorText = "Preparing...";

                if (m_camera == null)
                    errorText = "NO CAMERA / DISABLED";
                else if (m_camera.Status == CameraStatus.Connecting)
                    errorText = "CONNECTING...";
                else if (m_camera.Status == CameraStatus.Error)
                    errorText = "CAMERA ERROR";
                ShowErrorMessage(errorText, Properties.Resources.Photo_UI_Error);

                labTime.Visible = false;

                // The video window is hidden so the error label shows in its place.
                if (m_camera != null)
                    m_camera.VideoWindowVisible = false;
            }
            else
            {

                btnShowCameraView.Image = Properties.Resources.Photo_UI;
                btnTakePicture.Enabled = m_takePhotoButtonEnabled;
                HideErrorMessage();
                // The video window is attached again here, so the camera draws into picCamera each
                // time the camera view is shown while it is connected.
                m_camera.VideoWindowControl = picCamera;
                m_camera.VideoWindowVisible = m_currentViewMode == ViewMode.CameraView;

                labTime.Visible = (m_currentViewMode == ViewMode.CameraView);
            }

            btnShowPhotoView.BackColor = m_colorScheme.Button;
            btnShowCameraView.BackColor = m_colorScheme.ButtonCheckedBackground;


            btnTakePicture.Visible = m_takePhotoButtonVisible;
            // The previous and next buttons are used only in photo view.
            panelButtons.Visible = false;

            picImage.Visible = false;
            picCamera.Visible = true;

        }

        void UpdatePhotoView()
        {
            if (m_camera != null)
            {
                m_camera.VideoWindowVisible = false;
            }

            labTime.Visible = false;

            btnShowPhotoView.BackColor = m_colorScheme.ButtonCheckedBackground;
            btnShowCameraView.BackColor = m_colorScheme.Button;

            btnTakePicture.Visible = false;
            panelButtons.Visible = true;

            // The previous and next buttons split the bottom panel's width. For example, 274
            // pixels gives 137 pixels for each button.
            int buttonWidth = panelButtons.Width / 2;


            btnPrevImage.Width = buttonWidth;
            btnNextImage.Width = buttonWidth;

            picImage.Visible = true;
            picCamera.Visible = false;

            panelViewContainer.Invalidate();

            if (m_photos.Count == 0)
            {
                btnPrevImage.Enabled = false;
                btnNextImage.Enabled = false;
                ShowErrorMessage("NO PHOTO", Properties.Resources.Cancel_UI);
            }
            else
            {
                HideErrorMessage();

                // With photos present but no selection (index -1), both buttons keep whatever
                // enabled state they had before.
                if (m_selectedImageIndex >= 0)
                {
                    btnPrevImage.Enabled = m_selectedImageIndex > 0;
                    btnNextImage.Enabled = m_selectedImageIndex < m_photos.Count - 1;
                }
            }
        }

        public void ShowFirstPhoto()
        {
            // On an empty list this sets index 0 and on the next line nothing is drawn, because
            // OnSelectedImageIndexChanged ignores indexes outside the list.
            SelectedImageIndex = 0;
            OnSelectedImageIndexChanged();
            UpdateButtonsStatus();
            
        }

        public void ShowLastPhoto()
        {
            // On an empty list Count - 1 is -1, which means no selection.
            SelectedImageIndex = m_photos.Count - 1;
            OnSelectedImageIndexChanged();
            UpdateButtonsStatus();
        }


        int m_selectedImageIndex = -1;
        public int SelectedImageIndex
        {
            get
            {
                return m_selectedImageIndex;
            }
            set
            {
                // Setting the same index again returns here without redrawing. For this reason
                // ShowFirstPhoto, ShowLastPhoto and the job photo loaders call
                // OnSelectedImageIndexChanged themselves, so a reload still refreshes the displayed
                // image.
                if (m_selectedImageIndex == value) return;
                m_selectedImageIndex = value;
                OnSelectedImageIndexChanged();
                UpdateButtonsStatus();
            }
        }

        void OnSelectedImageIndexChanged()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(OnSelectedImageIndexChanged));
                return;
            }

            // An index outside the list leaves picImage showing whatever image it had before.
            if (m_selectedImageIndex < 0 || m_selectedImageIndex > m_photos.Count - 1) return;

            // Zoom scales the photo to fit the box and keeps its aspect ratio.
            picImage.SizeMode = PictureBoxSizeMode.Zoom;

            picImage.Image = m_photos[m_selectedImageIndex].Image;
        }

        private void ShowErrorMessage(string text, Image icon)
        {
            // labErrorMsg is docked over the same area as both picture boxes, so showing it covers
            // the view with the text and icon.
            labErrorMsg.Text = text;
            labErrorMsg.Image = icon;
            labErrorMsg.Show();
        }

        private void HideErrorMessage()
        {
            labErrorMsg.Hide();
        }

        void panelViewContainer_Paint(object sender, PaintEventArgs e)
        {
            using (Pen pen = new Pen(Color.DarkGray))
            {
                pen.Width = 4;

                Rectangle rect = new Rectangle(Point.Empty, panelViewContainer.ClientSize);
                // The frame is pulled in by the pen width on every side. For example, a 274 x 123
                // client area gives a 266 x 115 rectangle at (4, 4).
                rect.Inflate(-(int)pen.Width, -(int)pen.Width);

                // The camera view gets a green dashed frame, and the photo view keeps the solid
                // dark gray one.
                if (CurrentViewMode == ViewMode.CameraView)
                {
                    pen.Color = Color.Green;
                    pen.DashStyle = DashStyle.Dash;
                }

                e.Graphics.DrawRectangle(pen, rect);
            }
        }

        private void btnPrevImage_Click(object sender, EventArgs e)
        {
            // Without a valid selection, neither button changes anything. The bounds check after
            // it keeps the index within 0 to Count - 1 at the ends of the list.
            if (m_selectedImageIndex < 0 || m_selectedImageIndex > m_photos.Count - 1) return;

            int prevIndex = m_selectedImageIndex - 1;
            if (prevIndex >= 0 && prevIndex < m_photos.Count)
            {
                SelectedImageIndex = prevIndex;
            }
        }

        private void btnNextImage_Click(object sender, EventArgs e)
        {
            if (m_selectedImageIndex < 0 || m_selectedImageIndex > m_photos.Count - 1) return;

            int nextIndex = m_selectedImageIndex + 1;
            if (nextIndex >= 0 && nextIndex < m_photos.Count)
            {
                SelectedImageIndex = nextIndex;
            }
        }

        private void timerBackToCaptureMode_Tick(object sender, EventArgs e)
        {
            // The timer turns itself off first, so each time it is enabled it switches back to the
            // camera view once.
            timerBackToCaptureMode.Enabled = false;

            CurrentViewMode = ViewMode.CameraView;
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public FileManager FileManager { get; set; }

        string m_jobNum;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public string JobNumber
        {
            // JobNumber is read-only; only LoadPhotosForJob sets it.
            get { return m_jobNum; }
        }

        public void LoadPhotosForJob(string jobNum)
        {
            if (FileManager == null)
            {
                throw new System.InvalidOperationException("FileManager must be set before calling LoadPhotosForJob method");
            }

            // The old photos are removed before the job number is checked, so a null or empty job
            // number leaves the list empty.
            m_photos.Clear();
            m_jobNum = jobNum;

            if (string.IsNullOrEmpty(m_jobNum) == false && FileManager != null)
            {
                var recordList = FileManager.GetPhotoByJobNum(m_jobNum);

                m_photos.AddRange(recordList);
            }

            // The initial selection is the photo just before the middle of the list. For example,
            // 6 photos select index 2, 1 photo selects index 0 and no photo selects index -1.
            SelectedImageIndex = m_photos.Count == 1 ? 0 : m_photos.Count / 2 - 1;
            OnSelectedImageIndexChanged();

            // The view switches to photos only when some were found; with none, the current mode
            // stays as it is.
            if (m_photos.Count > 0)
            {
                CurrentViewMode = ViewMode.PhotoView;
            }

            UpdateButtonsStatus();
        }


        public void UpdateImageList()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(UpdateImageList));
                return;
            }

            // Without a job number or a FileManager, the list is left as it is and the control
            // returns to the camera view.
            if (string.IsNullOrEmpty(m_jobNum) == true || FileManager == null)
            {
                CurrentViewMode = ViewMode.CameraView;
                return;
            }

            m_photos.Clear();

            if (string.IsNullOrEmpty(m_jobNum) == false)
            {
                var recordList = FileManager.GetPhotoByJobNum(m_jobNum);

                m_photos.AddRange(recordList);
                // The selection follows the same rule as LoadPhotosForJob, but unlike that method
                // this one never changes the view mode when photos are found.
                SelectedImageIndex = recordList.Count == 1 ? 0 : recordList.Count / 2 - 1;
                OnSelectedImageIndexChanged();
                UpdateButtonsStatus();
            }
            else
            {
                SelectedImageIndex = 0;
            }
        }

        private void btnShowPhotoView_Click(object sender, EventArgs e)
        {
            CurrentViewMode = ViewMode.PhotoView;
        }

        private void btnShowCameraView_Click(object sender, EventArgs e)
        {
            CurrentViewMode = ViewMode.CameraView;
        }



        private void timerUpdateTime_Tick(object sender, EventArgs e)
        {
            // Shows the local time on a 24-hour clock, for example "14:05:09". The designer
            // enables the timer with a 1000 ms interval, so it updates once a second.
            labTime.Text = string.Format("{0:HH:mm:ss}", DateTime.Now);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // At design time the color scheme is not applied.
            if (DesignMode == true)
            {
                return;
            }

            // The setter applies a scheme only when one is assigned, so this call applies the
            // default Day scheme when the control loads.
            OnColorSchemeChanged();
        }



        void picImage_Paint(object sender, PaintEventArgs e)
        {
            // The index badge is painted on top of the image, at the top-left corner.
            if (m_selectedImageIndex >= 0 && m_selectedImageIndex <= m_photos.Count - 1)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                RectangleF rect = new RectangleF(4, 4, 25, 25);

                SolidBrush brush = new SolidBrush(Color.FromArgb(100, Color.Gray));
                // This overwrites the color set in the constructor, so the badge is filled with a
                // translucent gray at alpha 100.
                brush.Color = Color.FromArgb(100, 100, 100, 100);
                e.Graphics.FillEllipse(brush, rect);
                e.Graphics.DrawEllipse(Pens.White, rect);
                brush.Dispose();


                Font font = new Font(SystemFonts.DefaultFont, FontStyle.Bold);

                StringFormat sf = StringFormat.GenericTypographic;
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;

                // The badge shows a 1-based number, so index 0 is shown as "1".
                e.Graphics.DrawString((m_selectedImageIndex + 1).ToString(), font, Brushes.White, rect, sf);
                font.Dispose();
                sf.Dispose();
            }
        }


        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // The button sizes are halves of the panel sizes, so they are worked out again after
            // each resize.
            UpdateButtonsStatus();
        }
    }
}
