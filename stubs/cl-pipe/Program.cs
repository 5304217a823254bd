// Stand-in for the CL program's end of XMPPHelper's named pipes (XMPPHelper -PipeMode is the server):
// each line of standard input is sent as one message, its tab-separated fields joined by \n, and each
// message that comes back is printed with \n shown as a tab. Ends when XMPPHelper closes its pipe.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace ClPipe
{
  public class Program
  {
    static void Main(string[] args)
    {
      NamedPipeClientStream output = new NamedPipeClientStream(".", "clxpipe_cl_to_xmpp", PipeDirection.Out);
      NamedPipeClientStream input = new NamedPipeClientStream(".", "clxpipe_xmpp_to_cl", PipeDirection.In);
      output.Connect();
      input.Connect();

      Thread oReader = new Thread(() =>
      {
        string sMessage;
        while ((sMessage = ReadMessage(input)) != null)
        {
          Console.Out.WriteLine(sMessage.Replace("\n", "\t"));
        }
      });
      oReader.Start();

      string sLine;
      while ((sLine = Console.In.ReadLine()) != null)
      {
        WriteMessage(output, sLine.Replace("\t", "\n"));
      }
      oReader.Join();
    }

    // [int32 total length][int32 length][UTF-16LE text], as PipeHelper frames it
    public static void WriteMessage(Stream pipe, string sMessage)
    {
      byte[] buffer = Encoding.Unicode.GetBytes(sMessage);
      MemoryStream ms = new MemoryStream();
      ms.Write(BitConverter.GetBytes(buffer.Length + 4), 0, 4);
      ms.Write(BitConverter.GetBytes(buffer.Length), 0, 4);
      ms.Write(buffer, 0, buffer.Length);
      pipe.Write(ms.ToArray(), 0, (int)ms.Length);
      pipe.Flush();
    }

    // Returns null once the pipe is closed
    public static string ReadMessage(Stream pipe)
    {
      byte[] header = ReadBytes(pipe, 8);
      byte[] buffer = header == null ? null : ReadBytes(pipe, BitConverter.ToInt32(header, 4));
      return buffer == null ? null : Encoding.Unicode.GetString(buffer);
    }

    private static byte[] ReadBytes(Stream pipe, int length)
    {
      byte[] buffer = new byte[length];
      for (int read = 0, n; read < length; read += n)
      {
        if ((n = pipe.Read(buffer, read, length - read)) <= 0)
        {
          return null;
        }
      }
      return buffer;
    }
  }
}
