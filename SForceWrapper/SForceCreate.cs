/*
 * Sends Add lines to Salesforce in batches of at most 200 through m_binding.create, turning each
 * tab-separated line into an sObject with CreateStringToObject. The one loop walks the whole
 * input: after each send it moves iOffset past the records just sent and resets its counter, so
 * the next slice starts again at index 0. The shared field m_soaCreateRecords is reallocated at
 * the start of every batch. Any exception is logged, shown in a message box and ends the call with
 * false.
 */
using System;
using SForceWrapper.SForceAPI;
using System.Windows.Forms;


namespace SForce
{
    public partial class SForce
    {
        // sIds: one line for each Add record, its CL id (third field) and the Id that create returned
        public bool CreateRecords(String[] saCreateRecords, out string sIds)
        {
            int iQty = saCreateRecords.Length;
            int iOffset = 0;
            sIds = "";

            for (int i = 0; i < iQty; i++)
            {
                if (i == 0)
                {
                    // Sized to the batch: 260 lines give a first array of 200 and, after the
                    // reset, a second one of 60.
                    if (iQty > 200)
                    {
                        m_soaCreateRecords = new sObject[200];
                    }
                    else
                    {
                        m_soaCreateRecords = new sObject[iQty];
                    }
                }

                string sRecord = saCreateRecords[iOffset + i];

                string[] saRecord = sRecord.Split('\t');

                m_soaCreateRecords[i] = CreateStringToObject(saRecord);

                // A batch is sent when it holds 200 records or the last remaining line has been
                // added.
                if (i == 199 || i == (iQty-1))
                {
                    try
                    {
                        SaveResult[] crtResults = m_binding.create(m_soaCreateRecords);

                        for (int j = 0; j < crtResults.Length; j++)
                        {
                            if (!crtResults[j].success)
                            {
                                LogWrite("Item " + j.ToString() + " had an error creating.");
                                LogWrite("The error reported was: " + crtResults[j].errors[0].message);
                            }
                            // Results are matched to input lines by position inside the batch. A
                            // failed record still gets a line, with an empty Id if none came back.
                            sIds = sIds + saCreateRecords[iOffset + j].Split('\t')[2] + "\t" + crtResults[j].id + "\r\n";
                        }
                    }
                    catch (Exception e)
                    {
                        LogWrite("Exception: DLL CreateRecords()");
                        ErrorLogWrite(e.Message, e);
                        MessageBox.Show(e.Message, "SalesForce CreateRecords failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // Batches sent before the failure stay created, and their lines stay in
                        // sIds.
                        return false;
                    }

                    // (i+1) records were sent; the next batch starts after them

                    iOffset = iOffset + (i + 1);
                    iQty = iQty - (i + 1);
                    // -1 so that the loop's increment starts the next batch at 0. Once iQty
                    // reaches 0 the loop ends.
                    i = -1;
                }
            }

            // An empty input sends nothing and returns true with sIds left empty.
            return true;
        }
    }
}
