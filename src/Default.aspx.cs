/*
 * On first load, the page takes a report URL and a data-source value from the query string and
 * rejects URLs that do not start with the configured ReportServerUrl. It then asks the
 * ReportingService2010 SOAP endpoint for the report's parameters and its RDCE property. When that
 * property comes back, the page may rewrite the report's RDL: it adds a string parameter, and it
 * points the data sets behind query-based valid values at the supplied data source. After each
 * rewrite it updates the report's Parameter XML directly in the Catalog table. Finally it splits
 * the URL into server, path and parameters, shows the report in a remote-mode ReportViewer, and
 * writes any error HTML-encoded into Label1.
 */
using System;
using System.Data;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Net;
using System.IO;
using Microsoft.Reporting.WebForms;
using Microsoft.SqlServer.ReportingServices2010;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Data.SqlClient;
using System.Text;

namespace ReportViewerWebApplication
{
    /// <summary>
    /// Code-behind page whose only work happens in Page_Load; all setup state lives in the fields
    /// below for a single request.
    /// </summary>
    public class _Default : System.Web.UI.Page
    {
        const string wsdl = "/ReportService2010.asmx";
        const string Root = "/";
        /// <summary>
        /// SOAP client created afresh in each call to RemoteModeReport; it is only used inside that
        /// call.
        /// </summary>
        ReportingService2010 rs;
        /// <summary>
        /// Raw values from the query string; report_url is checked, parsed and used throughout
        /// RemoteModeReport, and report_data_source becomes both the new data-source name and the
        /// hidden parameter's value.
        /// </summary>
        protected string report_url, report_data_source;
        protected HtmlHead Head1;
        protected HtmlForm form1;
        protected ScriptManager Scriptmanager1;
        protected Label Label1;
        protected ReportViewer ReportViewer1;
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs setup only on the initial GET, so postbacks from the viewer do not repeat the
            // definition rewrites.
            if (!IsPostBack)
            {
                RemoteModeReport();
            }
        }

        private void RemoteModeReport()
        {
            try
            {
                if (Request.QueryString["report_url"] != null && Request.QueryString["report_url"] != "")
                {
                    report_url = Server.UrlDecode(Request.QueryString["report_url"].ToString());
                }

                if (Request.QueryString["report_data_source"] != null && Request.QueryString["report_data_source"] != "")
                {
                    report_data_source = Request.QueryString["report_data_source"].ToString();
                }
                // reportFound becomes true only when the URL carries at least one parameter whose
                // name has no ':'; the three arrays hold URL parameters, the hidden parameter, and
                // the merged set passed to the viewer.
                bool reportFound = false;
                ReportParameter[] reportParameters = null;
                ReportParameter[] rdceParameters = null;
                ReportParameter[] reportParams = null;
                string value_path = "";
                try
                {
                    // Ordinal prefix check against the configured server address; the thrown
                    // exception is caught below and shown in Label1 like any other failure.
                    if (!report_url.StartsWith(ConfigurationManager.AppSettings["ReportServerUrl"], StringComparison.Ordinal))
                    {
                        throw new Exception("report_url is not on the report server");
                    }
                    rs = new ReportingService2010();
                    rs.Url = report_url.Split(new string[] { "/ReportServer/" }, StringSplitOptions.None)[0] + "/ReportServer" + wsdl;
                    // SOAP calls authenticate as the identity the web application runs under.
                    rs.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    // Takes the text between '?' and the first '&'; for the example URL above this
                    // is "/Sales/Report1". A URL without '?' throws here.
                    value_path = report_url.Split(new string[] { "?" }, StringSplitOptions.None)[1].Split(new string[] { "&" }, StringSplitOptions.None)[0];
                    bool forRendering = false;
                    string historyID = null;
                    ParameterValue[] values = null;
                    Microsoft.SqlServer.ReportingServices2010.DataSourceCredentials[] credentials = null;
                    ItemParameter[] parameters = null;                    
                    // With forRendering false, the call returns parameter definitions, and no
                    // values or credentials are supplied.
                    parameters = rs.GetItemParameters(value_path, historyID, forRendering, values, credentials);
                    DataSource[] sources = rs.GetItemDataSources(value_path);
                    bool change_rdce = false;
                    bool change_dataset = false;
                    // change_dataset is set when any parameter takes its valid values from a
                    // query; change_rdce is set when the report already has a parameter named by
                    // the RDCEDataSourceParameterName setting.
                    foreach (ItemParameter param in parameters)
                    {
                        if (param.ValidValuesQueryBased)
                        {
                            change_dataset = true;
                        }
                        if (param.Name == ConfigurationManager.AppSettings["RDCEDataSourceParameterName"].ToString())
                        {
                            change_rdce = true;
                        }
                    }
                    // Asks only for the property named "RDCE"; an empty result skips both
                    // definition rewrites below, and the report is shown as is.
                    Property[] notifications = new Property[1];
                    Property notify = new Property();
                    notify.Name = "RDCE";
                    notify.Value = "RDCE";
                    notifications[0] = notify;
                    Property[] props = rs.GetProperties(value_path, notifications);
                    if (props.Length == 0)
                    {
                    }
                    else
                    {
                        // Adds a hidden string parameter to the RDL when the configured parameter
                        // is not yet present. It goes first in ReportParameters, or into a new
                        // ReportParameters element placed right after DataSets, which must exist
                        // for that call.
                        if (!change_rdce)
                        {
                            try
                            {
                                using (System.IO.MemoryStream serverRDL = new MemoryStream(rs.GetItemDefinition(value_path)))
                                {
                                    XmlDocument doc = new XmlDocument();
                                    doc.Load(serverRDL);
                                    serverRDL.Position = 0;
                                    XElement ele = XElement.Load(new XmlNodeReader(doc));
                                    // Builds "{uri}" so that concatenating a local name yields an
                                    // XName in the RDL's default namespace; elements created
                                    // without it would fall into the empty namespace and not match
                                    // the schema.
                                    string @namespace = "{" + ele.GetDefaultNamespace() + "}";
                                    XElement parameterElement = new XElement(@namespace + "ReportParameter");
                                    parameterElement.SetAttributeValue("Name", "RDCE_Report_Data_Source");
                                    parameterElement.Add(new XElement(@namespace + "DataType", "String"));
                                    parameterElement.Add(new XElement(@namespace + "Prompt", "Report Server:"));
                                    if (ele.Element(@namespace + "ReportParameters") == null)
                                    {
                                        XElement c = new XElement(@namespace + "ReportParameters");
                                        c.Add(parameterElement);
                                        ele.Element(@namespace + "DataSets").AddAfterSelf(c);
                                    }
                                    else
                                    {
                                        ele.Element(@namespace + "ReportParameters").AddFirst(parameterElement);
                                    }
                                    UTF8Encoding encoding = new UTF8Encoding();
                                    // The edited tree is serialized as UTF-8 and uploaded as the
                                    // new definition, with no item properties changed.
                                    byte[] def = encoding.GetBytes(ele.ToString());
                                    rs.SetItemDefinition(value_path, def, null);
                                    // After the upload, the Catalog row's Parameter XML is
                                    // patched. Setting change_rdce makes the hidden parameter
                                    // receive a value further down.
                                    ModifiyUsedInQueryProperty(value_path);
                                    change_rdce = true;
                                }                                    
                            }
                            catch (Exception ex)
                            {
                                // A failure here is shown but does not stop the method:
                                // change_rdce stays false and the data-set step and rendering
                                // still run.
                                Label1.Text = Server.HtmlEncode(ex.Message);
                                Label1.ForeColor = System.Drawing.Color.Red;
                                ReportViewer1.Visible = false;
                            }
                        }
                        
                        try
                        {
                            if (change_dataset)
                            {
                                // The definition is fetched again, so it includes any parameter
                                // added just above.
                                using (System.IO.MemoryStream serverRDL = new MemoryStream(rs.GetItemDefinition(value_path)))
                                {
                                    XmlDocument doc = new XmlDocument();
                                    doc.Load(serverRDL);

                                    serverRDL.Position = 0;
                                    XElement ele = XElement.Load(new XmlNodeReader(doc));
                                    string @namespace = "{" + ele.GetDefaultNamespace() + "}";

                                    // Collects the DataSetName of every
                                    // ValidValues/DataSetReference across all report parameters.
                                    var valuesFrom = from c in ele.Elements(@namespace + "ReportParameters").Elements(@namespace + "ReportParameter").Elements(@namespace + "ValidValues").Elements(@namespace + "DataSetReference").Elements(@namespace + "DataSetName")
                                                     select c;

                                    var dataSets = from d in ele.Elements(@namespace + "DataSets").Elements(@namespace + "DataSet")
                                                     select d;

                                    // Upper-cased once, so a value of "sales_db" is written as
                                    // "SALES_DB". A missing report_data_source throws here, and
                                    // the catch below reports it.
                                    string reportDataSource = report_data_source.ToUpper();
                                    // Each data set whose Name matches a referenced name gets its
                                    // Query/DataSourceName replaced. A data set referenced by
                                    // several parameters is simply set again to the same value.
                                    foreach (XElement dataSetName in valuesFrom)
                                    {
                                        foreach (XElement dataSet in dataSets)
                                        {
                                            // Requires every DataSet to carry a Name attribute,
                                            // and each matching one a Query/DataSourceName child;
                                            // otherwise a null reference ends this step.
                                            if (dataSet.Attribute("Name").Value == dataSetName.Value)
                                            {
                                                dataSet.Element(@namespace + "Query").Element(@namespace + "DataSourceName").Value = reportDataSource.ToUpper();
                                            }
                                        }
                                    }
                                    UTF8Encoding encoding = new UTF8Encoding();
                                    byte[] def = encoding.GetBytes(ele.ToString());
                                    rs.SetItemDefinition(value_path, def, null);
                                    // The catalog patch is applied again after this upload as
                                    // well.
                                    ModifiyUsedInQueryProperty(value_path);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Label1.Text = Server.HtmlEncode(ex.Message);
                            Label1.ForeColor = System.Drawing.Color.Red;
                            ReportViewer1.Visible = false;
                        }
                    }
                    // One hidden parameter, named by configuration and carrying
                    // report_data_source, to be passed to the viewer.
                    if (change_rdce)
                    {
                        rdceParameters = new ReportParameter[1];
                        rdceParameters[0] = new ReportParameter(ConfigurationManager.AppSettings["RDCEDataSourceParameterName"].ToString());
                        rdceParameters[0].Visible = false;
                        rdceParameters[0].Values.Add(report_data_source);
                    }
                    string ReportServerUrl = report_url.Split(new string[] { "/ReportServer/" }, StringSplitOptions.None)[0] + "/ReportServer/";                    
                    string ReportPath = "";
                    // With the example URL, the query part splits into "/Sales/Report1" and
                    // "Region=West"; the first segment, cut at any '=', becomes ReportPath.
                    if (report_url.Contains('?'))
                    {
                        string querystring = report_url.Split(new string[] { "?" }, StringSplitOptions.None)[1];
                        string[] paramtersarray = querystring.Split('&');
                        ReportPath = paramtersarray[0].Split('=')[0].Trim();
                        // Two passes over the same segments: the first counts the ones to keep, so
                        // the array can be sized exactly before the second fills it. Segments
                        // whose name contains ':' (such as "rs:Command=Render") are left out.
                        int count1 = 0;
                        for (int i = 1; i < paramtersarray.Length; i++)
                        {
                            if (!paramtersarray[i].Split('=')[0].Contains(":"))
                            {
                                count1++;
                            }
                        }
                        reportParameters = new ReportParameter[count1];
                        int x = 0;
                        for (int i = 1; i < paramtersarray.Length; i++)
                        {
                            if (!paramtersarray[i].Split('=')[0].Contains(":"))
                            {
                                // Splitting the value with a limit of 2 keeps any later '=' in it,
                                // so "Filter=a=b" gives name "Filter" and value "a=b". A segment
                                // with no '=' throws and ends setup in the outer catch.
                                reportParameters[x] = new ReportParameter(paramtersarray[i].Split('=')[0], paramtersarray[i].Split(new char[] { '=' }, 2)[1]);
                                x++;
                                reportFound = true;
                            }
                        }
                    }

                    // With no usable URL parameters, the path taken from the SOAP lookup is used
                    // instead.
                    if (!reportFound)
                    {
                        ReportPath = value_path;
                    }

                    ReportViewer1.ProcessingMode = ProcessingMode.Remote;
                    ReportViewer1.ServerReport.ReportServerUrl = new Uri(ReportServerUrl);
                    ReportViewer1.ServerReport.ReportPath = ReportPath;
                    // Four cases follow: hidden parameter only, hidden plus URL parameters, URL
                    // parameters only, or none. In the last case the viewer runs with the report's
                    // defaults.
                    if (change_rdce)
                    {
                        if (!reportFound)
                        {
                            // Copies the single hidden parameter, sets it and refreshes, then
                            // returns early so the shared Refresh at the end is not repeated.
                            int sizeOfParams = rdceParameters.Length;
                            reportParams = new ReportParameter[sizeOfParams];

                            for (int i = 0; i < rdceParameters.Length; i++)
                            {
                                reportParams[i] = rdceParameters[i];
                            }
                            try
                            {
                                ReportViewer1.ServerReport.SetParameters(reportParams);
                                ReportViewer1.ServerReport.Refresh();
                                return;
                            }
                            catch (Exception ex)
                            {
                                Label1.Text = Server.HtmlEncode(ex.Message);
                                Label1.ForeColor = System.Drawing.Color.Red;
                                ReportViewer1.Visible = false;
                            }
                        }
                        else
                        {
                            // URL parameters go first and the hidden parameter last; with "Region"
                            // plus the configured one, the array has two entries.
                            int sizeOfParams = reportParameters.Length + rdceParameters.Length;
                            reportParams = new ReportParameter[sizeOfParams];

                            for (int i = 0; i < reportParameters.Length; i++)
                            {
                                reportParams[i] = reportParameters[i];
                            }                            

                            int j = 0, k = reportParameters.Length;
                            for (; k < sizeOfParams; j++, k++)
                            {
                                reportParams[k] = rdceParameters[j];
                            }
                            // If the combined set is rejected, the URL parameters alone are tried.
                            // An exception from that retry reaches the outer catch.
                            try
                            {
                                ReportViewer1.ServerReport.SetParameters(reportParams);      
                            }
                            catch
                            {
                                ReportViewer1.ServerReport.SetParameters(reportParameters);
                            }                            
                        }
                    }
                    else
                    {
                        // Without a hidden parameter, only the parameters parsed from the URL are
                        // passed to the viewer.
                        if (reportFound)
                        {
                            int sizeOfParams = reportParameters.Length;
                            reportParams = new ReportParameter[sizeOfParams];

                            for (int i = 0; i < reportParameters.Length; i++)
                            {
                                reportParams[i] = reportParameters[i];
                            }
                            try
                            {
                                ReportViewer1.ServerReport.SetParameters(reportParams);
                            }
                            catch
                            {
                                ReportViewer1.ServerReport.SetParameters(reportParameters);
                            }
                        }
                    }
                    // Reached by every path except the early return above, including after a
                    // failed SetParameters, when the viewer is already hidden.
                    ReportViewer1.ServerReport.Refresh();                 
                }
                catch (Exception ex)
                {
                    // Covers the URL check, the SOAP calls, URL parsing and the viewer setup. The
                    // outer catch only sees failures while reading the query string.
                    Label1.Text = Server.HtmlEncode(ex.Message);
                    Label1.ForeColor = System.Drawing.Color.Red;
                    ReportViewer1.Visible = false;
                }                
            }
            catch (Exception ex)
            {
                Label1.Text = Server.HtmlEncode(ex.Message);
                Label1.ForeColor = System.Drawing.Color.Red;
                ReportViewer1.Visible = false;
            }
        }

        /// <summary>
        /// Reports an error raised by the viewer itself the same way the page reports its own
        /// failures: encoded text in red and the viewer hidden.
        /// </summary>
        protected void ReportViewer1_ReportError(object sender, ReportErrorEventArgs e)
        {
            Label1.Text = Server.HtmlEncode(e.Exception.Message);
            Label1.ForeColor = System.Drawing.Color.Red;
            ReportViewer1.Visible = false;
        }

        /// <summary>
        /// Sets UsedInQuery to "True" for the configured parameter inside the Parameter XML stored
        /// in the Catalog row for report_path. It reads the row, edits the XML in memory and writes
        /// it back, over two separate connections. Static, so it touches no page state.
        /// </summary>
        public static void ModifiyUsedInQueryProperty(String report_path)
        {
            String Parameter = "";
            SqlConnection Con = new SqlConnection(ConfigurationManager.ConnectionStrings["MSQLSRS_ConnectionString"].ConnectionString);
            SqlCommand Cmd = new SqlCommand("SELECT [Parameter]" + " FROM [dbo].[Catalog]" + " WHERE [Path] = @Path", Con);
            Cmd.CommandType = System.Data.CommandType.Text;
            // The path is bound as a parameter, and a null path is sent as an empty string.
            Cmd.Parameters.AddWithValue("@Path", report_path ?? string.Empty);
            using (Con)
            {
                Con.Open();
                SqlDataReader reader = Cmd.ExecuteReader();
                // If several rows match, the last one's value is kept; if none match, Parameter
                // stays empty and loading it as XML below throws to the caller.
                while (reader.Read())
                {
                    Parameter = reader["Parameter"].ToString();
                }
                reader.Close();
                Con.Close();
            }

            MemoryStream ms = null;
            byte[] xmlBytes = System.Text.Encoding.UTF8.GetBytes(Parameter);
            XmlDocument doc = new XmlDocument();
            using (ms = new MemoryStream(xmlBytes))
            {
                doc.Load(ms);
                ms.Position = 0;
            }
            XElement xml = XElement.Load(new XmlNodeReader(doc));                        
            // Parameter elements are looked up without a namespace, directly under the root of the
            // stored XML.
            var paramNode = from c in xml.Elements("Parameter") select c;
            
            foreach (XElement parameterElement in paramNode)
            {
                if (parameterElement.Element("Name").Value == ConfigurationManager.AppSettings["RDCEDataSourceParameterName"].ToString())
                {
                    // Requires the matching Parameter element to have a UsedInQuery child;
                    // otherwise assigning its value throws.
                    XElement valueElement = parameterElement.Element("UsedInQuery");
                    valueElement.Value = "True";
                }
            }
            
            String CatalogXml = xml.ToString();
            
            Con = new SqlConnection(ConfigurationManager.ConnectionStrings["MSQLSRS_ConnectionString"].ConnectionString);
            // Writes the edited XML back to every row with the same path. It runs through
            // ExecuteReader, and the loop simply drains the empty result.
            Cmd = new SqlCommand("UPDATE [dbo].[Catalog] " +
                                 "  SET [Parameter] = @Parameter " +
                                 "  WHERE [Path] = @Path", Con);
            Cmd.CommandType = System.Data.CommandType.Text;
            Cmd.Parameters.AddWithValue("@Parameter", CatalogXml);
            Cmd.Parameters.AddWithValue("@Path", report_path ?? string.Empty);
            using (Con)
            {
                Con.Open();
                SqlDataReader reader = Cmd.ExecuteReader();
                while (reader.Read())
                {
                }
                reader.Close();
                Con.Close();
            }
        }        
    }
}
