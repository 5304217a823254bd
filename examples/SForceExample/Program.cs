// Does the CL program's part with SForceWrapper.dll: each line of standard input is one call, its arguments
// tab-separated, and what the call returns is printed. UpdateData takes the Add/Update/Delete lines that
// follow it, up to an empty line.
using System;
using System.Linq;

namespace SForceExample
{
    class Program
    {
        static void Main(string[] args)
        {
            SForce.SForce sf = new SForce.SForce();
            string sLine;
            // Each line read is handled as one call, and the loop ends when standard input reaches
            // its end.
            while ((sLine = Console.In.ReadLine()) != null)
            {
                // The call name is a[0] and its arguments follow it; a line with fewer fields than
                // its call reads throws IndexOutOfRangeException, which nothing here catches, so
                // the program stops.
                string[] a = sLine.Split('\t');
                string sOut = null;
                string sOut2 = null;
                bool bResult = false;
                switch (a[0])
                {
                    case "SetLogPaths": bResult = sf.SetLogPaths(a[1], a[2]); break;
                    // Connect<TAB>user[<TAB>url]<TAB>password: SForce reads a URL after a tab in the username
                    case "Connect": bResult = sf.Connect(string.Join("\t", a, 1, a.Length - 2), a[a.Length - 1]); break;
                    case "SessionConnect": bResult = sf.SessionConnect(a[1], a[2]); break;
                    case "GetSessionID": bResult = sf.GetSessionID(out sOut, out sOut2); break;
                    // A filter that is not a whole number throws FormatException here.
                    case "SetFilter": bResult = sf.SetFilter(Convert.ToInt32(a[1])); break;
                    // Here and in OpenModified, only the argument's first character is passed, and
                    // an empty argument throws IndexOutOfRangeException.
                    case "OpenConduit": bResult = sf.OpenConduit(a[1][0]); break;
                    case "OpenModified": bResult = sf.OpenModified(a[1][0], a[2]); break;
                    case "GetFieldList": bResult = sf.GetFieldList(out sOut); break;
                    case "GetFields": bResult = sf.GetFields(out sOut); break;
                    case "IsUpdated": bResult = sf.IsUpdated(a[1], a[2]); break;
                    case "GetServerTime": bResult = sf.GetServerTime(out sOut); break;
                    case "GetRecordsAsString":
                        // Each chunk is printed as it arrives; the loop exits only when the call
                        // returns false, so the line printed after it always reports False.
                        while (bResult = sf.GetRecordsAsString(out sOut))
                        {
                            Console.Out.Write(sOut);
                        }
                        break;
                    case "UpdateData":
                        string sPost = "";
                        while ((sLine = Console.In.ReadLine()) != null && sLine != "")
                        {
                            sPost = sPost + sLine + "\r\n";
                        }
                        // Splitting on LF leaves a CR on each piece and an empty last piece,
                        // neither of which changes the prefix counts: lines Add, Add and Delete
                        // give 2, 0 and 1.
                        string[] saPost = sPost.Split('\n');
                        bResult = sf.UpdateData(sPost, saPost.Count(s => s.StartsWith("Add")), saPost.Count(s => s.StartsWith("Update")),
                            saPost.Count(s => s.StartsWith("Delete")), out sOut);
                        break;
                    // The continue skips the result lines below, so an unknown call prints only
                    // this message.
                    default: Console.Out.WriteLine("Unknown call: " + a[0]); continue;
                }
                Console.Out.WriteLine(a[0] + " returned " + bResult);
                // A newline is added only when sOut does not already end with one.
                Console.Out.Write(sOut == null ? "" : sOut + (sOut.EndsWith("\n") ? "" : "\n"));
                Console.Out.Write(sOut2 == null ? "" : sOut2 + "\n");
            }
        }
    }
}
