// Stand-in for the jabber-net XMPP client library, which no package registry serves: a small working
// XMPP client over TCP (STARTTLS when offered, SASL PLAIN, resource binding, presence, chat messages),
// with only the members that XMPPHelper's Program.cs uses. Events are raised on the reader thread.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using bedrock;
using jabber.connection;
using jabber.protocol;
using jabber.protocol.client;

namespace bedrock
{
  public delegate void ObjectHandler(object sender);
  public delegate void ExceptionHandler(object sender, Exception ex);
}

namespace jabber.protocol
{
  public delegate void ProtocolHandler(object sender, XmlElement rp);
}

namespace jabber.protocol.client
{
  public class Message
  {
    public string From;
    public string Body;
  }
}

namespace jabber.connection
{
  public delegate void StanzaStreamHandler(object sender, StanzaStream stream);

  // The socket of one connection and the stream over it (the TLS stream once STARTTLS is done)
  public class StanzaStream
  {
    internal TcpClient Socket;
    internal Stream Stream;

    internal void Write(string sXml)
    {
      byte[] buffer = Encoding.UTF8.GetBytes(sXml);
      lock (this)
      {
        Stream.Write(buffer, 0, buffer.Length);
      }
    }
  }
}

namespace jabber.client
{
  public delegate void MessageHandler(object sender, Message msg);

  public class JabberClient
  {
    private const string SASL = "urn:ietf:params:xml:ns:xmpp-sasl";
    private StanzaStream m_stream;

    public string NetworkHost;
    public string Server;
    public string User;
    public string Password;
    public int Port = 5222;
    public string Resource;
    public bool IsAuthenticated { get; private set; }

    public event MessageHandler OnMessage;
    public event ObjectHandler OnAuthenticate;
    public event RemoteCertificateValidationCallback OnInvalidCertificate;
    public event ExceptionHandler OnError;
    public event ObjectHandler OnDisconnect;
    public event StanzaStreamHandler OnConnect;
    public event ProtocolHandler OnStreamError;
    public event ProtocolHandler OnAuthError;

    // Opens the TCP connection to NetworkHost (or Server) and Port, closing any earlier one
    public void Connect()
    {
      Close();
      try
      {
        StanzaStream stream = new StanzaStream();
        stream.Socket = new TcpClient(NetworkHost ?? Server, Port);
        stream.Stream = stream.Socket.GetStream();
        m_stream = stream;
        OnConnect?.Invoke(this, stream);
      }
      catch (Exception ex)
      {
        OnError?.Invoke(this, ex);
      }
    }

    // Starts the stream on the open connection; OnAuthenticate is raised once the session is ready
    public void Login()
    {
      StanzaStream stream = m_stream;
      if (stream != null)
      {
        new Thread(() => Run(stream)) { IsBackground = true }.Start();
      }
    }

    public void Message(string to, string body)
    {
      Write("<message to='" + SecurityElement.Escape(to) + "' type='chat'><body>" + SecurityElement.Escape(body) + "</body></message>");
    }

    public void Close()
    {
      StanzaStream stream = Interlocked.Exchange(ref m_stream, null);
      if (stream == null)
      {
        return;
      }
      IsAuthenticated = false;
      try
      {
        stream.Write("</stream:stream>");
      }
      catch (Exception)
      {
        // the connection is gone already
      }
      stream.Socket.Close();
      OnDisconnect?.Invoke(this);
    }

    private void Write(string sXml)
    {
      StanzaStream stream = m_stream;
      try
      {
        stream?.Write(sXml);
      }
      catch (Exception ex)
      {
        OnError?.Invoke(this, ex);
      }
    }

    private void Run(StanzaStream stream)
    {
      try
      {
        XmlReader reader = null;
        bool bRestart = true;
        while (true)
        {
          if (bRestart)
          {
            stream.Write("<?xml version='1.0'?><stream:stream to='" + SecurityElement.Escape(Server) +
              "' version='1.0' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams'>");
            reader = XmlReader.Create(stream.Stream);
            reader.MoveToContent();
          }
          if (!reader.Read() || reader.NodeType == XmlNodeType.EndElement)
          {
            break;
          }
          bRestart = false;
          if (reader.NodeType == XmlNodeType.Element)
          {
            // The subtree reader stops on the stanza's end, so nothing past it is read before it is handled
            XmlDocument doc = new XmlDocument();
            doc.Load(reader.ReadSubtree());
            bRestart = Handle(stream, doc.DocumentElement);
          }
        }
      }
      catch (Exception ex)
      {
        if (m_stream == stream)
        {
          OnError?.Invoke(this, ex);
        }
      }
      if (m_stream == stream)
      {
        Close();
      }
    }

    // Handles one top-level element; true when the stream must be opened again
    private bool Handle(StanzaStream stream, XmlElement el)
    {
      switch (el.LocalName)
      {
        case "features":
          if (el["starttls", "urn:ietf:params:xml:ns:xmpp-tls"] != null)
          {
            stream.Write("<starttls xmlns='urn:ietf:params:xml:ns:xmpp-tls'/>");
          }
          else if (el["mechanisms", SASL] != null)
          {
            // Only SASL PLAIN is sent, whatever mechanisms the server lists, whereas jabber-net
            // can also authenticate with others such as DIGEST-MD5.
            stream.Write("<auth xmlns='" + SASL + "' mechanism='PLAIN'>" +
              Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + User + "\0" + Password)) + "</auth>");
          }
          else if (el["bind", "urn:ietf:params:xml:ns:xmpp-bind"] != null)
          {
            stream.Write("<iq type='set' id='bind'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'>" +
              (string.IsNullOrEmpty(Resource) ? "" : "<resource>" + SecurityElement.Escape(Resource) + "</resource>") + "</bind></iq>");
          }
          return false;
        case "proceed":
          SslStream ssl = new SslStream(stream.Stream, false, (sender, certificate, chain, errors) =>
            errors == SslPolicyErrors.None || (OnInvalidCertificate != null && OnInvalidCertificate(this, certificate, chain, errors)));
          ssl.AuthenticateAsClient(Server);
          stream.Stream = ssl;
          return true;
        case "success":
          return true;
        case "failure":
          if (el.NamespaceURI == SASL)
          {
            OnAuthError?.Invoke(this, el);
          }
          return false;
        case "error":
          OnStreamError?.Invoke(this, el);
          return false;
        case "iq":
          if (el.GetAttribute("id") == "bind" && el.GetAttribute("type") == "result")
          {
            stream.Write("<presence/>");
            IsAuthenticated = true;
            OnAuthenticate?.Invoke(this);
          }
          return false;
        case "message":
          // This Message keeps only the sender and body, whereas jabber-net's Message is an
          // XmlElement that holds the whole stanza.
          OnMessage?.Invoke(this, new Message { From = el.GetAttribute("from"), Body = el["body"]?.InnerText });
          return false;
      }
      return false;
    }
  }
}
