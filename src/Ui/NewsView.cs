using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using TheArtOfDev.HtmlRenderer.WinForms;

namespace LauncherNet.Ui
{
    /// <summary>소식창. 받은 HTML 을 패널 안의 HtmlPanel 로 보여 준다.</summary>
    public sealed class NewsView : IDisposable
    {
        public readonly string Url;
        private readonly Panel _host;
        private HtmlPanel _html;

        public NewsView(Panel host, string url)
        {
            _host = host;
            Url = url;
        }

        /// <summary>그림판에 들어 있는 HTML. 아직 없으면 null.</summary>
        public string PanelHtml { get { return _html == null ? null : _html.Text; } }

        // 처음 부를 때 그림판을 패널에 넣는다.
        public void ShowHtml(string html)
        {
            if (_html == null)
            {
                _html = new HtmlPanel { Dock = DockStyle.Fill };
                _host.Controls.Add(_html);
            }
            _html.Text = html;
        }

        public void Dispose()
        {
            if (_html == null) return;
            _host.Controls.Remove(_html);
            _html.Dispose();
            _html = null;
        }

        /// <summary>GET 한 번(리다이렉트는 따라감). 200 이면 본문, 아니면 null. 던지지 않는다.</summary>
        public static string Fetch(string url, int timeoutMs)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.AllowAutoRedirect = true;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return null;
                    using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        return r.ReadToEnd();
                }
            }
            catch (Exception)
            {
                // 404 / 500 / 시간 초과 / 잘못된 주소: 소식은 없는 것으로 본다.
                return null;
            }
        }
    }
}
