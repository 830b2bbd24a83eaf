/*
 * Client proxy on SoapHttpClientProtocol for five Reporting Services 2010 SOAP operations; callers
 * set the inherited Url and Credentials and then call the methods. Each method sends a
 * document/literal request in the Ns namespace and hands its arguments to Invoke. It casts element
 * 0 of the returned array, which holds the response's return value. The classes below are the XML
 * shapes of the items sent and received, with only the fields used here.
 */
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Microsoft.SqlServer.ReportingServices2010
{
    [WebServiceBinding(Name = "ReportingService2010Soap", Namespace = Ns)]
    public class ReportingService2010 : SoapHttpClientProtocol
    {
        /// <summary>
        /// Each operation's SOAP action is this namespace plus "/" and the operation name. The
        /// XmlType namespaces below repeat the same literal and must stay equal to it, or the items
        /// will not deserialize.
        /// </summary>
        const string Ns = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer";

        [SoapDocumentMethod(Ns + "/GetItemParameters", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: XmlArray("Parameters")]
        public ItemParameter[] GetItemParameters(string ItemPath, string HistoryID, bool ForRendering, ParameterValue[] Values, DataSourceCredentials[] Credentials)
        {
            // Invoke maps the array to this method's parameters by position, so the order must
            // match the signature. Element [0] is the return value, read from the <Parameters>
            // array.
            return (ItemParameter[])Invoke("GetItemParameters", new object[] { ItemPath, HistoryID, ForRendering, Values, Credentials })[0];
        }

        [SoapDocumentMethod(Ns + "/GetItemDataSources", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: XmlArray("DataSources")]
        public DataSource[] GetItemDataSources(string ItemPath)
        {
            return (DataSource[])Invoke("GetItemDataSources", new object[] { ItemPath })[0];
        }

        [SoapDocumentMethod(Ns + "/GetProperties", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: XmlArray("Values")]
        public Property[] GetProperties(string ItemPath, Property[] Properties)
        {
            return (Property[])Invoke("GetProperties", new object[] { ItemPath, Properties })[0];
        }

        [SoapDocumentMethod(Ns + "/GetItemDefinition", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: XmlElement("Definition")]
        public byte[] GetItemDefinition(string ItemPath)
        {
            // The definition travels as base64 text and is decoded back to the item's raw bytes.
            return (byte[])Invoke("GetItemDefinition", new object[] { ItemPath })[0];
        }

        [SoapDocumentMethod(Ns + "/SetItemDefinition", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public void SetItemDefinition(string ItemPath, byte[] Definition, Property[] Properties)
        {
            // There is no return value to read; a SOAP fault from the server is raised as a
            // SoapException.
            Invoke("SetItemDefinition", new object[] { ItemPath, Definition, Properties });
        }
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer")]
    public class ItemParameter
    {
        public string Name;
        /// <summary>
        /// Read from the element's xs:boolean text, so only true, false, 1 or 0 parse.
        /// </summary>
        public bool ValidValuesQueryBased;
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer")]
    public class DataSource
    {
        public string Name;
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer")]
    public class Property
    {
        public string Name;
        public string Value;
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer")]
    public class ParameterValue
    {
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer")]
    public class DataSourceCredentials
    {
    }
}
