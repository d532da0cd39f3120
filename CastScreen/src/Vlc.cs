/*
 * Loads the bundled libVLC native libraries, creates one shared libVLC instance on a worker
 * thread, and plays a video file into memory that WPF shows as a bitmap. Vlc holds the P/Invoke
 * declarations and the lazily created instance. VideoFrame awaits that instance, builds a media
 * player and registers its own format, lock, unlock and display callbacks. libVLC decodes into a
 * 32-byte-aligned buffer guarded by a semaphore, and the dispatcher copies each shown frame into a
 * WriteableBitmap and passes it to the frame callback. Player control calls and disposal are
 * serialized by a separate monitor, so none of them runs against a released player.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class Vlc
{
    private const string LibVlc = "libvlc.dll";
    /// <summary>
    /// Delegate shapes for the libVLC video and format callbacks. Cdecl must match the native side,
    /// or the stack is unbalanced on every callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint LockCb(nint o,nint planes);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void UnlockCb(nint o,nint picture,nint planes);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void DisplayCb(nint o,nint picture);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate uint SetupCb(ref nint o,nint chroma,ref uint w,ref uint h,nint pitches,nint lines);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void CleanupCb(nint o);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] static extern bool SetDllDirectory(string p);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern nint LoadLibraryEx(string path,nint reserved,uint flags);
    [DllImport("kernel32.dll")] static extern uint SetErrorMode(uint mode);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern nint libvlc_new(int n,nint a);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern nint libvlc_media_new_path(nint p,byte[] path);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern void libvlc_media_release(nint p);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern nint libvlc_media_player_new_from_media(nint p);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern int libvlc_media_player_play(nint p);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern void libvlc_media_player_stop(nint p);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern void libvlc_media_player_release(nint p);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern void libvlc_media_player_set_pause(nint p,int v);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern int libvlc_audio_set_volume(nint p,int v);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern int libvlc_audio_get_volume(nint p);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern long libvlc_media_player_get_time(nint p);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern long libvlc_media_player_get_length(nint p);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern int libvlc_media_player_get_state(nint p);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern int libvlc_media_player_is_seekable(nint p);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern void libvlc_media_player_set_time(nint p,long t);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern void libvlc_video_set_callbacks(nint p,LockCb l,UnlockCb u,DisplayCb d,nint o);
    [DllImport(LibVlc,CallingConvention=CallingConvention.Cdecl)] internal static extern void libvlc_video_set_format_callbacks(nint p,SetupCb s,CleanupCb c);
    /// <summary>
    /// Open runs at most once, on a thread-pool thread, and every caller awaits the same task. If
    /// Open throws, the faulted task stays cached and every later await rethrows the same error.
    /// </summary>
    private static readonly Lazy<Task<nint>> instance = new Lazy<Task<nint>>(()=>Task.Run(Open));
    internal static Task<nint> Instance{get{return instance.Value;}}
    /// <summary>
    /// Must run before any libvlc_* import is first called. Once both DLLs are loaded by full path
    /// from the vlc folder, the DllImport of "libvlc.dll" binds to the module already in the
    /// process.
    /// </summary>
    internal static void Preload()
    {
        string dir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"vlc");
        // The first call only reads back the current mode. The second call restores it with extra
        // flags ORed in, so existing bits are kept.
        uint oldMode=SetErrorMode(0);
        SetErrorMode(oldMode|0x8001);
        SetDllDirectory(dir);
        // libVLC looks for its plugins through this variable, so it has to be set before Vlc.Open
        // calls libvlc_new.
        Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH",Path.Combine(dir,"plugins"));
        // libvlccore.dll is loaded before libvlc.dll, so it is already in the process when
        // libvlc.dll loads.
        foreach(string name in new[]{"libvlccore.dll",LibVlc})
        {
            Stage.Diagnostic("load-native "+name);
            // First attempt uses one set of load flags. On failure its error code is only logged
            // and a second attempt with other flags follows. Only a second failure throws, and the
            // Win32Exception carries the second error code.
            if(LoadLibraryEx(Path.Combine(dir,name),IntPtr.Zero,0x00001100)==IntPtr.Zero)
            {
                int firstError=Marshal.GetLastWin32Error();
                Stage.Diagnostic("load-native retry error="+firstError);
                if(LoadLibraryEx(Path.Combine(dir,name),IntPtr.Zero,0x00000008)==IntPtr.Zero)
                {
                    int err=Marshal.GetLastWin32Error();
                    throw new Win32Exception(err,"โหลดส่วนประกอบวิดีโอไม่ได้: "+name+" ("+err+")");
                }
            }
        }
        Stage.Diagnostic("native-libraries-ready");
    }
    private static nint Open()
    {
        Stage.Diagnostic("vlc-init-start");
        string dir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"vlc");
        // Fails early with a readable message when the bundled folder is incomplete, rather than
        // with a DLL load error from the first import.
        if(!File.Exists(Path.Combine(dir,LibVlc))) throw new Exception("ไม่พบตัวเล่น VLC กรุณาแตก ZIP ทั้งโฟลเดอร์");
        string[] args={"--quiet","--no-video-title-show","--no-osd","--no-sub-autodetect-file","--no-metadata-network-access","--file-caching=750",
            "--avcodec-hw=none",
            "--avcodec-threads=1",
            "--no-drop-late-frames","--no-skip-frames"};
        string verbose=Environment.GetEnvironmentVariable("SECOND_SCREEN_VLC_LOG");
        // Setting SECOND_SCREEN_VLC_LOG swaps "--quiet" in slot 0 for verbose output and appends
        // two logging options naming that path. The ten options become twelve.
        if(!string.IsNullOrEmpty(verbose))
        {
            args[0]="--verbose=2";
            Array.Resize(ref args,args.Length+2);
            args[args.Length-2]="--file-logging";
            args[args.Length-1]="--logfile="+verbose;
        }
        // Builds a native argv: one pointer-sized slot per option, each pointing to its own ANSI
        // copy. All of it is freed in the finally block, whether libvlc_new succeeds or not.
        nint argv=Marshal.AllocHGlobal(args.Length*IntPtr.Size);
        nint[] copied=new nint[args.Length];
        try
        {
            for(int i=0;i<args.Length;i++){copied[i]=Marshal.StringToHGlobalAnsi(args[i]);Marshal.WriteIntPtr(argv,i*IntPtr.Size,copied[i]);}
            nint inst=libvlc_new(args.Length,argv);
            if(inst==IntPtr.Zero) throw new Exception("เริ่ม VLC ไม่สำเร็จ");
            Stage.Diagnostic("vlc-init-ready");
            return inst;
        }
        finally
        {
            // Unfilled slots are still zero, so a failure partway through the loop frees only the
            // strings that were allocated.
            foreach(nint p in copied) if(p!=IntPtr.Zero) Marshal.FreeHGlobal(p);
            Marshal.FreeHGlobal(argv);
        }
    }
}

/// <summary>
/// Plays one file through libVLC and hands each decoded frame to the UI as a BitmapSource. Errors
/// go to the failed callback on the dispatcher.
/// </summary>
internal sealed class VideoFrame:IDisposable
{
    // libvlc_state_t values of libVLC 3, as libvlc_media_player_get_state returns them.
    internal const int StatePlaying=3,StateEnded=6,StateError=7;
    private readonly System.Windows.Threading.Dispatcher ui;
    private readonly Action<BitmapSource,bool> frame;private readonly Action<string> failed;
    /// <summary>
    /// The callback delegates live in fields so the garbage collector cannot reclaim them while
    /// libVLC holds their function pointers.
    /// </summary>
    private readonly Vlc.LockCb lockCb;private readonly Vlc.UnlockCb unlockCb;
    private readonly Vlc.DisplayCb displayCb;private readonly Vlc.SetupCb setupCb;private readonly Vlc.CleanupCb cleanupCb;
    /// <summary>
    /// allocation is the raw block from AllocHGlobal, and pixels is the 32-byte-aligned address
    /// inside it that the decoder writes to. queued is a 0/1 flag for whether a UI copy is pending.
    /// </summary>
    private nint player,allocation,pixels;
    private int width,height,pitch,queued;
    private int total,presented,signature;
    private volatile bool disposed;
    private readonly SemaphoreSlim gate=new SemaphoreSlim(1,1);
    private readonly object nativeGate=new object();
    /// <summary>
    /// requestedPause remembers the last Pause call, so a pause asked for before the player exists,
    /// or before a Replay, is applied after play starts.
    /// </summary>
    private bool first=true,requestedPause;
    internal readonly Stopwatch Loading=Stopwatch.StartNew();
    private WriteableBitmap bitmap;
    internal VideoFrame(System.Windows.Threading.Dispatcher ui,Action<BitmapSource,bool> frame,Action<string> failed)
    {
        this.ui=ui;this.frame=frame;this.failed=failed;
        lockCb=new Vlc.LockCb(Lock);unlockCb=new Vlc.UnlockCb(Unlock);
        displayCb=new Vlc.DisplayCb(Display);setupCb=new Vlc.SetupCb(Setup);cleanupCb=new Vlc.CleanupCb(o=>{});
    }
    internal void Open(string path)
    {
        // Keep native initialization, media/player creation, and all short control calls
        // on one worker.
        Task.Run(async()=>{
            try
            {
                Stage.Diagnostic("video-open-worker");
                nint inst=await Vlc.Instance.ConfigureAwait(false);
                Stage.Diagnostic("video-instance-ready");
                lock(nativeGate)
                {
                    // Dispose also takes nativeGate before releasing the player. Either this block
                    // sees disposed and stops, or Dispose's cleanup runs after player is assigned
                    // and releases it.
                    if(disposed) return;
                    // libvlc_media_new_path takes a NUL-terminated UTF-8 path, hence the appended
                    // terminator.
                    nint media=Vlc.libvlc_media_new_path(inst,Encoding.UTF8.GetBytes(path+"\0"));
                    if(media==IntPtr.Zero) throw new Exception("เปิดไฟล์วิดีโอไม่ได้");
                    // The media handle is released whether player creation succeeds or throws.
                    try{player=Vlc.libvlc_media_player_new_from_media(media);}finally{Vlc.libvlc_media_release(media);}
                    if(player==IntPtr.Zero) throw new Exception("สร้างตัวเล่นไม่ได้");
                    Vlc.libvlc_video_set_callbacks(player,lockCb,unlockCb,displayCb,IntPtr.Zero);
                    Vlc.libvlc_video_set_format_callbacks(player,setupCb,cleanupCb);
                    Vlc.libvlc_audio_set_volume(player,0);
                    if(Vlc.libvlc_media_player_play(player)!=0) throw new Exception("เริ่มวิดีโอไม่ได้");
                    if(requestedPause) Vlc.libvlc_media_player_set_pause(player,1);
                    Stage.Diagnostic("video-play-requested");
                }
            }catch(Exception e){DispatchError(e.GetBaseException().Message);}
        });
    }
    /// <summary>
    /// disposed is checked again inside the queued delegate, because Dispose may run between
    /// queuing and execution.
    /// </summary>
    private void DispatchError(string message){if(!disposed && !ui.HasShutdownStarted)ui.BeginInvoke((Action)delegate{if(!disposed)failed(message);});}
    private uint Setup(ref nint opaque,nint chroma,ref uint w,ref uint h,nint pitches,nint lines)
    {
        Stage.Diagnostic("video-format="+w+"x"+h);
        gate.Wait();
        try
        {
            // Rows are 4 bytes per pixel, rounded up to a multiple of 32. Width 1001 gives
            // 4004+31=4035, masked to 4032. Width 1920 gives exactly 7680.
            width=Math.Max(1,(int)w);height=Math.Max(1,(int)h);pitch=(width*4+31)&~31;
            if(allocation!=IntPtr.Zero)Marshal.FreeHGlobal(allocation);
            // 31 spare bytes let pixels be rounded up to a 32-byte boundary and still stay inside
            // the block. A format change frees the old block and clears bitmap, so the next copy
            // creates a bitmap of the new size.
            allocation=Marshal.AllocHGlobal(pitch*height+31);
            pixels=new IntPtr(((long)allocation+31)&~31L);
            // Requests RV32, which the UI copy reads as Bgr32, with one plane whose pitch and line
            // count are written back below.
            Marshal.Copy(Encoding.ASCII.GetBytes("RV32"),0,chroma,4);
            w=(uint)width;h=(uint)height;
            Marshal.WriteInt32(pitches,pitch);Marshal.WriteInt32(lines,height);bitmap=null;
            // Returns 1, the number of picture buffers set up. A zero return would tell libVLC
            // that setup failed.
            return 1;
        }
        finally{gate.Release();}
    }
    private nint Lock(nint opaque,nint planes)
    {
        // The gate stays held from Lock until Unlock while the decoder writes into pixels. Setup,
        // the UI copy and Dispose therefore never see a half-written or freed buffer. The gate is a
        // semaphore because libVLC may call Unlock on another thread than Lock.
        gate.Wait(); // released in Unlock
        // Every frame is decoded into the same single buffer. The returned picture id is zero and
        // is not used by Unlock or Display.
        Marshal.WriteIntPtr(planes,pixels);
        return IntPtr.Zero;
    }
    private void Unlock(nint opaque,nint picture,nint planes){gate.Release();}
    private void Display(nint opaque,nint picture)
    {
        // total counts every decoded frame, including those dropped below. presented counts only
        // those delivered to the frame callback.
        Interlocked.Increment(ref total);
        // Drop until presented. Explicitly coalesces queued bitmaps when the sender
        // paces faster than the WPF dispatcher instead of applying a delayed backlog.
        if(disposed || ui.HasShutdownStarted || Interlocked.Exchange(ref queued,1)!=0) return;
        ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,()=>
        {
            try
            {
                if(disposed) return;
                BitmapSource next;bool initial;
                // Waits for any decoder write in progress. The decoder in turn waits in Lock while
                // this copy runs.
                gate.Wait();
                try
                {
                    // pixels is zero after Dispose has freed the buffer.
                    if(pixels==IntPtr.Zero)return;
                    if(bitmap==null)bitmap=new WriteableBitmap(width,height,96,96,PixelFormats.Bgr32,null);
                    bitmap.WritePixels(new Int32Rect(0,0,width,height),pixels,pitch*height,pitch);
                    // Samples 256 pixels into a cheap frame signature. At 1920x1080, n=30 reads
                    // x=2190%1920=270 and y=1110%1080=30.
                    int hash=17;
                    for(int n=0;n<256;n++)
                    {
                        // Coprime strides avoid aliasing with gradient phases.
                        int x=(n*73)%width,y=(n*37)%height;
                        hash=unchecked(hash*31^Marshal.ReadInt32(pixels,y*pitch+x*4));
                    }
                    signature=hash;
                    initial=first;first=false;
                    next=bitmap;
                }
                finally{gate.Release();}
                // Called outside the gate, with the same WriteableBitmap each time until the size
                // changes. initial is true only for the first delivered frame.
                frame(next,initial);
                Interlocked.Increment(ref presented);
            }
            finally{Interlocked.Exchange(ref queued,0);}
        });
    }
    /// <summary>
    /// Without a player these members return neutral values: state 0, time and length 0, not
    /// seekable, and an audio level of -1.
    /// </summary>
    internal int State{get{lock(nativeGate)return player==IntPtr.Zero?0:Vlc.libvlc_media_player_get_state(player);}}
    /// <summary>
    /// Reports decoded/presented counts and the last sample signature for diagnostics.
    /// </summary>
    internal string Frames{get{return total+"/"+presented+" sample="+signature;}}
    internal long Time{get{lock(nativeGate)return player==IntPtr.Zero?0:Vlc.libvlc_media_player_get_time(player);}}
    internal long Length{get{lock(nativeGate)return player==IntPtr.Zero?0:Vlc.libvlc_media_player_get_length(player);}}
    internal bool Seekable{get{lock(nativeGate)return player!=IntPtr.Zero&&Vlc.libvlc_media_player_is_seekable(player)!=0;}}
    internal void Seek(long t){lock(nativeGate)if(player!=IntPtr.Zero)Vlc.libvlc_media_player_set_time(player,t);}
    internal void Pause(bool value){lock(nativeGate){requestedPause=value;if(player!=IntPtr.Zero)Vlc.libvlc_media_player_set_pause(player,value?1:0);}}
    internal void Volume(int v){lock(nativeGate)if(player!=IntPtr.Zero)Vlc.libvlc_audio_set_volume(player,v);}
    internal int AudioLevel{get{lock(nativeGate)return player==IntPtr.Zero?-1:Vlc.libvlc_audio_get_volume(player);}}
    internal void Replay()
    {
        // Runs on the pool so the UI thread never blocks on stop, which can wait for decoder
        // threads. The remembered pause is reapplied after restarting.
        Task.Run(delegate(){lock(nativeGate){if(!disposed&&player!=IntPtr.Zero){Vlc.libvlc_media_player_stop(player);Vlc.libvlc_media_player_play(player);if(requestedPause)Vlc.libvlc_media_player_set_pause(player,1);}}});
    }
    public void Dispose()
    {
        // disposed is set at once so callbacks and queued UI work stop. Stopping and releasing the
        // player happens off the calling thread.
        if(disposed)return;disposed=true;
        Task.Run(delegate(){
            lock(nativeGate)
            {
                if(player!=IntPtr.Zero){Vlc.libvlc_media_player_stop(player);Vlc.libvlc_media_player_release(player);player=IntPtr.Zero;}
                // Taking the gate ensures no Lock-to-Unlock write or UI copy is using the buffer
                // when it is freed. Zeroing pixels makes later UI copies return early.
                gate.Wait();try{if(allocation!=IntPtr.Zero){Marshal.FreeHGlobal(allocation);allocation=pixels=IntPtr.Zero;}}finally{gate.Release();}
                // Keeps this object, and with it the callback delegates, reachable until the
                // player has been released.
                GC.KeepAlive(this);
            }
        });
    }
}
