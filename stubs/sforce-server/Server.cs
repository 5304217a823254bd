// Stand-in for a Salesforce org: an in-memory subset of the partner SOAP API, the calls that SForceWrapper's
// web reference makes, over HTTP on 127.0.0.1. Start: sforce-server.exe PORT user=password [user=password ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace SForceServer
{
    public class Server
    {
        private const string P = "urn:partner.soap.sforce.com";
        private const string SO = "urn:sobject.partner.soap.sforce.com";

        // Each type: the Id prefix, then its fields as name:fieldType (string where no type is given)
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            { "Contact", "003 AccountId:reference Salutation:picklist FirstName LastName Phone:phone Email:email Description:textarea Birthday:date" },
            { "Account", "001 Name Phone:phone Website:url Description:textarea" },
            { "Event", "00U WhatId:reference WhoId:reference Subject ActivityDate:date ActivityDateTime:datetime DurationInMinutes:int Location Description:textarea IsAllDayEvent:boolean IsPrivate:boolean" },
            { "Task", "00T WhoId:reference Subject ActivityDate:date Status:picklist Priority:picklist Description:textarea IsClosed:boolean ReminderDateTime:datetime IsReminderSet:boolean RecurrenceActivityId:reference IsRecurrence:boolean RecurrenceStartDateOnly:date RecurrenceEndDateOnly:date RecurrenceTimeZoneSidKey:picklist RecurrenceType:picklist RecurrenceInterval:int RecurrenceDayOfWeekMask:int RecurrenceDayOfMonth:int RecurrenceInstance:picklist RecurrenceMonthOfYear:picklist" },
            { "Opportunity", "006 AccountId:reference Name Description:textarea StageName:picklist Probability:percent Amount:currency Type:picklist IsClosed:boolean CloseDate:date IsDeleted:boolean IsWon:boolean" },
            { "Note", "002 ParentId:reference Title IsPrivate:boolean Body:textarea" },
        };

        private HttpListener m_listener;
        private Dictionary<string, string> m_users;
        private Dictionary<string, string> m_sessions = new Dictionary<string, string>();
        private List<Dictionary<string, string>> m_records = new List<Dictionary<string, string>>();
        private List<string[]> m_deleted = new List<string[]>();
        private Dictionary<string, KeyValuePair<int, List<string>>> m_cursors = new Dictionary<string, KeyValuePair<int, List<string>>>();
        private int m_iNextId = 1;

        public string Url { get; private set; }

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Out.WriteLine("Usage: sforce-server.exe PORT user=password [user=password ...]");
                return;
            }
            Server server = new Server();
            server.Start(Convert.ToInt32(args[0]), args.Skip(1).Select(a => a.Split(new char[] { '=' }, 2)).ToDictionary(a => a[0], a => a[1]));
            Console.Out.WriteLine("Listening; log in with the username <user>\\t" + server.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int iPort, Dictionary<string, string> users)
        {
            m_users = users;
            // Salesforce serves its API only over HTTPS, but this stub listens on plain HTTP.
            Url = "http://127.0.0.1:" + iPort + "/services/Soap/u/19.0";
            m_listener = new HttpListener();
            m_listener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Close();
        }

        // One request at a time, so the data needs no locks
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string sBody;
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(context.Request.InputStream);
                    XmlElement op = doc.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].ChildNodes.OfType<XmlElement>().First();
                    sBody = "<" + op.LocalName + "Response xmlns=\"" + P + "\">" + Call(doc, op) + "</" + op.LocalName + "Response>";
                    context.Response.StatusCode = 200;
                }
                catch (Exception e)
                {
                    sBody = "<soapenv:Fault><faultcode xmlns:sf=\"urn:fault.partner.soap.sforce.com\">sf:" + (e.Source ?? "UNKNOWN_EXCEPTION") +
                        "</faultcode><faultstring>" + SecurityElement.Escape((e.Source ?? "UNKNOWN_EXCEPTION") + ": " + e.Message) + "</faultstring><detail/></soapenv:Fault>";
                    context.Response.StatusCode = 500;
                }
                byte[] buffer = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"" +
                    " xmlns:sf=\"urn:sobject.partner.soap.sforce.com\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><soapenv:Body>" + sBody + "</soapenv:Body></soapenv:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.Close();
            }
        }

        // A fault: its code goes in Source
        private static Exception Fault(string sCode, string sMessage)
        {
            return new Exception(sMessage) { Source = sCode };
        }

        private string Call(XmlDocument doc, XmlElement op)
        {
            string sUserId;
            if (op.LocalName == "login")
            {
                string sUser = Arg(op, "username");
                string sPassword;
                if (sUser == null || !m_users.TryGetValue(sUser, out sPassword) || sPassword != Arg(op, "password"))
                {
                    throw Fault("INVALID_LOGIN", "Invalid username, password, security token; or user locked out.");
                }
                // Sessions here never expire and are kept until the process ends, whereas a
                // Salesforce session times out after a period without use.
                string sSessionId = Guid.NewGuid().ToString("N");
                // Ids made here have 15 characters, such as 005000000000001 for the first user
                // listed; the Salesforce API returns 18-character ids.
                sUserId = "005" + (m_users.Keys.ToList().IndexOf(sUser) + 1).ToString("D12");
                m_sessions[sSessionId] = sUserId;
                // The login result holds only serverUrl, sessionId and userId, while Salesforce's
                // LoginResult also carries fields such as passwordExpired and userInfo.
                return "<result><serverUrl>" + Url + "/00D000000000001</serverUrl><sessionId>" + sSessionId + "</sessionId><userId>" + sUserId + "</userId></result>";
            }

            XmlNode session = doc.GetElementsByTagName("sessionId", P)[0];
            if (session == null || !m_sessions.TryGetValue(session.InnerText, out sUserId))
            {
                throw Fault("INVALID_SESSION_ID", "Invalid Session ID found in SessionHeader: Illegal Session");
            }
            XmlNode batchSize = doc.GetElementsByTagName("batchSize", P)[0];
            int iBatchSize = batchSize == null ? 500 : Convert.ToInt32(batchSize.InnerText);
            StringBuilder sb = new StringBuilder();

            switch (op.LocalName)
            {
                case "getUserInfo":
                    // Only userId is returned, whereas Salesforce's getUserInfo also gives the
                    // user's name, email, organization and more.
                    return "<result><userId>" + sUserId + "</userId></result>";
                case "getServerTimestamp":
                    return "<result><timestamp>" + Now() + "</timestamp></result>";
                case "describeSObject":
                    foreach (string[] field in Fields(Arg(op, "sObjectType")))
                    {
                        // Each field gets only its name and type, while Salesforce's describe also
                        // returns labels, lengths, picklist values and properties of the object
                        // itself.
                        sb.Append("<fields><name>" + field[0] + "</name><type>" + field[1] + "</type></fields>");
                    }
                    return "<result>" + sb + "</result>";
                case "query":
                    return Query(Arg(op, "queryString"), sUserId, iBatchSize);
                case "queryMore":
                    KeyValuePair<int, List<string>> cursor;
                    if (!m_cursors.TryGetValue(Arg(op, "queryLocator") ?? "", out cursor))
                    {
                        throw Fault("INVALID_QUERY_LOCATOR", "invalid query locator");
                    }
                    m_cursors.Remove(Arg(op, "queryLocator"));
                    return Page(cursor.Value, cursor.Key, iBatchSize);
                case "getDeleted":
                    string sType = Arg(op, "sObjectType");
                    Fields(sType);
                    // The result lists only deletedRecords, without the earliestDateAvailable and
                    // latestDateCovered that Salesforce includes.
                    foreach (string[] deleted in m_deleted.Where(d => d[0] == sType &&
                        Date(d[2]) >= Date(Arg(op, "startDate")) && Date(d[2]) <= Date(Arg(op, "endDate"))))
                    {
                        sb.Append("<deletedRecords><deletedDate>" + deleted[2] + "</deletedDate><id>" + deleted[1] + "</id></deletedRecords>");
                    }
                    return "<result>" + sb + "</result>";
                case "create":
                case "update":
                    XmlElement[] objects = op.GetElementsByTagName("sObjects", P).OfType<XmlElement>().ToArray();
                    if (objects.Length > 200)
                    {
                        throw Fault("EXCEEDED_ID_LIMIT", "record limit reached. cannot submit more than 200 records into this call");
                    }
                    foreach (XmlElement so in objects)
                    {
                        sb.Append(Save(op.LocalName == "create", so, sUserId));
                    }
                    return sb.ToString();
                case "delete":
                    foreach (XmlElement id in op.GetElementsByTagName("ids", P))
                    {
                        Dictionary<string, string> record = Find(id.InnerText);
                        if (record == null)
                        {
                            // Errors here carry only a message, while Salesforce errors also give
                            // a statusCode and the fields involved.
                            sb.Append(Result(id.InnerText, "entity is deleted"));
                            continue;
                        }
                        // A deleted record is removed for good; in Salesforce it goes to the
                        // Recycle Bin, where queryAll can still see it and undelete can restore
                        // it.
                        m_records.Remove(record);
                        m_deleted.Add(new string[] { TypeOf(record["Id"]), record["Id"], Now() });
                        sb.Append(Result(record["Id"], null));
                    }
                    return sb.ToString();
            }
            throw Fault("UNKNOWN_EXCEPTION", "unsupported call " + op.LocalName);
        }

        // The SOQL that SForce builds: select FIELDS|count() from TYPE [where OwnerId = 'ID'] [AND] [LastModifiedDate > DATE]
        private string Query(string sQuery, string sUserId, int iBatchSize)
        {
            // Only the query shapes named above are accepted, so SOQL that Salesforce allows, such
            // as ORDER BY, LIMIT, OR or other operators, gets MALFORMED_QUERY here.
            Match match = Regex.Match(sQuery ?? "", @"^select (.+?) from (\w+)(?: where (.+))?$", RegexOptions.IgnoreCase);
            if (!match.Success || !Types.ContainsKey(match.Groups[2].Value))
            {
                throw Fault("MALFORMED_QUERY", "unexpected query: " + sQuery);
            }
            string sType = match.Groups[2].Value;
            string[][] fields = Fields(sType);
            string[] asSelect = match.Groups[1].Value.Split(',').Select(f => f.Trim()).ToArray();
            if (asSelect.Any(f => !fields.Any(field => field[0] == f || field[0] == f.Replace(".Name", "Id") && field[1] == "reference")) &&
                !(asSelect.Length == 1 && asSelect[0] == "count()"))
            {
                throw Fault("MALFORMED_QUERY", "unknown field in: " + sQuery);
            }

            IEnumerable<Dictionary<string, string>> records = m_records.Where(r => TypeOf(r["Id"]) == sType);
            foreach (string sCondition in match.Groups[3].Success ? Regex.Split(match.Groups[3].Value, " AND ", RegexOptions.IgnoreCase) : new string[0])
            {
                Match owner = Regex.Match(sCondition, @"^OwnerId = '(\w*)'$");
                Match modified = Regex.Match(sCondition, @"^LastModifiedDate > (\S+)$");
                DateTime since;
                if (owner.Success)
                {
                    records = records.Where(r => r["OwnerId"] == owner.Groups[1].Value);
                }
                else if (modified.Success && DateTime.TryParse(modified.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out since))
                {
                    records = records.Where(r => Date(r["LastModifiedDate"]) > since);
                }
                else
                {
                    throw Fault("MALFORMED_QUERY", "unexpected condition: " + sCondition);
                }
            }

            List<string> rows = new List<string>();
            foreach (Dictionary<string, string> record in asSelect[0] == "count()" ? new Dictionary<string, string>[0] : records)
            {
                StringBuilder sb = new StringBuilder("<records xsi:type=\"sf:sObject\"><sf:type>" + sType + "</sf:type><sf:Id>" + record["Id"] + "</sf:Id>");
                foreach (string sField in asSelect)
                {
                    if (sField.EndsWith(".Name"))
                    {
                        string sName = sField.Substring(0, sField.Length - 5);
                        Dictionary<string, string> related = Find(Value(record, sName + "Id"));
                        sb.Append(related == null ? Element(sName, null) : "<sf:" + sName + ">" + Element("Name", Value(related, "Name")) + "</sf:" + sName + ">");
                    }
                    else
                    {
                        sb.Append(Element(sField, Value(record, sField)));
                    }
                }
                rows.Add(sb + "</records>");
            }
            return Page(rows, asSelect[0] == "count()" ? records.Count() : rows.Count, iBatchSize);
        }

        // One page of rows; the rest wait under a query locator for queryMore
        private string Page(List<string> rows, int iSize, int iBatchSize)
        {
            string sLocator = null;
            if (rows.Count > iBatchSize)
            {
                sLocator = "01g" + (m_iNextId++).ToString("D12");
                m_cursors[sLocator] = new KeyValuePair<int, List<string>>(iSize, rows.GetRange(iBatchSize, rows.Count - iBatchSize));
            }
            return "<result><done>" + (sLocator == null ? "true" : "false") + "</done>" + (sLocator == null ? "<queryLocator xsi:nil=\"true\"/>" : "<queryLocator>" + sLocator + "</queryLocator>") +
                string.Concat(rows.Take(iBatchSize)) + "<size>" + iSize + "</size></result>";
        }

        private string Save(bool bCreate, XmlElement so, string sUserId)
        {
            string sType = bCreate ? so["type", SO]?.InnerText : TypeOf(so["Id", SO]?.InnerText);
            Dictionary<string, string> record = bCreate ? new Dictionary<string, string>() : Find(so["Id", SO]?.InnerText);
            if (sType == null || !Types.ContainsKey(sType) || record == null)
            {
                return Result(null, bCreate ? "invalid type: " + sType : "entity is deleted");
            }
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (XmlElement field in so.ChildNodes.OfType<XmlElement>().Where(f => f.LocalName != "type" && f.LocalName != "Id"))
            {
                string sName = field.LocalName == "fieldsToNull" ? field.InnerText : field.LocalName;
                if (!Fields(sType).Any(f => f[0] == sName))
                {
                    // A save with an unknown field fails with only this message, without the
                    // statusCode that Salesforce adds.
                    return Result(null, "No such column '" + sName + "' on entity '" + sType + "'");
                }
                values[sName] = field.LocalName == "fieldsToNull" ? null : field.InnerText;
            }
            if (bCreate)
            {
                record["Id"] = Types[sType].Substring(0, 3) + (m_iNextId++).ToString("D12");
                record["OwnerId"] = sUserId;
                m_records.Add(record);
            }
            foreach (KeyValuePair<string, string> value in values)
            {
                record[value.Key] = value.Value;
            }
            record["LastModifiedDate"] = Now();
            return Result(record["Id"], null);
        }

        private static string Result(string sId, string sError)
        {
            return "<result>" + (sError == null ? "" : "<errors><message>" + SecurityElement.Escape(sError) + "</message></errors>") +
                (sId == null ? "<id xsi:nil=\"true\"/>" : "<id>" + sId + "</id>") + "<success>" + (sError == null ? "true" : "false") + "</success></result>";
        }

        private static string[][] Fields(string sType)
        {
            if (sType == null || !Types.ContainsKey(sType))
            {
                throw Fault("INVALID_TYPE", "sObject type '" + sType + "' is not supported.");
            }
            return ("Id:id OwnerId:reference LastModifiedDate:datetime" + Types[sType].Substring(3)).Split(' ').Select(f => (f + ":string").Split(':')).ToArray();
        }

        private static string TypeOf(string sId)
        {
            return Types.Keys.FirstOrDefault(t => sId != null && sId.StartsWith(Types[t].Substring(0, 3)));
        }

        private Dictionary<string, string> Find(string sId)
        {
            return m_records.FirstOrDefault(r => r["Id"] == sId);
        }

        private static string Arg(XmlElement op, string sName)
        {
            return op[sName, P]?.InnerText;
        }

        private static string Value(Dictionary<string, string> record, string sField)
        {
            string sValue;
            return record.TryGetValue(sField, out sValue) ? sValue : null;
        }

        private static string Element(string sName, string sValue)
        {
            return sValue == null ? "<sf:" + sName + " xsi:nil=\"true\"/>" : "<sf:" + sName + ">" + SecurityElement.Escape(sValue) + "</sf:" + sName + ">";
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        private static DateTime Date(string sValue)
        {
            return DateTime.Parse(sValue, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }
    }
}
