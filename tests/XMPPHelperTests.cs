/*
 * Runs XMPPHelper.exe as a child process under mono against a real prosody server and checks its
 * standard output, its log file and its named-pipe protocol. Prosody is an xUnit class fixture, so
 * the tests of XMPPHelperTests share one server. It registers the two users in a temporary data
 * folder, starts prosody on a free loopback port and polls until the port accepts connections.
 * Helper gathers the child's output lines under a lock so that WaitFor can poll them from the test
 * thread. In pipe mode the tests play the CL through Pipes, which reuses ClPipe.Program's message
 * framing. The registry log folder is set and removed around the tests that depend on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using jabber.client;
using Microsoft.Win32;
using Xunit;

namespace Backend.Tests
{
  // A real prosody on a free loopback port, with the users alice (secret) and bob (secret2)
  public class Prosody : IDisposable
  {
    public readonly int Port;
    /// <summary>
    /// A fresh folder per fixture, deleted in Dispose.
    /// </summary>
    private readonly string m_sData = Path.Combine(Path.GetTempPath(), "prosody-" + Guid.NewGuid().ToString("N"));
    private readonly Process m_process;

    public Prosody()
    {
      Port = FreePort();
      Directory.CreateDirectory(m_sData);
      // The users are registered and each registration waited for before the server starts.
      Start("prosodyctl", "register alice localhost secret").WaitForExit();
      Start("prosodyctl", "register bob localhost secret2").WaitForExit();
      m_process = Start("prosody", "");
      // Up to 100 tries 200 ms apart, about 20 seconds. If the port never opens, the constructor
      // still returns and the tests fail on their own waits.
      for (int i = 0; i < 100; i++, Thread.Sleep(200))
      {
        try
        {
          new TcpClient("127.0.0.1", Port).Close();
          return;
        }
        catch (SocketException)
        {
          // not listening yet
        }
      }
    }

    public static int FreePort()
    {
      // Port 0 lets the system choose a free port. The listener is stopped so that prosody can
      // bind that port.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return iPort;
    }

    private Process Start(string sProgram, string sArgs)
    {
      // Each prosodyctl and prosody call reads the same prosody.cfg.lua from the test output
      // folder. The port and data folder are passed in the environment.
      ProcessStartInfo info = new ProcessStartInfo(sProgram, "--config " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prosody.cfg.lua") + " " + sArgs)
      {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
      };
      info.EnvironmentVariables["XMPP_PORT"] = Port.ToString();
      info.EnvironmentVariables["XMPP_DATA"] = m_sData;
      Process process = Process.Start(info);
      // Reading the redirected streams asynchronously keeps the child from blocking on a full
      // pipe.
      process.BeginOutputReadLine();
      process.BeginErrorReadLine();
      return process;
    }

    public void Dispose()
    {
      m_process.Kill();
      // The process is waited for before its data folder is deleted.
      m_process.WaitForExit();
      Directory.Delete(m_sData, true);
    }
  }

  // XMPPHelper.exe run under mono as the CL runs it, its standard output collected
  public class Helper : IDisposable
  {
    public readonly Process Process;
    private readonly List<string> m_lines = new List<string>();

    public Helper(string sArgs, string sWindows = null)
    {
      ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XMPPHelper.exe") + " " + sArgs)
      {
        UseShellExecute = false, RedirectStandardOutput = true
      };
      info.EnvironmentVariables["USER32_WINDOWS"] = sWindows ?? "";
      Process = Process.Start(info);
      // A null Data marks the end of the stream and is not stored.
      Process.OutputDataReceived += (sender, e) => { lock (m_lines) if (e.Data != null) m_lines.Add(e.Data); };
      Process.BeginOutputReadLine();
    }

    public string Output
    {
      get
      {
        lock (m_lines)
        {
          return string.Join("\n", m_lines);
        }
      }
    }

    // True once sText has been printed iCount times, within 20 seconds
    public bool WaitFor(string sText, int iCount = 1)
    {
      // 200 checks 100 ms apart give the 20 seconds. The lock is needed because lines are added on
      // another thread.
      for (int i = 0; i < 200; i++, Thread.Sleep(100))
      {
        lock (m_lines)
        {
          // Counts matching lines, not occurrences within a line.
          if (m_lines.Count(l => l.Contains(sText)) >= iCount)
          {
            return true;
          }
        }
      }
      return false;
    }

    public void Dispose()
    {
      if (!Process.HasExited)
      {
        Process.Kill();
      }
    }
  }

  public class XMPPHelperTests : IClassFixture<Prosody>
  {
    private readonly Prosody m_prosody;

    public XMPPHelperTests(Prosody prosody)
    {
      m_prosody = prosody;
    }

    private string Account(string sUser, string sPassword)
    {
      // Server is the XMPP domain of the account, and Host is the address actually connected to.
      return "-User=" + sUser + " -Password=" + sPassword + " -Server=localhost -Host=127.0.0.1 -Port=" + m_prosody.Port;
    }

    private static void SetLogFolder(string sFolder)
    {
      // Mono keeps a registry key that a process has read: the key goes, so that XMPPHelper reads it anew
      Registry.CurrentUser.DeleteSubKeyTree(@"Software\BradaVex", false);
      if (sFolder != null)
      {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\BradaVex"))
        {
          key.SetValue("PPCLog", sFolder);
        }
      }
    }

    [Fact]
    public void MissingArgumentsShowUsage()
    {
      using (Helper helper = new Helper("-User=alice -Password=secret"))
      {
        Assert.True(helper.Process.WaitForExit(20000));
        // The parameterless WaitForExit also waits for the asynchronous output handlers to finish,
        // so Output is complete before it is checked.
        helper.Process.WaitForExit();
        // Incomplete arguments print the usage text and stop before any connection attempt.
        Assert.Contains("XMPPHelper -PipeMode", helper.Output);
        Assert.DoesNotContain("Connecting", helper.Output);
      }
    }

    [Fact]
    public void DirectModeLogsInPrintsMessagesAndLogsToTheRegistryFolder()
    {
      string sFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(sFolder);
      SetLogFolder(sFolder);
      try
      {
        using (Helper helper = new Helper(Account("alice", "secret") + " -Resource=direct"))
        {
          Assert.True(helper.WaitFor("OnAuthenticate()"));

          JabberClient bob = new JabberClient { NetworkHost = "127.0.0.1", Server = "localhost", Port = m_prosody.Port, User = "bob", Password = "secret2", Resource = "t" };
          ManualResetEvent authenticated = new ManualResetEvent(false);
          bob.OnAuthenticate += sender => authenticated.Set();
          bob.Connect();
          bob.Login();
          // Bob must be authenticated before his message can be routed to alice.
          Assert.True(authenticated.WaitOne(20000));
          bob.Message("alice@localhost", "hello alice");

          Assert.True(helper.WaitFor("OnMessage() bob@localhost/t: hello alice"));
          // no CL window is open: the notice is logged and the program goes on
          Assert.True(helper.WaitFor("Failed to find CL window"));
          Assert.False(helper.Process.HasExited);
          bob.Close();
        }
        // The log line has no space after "OnMessage()", unlike standard output. The file is read
        // after the helper has been killed.
        Assert.Contains("OnMessage()bob@localhost/t: hello alice", File.ReadAllText(Path.Combine(sFolder, "LanviRioLog.txt")));
      }
      finally
      {
        SetLogFolder(null);
      }
    }

    [Fact]
    public void WrongPasswordReportsAuthErrorWithoutEnding()
    {
      using (Helper helper = new Helper(Account("alice", "wrong")))
      {
        Assert.True(helper.WaitFor("OnAuthError()"));
        // Leaves time to show that it neither authenticates later nor exits.
        Thread.Sleep(1000);
        Assert.DoesNotContain("OnAuthenticate()", helper.Output);
        Assert.False(helper.Process.HasExited);
      }
    }

    // The CL's end of the pipes
    private class Pipes : IDisposable
    {
      public readonly NamedPipeClientStream Output = new NamedPipeClientStream(".", "clxpipe_cl_to_xmpp", PipeDirection.Out);
      public readonly NamedPipeClientStream Input = new NamedPipeClientStream(".", "clxpipe_xmpp_to_cl", PipeDirection.In);

      public Pipes()
      {
        Output.Connect(20000);
        // Output is connected first, then Input, each with a 20-second limit.
        Input.Connect(20000);
      }

      public void Send(params string[] fields)
      {
        ClPipe.Program.WriteMessage(Output, string.Join("\n", fields));
      }

      // The next message from XMPPHelper, read within 20 seconds
      public string Read()
      {
        string sReceived = null;
        // Reading on a separate thread lets a missing reply fail the test after 20 seconds instead
        // of blocking it.
        Thread reader = new Thread(() => sReceived = ClPipe.Program.ReadMessage(Input));
        reader.Start();
        Assert.True(reader.Join(20000));
        return sReceived;
      }

      public void Dispose()
      {
        Output.Dispose();
        Input.Dispose();
      }
    }

    [Fact]
    public void PipeModeStartsAccountsAndPassesMessagesBothWays()
    {
      using (Helper helper = new Helper("-PipeMode", "Other,BradaVexDlg"))
      using (Pipes pipes = new Pipes())
      {
        string sPort = m_prosody.Port.ToString();
        // After the account id, the fields follow Account's order of user, password, server, host
        // and port, then the resource.
        pipes.Send("START", "1", "alice", "secret", "localhost", "127.0.0.1", sPort, "r1");
        pipes.Send("START", "2", "bob", "secret2", "localhost", "127.0.0.1", sPort, "r2");
        // Each authenticated account prints the text twice, so two accounts give four lines.
        Assert.True(helper.WaitFor("OnAuthenticate()", 4));

        // the server's error answer has no body: it comes through with an empty one
        pipes.Send("SEND", "1", "nobody@localhost", "hello");
        // The reply is tagged with the sending account's id, 1.
        Assert.Equal("RECEIVE\n1\nnobody@localhost\n", pipes.Read());

        pipes.Send("SEND", "1", "bob@localhost", "hello bob");
        // A message to bob arrives tagged with bob's account id 2 and alice's full JID as sender.
        Assert.Equal("RECEIVE\n2\nalice@localhost/r1\nhello bob", pipes.Read());
        // A received message also produces a PostMessage call, logged to standard output.
        Assert.True(helper.WaitFor("PostMessage(hWnd=2, Msg=32772, wParam=0, lParam=0)"));

        pipes.Send("STOP", "2");
        // STOP of account 2 disconnects it while account 1 stays connected.
        Assert.True(helper.WaitFor("OnDisconnect()"));
        pipes.Send("QUIT");
        // QUIT ends the process.
        Assert.True(helper.Process.WaitForExit(20000));
      }
    }

    [Fact]
    public void PipeModeEndsWhenTheClClosesThePipes()
    {
      using (Helper helper = new Helper("-PipeMode"))
      {
        using (Pipes pipes = new Pipes())
        {
          pipes.Send("START", "1", "alice", "secret", "localhost", "127.0.0.1", m_prosody.Port.ToString(), "r3");
          Assert.True(helper.WaitFor("OnAuthenticate()", 2));
        }
        // Disposing Pipes closes the CL's ends, which by itself ends the helper.
        Assert.True(helper.Process.WaitForExit(20000));
        Assert.True(helper.WaitFor("OnDisconnect()"));
      }
    }

    [Fact]
    public void PipeModeStopOfUnknownIdIsLoggedAndQuitEnds()
    {
      string sFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(sFolder);
      // The helper starts with no log folder in the registry.
      SetLogFolder(null);
      using (Helper helper = new Helper("-PipeMode"))
      using (Pipes pipes = new Pipes())
      {
        pipes.Send("STOP", "9");
        Assert.True(helper.WaitFor("Unabled to find client for the specified id to stop (9)"));

        SetLogFolder(sFolder);
        try
        {
          pipes.Send("LOG");
          // After the folder is set, LOG reports logging as True.
          Assert.True(helper.WaitFor("LOG command received, logging is now True"));
        }
        finally
        {
          SetLogFolder(null);
        }

        pipes.Send("QUIT");
        Assert.True(helper.Process.WaitForExit(20000));
        // QUIT prints the exit line before the process ends.
        Assert.True(helper.WaitFor("XMPPHelper EXIT"));
      }
    }
  }
}
