// The web reference SForceAPI: a proxy for the Salesforce partner SOAP API (document/literal, wrapped),
// holding only the operations and types that SForce calls.
namespace SForceWrapper.SForceAPI {
    using System;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml;
    using System.Xml.Serialization;

    [WebServiceBinding(Name="SoapBinding", Namespace="urn:partner.soap.sforce.com")]
    public partial class SforceService : SoapHttpClientProtocol {

        /// <summary>
        /// The header is attached to every call marked with [SoapHeader("SessionHeaderValue")],
        /// which is every operation except login.
        /// </summary>
        public SessionHeader SessionHeaderValue;
        /// <summary>
        /// This header is attached to every operation here, including login.
        /// </summary>
        public CallOptions CallOptionsValue;
        /// <summary>
        /// Only query and queryMore send this header.
        /// </summary>
        public QueryOptions QueryOptionsValue;

        public SforceService() {
            // The endpoint starts as the value from the application settings. Url can be set again
            // before any call.
            this.Url = global::SForceWrapper.Properties.Settings.Default.SForceWrapper_SForceAPI_SforceService;
        }

        /// <summary>
        /// login carries no session header, since the session comes from its LoginResult.
        /// </summary>
        [SoapHeader("CallOptionsValue")]
        [SoapDocumentMethod("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com")]
        [return: XmlElement("result")]
        public LoginResult login(string username, string password) {
            // Invoke returns the response's out values. Element 0 is the "result" element, cast to
            // the declared type.
            return (LoginResult)this.Invoke("login", new object[] { username, password })[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapHeader("CallOptionsValue")]
        [SoapDocumentMethod("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com")]
        [return: XmlElement("result")]
        public DescribeSObjectResult describeSObject(string sObjectType) {
            return (DescribeSObjectResult)this.Invoke("describeSObject", new object[] { sObjectType })[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapHeader("CallOptionsValue")]
        [SoapDocumentMethod("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com")]
        [return: XmlElement("result")]
        public GetUserInfoResult getUserInfo() {
            return (GetUserInfoResult)this.Invoke("getUserInfo", new object[0])[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapHeader("CallOptionsValue")]
        [SoapHeader("QueryOptionsValue")]
        [SoapDocumentMethod("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com")]
        [return: XmlElement("result")]
        public QueryResult query(string queryString) {
            // Returns the first page. While done is false, the rest comes from queryMore with that
            // page's queryLocator.
            return (QueryResult)this.Invoke("query", new object[] { queryString })[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapHeader("CallOptionsValue")]
        [SoapHeader("QueryOptionsValue")]
        [SoapDocumentMethod("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com")]
        [return: XmlElement("result")]
        public QueryResult queryMore(string queryLocator) {
            // Takes the queryLocator of the previous QueryResult, not a SOQL string.
            return (QueryResult)this.Invoke("queryMore", new object[] { queryLocator })[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapHeader("CallOptionsValue")]
        [SoapDocumentMethod("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com")]
        [return: XmlElement("result")]
        public GetDeletedResult getDeleted(string sObjectType, DateTime startDate, DateTime endDate) {
            // Lists the records of sObjectType deleted between startDate and endDate.
            return (GetDeletedResult)this.Invoke("getDeleted", new object[] { sObjectType, startDate, endDate })[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapHeader("CallOptionsValue")]
        [SoapDocumentMethod("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com")]
        [return: XmlElement("result")]
        public SaveResult[] create([XmlElement("sObjects")] sObject[] sObjects) {
            // Each object is written as its own "sObjects" element. The SaveResults come back one
            // per object and are read by position in CreateRecords.
            return (SaveResult[])this.Invoke("create", new object[] { sObjects })[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapHeader("CallOptionsValue")]
        [SoapDocumentMethod("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com")]
        [return: XmlElement("result")]
        public SaveResult[] update([XmlElement("sObjects")] sObject[] sObjects) {
            // Takes the same sObject shape as create, with Id set to the record to change.
            return (SaveResult[])this.Invoke("update", new object[] { sObjects })[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapHeader("CallOptionsValue")]
        [SoapDocumentMethod("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com")]
        [return: XmlElement("result")]
        public DeleteResult[] delete([XmlElement("ids")] string[] ids) {
            // Each Id is written as its own "ids" element.
            return (DeleteResult[])this.Invoke("delete", new object[] { ids })[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapHeader("CallOptionsValue")]
        [SoapDocumentMethod("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com")]
        [return: XmlElement("result")]
        public GetServerTimestampResult getServerTimestamp() {
            return (GetServerTimestampResult)this.Invoke("getServerTimestamp", new object[0])[0];
        }
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    [XmlRoot(Namespace="urn:partner.soap.sforce.com", IsNullable=false)]
    public partial class SessionHeader : SoapHeader {
        public string sessionId;
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    [XmlRoot(Namespace="urn:partner.soap.sforce.com", IsNullable=false)]
    public partial class CallOptions : SoapHeader {
        public string client;
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    [XmlRoot(Namespace="urn:partner.soap.sforce.com", IsNullable=false)]
    public partial class QueryOptions : SoapHeader {
        public int batchSize;
        /// <summary>
        /// By the XmlSerializer convention for a member named with the Specified suffix, batchSize
        /// is written only when this is true. It is not itself serialized.
        /// </summary>
        [XmlIgnore]
        public bool batchSizeSpecified;
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    public partial class LoginResult {
        public string serverUrl;
        public string sessionId;
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    public partial class QueryResult {
        /// <summary>
        /// False means more records remain behind queryLocator.
        /// </summary>
        public bool done;
        [XmlElement(IsNullable=true)]
        public string queryLocator;
        [XmlElement("records")]
        public sObject[] records;
        public int size;
    }

    [XmlType(Namespace="urn:sobject.partner.soap.sforce.com")]
    public partial class sObject {
        /// <summary>
        /// The object type name sent with the record, such as Account or Contact in the tests.
        /// </summary>
        public string type;
        /// <summary>
        /// Names of fields to set to null.
        /// </summary>
        [XmlElement("fieldsToNull", IsNullable=true)]
        public string[] fieldsToNull;
        [XmlElement(IsNullable=true)]
        public string Id;
        /// <summary>
        /// [XmlAnyElement] collects every child element not matched by the members above. In the
        /// partner API that is each field, keyed by its element name.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any;
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    public partial class DescribeSObjectResult {
        [XmlElement("fields")]
        public Field[] fields;
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    public partial class Field {
        public string name;
        /// <summary>
        /// Parsed from the describe result's type text into fieldType.
        /// </summary>
        public fieldType type;
    }

    /// <summary>
    /// Member names are the XML values. string, int and double carry the @ prefix because they are
    /// C# keywords, so they still serialize as "string", "int" and "double".
    /// </summary>
    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    public enum fieldType {
        @string, picklist, multipicklist, combobox, reference, base64, boolean, currency, textarea,
        @int, @double, percent, phone, id, date, datetime, time, url, email, encryptedstring, anyType,
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    public partial class GetUserInfoResult {
        public string userId;
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    public partial class GetDeletedResult {
        [XmlElement("deletedRecords")]
        public DeletedRecord[] deletedRecords;
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    public partial class DeletedRecord {
        public string id;
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    public partial class SaveResult {
        /// <summary>
        /// CreateRecords reads only the first entry's message of a failed result.
        /// </summary>
        [XmlElement("errors")]
        public Error[] errors;
        /// <summary>
        /// Nullable because a failed save may return no Id.
        /// </summary>
        [XmlElement(IsNullable=true)]
        public string id;
        /// <summary>
        /// False means errors holds the reasons.
        /// </summary>
        public bool success;
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    public partial class DeleteResult {
        [XmlElement("errors")]
        public Error[] errors;
        [XmlElement(IsNullable=true)]
        public string id;
        /// <summary>
        /// As with SaveResult, false means errors holds the reasons.
        /// </summary>
        public bool success;
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    public partial class Error {
        public string message;
    }

    [XmlType(Namespace="urn:partner.soap.sforce.com")]
    public partial class GetServerTimestampResult {
        /// <summary>
        /// The tests expect this within a minute of the local clock, as read back through
        /// GetServerTime.
        /// </summary>
        public DateTime timestamp;
    }
}
