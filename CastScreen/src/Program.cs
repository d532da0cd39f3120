/*
 * Dispatches on command-line flags: registering or removing per-user startup and shell-menu
 * entries, asking a running host over a per-user named pipe to show a file or open panels, or
 * becoming the host itself. A per-user mutex keeps one normal host alive, and a later launch
 * forwards its request through the pipe instead. Send writes command, target and file as three
 * length-prefixed strings, in that order. Log appends to a size-capped file and swallows its own
 * failures.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

internal static class Program
{
  internal static string Base=AppDomain.CurrentDomain.BaseDirectory;
  internal static string Exe=Assembly.GetExecutingAssembly().Location;
  /// <summary>
  /// The current user's SID with dashes turned into underscores, so the pipe and mutex names differ
  /// per user.
  /// </summary>
  internal static string User=WindowsIdentity.GetCurrent().User.Value.Replace('-','_');
  internal static string Pipe="SecondScreenAV3_"+User;
  internal static string[] Extensions=new string[]{".jpg",".jpeg",".png",".bmp",".gif",".tif",".tiff",".mp4",".mov",".wmv",".avi",".m4v",".mpg",".mpeg",".mkv",".webm"};
  /// <summary>
  /// Serialises Log calls from different threads so truncation and appends do not interleave.
  /// </summary>
  private static readonly object logGate=new object();
  internal static void Log(string value)
  {
    try
    {
      lock(logGate)
      {
        string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CastScreen","Logs");
        Directory.CreateDirectory(folder);
        string path=Path.Combine(folder,"player.log");
        // Once the log passes 1 MiB it is emptied rather than rotated, so at most about 1 MiB plus
        // one entry is kept.
        if(File.Exists(path)&&new FileInfo(path).Length>1024*1024)File.WriteAllText(path,"");
        File.AppendAllText(path,DateTime.Now.ToString("s")+" "+value+"\n");
      }
    }catch{}
  }
  internal static string Quote(string s){return "\""+s+"\"";}
  internal static string RegPath(string ext){return @"Software\Classes\SystemFileAssociations\"+ext+@"\shell\SecondScreenAV";}
  /// <summary>
  /// Only non-primary screens, sorted by device name so their order is stable between calls.
  /// </summary>
  internal static System.Windows.Forms.Screen[] Screens(){return System.Windows.Forms.Screen.AllScreens.Where(s=>!s.Primary).OrderBy(s=>s.DeviceName).ToArray();}

  [STAThread]static void Main(string[] args)
  {
    Native.SetProcessDPIAware();
    Stage.Diagnostic=Log;
    Log("start 3.1.1 "+Base);
    try
    {
      if(args.Length>0&&args[0]=="--host"){RunHost(false,null);return;}
      if(args.Length>0&&args[0]=="--test-suite"){RunHost(true,args.Skip(1).ToArray());return;}
      // These test flags require exactly one argument; any other count falls through to the panels
      // request below.
      if(args.Length==2&&args[0]=="--test-endings"){RunHost(true,new string[]{"@endings",args[1]});return;}
      if(args.Length==2&&args[0]=="--test-disconnect"){RunHost(true,new string[]{"@disconnect",args[1]});return;}
      if(args.Length>0&&args[0]=="--register"){Install();return;}
      if(args.Length>0&&args[0]=="--unregister"){Uninstall();return;}
      if(args.Length>0&&args[0]=="--quit"){Send("quit","","",false);return;}
      if(args.Length==3&&args[0]=="--show")
      {
        // The file's existence is checked before the path is made absolute. The exception's
        // message reaches the user through the catch in Main.
        if(!File.Exists(args[2]))throw new Exception("ไม่พบไฟล์สื่อ");
        string path=Path.GetFullPath(args[2]);
        // If one 200 ms connect attempt finds no host, this process becomes the host and handles
        // the show request itself.
        if(!Send("show",args[1],path,false))RunHost(false,new string[]{"show",args[1],path});return;
      }
      // Any unrecognised or missing argument asks a running host to open its control panels, and
      // starts a host only when none answers.
      if(!Send("panels","","",false))RunHost(false,new string[]{"panels","",""});
    }
    catch(Exception exception)
    {
      // Exceptions from argument handling, or from a host before its loop takes over, end here and
      // set exit code 1.
      Log("fatal "+exception);
      System.Windows.MessageBox.Show(exception.GetBaseException().Message,"CastScreen");
      Environment.ExitCode=1;
    }
  }

  internal static void Install()
  {
    // Three shutdown routes run in sequence: a pipe quit, a named stop event followed by a 1.6 s
    // wait, then a message posted to each window titled with a screen's device name.
    Send("quit","","",false);
    using(EventWaitHandle stop=new EventWaitHandle(false,EventResetMode.ManualReset,"Local\\SecondScreenAVStop")){stop.Set();Thread.Sleep(1600);}
    foreach(var s in System.Windows.Forms.Screen.AllScreens){IntPtr h=Native.FindWindow(null,"SecondScreenAV:"+s.DeviceName);if(h!=IntPtr.Zero)Native.PostMessage(h,16,IntPtr.Zero,IntPtr.Zero);}
    using(RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\SecondScreenAV")){key.SetValue("InstallPath",Base);key.SetValue("Version","3.1.1");}
    using(RegistryKey run=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
    {
      // The old value name is deleted, and the host is registered for startup under the new name,
      // with the executable path quoted.
      run.DeleteValue("SecondScreenAV",false);run.SetValue("CastScreen",Quote(Exe)+" --host");
    }
    // Install clears the per-extension shell menus rather than adding them.
    RemoveMenus();
    Native.SHChangeNotify(0x08000000,0,IntPtr.Zero,IntPtr.Zero);
  }

  internal static void RemoveMenus()
  {
    // The false argument makes a missing key a no-op, so repeated runs do not throw.
    foreach(string ext in Extensions)Registry.CurrentUser.DeleteSubKeyTree(RegPath(ext),false);
  }

  static void Uninstall()
  {
    Send("quit","","",false);
    RemoveMenus();
    using(RegistryKey run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true))
    {
      if(run!=null){run.DeleteValue("SecondScreenAV",false);run.DeleteValue("CastScreen",false);}
    }
    Registry.CurrentUser.DeleteSubKeyTree(@"Software\SecondScreenAV",false);
    // Releases any cursor confinement still in effect for the session.
    Native.ReleaseCursor(IntPtr.Zero);
    Native.SHChangeNotify(0x08000000,0,IntPtr.Zero,IntPtr.Zero);
  }

  /// <summary>
  /// Returns true once a command is written. With launch false, it makes one attempt and returns
  /// false on failure. With launch true, it makes up to 40 attempts of 200 ms connect plus 50 ms
  /// sleep, about 10 s in the worst case, then throws. Only IOException and TimeoutException are
  /// retried; any other exception propagates.
  /// </summary>
  internal static bool Send(string command,string target,string file,bool launch)
  {
    for(int attempt=0;attempt<(launch?40:1);attempt++)
    {
      try
      {
        // Identification level lets the server read the client's identity without impersonating
        // it.
        using(NamedPipeClientStream client=new NamedPipeClientStream(".",Pipe,PipeDirection.InOut,PipeOptions.None,TokenImpersonationLevel.Identification))
        {
          client.Connect(200);
          BinaryWriter writer=new BinaryWriter(client);writer.Write(command);writer.Write(target);writer.Write(file);writer.Flush();
          return true;
        }
      }catch(IOException){}catch(TimeoutException){}
      if(!launch)return false;
      Thread.Sleep(50);
    }
    throw new Exception("เชื่อมต่อ CastScreen ไม่ได้ กรุณาเปิดโปรแกรมใหม่");
  }

  private static void RunHost(bool test,string[] files)
  {
    bool created;
    // Test runs use a separate mutex name, so a test host can run alongside a normal one.
    using(Mutex mutex=new Mutex(true,"Local\\SecondScreenAV3_"+User+(test?"_test":""),out created))
    {
      if(!created)
      {
        // A second instance forwards a three-part request, retrying while the first host starts
        // its listener. A bare --host start or a test run just exits.
        if(!test&&files!=null&&files.Length==3)Send(files[0],files[1],files[2],true);
        return;
      }
      Vlc.Preload();
      // With explicit shutdown, the app keeps running with no windows open until Shutdown is
      // called.
      Application app=new Application();app.ShutdownMode=ShutdownMode.OnExplicitShutdown;
      Host host=null;
      // Every unhandled dispatcher exception first releases the cursor clip and is marked handled.
      // Test runs then exit with code 1; normal runs show the message and close all host windows
      // but keep the process alive.
      app.DispatcherUnhandledException+=delegate(object sender,DispatcherUnhandledExceptionEventArgs e)
      {
        Native.ReleaseCursor(IntPtr.Zero);
        Log("dispatcher-error "+e.Exception);
        e.Handled=true;
        if(test)
        {
          Stage.Diagnostic("test-error "+e.Exception.Message);
          app.Shutdown(1);
        }
        else
        {
          System.Windows.MessageBox.Show(e.Exception.Message,"CastScreen");
          if(host!=null)host.CloseAll();
        }
      };
      // host is assigned only after these handlers are attached, hence the null checks.
      app.Exit+=delegate{if(host!=null)host.Dispose();Native.ReleaseCursor(IntPtr.Zero);};
      AppDomain.CurrentDomain.ProcessExit+=delegate{Native.ReleaseCursor(IntPtr.Zero);};
      host=new Host(app,test);
      if(test)
      {
        if(files.Length==2&&files[0]=="@endings")host.TestEndings(files[1]);
        else if(files.Length==2&&files[0]=="@disconnect")host.TestDisconnect(files[1]);
        else host.Test(files);
      }
      else
      {
        host.Listen();
        // The show request is queued on the dispatcher, so it runs once app.Run starts the message
        // loop. Only a show request is acted on here.
        if(files!=null&&files.Length==3)app.Dispatcher.BeginInvoke(new Action(delegate{if(files[0]=="show")host.Show(files[1],files[2]);}));
      }
      app.Run();
    }
  }
}
