/*
 * Shows a looping frame animation inside a small transparent control. Assigning AnimationImage
 * slices a horizontal strip into ImageList frames of the current ImageSize, so AnimationSize
 * should be set first. Setting Animate starts a 50 ms timer that advances the frame and repaints.
 * OnPaint draws the current frame only while animation is on.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace DiskDigger
{
    public class WaitAnimation : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.Timer timer1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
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
            this.components = new System.ComponentModel.Container();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList1.ImageSize = new System.Drawing.Size(32, 32);
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // timer1
            // 
            this.timer1.Interval = 50;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            // 
            // WaitAnimation
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "WaitAnimation";
            this.Size = new System.Drawing.Size(44, 41);
            this.ResumeLayout(false);

        }
        #endregion

        private Image theImage;
        public Image AnimationImage
        {
            get { return this.theImage; }
            set
            {
                this.theImage = value;
                // Each assignment appends the strip's frames to those already in the list; a null
                // image adds nothing.
                if (theImage != null)
                    imageList1.Images.AddStrip(this.theImage);
            }
        }
        public Size AnimationSize
        {
            get { return imageList1.ImageSize; }
            set { imageList1.ImageSize = value; }
        }

        public WaitAnimation()
        {
            InitializeComponent();
            // Double buffering together with the transparent background reduces flicker on each 50
            // ms repaint.
            this.DoubleBuffered = true;
            this.BackColor = Color.Transparent;
        }

        private bool animating = false;
        public bool Animate
        {
            get { return this.animating; }
            set
            {
                this.animating = value;
                this.timer1.Enabled = value;
                // Repainting right away makes the frame vanish as soon as Animate becomes false,
                // since OnPaint then draws nothing.
                this.Invalidate();
            }
        }

        private int currentFrame = 0;
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (!animating)
                return;
            if (theImage == null)
                return;
            currentFrame++;
            // Wraps to 1, not 0: with 8 frames the sequence is 0,1,...,7,1,2,..., so frame 0
            // appears only before the first tick.
            if (currentFrame >= imageList1.Images.Count)
                currentFrame = 1;
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!animating)
                return;
            if (theImage == null)
                return;
            // Guards against an index past the list, such as when the strip held fewer frames than
            // currentFrame.
            if (imageList1.Images.Count <= currentFrame)
                return;
            e.Graphics.DrawImageUnscaled(imageList1.Images[currentFrame], 0, 0);
        }
    }

}
