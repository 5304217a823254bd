/*
 * Runs as an XMPP helper in one of two modes chosen from the command line. In direct mode it
 * connects one jabber client with the given credentials and stays running. In that mode it posts a
 * window message to a window of class WindowClass whenever a message arrives. In pipe mode this
 * instance is a controller: RunPipeLoop reads newline-separated commands from PipeHelper and keeps
 * one Program, each with its own JabberClient, per ID in ClientMap. Incoming messages queue in
 * each client's MessagesList, and MessageListThread forwards them over the pipe once a second,
 * then posts a window message.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

using jabber;
using jabber.client;
using jabber.connection;
using bedrock;
using jabber.protocol;
using jabber.protocol.client;

namespace XMPPHelper
{
  class Program
  {
    public static readonly int WM_APP = 0x8000;
    protected string User;
    protected string Password;
    protected string Server;
    protected string Host;
    protected string Resource;
    protected JabberClient Client;
    protected int Port = 5222;
    protected string WindowClass = "BradaVexDlg";
    /// <summary>
    /// WM_APP is 0x8000, so the default message number is 0x8004.
    /// </summary>
    protected int WindowMessage = WM_APP + 4;
    protected int WindowWParam = 0;
    protected int WindowLParam = 0;
    protected bool PipeMode = false;
    /// <summary>
    /// Only the controlling instance fills this map, keyed by the IDs that START supplies.
    /// </summary>
    protected Dictionary<string, Program> ClientMap = new Dictionary<string, Program>();
    /// <summary>
    /// Static, so that the controller setting it ends the loop in MessageListThread.
    /// </summary>
    protected static bool Stopping = false;
    protected PipeHelper PipeHelper;
    /// <summary>
    /// Filled in Client_OnMessage and drained by MessageListThread, both under a lock on the list
    /// itself.
    /// </summary>
    protected List<string> MessagesList = new List<string>();
    /// <summary>
    /// Together with LastTo and LastBody this holds one unsent message to resend after
    /// authentication; a newer SEND overwrites it.
    /// </summary>
    protected bool LastMessageFailed = false;
    protected string LastTo = "";
    protected string LastBody = "";

    [DllImport("User32.dll")]
    public static extern int FindWindow(string lpClassName, string lpWindowName);

    [DllImport("User32.dll")]
    public static extern int PostMessage(int hWnd, int Msg, int wParam, int lParam);


    /// <summary>
    /// Options are matched case-insensitively by prefix, and each value is the text after the first
    /// '='; for example "-Port=5223" sets Port to 5223. Unknown arguments are ignored, and a later
    /// duplicate overwrites an earlier one.
    /// </summary>
    static void Main(string[] args)
    {
      Program sc = new Program();
      Log.Initialize();

      Log.log("XMPPHelper LAUNCH");

      foreach (string arg in args)
      {
        if (arg != null && arg.ToLower().StartsWith("-user="))
        {
          sc.User = arg.Substring(arg.IndexOf("=") + 1);
        }
        else if (arg != null && arg.ToLower().StartsWith("-password="))
        {
          sc.Password = arg.Substring(arg.IndexOf("=") + 1);
        }
        else if (arg != null && arg.ToLower().StartsWith("-server="))
        {
          sc.Server = arg.Substring(arg.IndexOf("=") + 1);
        }
        else if (arg != null && arg.ToLower().StartsWith("-host="))
        {
          sc.Host = arg.Substring(arg.IndexOf("=") + 1);
        }
        else if (arg != null && arg.ToLower().StartsWith("-port="))
        {
          // Convert.ToInt32 throws FormatException on a non-numeric value, and Main does not catch
          // it.
          sc.Port = Convert.ToInt32(arg.Substring(arg.IndexOf("=") + 1));
        }
        else if (arg != null && arg.ToLower().StartsWith("-windowclass="))
        {
          sc.WindowClass = arg.Substring(arg.IndexOf("=") + 1);
        }
        else if (arg != null && arg.ToLower().StartsWith("-windowmessage="))
        {
          sc.WindowMessage = Convert.ToInt32(arg.Substring(arg.IndexOf("=") + 1));
        }
        else if (arg != null && arg.ToLower().StartsWith("-windowwparam="))
        {
          sc.WindowWParam = Convert.ToInt32(arg.Substring(arg.IndexOf("=") + 1));
        }
        else if (arg != null && arg.ToLower().StartsWith("-windowlparam="))
        {
          sc.WindowLParam = Convert.ToInt32(arg.Substring(arg.IndexOf("=") + 1));
        }
        else if (arg != null && arg.ToLower().StartsWith("-pipemode"))
        {
          // Pipe mode takes no value and skips VerifyParameters, since each client's settings
          // arrive later over the pipe.
          sc.PipeMode = true;
        }
        else if (arg != null && arg.ToLower().StartsWith("-resource="))
        {
          sc.Resource = arg.Substring(arg.IndexOf("=") + 1);
        }
      }

      if (sc.PipeMode)
      {
        sc.RunPipeLoop();
      }
      else if (VerifyParameters(sc))
      {
        Console.Out.WriteLine("Connecting...");

        sc.Initialize();
        sc.Connect();

        Console.Out.WriteLine("Connected");

        bool bLoop = true;
        while (bLoop)
        {
          Thread.Sleep(1000);
        }

        sc.Disconnect();
        Console.Out.WriteLine("Disconnected");
      }
      else
      {
        ShowHelp();
      }

      Log.log("XMPPHelper EXIT");
    }

    /// <summary>
    /// Requires a non-empty User, Password, Server and Host and a positive Port; Resource and the
    /// window settings are optional.
    /// </summary>
    protected static bool VerifyParameters(Program client)
    {
      bool bVerified = false;

      if (client != null && client.User != null && client.User.Length > 0 &&
        client.Password != null && client.Password.Length > 0 &&
        client.Server != null && client.Server.Length > 0 &&
        client.Host != null && client.Host.Length > 0 &&
        client.Port > 0)
      {
        bVerified = true;
      }

      return bVerified;
    }

    protected static void ShowHelp()
    {
      Console.Out.WriteLine("Usage:");
      Console.Out.WriteLine("");
      Console.Out.WriteLine("XMPPHelper -User=<Username> -Password=<Password> -Server=<Server> -Host=<Host> [-Port=<Port>]" +
        " [-WindowClass=<WindowClass>] [-WindowMessage=<WindowMessage>] [-WindowWParam=<WindowWParam>] [-WindowLParam=<WindowLParam>]" +
        " [-Resource=<Resource>]");
      Console.Out.WriteLine("  OR ");
      Console.Out.WriteLine("XMPPHelper -PipeMode");
      Console.Out.WriteLine("");
      Console.Out.WriteLine("-User=<Username> (ie, 'bobsmith'; Sometimes requires '@whatever.com' portion)");
      Console.Out.WriteLine("-Password=<Password> (ie, 'password')");
      Console.Out.WriteLine("-Server=<Server> (ie 'talk.google.com'; Server and Host commonly the same)");
      Console.Out.WriteLine("-Host=<Host> (ie, 'gmail.com'; Server and Host commonly the same)");
      Console.Out.WriteLine("-Port=<Port> (ie, 5222; Optional, defaults to 5222)");
      Console.Out.WriteLine("-WindowClass=<WindowClass> (ie, BradaVexDlg; Optional, defaults to BradaVexDlg)");
      Console.Out.WriteLine("-WindowMessage=<WindowMessage> (ie, WM_APP + 4; Optional, defaults to WM_APP + 4 (use actual numeric value))");
      Console.Out.WriteLine("-WindowWParam=<WindowWParam> (defaults to 0; This is the WParam for the WindowMessage sent to the WindowClass)");
      Console.Out.WriteLine("-WindowLParam=<WindowLParam> (defaults to 0; This is the LParam for the WindowMessage sent to the WindowClass)");
      Console.Out.WriteLine("-Resource=<Resource> (optional; Specify a random resource (make up a guid or something) incase multiple clients with same login must connect)");
      Console.Out.WriteLine("-PipeMode (Ignores other parameters, creates a pipe to send/receive data)");
    }

    /// <summary>
    /// Copies the settings into a new JabberClient and wires its events; it must run before
    /// Connect, which uses Client.
    /// </summary>
    protected void Initialize()
    {
      Client = new JabberClient();

      Client.NetworkHost = this.Host;
      Client.User = this.User;
      Client.Server = this.Server;
      Client.Password = this.Password;
      Client.Port = this.Port;
      Client.Resource = this.Resource;

      Client.OnMessage += new MessageHandler(Client_OnMessage);
      Client.OnAuthenticate += new ObjectHandler(Client_OnAuthenticate);
      Client.OnInvalidCertificate += new RemoteCertificateValidationCallback(Client_OnInvalidCertificate);
      Client.OnError += new ExceptionHandler(Client_OnError);
      Client.OnDisconnect += new ObjectHandler(Client_OnDisconnect);
      Client.OnConnect += new StanzaStreamHandler(Client_OnConnect);
      Client.OnStreamError += new ProtocolHandler(Client_OnStreamError);
      Client.OnAuthError += new ProtocolHandler(Client_OnAuthError);
    }

    private void Client_OnAuthError(object sender, XmlElement rp)
    {
      Console.Out.WriteLine("OnAuthError()");
      Log.log("OnAuthError()");
    }

    private void Client_OnStreamError(object sender, XmlElement rp)
    {
      Console.Out.WriteLine("OnStreamError()");
      Log.log("OnStreamError()");
    }

    private void Client_OnConnect(object sender, StanzaStream stream)
    {
      Console.Out.WriteLine("OnConnect()");
      Log.log("OnConnect()");
    }

    private void Client_OnDisconnect(object sender)
    {
      Console.Out.WriteLine("OnDisconnect()");
      Log.log("OnDisconnect()");
    }

    private void Client_OnError(object sender, Exception ex)
    {
      Console.Out.WriteLine("OnError() - " + ex.ToString());
      Log.log("OnError()");
    }

    /// <summary>
    /// Accepts the certificate only when no SSL policy errors are reported.
    /// </summary>
    private bool Client_OnInvalidCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      Console.Out.WriteLine("OnInvalidCertificate()");
      Log.log("OnInvalidCertificate() (Rejecting Invalid Certificate)");

      return sslPolicyErrors == SslPolicyErrors.None;
    }

    private void Client_OnAuthenticate(object sender)
    {
      Console.Out.WriteLine("OnAuthenticate()");
      Log.log("OnAuthenticate()");

      // Resend last message if it failed due to Not Authenticated - this is because we rely on auto-connect from user event being sent
      // to connect, otherwise we wouldn't get the message she was sent.
      if (this.LastMessageFailed)
      {
        Console.Out.WriteLine("OnAuthenticate() resending last message");
        // Only the one stored message is resent; clearing the flag keeps a later authentication
        // from sending it again.
        this.Client.Message(this.LastTo, this.LastBody);
        this.LastMessageFailed = false;
      }
    }

    /// <summary>
    /// In pipe mode the sender and body are queued as one entry joined by '\n'. Their own newlines
    /// are first turned into '\r' so the reader's split on '\n' stays aligned, and a null body
    /// becomes empty. Otherwise the window is notified at once.
    /// </summary>
    private void Client_OnMessage(object sender, Message msg)
    {
      Console.Out.WriteLine("OnMessage() " + msg.From + ": " + msg.Body);
      Log.log("OnMessage()" + msg.From + ": " + msg.Body);

      if (this.PipeMode)
      {
        lock (this.MessagesList)
        {
          MessagesList.Add(translateSend((string)msg.From) + "\n" + translateSend(msg.Body ?? ""));
        }
      }
      else
      {
        SendWindowMessage();
      }
    }

    protected void SendWindowMessage()
    {
      // With a null window name, FindWindow matches by class alone and returns 0 when no such
      // window exists.
      int hwnd = FindWindow(WindowClass, null);
      if (hwnd != 0)
      {
        PostMessage(hwnd, WindowMessage, WindowWParam, WindowLParam);
        Log.log("SendWindowMessage() - Sending message to CL window to indicate new messages");
      }
      else
      {
        Log.log("SendWindowMessage() - Failed to find CL window, unable to notify CL of message changes");
      }
    }

    // Because we're passing newlines as part of our messages within the overall message that's send via the pipe, we have to translate them
    // so that we don't have corrupted messages coming back.
    protected string translateSend(string sMessage)
    {
      // CRLF is replaced first so it becomes one '\r', not two; "a\r\nb\nc" becomes "a\rb\rc".
      sMessage = sMessage.Replace("\r\n", "\r");
      sMessage = sMessage.Replace("\n", "\r");
      return sMessage;
    }

    protected string translateReceive(string sMessage)
    {
      // Every '\r' becomes "\r\n", so a lone '\n' in the original text comes back as "\r\n";
      // "a\rb" becomes "a\r\nb".
      sMessage = sMessage.Replace("\r", "\r\n");
      return sMessage;
    }

    /// <summary>
    /// Connect and then Login; the SEND path also calls this again when the client is not
    /// authenticated.
    /// </summary>
    protected void Connect()
    {
      Console.Out.WriteLine("Connecting to " + User + " (" + Host + ", " + Server + ")");
      Log.log("Connecting to " + User + " (" + Host + ", " + Server + ")");

      Client.Connect();
      Client.Login();
    }

    protected void Disconnect()
    {
      Client.Close();
    }

    /// <summary>
    /// Blocks until both pipes connect, starts the forwarding thread, then handles one command per
    /// pass with a 100 ms pause. Each command is split on '\n'. The first field is the verb, and
    /// the rest are its arguments, consumed in order through iOffset.
    /// </summary>
    protected void RunPipeLoop()
    {
      PipeHelper = new PipeHelper();

      bool bRun = true;
      string sData = null;
      string[] sValues = null;
      string sCommand = null;
      Program oClient = null;
      int iOffset = 0;
      string sID = null;
      Thread oMessageListThread = null;

      Log.log("RunPipeLoop() START");

      PipeHelper.CreatePipes();
      PipeHelper.WaitForConnection();

      oMessageListThread = new Thread(MessageListThread);
      oMessageListThread.Start();

      Log.log("Connection with CL established");

      while (bRun)
      {
        sData = PipeHelper.ReadString();
        if (sData == null && !PipeHelper.IsConnected)
        {
          // The CL closed the pipe without a QUIT: quit all the same
          sData = "QUIT";
        }
        if (sData != null)
        {
          sValues = sData.Split('\n');
          if (sValues != null && sValues.Length > 0)
          {
            sCommand = translateReceive(sValues[0]);
            // START lines are logged as the verb only, which keeps the password field out of the
            // log.
            Log.log("Received message from PC: " + (sCommand.Equals("START", StringComparison.CurrentCultureIgnoreCase) ? sCommand : sData.Replace("\n", "<LF>")));
            iOffset = 1;

            if (sCommand.Equals("QUIT", StringComparison.CurrentCultureIgnoreCase))
            {
              // No more info to read, close it all
              Log.log("Quitting");
              bRun = false;
              Stopping = true;
              // Stopping is set before Join so the forwarding thread leaves its loop, which can
              // take up to its 1 s sleep. The clients are closed only after that thread has ended.
              oMessageListThread.Join();
              this.CloseClients();
            }
            else if (sCommand.Equals("START", StringComparison.CurrentCultureIgnoreCase))
            {
              // START expects seven fields after the verb: ID, user, password, server, host, port
              // and resource. Fewer fields make the indexing throw. An ID already in ClientMap
              // makes Add throw.
              oClient = new Program();

              sID = translateReceive(sValues[iOffset++]);

              oClient.PipeMode = true;
              oClient.User = translateReceive(sValues[iOffset++]);
              oClient.Password = translateReceive(sValues[iOffset++]);
              oClient.Server = translateReceive(sValues[iOffset++]);
              oClient.Host = translateReceive(sValues[iOffset++]);
              oClient.Port = Convert.ToInt32(translateReceive(sValues[iOffset++]));
              oClient.Resource = translateReceive(sValues[iOffset++]);

              oClient.Initialize();
              oClient.Connect();

              ClientMap.Add(sID, oClient);

              Log.log("Starting new client for user: " + oClient.User + " (ID=" + sID + ") (Resource=" + oClient.Resource + ")");
            }
            else if (sCommand.Equals("STOP", StringComparison.CurrentCultureIgnoreCase))
            {
              sID = translateReceive(sValues[iOffset++]);
              // TryGetValue sets oClient to null when the ID is absent. The null check below
              // relies on this, since oClient otherwise still holds the previous command's client.
              ClientMap.TryGetValue(sID, out oClient);
              if (oClient != null)
              {
                Log.log("Stopping client: " + oClient.User);
                oClient.Disconnect();
                ClientMap.Remove(sID);
              }
              else
              {
                Log.log("Unabled to find client for the specified id to stop (" + sID + ")");
              }
            }
            else if (sCommand.Equals("SEND", StringComparison.CurrentCultureIgnoreCase))
            {
              sID = translateReceive(sValues[iOffset++]);
              ClientMap.TryGetValue(sID, out oClient);
              if (oClient != null)
              {
                // Recipient and body are kept without translateReceive, unlike the other fields.
                oClient.LastTo = sValues[iOffset++];
                oClient.LastBody = sValues[iOffset++];
                Log.log("Sending message to " + oClient.LastTo + ": " + oClient.LastBody);
                if (oClient.Client.IsAuthenticated)
                {
                  oClient.LastMessageFailed = false;
                  oClient.Client.Message(oClient.LastTo, oClient.LastBody);
                }
                else
                {
                  Log.log("Send failed, queueing message for next connect");
                  oClient.LastMessageFailed = true;
                  // Reconnects and keeps the message stored; Client_OnAuthenticate sends it once
                  // login succeeds.
                  oClient.Connect();
                }
              }
              else
              {
                Log.log("Failed to find user id to send message to (ID=" + sID + ")");
              }
            }
            else if (sCommand.Equals("LOG", StringComparison.CurrentCultureIgnoreCase))
            {
              Log.log("LOG command received, checking log status");
              // Rereads the registry setting, so file logging can be switched on or off without a
              // restart.
              Log.Initialize();
              Log.log("LOG command received, logging is now " + Log.Enabled);
            }
          }
        }

        Thread.Sleep(100);
      }

      PipeHelper.Close();
      PipeHelper = null;

      Log.log("RunPipeLoop() END");
    }

    /// <summary>
    /// Once a second, drains every client's queue and writes each entry to the pipe, prefixed by
    /// RECEIVE and the client's ID. For client "7", a message "hello" from "a@b" goes out as
    /// "RECEIVE\n7\na@b\nhello".
    /// </summary>
    protected void MessageListThread()
    {
      int iClients = 0;
      int i = 0;
      Program oClient = null;
      int iMessages = 0;
      int j = 0;
      string sID = null;

      bool bSendWindowMessage = false;

      string sMessage = null;

      Log.log("MessageListThread() Running in background to send messages");

      while (!Stopping)
      {
        bSendWindowMessage = false;

        iClients = ClientMap.Keys.Count;
        for (i = 0; i < iClients; i++)
        {
          sID = ClientMap.Keys.ElementAt(i);
          oClient = ClientMap[sID];

          lock (oClient.MessagesList)
          {
            iMessages = oClient.MessagesList.Count;
            for (j = 0; j < iMessages; j++)
            {
              sMessage = translateSend("RECEIVE") + "\n" + translateSend(sID) + "\n" + oClient.MessagesList[j];
              Log.log("Received message from XMPP: " + sMessage.Replace("\n", "<LF>"));

              PipeHelper.WriteString(sMessage);
            }
            if (iMessages > 0)
            {
              bSendWindowMessage = true;
            }
            oClient.MessagesList.Clear();
          }
        }

        // At most one window message is posted per pass, however many messages went out. It is
        // sent through oClient, the last client visited, using that client's window settings.
        if (bSendWindowMessage)
        {
          oClient.SendWindowMessage();
        }

        Thread.Sleep(1000);
      }

      Log.log("MessageListThread() Finishing thread");
    }

    /// <summary>
    /// Disconnects every client in ClientMap and then empties the map; RunPipeLoop calls it only
    /// after the forwarding thread has finished.
    /// </summary>
    protected void CloseClients()
    {
      int iClients = 0;
      int i = 0;
      string sID = null;
      Program oClient = null;

      iClients = ClientMap.Keys.Count;
      for (i = 0; i < iClients; i++)
      {
        sID = ClientMap.Keys.ElementAt(i);
        oClient = ClientMap[sID];

        oClient.Disconnect();
        oClient = null;
      }

      ClientMap.Clear();
    }
  }
}
