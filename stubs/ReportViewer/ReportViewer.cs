// Stand-in for the ReportViewer control (Microsoft.Reporting.WebForms), remote mode: it has the report
// server render ServerReport by URL access and writes the HTML that comes back into the page.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.Reporting.WebForms
{
    public enum ProcessingMode { Local, Remote }

    public delegate void ReportErrorEventHandler(object sender, ReportErrorEventArgs e);

    public class ReportErrorEventArgs : EventArgs
    {
        public ReportErrorEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; private set; }
    }

    public class ReportParameter
    {
        public ReportParameter(string name) { Name = name; Values = new StringCollection(); Visible = true; }
        public ReportParameter(string name, string value) : this(name) { Values.Add(value); }
        public string Name { get; set; }
        public StringCollection Values { get; private set; }
        public bool Visible { get; set; }
    }

    public class ServerReport
    {
        ReportViewer viewer;
        IEnumerable<ReportParameter> parameters = new ReportParameter[0];
        internal string Html = "";
        internal ServerReport(ReportViewer viewer) { this.viewer = viewer; }
        public Uri ReportServerUrl { get; set; }
        public string ReportPath { get; set; }

        public void SetParameters(IEnumerable<ReportParameter> parameters)
        {
            Html = Render(parameters);
            this.parameters = parameters;
        }

        public void Refresh()
        {
            try
            {
                Html = Render(parameters);
            }
            catch (Exception ex)
            {
                viewer.OnReportError(new ReportErrorEventArgs(ex));
            }
        }

        string Render(IEnumerable<ReportParameter> parameters)
        {
            StringBuilder url = new StringBuilder(ReportServerUrl + "?" + HttpUtility.UrlPathEncode(ReportPath));
            foreach (ReportParameter parameter in parameters)
            {
                foreach (string value in parameter.Values)
                {
                    url.Append("&" + HttpUtility.UrlEncode(parameter.Name) + "=" + HttpUtility.UrlEncode(value));
                }
            }
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Credentials = CredentialCache.DefaultCredentials;
                try
                {
                    return client.DownloadString(url.ToString());
                }
                catch (WebException ex)
                {
                    if (ex.Response == null) throw;
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        throw new Exception(HttpUtility.HtmlDecode(reader.ReadToEnd()), ex);
                    }
                }
            }
        }
    }

    public class ReportViewer : WebControl
    {
        public ReportViewer() { ServerReport = new ServerReport(this); }
        /// <summary>
        /// This value is stored but never read, so rendering always goes to the report server. The
        /// real control renders its LocalReport in Local mode.
        /// </summary>
        public ProcessingMode ProcessingMode { get; set; }
        public ServerReport ServerReport { get; private set; }
        public event ReportErrorEventHandler ReportError;
        internal void OnReportError(ReportErrorEventArgs e) { if (ReportError != null) ReportError(this, e); }
        /// <summary>
        /// Only the server's HTML is written, with no toolbar, parameter prompts or page frame,
        /// unlike the real control.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer) { writer.Write(ServerReport.Html); }
    }
}
