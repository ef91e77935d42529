/*
 * Paints a linear gradient from BackColor to GradientColor across the panel's client area, angled
 * by Rotation in degrees. A single brush is kept and rebuilt whenever something that shapes it
 * changes: either colour, the angle, the size, or the creation of the control. Each rebuild
 * disposes the old brush and invalidates the panel and its children. Painting then fills the
 * client area with that brush over whatever the base class drew.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Melretro.WebHelp
{
    [ToolboxBitmap(typeof(Panel))]
    internal class GradientPanel : Panel
    {
        private LinearGradientBrush brush = null;
        private Color _gradientColor;
        private float _rotation;

        public GradientPanel()
            : base()
        {
            // User painting, all painting in WM_PAINT and double buffering let the gradient be
            // drawn without a separate erase flicker. ResizeRedraw repaints the whole panel on
            // resize, and SupportsTransparentBackColor allows a BackColor with alpha.
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.ResizeRedraw, true);
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        }

        public Color GradientColor
        {
            set
            {
                this._gradientColor = value;
                this.CreateBrush();
            }
            get
            {
                return this._gradientColor;
            }
        }

        public float Rotation
        {
            set
            {
                this._rotation = value;
                this.CreateBrush();
            }
            get
            {
                return this._rotation;
            }
        }

        protected override void OnCreateControl()
        {
            this.CreateBrush();
            base.OnCreateControl();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                if (brush != null)
                {
                    this.brush.Dispose();
                    this.brush = null;
                }
            base.Dispose(disposing);
        }

        private void CreateBrush()
        {
            if (this.brush != null)
                this.brush.Dispose();

            // LinearGradientBrush rejects an empty rectangle, so a zero width or height leaves no
            // brush and only the base background is painted. Passing true scales the angle with
            // the rectangle; for example, Rotation 90 runs from BackColor at the top to
            // GradientColor at the bottom.
            this.brush = ((this.ClientRectangle.Width > 0) && (this.ClientRectangle.Height > 0)) ?
                new LinearGradientBrush(this.ClientRectangle, this.BackColor, this._gradientColor, this._rotation, true) : null;

            this.Invalidate(true);
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            base.OnPaintBackground(pevent);
            if (this.brush != null)
                pevent.Graphics.FillRectangle(this.brush, this.ClientRectangle);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.CreateBrush();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            this.CreateBrush();
        }

    }
}
