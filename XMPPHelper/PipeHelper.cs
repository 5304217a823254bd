/*
 * Acts as the server end of two one-way named pipes, one read from and one written to, and
 * exchanges length-prefixed UTF-16 strings over them. CreatePipes must run first; it starts one
 * thread per pipe that blocks until a client connects, while WaitForConnection polls IsConnected.
 * ReadString and WriteString frame each message the same way: a 4-byte total length, a 4-byte
 * string length, then the string bytes. A short read sets InputClosed, which keeps IsConnected
 * false from then on.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace XMPPHelper
{
  class PipeHelper
  {
    public static readonly string PIPE_OUTPUT = "clxpipe_xmpp_to_cl";
    public static readonly string PIPE_INPUT = "clxpipe_cl_to_xmpp";

    private NamedPipeServerStream OutputPipe;
    private NamedPipeServerStream InputPipe;
    private bool InputClosed = false;

    public void CreatePipes()
    {
      // Each pipe name allows a single server instance, and the asynchronous option lets
      // BeginWrite work on the output pipe.
      InputPipe = new NamedPipeServerStream(PIPE_INPUT, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
      OutputPipe = new NamedPipeServerStream(PIPE_OUTPUT, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

      Thread oInputThread;
      Thread oOutputThread;

      // The waits run on their own threads because WaitForConnection blocks until a client opens
      // that pipe, so CreatePipes returns at once.
      oInputThread = new Thread(WaitForInputPipe);
      oOutputThread = new Thread(WaitForOutputPipe);

      oInputThread.Start();
      oOutputThread.Start();
    }

    public bool IsConnected
    {
      get
      {
        return !InputClosed && InputPipe.IsConnected && OutputPipe.IsConnected;
      }
    }

    public void WaitForConnection()
    {
      // Polls every 100 ms with no timeout, so it returns only once both pipes are connected and
      // no short read has happened.
      while (!IsConnected)
      {
        Thread.Sleep(100);
      }
    }

    protected void WaitForInputPipe()
    {
      if (!InputPipe.IsConnected)
      {
        InputPipe.WaitForConnection();
      }
    }

    protected void WaitForOutputPipe()
    {
      if (!OutputPipe.IsConnected)
      {
        OutputPipe.WaitForConnection();
      }
    }

    public string ReadString()
    {
      string sData = null;
      byte[] bufferLength = null;
      byte[] buffer = null;
      int length = 0;

      try
      {
        // The full length comes first, then the length of the string, as WriteString sends them
        bufferLength = ReadBytes(4);
        bufferLength = ReadBytes(4);
        if (bufferLength.Length < 4)
        {
          // The CL has closed its end of the pipe
          InputClosed = true;
          return null;
        }
        // BitConverter uses the machine's byte order here, the same order GetBytes uses in
        // WriteString.
        length = BitConverter.ToInt32(bufferLength, 0);
        if (length < 0)
        {
          Log.log("ReadString() invalid length: " + length);
        }
        else
        {
          // ReadBytes can return fewer than length bytes if the pipe ends early, so the decode
          // uses the actual buffer length.
          buffer = ReadBytes(length);
          sData = Encoding.Unicode.GetString(buffer, 0, buffer.Length);
        }
      }
      catch (IOException e)
      {
        Console.WriteLine("ReadString() exception: " + e.ToString());
        Log.log("ReadString()", e);
        // Unable to read, whatever, keep trying
      }

      // Null means a short header, a negative length or an IOException; only the short header sets
      // InputClosed.
      return sData;
    }

    /// <summary>
    /// Reads chunks of at most 4096 bytes until length bytes are gathered or Read returns 0. For
    /// example, a length of 10000 takes reads of 4096, 4096 and 1808 bytes. A length of 0 returns
    /// an empty array without reading.
    /// </summary>
    private byte[] ReadBytes(int length)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        byte[] chunk = new byte[Math.Min(length, 4096)];
        int remaining = length;
        while (remaining > 0)
        {
          int read = InputPipe.Read(chunk, 0, Math.Min(chunk.Length, remaining));
          if (read <= 0)
          {
            break;
          }
          ms.Write(chunk, 0, read);
          remaining -= read;
        }
        return ms.ToArray();
      }
    }

    // http://msdn.microsoft.com/en-us/library/system.io.pipes.pipestream.write.aspx
    public bool WriteString(string sData)
    {
      byte[] fullBuffer;
      byte[] buffer;
      byte[] bufferFullLength = null;
      byte[] bufferLength;
      bool bSuccess = false;

      MemoryStream msFullBuffer = new MemoryStream();

      try
      {
        buffer = Encoding.Unicode.GetBytes(sData);
        bufferLength = BitConverter.GetBytes(buffer.Length);
        // Example: "hi" is 4 bytes in UTF-16, so the header holds 8 and then 4, and 12 bytes go
        // out in all.
        bufferFullLength = BitConverter.GetBytes(buffer.Length + bufferLength.Length);
        msFullBuffer.Write(bufferFullLength, 0, 4);
        msFullBuffer.Write(bufferLength, 0, 4);
        msFullBuffer.Write(buffer, 0, buffer.Length);
        fullBuffer = msFullBuffer.ToArray();

        // The asynchronous write is started but its completion is never awaited, so a true result
        // means only that the write began.
        OutputPipe.BeginWrite(fullBuffer, 0, fullBuffer.Length, null, new Object());
        bSuccess = true;
      }
      catch (IOException e)
      {
        Console.WriteLine("WriteString() exception: " + e.ToString());
        Log.log("WriteString()", e);
      }

      return bSuccess;
    }

    /// <summary>
    /// Both fields are null afterwards, so CreatePipes must run again before any other member is
    /// used.
    /// </summary>
    public void Close()
    {
      InputPipe.Disconnect();
      OutputPipe.Disconnect();
      InputPipe.Close();
      OutputPipe.Close();
      InputPipe = null;
      OutputPipe = null;
    }
  }
}
