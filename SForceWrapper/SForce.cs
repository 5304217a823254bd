/*
 * Wraps a Salesforce SOAP binding behind flat string methods that return true or false, for a
 * caller that exchanges tab-separated text. A session is opened with Connect or SessionConnect,
 * and every later call uses the binding and session header stored in m_binding. Reading takes two
 * steps: OpenConduit builds and runs a query for one record type and keeps the first batch, then
 * GetRecordsAsString is called repeatedly. Each of those calls returns one batch as text and
 * fetches the next, until it returns false. Writing goes through UpdateData, which sorts posted
 * lines into creates, updates and deletes, sent in batches of at most 200. Failures are caught,
 * written to the log files set by SetLogPaths, and usually shown in a message box.
 */
using System;
using System.IO;
using System.Xml;
using SForceWrapper;
using SForceWrapper.SForceAPI;
using System.Collections;
using System.Web.Services.Protocols;
using System.Windows.Forms;


namespace SForce
{
    public partial class SForce 
    {

        /// <summary>
        /// Running numbers printed in front of each log entry; the error number is echoed into the
        /// main log so the two files can be matched.
        /// </summary>
        private int m_iLogLine = 1;
        private int m_iErrorLogLine = 1;

        /// <summary>
        /// Comma-separated SOQL field list built by the last OpenConduit call; GetFieldList hands
        /// it back.
        /// </summary>
        private string m_sConduitFields;
        private string m_sLogPath;
        private string m_sErrorLogPath;

        private SforceService m_binding;
        /// <summary>
        /// Batch of query results most recently fetched; OpenConduit, GetRecordsAsString and
        /// IsUpdated all overwrite it, so IsUpdated must not run between OpenConduit and the last
        /// GetRecordsAsString call.
        /// </summary>
        private QueryResult m_qRecordCollection;
        /// <summary>
        /// Deletions collected by OpenConduit for events; GetRecordsAsString appends them after the
        /// final batch and then clears this field.
        /// </summary>
        private GetDeletedResult m_deletedRecords;
        
        /// <summary>
        /// Total size reported by the query, reduced by each later batch's length; it is only
        /// logged.
        /// </summary>
        private int m_iRecordCount;
        /// <summary>
        /// Zero, the default, means contacts and accounts are also restricted to the current user's
        /// records; see SetFilter.
        /// </summary>
        private int m_iOwnerFilter;

        private sObject[] m_soaCreateRecords;
        /// <summary>
        /// Buffers for the batch currently being sent; each holds at most 200 entries.
        /// </summary>
        private sObject[] m_soaUpdateRecords;
        private String[] m_saDeleteRecords;
        
        /// <summary>
        /// An empty or null path switches the matching log off, because LogWrite and ErrorLogWrite
        /// test for that before writing.
        /// </summary>
        public bool SetLogPaths (string sLogPath, string sErrorLogPath)
        {
            m_sLogPath = sLogPath;
            m_sErrorLogPath = sErrorLogPath;
            return true; // Return true on success
		}

        /// <summary>
        /// Logs in with a username and password and prepares m_binding for all later calls. The
        /// username may carry a login URL after a tab, as "name&lt;TAB&gt;url"; the login request
        /// then goes to that URL instead of the default service URL. On failure the error is
        /// logged, a message box is shown and false is returned.
        /// </summary>
        public bool Connect (string sUsername, string sPassword)
        {
            m_binding = new SforceService();
            try
            {
                string client = "YOUR_CLIENT_ID";
                CallOptions co = new CallOptions();
                co.client = client;
                m_binding.CallOptionsValue = co;

                // API Login time
                // check for custom URL in the username by splitting it (Tab delimited)
                string[] saUserSplit = sUsername.Split('\t');
                // Without a tab, Split returns one element, so the plain name is used and sSFURL
                // stays null.
                sUsername = saUserSplit[0];
                string sSFURL = null;
                if (saUserSplit.Length > 1)
                {
                     sSFURL = saUserSplit[1];
                }

                if (sSFURL != null)
                {
                    LogWrite("Connect() Using custom URL " + sSFURL);
                    m_binding.Url = sSFURL;
                }

                // The session id must be copied into the header and the Url switched to the
                // returned server URL; without these, later calls would go to the login endpoint
                // without a session.
                LoginResult lr = m_binding.login(sUsername, sPassword);
                m_binding.SessionHeaderValue = new SessionHeader();
                m_binding.SessionHeaderValue.sessionId = lr.sessionId;
                m_binding.Url = lr.serverUrl;
                LogWrite("Connect() using API Url " + m_binding.Url);

                return true;
            }
            catch (Exception e)
            {
                LogWrite("Exception: DLL Connect()");
                ErrorLogWrite(e.Message, e);
                MessageBox.Show(e.Message, "SalesForce Login failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Returns the current session id and server URL so that SessionConnect can reuse the
        /// session. If no connection was made, reading through the null binding or header throws,
        /// which is caught, so false comes back with both outputs empty.
        /// </summary>
        public bool GetSessionID(out string sSessionID, out string sURL)
        {
            sSessionID = "";
            sURL = "";
            try
            {
                sSessionID = m_binding.SessionHeaderValue.sessionId;
                sURL = m_binding.Url;
            }
            catch (Exception e)
            {
                LogWrite("Exception: DLL GetSessionID()");
                ErrorLogWrite(e.Message, e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the binding from a session id and URL saved by GetSessionID, without logging
        /// in; whether the session is still valid only shows on the next API call.
        /// </summary>
        public bool SessionConnect(string sUrl, string sSessionId)
        {
             m_binding = new SforceService();
            try
            {
                m_binding.CallOptionsValue = new CallOptions();
                m_binding.CallOptionsValue.client = "YOUR_CLIENT_ID";
                m_binding.SessionHeaderValue = new SessionHeader();
                m_binding.SessionHeaderValue.sessionId = sSessionId;
                m_binding.Url = sUrl;

                return true;
            }
            catch (Exception e)
            {
                LogWrite("Exception: DLL Connect()");
                ErrorLogWrite(e.Message, e);
                MessageBox.Show(e.Message, "SalesForce Login failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Same as OpenConduit with a date: only records changed after sLastModified are queried.
        /// </summary>
        public bool OpenModified(char cType, String sLastModified)
        {				
            return OpenConduit(cType, sLastModified);
        }

        public bool OpenConduit(char cType)
        {
            return OpenConduit(cType, null);
        }

        /// <summary>
        /// Builds a SOQL query for the type chosen by cType, runs it, and keeps the first batch in
        /// m_qRecordCollection for GetRecordsAsString. The codes are 'A' Contact, 'C' Account, 'D'
        /// Event, 'T' Task, 'O' Opportunity and 'M' Note. For 'C' with no date and m_iOwnerFilter
        /// 0, the query reads "select Id, LastModifiedDate, &lt;text fields&gt; from Account where
        /// OwnerId = '&lt;user id&gt;'". Returns false after logging if any call fails.
        /// </summary>
        public bool OpenConduit(char cType, String sLastModified)
        {
            // Asks for 250 records per batch; batchSizeSpecified must be true or the batch size is
            // not sent.
            m_binding.QueryOptionsValue = new QueryOptions();
            m_binding.QueryOptionsValue.batchSize = 250;
            m_binding.QueryOptionsValue.batchSizeSpecified = true;

            string sType = null;
            string sFilter = null;
            // Cleared so that deletions from an earlier event query are not appended to this
            // conduit's output.
            m_deletedRecords = null;

            string[] saIgnoreFields = null;


            switch (cType) 
            {
                case 'A' : // Contact
                    sType = "Contact";
                    m_sConduitFields = "Id, LastModifiedDate, Account.Name";
                    break;
                case 'C' :
                    sType = "Account";
                    m_sConduitFields = "Id, LastModifiedDate";
                    break;
                case 'D' : // Event
                    sType = "Event";
                    m_sConduitFields = "Id, LastModifiedDate, OwnerId, WhatId, WhoId, Subject, ActivityDate, ActivityDateTime, DurationInMinutes";
                    
                    // This is here because if an unsupported field (based on API version chosen for login) is listed
                    // it will cause the query to fail.
                     saIgnoreFields = new string[] 
                        { 
                          "IsAllDayEvent", 
                          "Location",
                          "Description",
                          "IsPrivate",
                          "ShowAs",
                          "IsReminderSet",
                          "ReminderDateTime",
                         
                          // recurrence
                          
                          "RecurrenceActivityId",
                          "IsRecurrence",
                          "RecurrenceStartDateTime",
                          "RecurrenceEndDateOnly",
                          "RecurrenceTimeZoneSidKey",
                          "RecurrenceType",
                          "RecurrenceInterval",
                          "RecurrenceDayOfWeekMask",
                          "RecurrenceDayOfMonth",
                          "RecurrenceInstance",
                          "RecurrenceMonthOfYear"
                        };
                    break;
                case 'T' : // Task
                    sType = "Task";
                    m_sConduitFields = "Id, OwnerId, WhoId, Subject, ActivityDate, Status, Priority, Description, IsClosed, LastModifiedDate, ReminderDateTime, IsReminderSet, RecurrenceActivityId, IsRecurrence, RecurrenceStartDateOnly, RecurrenceEndDateOnly, RecurrenceTimeZoneSidKey, RecurrenceType, RecurrenceInterval, RecurrenceDayOfWeekMask, RecurrenceDayOfMonth, RecurrenceInstance, RecurrenceMonthOfYear";
                    break;
                case 'O' :
                    sType = "Opportunity";
                    m_sConduitFields = "Id, OwnerId, LastModifiedDate, AccountId, Account.Name, Name, Description, StageName, Probability, Amount, Type, IsClosed, CloseDate, IsDeleted, IsWon";
                    break;
                case 'M' :
                    sType = "Note";
                    m_sConduitFields = "Id, OwnerId, ParentId, Title, IsPrivate, Body, LastModifiedDate";
                    break;
                case 'B' :
                case 'N' :
                    break;
            }

            try
            {

                // For contacts and accounts the fixed list is extended with every field the
                // describe call reports as string, textarea, phone or email, plus Birthday and
                // Salutation whatever their type.
                if (cType == 'A' || cType == 'C')
                {
                    DescribeSObjectResult describeSObjectResult = m_binding.describeSObject(sType);
                    for (int i = 0; i < describeSObjectResult.fields.GetLength(0); i++)
                    {
                        fieldType fieldType = describeSObjectResult.fields[i].type;
                        string fieldName = describeSObjectResult.fields[i].name;

                        if ((fieldType == fieldType.@string) ||
                        (fieldType == fieldType.textarea) ||
                        (fieldType == fieldType.phone) ||
                        (fieldType == fieldType.email) ||
                        (fieldName == "Birthday") ||
                        (fieldName == "Salutation"))

                        {
                            m_sConduitFields = m_sConduitFields + ", " + fieldName;

                        }
                    }
                }




                // Only events have optional fields: each is added if the describe result lists it
                // and is otherwise logged as excluded, so the query never names a field the API
                // does not know.
                if (saIgnoreFields != null)
                {
                    DescribeSObjectResult describeSObjectResult = m_binding.describeSObject(sType);
                    for (int i = 0; i < saIgnoreFields.Length; i++)
                    {
                        bool foundit = false;
                        for (int j = 0; j < describeSObjectResult.fields.GetLength(0); j++)
                        {
                           if(saIgnoreFields[i] == describeSObjectResult.fields[j].name )
                           {
                                m_sConduitFields = m_sConduitFields + ", " + saIgnoreFields[i];
                                foundit = true;
                           }
                           
                        }
                        if(!foundit)
                        {
                            LogWrite( "Excluding Field: " + saIgnoreFields[i] );
                        }
                    }



                }
                // Every type except contacts and accounts is always limited to records owned by
                // the logged-in user; contacts and accounts are limited only while the owner
                // filter is zero.
                if ((cType != 'A' && cType != 'C') || m_iOwnerFilter == 0)
                {
                    GetUserInfoResult guir = m_binding.getUserInfo();
                    sFilter = " where OwnerId = '" +
                              guir.userId + "'";
                }

                // sLastModified is pasted into the query text as is, so it must already be a valid
                // SOQL datetime; for events it must also be readable by DateTime.Parse below.
                if (sLastModified != null)
                {
                    if (sFilter == null)
                    {
                        // No owner filter was set, so the date condition starts the where clause;
                        // otherwise it is joined with AND.
                        sFilter = " where ";
                    }
                    else
                    {
                        sFilter += " AND ";
    }

                    sFilter = sFilter +
                              "LastModifiedDate > " + sLastModified;
  
    
                }

                string queryString = "select " + m_sConduitFields +
                                     " from " + sType + sFilter;

                LogWrite("Using Query: " + queryString);
   
                m_qRecordCollection = m_binding.query(queryString);
                m_iRecordCount = m_qRecordCollection.size;

                if (m_iRecordCount > 0)
                {
                    LogWrite(m_iRecordCount + " total " + sType + " records found");
                }
                else
                {   
                    LogWrite("No " + sType + " records found");
                }

                // Events changed since the given date also report records deleted between that
                // date and now, which GetRecordsAsString adds after the last batch.
                if (cType == 'D' && sLastModified != null)
                {
                    DateTime latestDate = DateTime.Parse(sLastModified);
                    m_deletedRecords = m_binding.getDeleted(sType, latestDate, DateTime.UtcNow);
                    
                    if (m_deletedRecords.deletedRecords != null) 
                    {    
                        LogWrite(m_deletedRecords.deletedRecords.GetLength(0) + " Deleted Records");
                    }
                }
            }
            catch (Exception e)
            {
                LogWrite("Exception: DLL OpenConduit('" + cType + "')");
                ErrorLogWrite(e.Message, e);
                // A failed opportunity query is logged but shows no message box.
                if (cType != 'O') { MessageBox.Show(e.Message, "SalesForce Query failed", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the record types named by the characters of sConduits, using the same codes as
        /// OpenConduit, and returns true as soon as one type has a record with LastModifiedDate
        /// after sDateTime. For "AT" it counts changed contacts, and only if none are found does it
        /// count tasks. Any failed query makes the whole call return false.
        /// </summary>
        public bool IsUpdated(string sConduits, string sDateTime)
        {
            bool bIsUpdated = false;
            m_binding.QueryOptionsValue = new QueryOptions();
            m_binding.QueryOptionsValue.batchSize = 250;
            m_binding.QueryOptionsValue.batchSizeSpecified = true;

            // Declared outside the loop, so a code that matches no case keeps the previous
            // iteration's type, or null on the first.
            string sType = null;

            char[] conduits = sConduits.ToCharArray();
            for (int i = 0; i < conduits.Length && !bIsUpdated; i++)
            {
                char cType = conduits[i];
                switch (cType) 
                {
                    case 'A' :
                        sType = "Contact";
                        break;
                    case 'C' :
                        sType = "Account";
                        break;
                    case 'D' :
                        sType = "Event";
                        break;
                    case 'T' :
                        sType = "Task";
                        break;
                    case 'O' :
                        sType = "Opportunity";
                        break;
                    case 'M' :
                        sType = "Note";
                        break;
                    case 'B' :
                    case 'N' :
                        break;
                }

                try
                {
                    // A count() query returns no rows; its size field holds the count.
                    string queryString = "select count() from " + sType + " where LastModifiedDate > " + sDateTime;
                    m_qRecordCollection = m_binding.query(queryString);
                    LogWrite(m_qRecordCollection.size + " " + sType + " modified after " + sDateTime);

                    if (m_qRecordCollection.size > 0) bIsUpdated = true;

                }
                catch (Exception e)
                {
                    LogWrite("Exception: DLL IsUpdated('" + sConduits + "')");
                    ErrorLogWrite(e.Message, e);
                    return false;
                }
            }
            return bIsUpdated;
        }

        /// <summary>
        /// Returns the field list of the last OpenConduit, or null if none has run.
        /// </summary>
        public bool GetFieldList(out string sFields)
        {
            sFields = m_sConduitFields;            
            return true;
        }

        /// <summary>
        /// Takes effect on the next OpenConduit call; any non-zero value drops the owner condition
        /// for contacts and accounts.
        /// </summary>
        public bool SetFilter(int iOwnerFilter)
        {
            m_iOwnerFilter = iOwnerFilter;            
            return true;
        }

        /// <summary>
        /// Lists the names of all Contact fields of string, textarea, phone or email type, each
        /// followed by a tab, the last one included. Exceptions from the describe call are not
        /// caught here and reach the caller.
        /// </summary>
        public bool GetFields(out string sFields)
        {
            sFields = "";
            DescribeSObjectResult describeSObjectResult = m_binding.describeSObject("Contact");
            for (int i = 0; i < describeSObjectResult.fields.GetLength(0); i++)
            {
                fieldType fieldType = describeSObjectResult.fields[i].type;
                   if ((fieldType == fieldType.@string) ||
                        (fieldType == fieldType.textarea) ||
                        (fieldType == fieldType.phone) ||
                        (fieldType == fieldType.email))
                    {
                        sFields = sFields + describeSObjectResult.fields[i].name + "\t";
                    }
            }

            return true;
        }

        /// <summary>
        /// Turns the batch in m_qRecordCollection into text: one line per record ending in CRLF,
        /// with each field value encoded by EncodeString and followed by a tab. Returns true when
        /// more batches remain, after fetching the next one, so the caller loops until false. With
        /// batches of 250 and 600 records, the first two calls return 250 rows and true; the third
        /// returns 100 rows, then any deleted ids, and false.
        /// </summary>
        public bool GetRecordsAsString(out string sRecords)
        {
            sRecords = "";
            int iRecord = 0;

            if (m_qRecordCollection.records == null)
            {
                m_qRecordCollection.records = new sObject[0]; // a query that found nothing sends no records
            }

            LogWrite("m_iRecordCount = " + m_iRecordCount);
            LogWrite("m_qRecordCollection size = " + m_qRecordCollection.records.Length);
            try
            {
                for (iRecord = 0; iRecord < m_qRecordCollection.records.Length; iRecord++)
                {
                    sObject so = m_qRecordCollection.records[iRecord];

                    LogWrite("ID: " + so.Id);

                    // Values are taken from the XML elements in Any, in the order the service
                    // returned them.
                    for (int i = 0; i < so.Any.GetLength(0); i++)
                    {
                        sRecords = sRecords + EncodeString(so.Any[i].InnerText) + "\t";
                    }
                    sRecords = sRecords + "\r\n";
                }
            }
            catch (Exception e)
            {
                LogWrite("Exception: GetRecordsAsString() outer loop");
                LogWrite("i = " + iRecord);
                ErrorLogWrite(e.Message, e);
                return false;
            }

            LogWrite("GetRecordsAsString() retrieved " + iRecord + " records of size " + sRecords.Length);

            // The next batch is fetched here, after this batch has been written to sRecords, so
            // the text returned always belongs to the batch that was current on entry.
            if (m_qRecordCollection.done == false)
            {   
                m_qRecordCollection = m_binding.queryMore(m_qRecordCollection.queryLocator);
                m_iRecordCount = m_iRecordCount - m_qRecordCollection.records.Length;

                LogWrite("GetRecordsAsString() more records = true");

                return true;
            }
            else
            {
                // Deleted ids come only with the final batch, one per line with no trailing tab;
                // the field is then nulled so a later call does not repeat them.
                if (m_deletedRecords != null)
                {
                    int iDeletedRecords = 0;
               
                    if (m_deletedRecords.deletedRecords != null) 
                    {    
                        iDeletedRecords = m_deletedRecords.deletedRecords.GetLength(0);
                    }

                    for (iRecord = 0; iRecord < iDeletedRecords; iRecord++)
                    {
                        sRecords = sRecords + m_deletedRecords.deletedRecords[iRecord].id + "\r\n";
                    }

                    m_deletedRecords = null;
                }

                LogWrite("GetRecordsAsString() END");
                return false;
            }
        }

        /// <summary>
        /// Splits the posted text into lines and sends them as creates, updates and deletes. Lines
        /// starting with "Add", "Update" or "Delete" go to the matching array, and any other line,
        /// such as an empty last line, is skipped. The counts must equal the number of lines of
        /// each kind, because they size the arrays and an extra line overruns them. sIds is set by
        /// CreateRecords.
        /// </summary>
        public bool UpdateData(string sPost, int iCreateCount, int iUpdateCount, 
            int iDeleteCount, out string sIds)
        {
            String[] saCreateRecords = new String[iCreateCount];
            String[] saUpdateRecords = new String[iUpdateCount];
            String[] saDeleteRecords = new String[iDeleteCount];
           
            int c=0;
            int u=0;
            int d=0;

            // CRLF is reduced to LF first so that splitting on '\n' leaves no '\r' at the end of
            // the last field.
            sPost = sPost.Replace("\r\n", "\n");
            foreach (String sRecord in sPost.Split('\n'))
            {
                if (sRecord.StartsWith("Add"))
                {
                    saCreateRecords[c] = sRecord;
                    c++;
                }
                else if (sRecord.StartsWith("Update"))
                {
                    saUpdateRecords[u] = sRecord;
                    u++;
                }
                else if (sRecord.StartsWith("Delete"))
                {
                    saDeleteRecords[d] = sRecord;
                    d++;
                }
            
            }

            // The && chain stops at the first step that returns false, so a failed create skips
            // the updates and deletes.
            bool bResult = (CreateRecords(saCreateRecords, out sIds))
                    && (UpdateRecords(saUpdateRecords))
                    && (DeleteRecords(saDeleteRecords));

            return bResult;
        }

        /// <summary>
        /// Sends update lines in batches of 200, each line being
        /// "Update&lt;TAB&gt;type&lt;TAB&gt;Id&lt;TAB&gt;Name=value...". Per-record failures are
        /// only logged and do not change the result. An exception returns false, with earlier
        /// batches already saved. An empty array makes no call and returns true.
        /// </summary>
        public bool UpdateRecords(String[] saUpdateRecords)
        {
            int iQty = saUpdateRecords.Length;
            int iOffset = 0;

            for (int i = 0; i < iQty; i++)
            {
                // A new buffer is allocated at the start of each batch, sized for the records
                // left, up to 200.
                if (i == 0)
                {
                    if (iQty > 200)
                    {
                        m_soaUpdateRecords = new sObject[200];
                    }
                    else
                    {
                        m_soaUpdateRecords = new sObject[iQty];
                    }
                }

                string sRecord = saUpdateRecords[iOffset + i];

                string[] saRecord = sRecord.Split('\t');

                m_soaUpdateRecords[i] = UpdateStringToObject(saRecord);

                // With 450 lines, the first send happens at i = 199 with 200 records, leaving
                // offset 200 and 250 left. i is then reset so the loop restarts at 0, and the
                // second batch is sent at 199 again, leaving offset 400 and 50 left. The last
                // batch of 50 is sent at i = 49.
                if (i == 199 || i == (iQty-1))
                {
                    try
                    {
                        SaveResult[] updResults = m_binding.update(m_soaUpdateRecords);

                        for (int j = 0; j < updResults.Length; j++)
                        {
                            if (!updResults[j].success)
                            {
                                LogWrite("Item " + j.ToString() + " had an error updating.");
                                LogWrite("The error reported was: " + updResults[j].errors[0].message);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogWrite("Exception: DLL UpdateRecords()");
                        ErrorLogWrite(e.Message, e);
                        MessageBox.Show(e.Message, "SalesForce UpdateData failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }

                    // (i+1) records were sent; the next batch starts after them

                    iOffset = iOffset + (i + 1);
                    iQty = iQty - (i + 1);
                    // Set to -1 because the loop's i++ runs next, so the new batch begins at index
                    // 0.
                    i = -1;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends delete lines in the same batches of 200 as UpdateRecords; each line is
        /// "Delete&lt;TAB&gt;Id" and only the Id is used. Records the service refuses are logged
        /// with the reason, and only an exception returns false.
        /// </summary>
        public bool DeleteRecords(String[] saDeleteRecords)
        {
            int iQty = saDeleteRecords.Length;
            int iOffset = 0;

            for (int i = 0; i < iQty; i++)
            {
                if (i == 0)
                {
                    if (iQty > 200)
                    {
                        m_saDeleteRecords = new String[200];
                    }
                    else
                    {
                        m_saDeleteRecords = new String[iQty];
                    }
                }
                string sRecord = saDeleteRecords[iOffset + i];

                string[] saRecord = sRecord.Split('\t');

                // A line without a tab has no second element and throws here, outside the try
                // block.
                m_saDeleteRecords[i] = saRecord[1];

                   if (i == 199 || i == (iQty-1))
                    {
                    try
                    {
                        DeleteResult[] delResults = m_binding.delete(m_saDeleteRecords);
    
                        for (int j = 0; j < delResults.Length; j++)
                        {
                            if (!delResults[j].success)
                            {
                                LogWrite("Couldn't delete " + delResults[j].id + " because: " + delResults[j].errors[0].message);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogWrite("Exception: DLL DeleteRecords()");
                        ErrorLogWrite(e.Message, e);
                        MessageBox.Show(e.Message, "SalesForce DeleteRecords failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }

                    // (i+1) records were sent; the next batch starts after them

                    iOffset = iOffset + (i + 1);
                    iQty = iQty - (i + 1);
                    i = -1;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the service's timestamp and formats it with DateTime.ToString, so the text follows
        /// the current culture.
        /// </summary>
        public bool GetServerTime(out string sDateTime)
        {
            sDateTime = "";

            try
            {
                GetServerTimestampResult gstr = m_binding.getServerTimestamp();
                sDateTime = gstr.timestamp.ToString();
            }
            catch (Exception e)
            {
                LogWrite("Exception: DLL GetServerTime()");
                ErrorLogWrite(e.Message, e);
                MessageBox.Show(e.Message, "SalesForce GetServerTime failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces '=', tab and newline in a value with control characters so the value cannot
        /// break the Name=value, tab and line separators of the exchanged text; DecodeString maps
        /// them back.
        /// </summary>
        private string EncodeString(string sValue)
        {
            sValue = sValue.Replace("=", "\x05");
            sValue = sValue.Replace("\t", "\x06");
            sValue = sValue.Replace("\n", "\x08");
            return sValue;
        }

        /// <summary>
        /// Reverses EncodeString for values arriving in posted lines.
        /// </summary>
        private string DecodeString(string sValue)
        {
            sValue = sValue.Replace("\x05", "=");
            sValue = sValue.Replace("\x06", "\t");
            sValue = sValue.Replace("\x08", "\n");
            return sValue;
        }

        /// <summary>
        /// Appends one numbered, timestamped line to the main log and closes the file again, so
        /// each entry is on disk at once. An empty sLogLine recreates the file instead of
        /// appending, which starts a new log.
        /// </summary>
        private void LogWrite(string sLogLine)
        {
            if (!string.IsNullOrEmpty(m_sLogPath))
            {
                StreamWriter sw;
                if (sLogLine != "")
                {
                    sw = File.AppendText(m_sLogPath);
                }
                else
                {
                    sw = File.CreateText(m_sLogPath);
                }
                string sRecord = "<" + m_iLogLine + "> (" + DateTime.Now.ToString() + ") " + sLogLine;
                sw.WriteLine(sRecord);
                sw.Close();
                m_iLogLine++;           
            }
        }

       /// <summary>
       /// Writes the upper-cased exception type name and a numbered, timestamped message to the
       /// error log, then notes that entry's number in the main log. Each entry takes two lines, so
       /// m_iErrorLogLine counts entries, not lines. An empty message recreates the file.
       /// </summary>
       private void ErrorLogWrite(string sLogLine, Exception e)
        {
            if (!string.IsNullOrEmpty(m_sErrorLogPath))
            {
                StreamWriter sw;
                if (sLogLine != "")
                {
                    sw = File.AppendText(m_sErrorLogPath);
                }
                else
                {
                    sw = File.CreateText(m_sErrorLogPath);
                }
                string exceptionName = e.GetType().FullName.ToUpper();
                sw.WriteLine("Encountered exception: " + exceptionName);

                string sRecord = "<" + m_iErrorLogLine + "> (" + DateTime.Now.ToString() + ") " + sLogLine;
                sw.WriteLine(sRecord);
                sw.Close();
                sLogLine = "ERROR: See errorlog line " + m_iErrorLogLine;
                m_iErrorLogLine++;
                LogWrite(sLogLine);
            }
        }

  		/// <summary>
  		/// Builds a new sObject from "Add&lt;TAB&gt;type&lt;TAB&gt;x&lt;TAB&gt;Name=value...":
  		/// element 1 is the type, element 2 is not read, and each later element becomes an XML
  		/// field element holding its decoded value. Slots 0 to 2 of the element array stay null. An
  		/// element without '=' makes Substring throw.
  		/// </summary>
  		private sObject CreateStringToObject(string[] saRecord)
        {
            sObject so = new sObject();
            so.type = saRecord[1];

            int iLength= saRecord.Length;
            XmlElement[] xa = new XmlElement[iLength];
            XmlDocument xd = new XmlDocument();

            for (int i = 3; i < iLength; i++)
            {
                string sValue = saRecord[i];
                int iEqual = sValue.IndexOf("=");
                xa[i] = xd.CreateElement(sValue.Substring(0, iEqual));
                // ++iEqual moves past the '=' so only the value is kept; "Phone=123" gives element
                // Phone with text 123.
                xa[i].InnerText = DecodeString(sValue.Substring(++iEqual));
            }

            so.Any = xa;

            return so;
        }
		  
  
        /// <summary>
        /// Works like CreateStringToObject but also sets Id from element 2. A field with an empty
        /// value, as "Fax=", is not sent as an element but listed in fieldsToNull, so the service
        /// clears that field instead of leaving it unchanged.
        /// </summary>
        private sObject UpdateStringToObject(string[] saRecord)
        {
            sObject so = new sObject();
            so.type = saRecord[1];
            so.Id = saRecord[2];

            int iLength= saRecord.Length;
            XmlElement[] xa = new XmlElement[iLength];
            XmlDocument xd = new XmlDocument();
            ArrayList fieldsToNull = new ArrayList();

            for (int i = 3; i < iLength; i++)
            {
                string sValue = saRecord[i];
                int iEqual = sValue.IndexOf("=");
                string sName = sValue.Substring(0, iEqual);
                string sContent = sValue.Substring(++iEqual);
                if (sContent != "")
                {
                    xa[i] = xd.CreateElement(sName);
                    xa[i].InnerText = DecodeString(sContent);
                }
                else
                {
                    fieldsToNull.Add(sName);
                }
            }

            so.Any = xa;
            so.fieldsToNull = (String[])fieldsToNull.ToArray(typeof(String));

            return so;
        }
    }
}
