// Stand-in for the FontAwesome.Sharp package, which no registry here serves: only the two icons
// that WelmeRel shows, drawn with GDI+ instead of the icon font.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FontAwesome.Sharp
{
    public enum IconChar
    {
        CheckCircle,
        TimesCircle
    }

    public class IconPictureBox : PictureBox
    {
        public IconChar IconChar { get; set; }
        public Color IconColor { get; set; } = Color.Black;
        public int IconSize { get; set; } = 32;

        /// <summary>
        /// A filled circle in IconColor with a white check or cross inside it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
            var g = pe.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = IconSize;
            using (var fill = new SolidBrush(IconColor))
                g.FillEllipse(fill, 1, 1, s - 2, s - 2);

            using (var pen = new Pen(Color.White, s / 10) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                if (IconChar == IconChar.CheckCircle)
                    g.DrawLines(pen, new[] { new PointF(s * .28f, s * .52f), new PointF(s * .44f, s * .68f), new PointF(s * .72f, s * .36f) });
                else
                {
                    g.DrawLine(pen, s * .33f, s * .33f, s * .67f, s * .67f);
                    g.DrawLine(pen, s * .67f, s * .33f, s * .33f, s * .67f);
                }
            }
        }
    }
}
