// 대역(stand-in): HtmlRenderer.WinForms 패키지를 대신한다. 이곳의 어떤 레지스트리도 그 패키지를 주지 않는다.
// 런처가 부르는 것만 둔다: HtmlRender.RenderToImage 와 HtmlPanel(Text).
// 태그를 떼고, 엔티티를 풀고, 블록마다 줄을 나눠 배경 위에 어두운 글자로 줄바꿈해 그린다.
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TheArtOfDev.HtmlRenderer.WinForms
{
    public static class HtmlRender
    {
        /// <summary>HTML 을 size 크기의 그림으로 그린다.</summary>
        public static Image RenderToImage(string html, Size size, Color background)
        {
            var bmp = new Bitmap(size.Width, size.Height);
            using (Graphics g = Graphics.FromImage(bmp))
                Draw(g, html, new Rectangle(Point.Empty, size), background, SystemFonts.DefaultFont);
            return bmp;
        }

        internal static void Draw(Graphics g, string html, Rectangle r, Color background, Font font)
        {
            using (var back = new SolidBrush(background)) g.FillRectangle(back, r);
            using (var ink = new SolidBrush(Color.FromArgb(32, 32, 32)))
                g.DrawString(ToText(html), font, ink, new RectangleF(r.X + 4, r.Y + 4, r.Width - 8, r.Height - 8));
        }

        // 보이지 않는 부분(head, script, style)은 버리고, 블록 태그는 줄바꿈으로 바꾼다.
        internal static string ToText(string html)
        {
            const RegexOptions o = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            string s = Regex.Replace(html ?? "", @"<(head|script|style)\b.*?</\1\s*>", "", o);
            s = Regex.Replace(s, @"\s+", " ");
            s = Regex.Replace(s, @"<(br|/?(p|div|h[1-6]|li|tr|table|ul|ol))\b[^>]*>", "\n", o);
            s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", ""));
            s = Regex.Replace(s, @" *\n[\n ]*", "\n");
            return s.Trim();
        }
    }

    /// <summary>HTML 을 그리는 컨트롤. Text 가 HTML 이다.</summary>
    public class HtmlPanel : Control
    {
        public HtmlPanel()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = SystemColors.Window;
        }

        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            HtmlRender.Draw(e.Graphics, Text, ClientRectangle, BackColor, Font);
        }
    }
}
