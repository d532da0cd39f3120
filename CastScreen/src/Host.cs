/*
 * Runs the background host that shows media on other displays. A listener thread reads commands
 * from a named pipe and passes them to the UI dispatcher, which creates or reuses one Stage per
 * display device and loads the file into it. Display-change events, a 500 ms timer and a window
 * message all lead to Tick, which asks each stage to check its display and then recomputes the
 * cursor clip. Volume and mute are shared by all stages and saved per user in the registry.
 * Dispose must run to detach the static system events and to release the hotkey and the cursor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;

sealed class Host : IDisposable
{
    private readonly Application app;
    /// <summary>
    /// Keyed by screen device name, so a second show on the same display reuses its Stage instead
    /// of opening another one.
    /// </summary>
    private readonly Dictionary<string, Stage> stages = new();
    private readonly DispatcherTimer timer;
    private readonly HwndSource hotkey;
    /// <summary>
    /// Set once by Dispose and read by the listener thread and the event handlers, so they stop
    /// acting after shutdown.
    /// </summary>
    private bool closed;
    /// <summary>
    /// In test mode the host targets the primary screen and skips hotkey registration, cursor
    /// clipping and registry writes.
    /// </summary>
    private bool test;
    internal bool Muted;
    /// <summary>
    /// Starts locked, but the clip only applies while some stage reports an active display.
    /// </summary>
    internal bool MouseLocked = true;
    internal int Level = 100;

    /// <summary>
    /// Muting leaves Level unchanged, so unmuting restores the earlier volume.
    /// </summary>
    internal int EffectiveVolume => Muted ? 0 : Level;
    internal bool Testing => test;

    internal Host(Application app, bool test)
    {
        this.app = app;
        this.test = test;
        // The read-only open returns null when the key was never written, which leaves the
        // defaults of 100 and unmuted.
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\SecondScreenAV");
        if (key != null)
        {
            // Clamps the stored value to 0 to 100, so a stored 250 loads as 100 and -7 loads as 0.
            Level = Math.Max(0, Math.Min(100, Convert.ToInt32(key.GetValue("Volume", 100))));
            Muted = Convert.ToInt32(key.GetValue("Muted", 0)) != 0;
        }
        // Reads Vlc.Instance here so its getter runs during startup rather than inside the first
        // Show.
        _ = Vlc.Instance;
        // A zero-size window with no style, used only to receive the messages that Hook handles.
        var parameters = new HwndSourceParameters("SecondScreenHotkeys") { Width = 0, Height = 0, WindowStyle = 0 };
        hotkey = new HwndSource(parameters);
        hotkey.AddHook(Hook);
        // Hotkey id 1 is the id that Dispose unregisters.
        if (!test) Native.RegisterHotKey(hotkey.Handle, 1, 0x4003, 0x4D);
        // Polls every stage's display twice a second, in addition to the checks driven by events.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += Tick;
        timer.Start();
        // These are static events, so Dispose must detach them or they keep calling into this
        // host.
        SystemEvents.DisplaySettingsChanging += DisplayChanging;
        SystemEvents.DisplaySettingsChanged += DisplayChanged;
    }

    private void DisplayChanging(object? sender, EventArgs e)
    {
        if (closed) return;
        // Invoke blocks, so this handler does not return until every stage is suspended and the
        // clip is recomputed.
        app.Dispatcher.Invoke(delegate {
            // Iterates a copy, so a call that adds or removes a stage cannot break the
            // enumeration.
            foreach (var stage in stages.Values.ToArray()) stage.SuspendDisplay();
            ApplyMouse();
        });
    }

    private void DisplayChanged(object? sender, EventArgs e)
    {
        if (closed) return;
        // Queued rather than blocking; Tick then lets each stage re-check its display after the
        // change.
        app.Dispatcher.BeginInvoke(delegate { Tick(null, EventArgs.Empty); });
    }

    /// <summary>
    /// A Stage calls this when its display goes away, so the clip is updated without waiting for
    /// the next tick.
    /// </summary>
    internal void DisplayLost(Stage stage)
    {
        ApplyMouse();
        Program.Log("display-suspended " + stage.Device);
    }

    internal void RefreshMouse() { ApplyMouse(); }

    /// <summary>
    /// Hook for the hidden window. It returns zero for every message and marks only the hotkey
    /// message as handled.
    /// </summary>
    private IntPtr Hook(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        // The hotkey flips the lock state for all stages at once.
        if (msg == 0x0312) { SetMouse(!MouseLocked); handled = true; }
        // This message also starts an immediate display check but is left unhandled.
        if (msg == 0x007E) Tick(null, EventArgs.Empty);
        return IntPtr.Zero;
    }

    /// <summary>
    /// Because the pipe allows only one server instance, a second concurrent Listen would fail to
    /// create its server and keep going through the retry path.
    /// </summary>
    internal void Listen()
    {
        Task.Factory.StartNew(delegate {
            // Serves one client per pass, and checks closed only between connections.
            while (!closed)
            {
                try
                {
                    // The pipe security holds a single allow rule, for the account running the
                    // host.
                    var rule = new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow);
                    var sec = new PipeSecurity();
                    sec.AddAccessRule(rule);
                    using var server = new NamedPipeServerStream(Program.Pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, sec);
                    server.WaitForConnection();
                    var reader = new BinaryReader(server);
                    // Reads three length-prefixed strings in the order command, target, file, in
                    // the format BinaryWriter.Write(string) produces.
                    var command = reader.ReadString();
                    var target = reader.ReadString();
                    var file = reader.ReadString();
                    // Drops oversized requests; continue still disposes the server through using
                    // before the next pass.
                    if (command.Length > 32 || target.Length > 100 || file.Length > 32768) continue;
                    // Show, Panels and Shutdown run on the dispatcher thread, like every other use
                    // of stages, and the listener does not wait for them.
                    app.Dispatcher.BeginInvoke(delegate
                    {
                        // Any command other than show or quit opens the panels, even an empty one.
                        // Errors such as a missing screen appear as a message box instead of
                        // ending the app.
                        try { if (command == "show") Show(target, file); else if (command == "quit") app.Shutdown(); else Panels(); }
                        catch (Exception ex) { MessageBox.Show(ex.Message, "CastScreen"); }
                    });
                }
                catch (Exception) { if (!closed) Thread.Sleep(100); }
            }
        }, TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Chooses the screen: in test mode the primary; for auto, the only screen, but only when
    /// Program.Screens returns exactly one, so auto with two screens throws; otherwise the screen
    /// whose DeviceName equals target.
    /// </summary>
    internal Stage Show(string target, string file)
    {
        var screens = Program.Screens();
        var choice = test ? System.Windows.Forms.Screen.PrimaryScreen : target == "auto" ? (screens.Length == 1 ? screens[0] : null) : screens.FirstOrDefault(s => s.DeviceName == target);
        if (choice == null) throw new Exception("ไม่พบจอเสริมที่เลือก กรุณาต่อจอแล้วเลือก Extend");
        // A Stage is created once per device and kept, and later shows only load a new file into
        // it.
        if (!stages.TryGetValue(choice.DeviceName, out var stage))
        {
            stage = new Stage(this, choice);
            stages[choice.DeviceName] = stage;
        }
        stage.Load(file);
        // Loading can change whether a display is active, so the clip is recomputed.
        ApplyMouse();
        return stage;
    }

    /// <summary>
    /// Shows usage help when there are no stages, then shows and activates the Mini window of each
    /// stage.
    /// </summary>
    private void Panels()
    {
        if (stages.Count == 0) MessageBox.Show("คลิกขวาที่รูปหรือวิดีโอ แล้วเลือก แสดงในจอเสริม\nCtrl+Alt+M ใช้ปลดล็อก/ล็อกเมาส์", "CastScreen");
        foreach (var stage in stages.Values) { stage.Mini.Show(); stage.Mini.Activate(); }
    }

    /// <summary>
    /// Ignores unknown device names but still recomputes the clip.
    /// </summary>
    internal void Close(string device)
    {
        if (stages.TryGetValue(device, out var stage))
        {
            // Removed before Dispose, so ApplyMouse no longer counts the closed stage.
            stages.Remove(device);
            stage.Dispose();
        }
        ApplyMouse();
    }

    internal void CloseAll()
    {
        // Disposes a copy and then clears, so the dictionary is never enumerated while it changes.
        foreach (var stage in stages.Values.ToArray()) stage.Dispose();
        stages.Clear();
        ApplyMouse();
    }

    /// <summary>
    /// Pushes the value to every stage before the clip is applied.
    /// </summary>
    internal void SetMouse(bool value)
    {
        MouseLocked = value;
        foreach (var stage in stages.Values) stage.SetMouse(value);
        ApplyMouse();
    }

    /// <summary>
    /// Any explicit volume also unmutes; for example, 130 stores 100 and clears Muted.
    /// </summary>
    internal void SetVolume(int value) { Level = Math.Max(0, Math.Min(100, value)); Muted = false; AudioChanged(); }
    /// <summary>
    /// At level 0 unmuting would still be silent, so the toggle jumps to 50 and unmutes instead of
    /// flipping Muted.
    /// </summary>
    internal void ToggleMute() { if (Level == 0) { Level = 50; Muted = false; } else Muted = !Muted; AudioChanged(); }
    private void AudioChanged()
    {
        // Stages are refreshed even in test mode; only the registry save is skipped.
        foreach (var stage in stages.Values) stage.RefreshAudio();
        if (test) return;
        // Opens or creates the key the constructor reads, so the values carry over to the next
        // start.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\SecondScreenAV");
        key.SetValue("Volume", Level);
        key.SetValue("Muted", Muted ? 1 : 0);
    }

    /// <summary>
    /// Clips to the primary screen only when not testing, locked and at least one stage has an
    /// active display; in any other state it releases the clip, for example when locked with every
    /// stage suspended.
    /// </summary>
    private void ApplyMouse()
    {
        if (!test && MouseLocked && stages.Values.Any(s => s.DisplayActive))
        {
            var rect = new Native.Rect(System.Windows.Forms.Screen.PrimaryScreen.Bounds);
            Native.ClipCursor(ref rect);
        }
        else Native.ReleaseCursor(IntPtr.Zero);
    }

    /// <summary>
    /// Shared by the timer, the window message and DisplayChanged, and does nothing after Dispose.
    /// </summary>
    private void Tick(object? sender, EventArgs e)
    {
        if (closed) return;
        foreach (var stage in stages.Values.ToArray()) stage.CheckDisplay();
        ApplyMouse();
    }

    /// <summary>
    /// A scripted run driven by a 100 ms timer and a stopwatch. Each step runs once after its time
    /// threshold and then advances step, and at least three files are needed.
    /// </summary>
    internal void Test(string[] files)
    {
        var dir = Path.Combine(Directory.GetCurrentDirectory(), "work");
        Directory.CreateDirectory(dir);
        var log = Path.Combine(dir, "v3-test.txt");
        File.WriteAllText(log, "");
        var logGate = new object();
        // Static log sink used by stages; the lock keeps appends from overlapping.
        Stage.Diagnostic = s => { lock (logGate) File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + "\n"); };
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int step = 0;
        Stage? stage = null;
        var schedule = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        schedule.Tick += delegate
        {
            // The thresholds are far enough apart that a tick advances at most one step.
            if (step == 0) { stage = Show("test", files[0]); step++; }
            if (step == 1 && sw.ElapsedMilliseconds > 1700) { stage = Show("test", files[1]); step++; }
            if (step == 2 && sw.ElapsedMilliseconds > 3300) { stage = Show("test", files[0]); step++; }
            if (step == 3 && sw.ElapsedMilliseconds > 4900) { stage = Show("test", files[2]); step++; }
            if (step == 4 && sw.ElapsedMilliseconds > 8000)
            {
                stage!.TestAudio();
                stage.TestSeek();
                stage.Toggle();
                step++;
            }
            if (step == 5 && sw.ElapsedMilliseconds > 9000)
            {
                stage!.Toggle();
                stage.Render(Path.Combine(dir, "v3-mini.png"));
                step++;
            }
            // Renders again on every tick between 10 and 10.5 s.
            if (step == 6 && sw.ElapsedMilliseconds > 10000) stage!.Render(Path.Combine(dir, "v3-mini.png"));
            if (step == 6 && sw.ElapsedMilliseconds > 10500)
            {
                // A missing file followed by quick reloads tests loads that replace each other
                // before they finish.
                stage!.Load(Path.Combine(dir, "nonexistent.mov"));
                stage.Load(files[0]);
                stage.Load(files[1]);
                stage.Load(files[0]);
                step++;
            }
            if (step == 7 && sw.ElapsedMilliseconds > 12000)
            {
                var corrupt = Path.Combine(dir, "corrupt.mp4");
                // Text with a media extension, so the file cannot be played.
                File.WriteAllText(corrupt, "invalid-media-test");
                stage!.Load(corrupt);
                step++;
            }
            if (step == 8 && sw.ElapsedMilliseconds > 13500) { stage!.Load(files[2]); step++; }
            if (step == 9 && sw.ElapsedMilliseconds > 16500) { stage!.TestRetainedAudio(); stage.Render(Path.Combine(dir, "v3-mini.png")); step++; }
            // Samples the stage on every tick once one exists.
            stage?.Sample();
            if (sw.ElapsedMilliseconds > 18000)
            {
                // Clips and reads back the primary bounds directly, because ApplyMouse never clips
                // in test mode.
                var rect = new Native.Rect(System.Windows.Forms.Screen.PrimaryScreen.Bounds);
                Native.ClipCursor(ref rect);
                Native.GetClipCursor(out var clip);
                Stage.Diagnostic?.Invoke($"test-clip={clip.Left},{clip.Top},{clip.Right},{clip.Bottom}");
                Native.ReleaseCursor(IntPtr.Zero);
                schedule.Stop();
                CloseAll();
                app.Shutdown();
            }
        };
        schedule.Start();
    }

    /// <summary>
    /// Checks what happens at the end of a video and on the loads that follow. The else-if chain
    /// runs at most one step per tick, and the volume is set to 0 first.
    /// </summary>
    internal void TestEndings(string file)
    {
        var dir = Path.Combine(Directory.GetCurrentDirectory(), "work");
        Directory.CreateDirectory(dir);
        var log = Path.Combine(dir, "endings-test.txt");
        File.WriteAllText(log, "");
        var gate = new object();
        Stage.Diagnostic = s => { lock (gate) File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + "\n"); };
        var photo = Path.Combine(dir, "test.png");
        var bad = Path.Combine(dir, "corrupt.mp4");
        File.WriteAllText(bad, "invalid-media-test");
        SetVolume(0);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var heldAt = DateTime.MinValue;
        int step = 0;
        Stage? stage = null;
        var handle = IntPtr.Zero;
        var schedule = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        schedule.Tick += delegate
        {
            // The throw escapes the tick handler onto the dispatcher, which fails the run after 35
            // s.
            if (sw.ElapsedMilliseconds > 35000) throw new Exception("End-of-video test timed out");
            if (step == 0)
            {
                stage = Show("test", file);
                // Keeps the handle to prove later loads reuse the same output window.
                handle = new WindowInteropHelper(stage.Output).Handle;
                if (stage.TestRepeating) throw new Exception("Repeat default was enabled");
                Stage.Diagnostic("repeat-default-off");
                step++;
            }
            else if (step == 1 && stage!.TestFinished)
            {
                stage.TestBlack();
                stage.Render(Path.Combine(dir, "v3-ended.png"));
                // heldAt marks the start of a wait: 600 ms after the end frame here, and 1 s after
                // the invalid loads.
                heldAt = DateTime.UtcNow;
                step++;
            }
            else if (step == 2 && (DateTime.UtcNow - heldAt).TotalMilliseconds > 600)
            {
                stage!.Load(Path.Combine(dir, "nonexistent.mov")); stage.TestBlack();
                stage.Load(bad); stage.TestBlack();
                heldAt = DateTime.UtcNow; step++;
            }
            else if (step == 3 && (DateTime.UtcNow - heldAt).TotalSeconds > 1)
            {
                stage!.TestBlack();
                Stage.Diagnostic("invalid-replacement-keeps-black");
                stage = Show("test", photo);
                stage.TestBlack();
                step++;
            }
            else if (step == 4 && stage!.TestCurrent(photo))
            {
                if (handle != new WindowInteropHelper(stage.Output).Handle) throw new Exception("Output window recreated");
                Stage.Diagnostic("photo-faded-from-black-same-window");
                stage = Show("test", file);
                step++;
            }
            else if (step == 5 && stage!.TestFinishing)
            {
                // Loading while TestFinishing is true tests a request that arrives during the end
                // fade.
                stage.Load(photo);
                Stage.Diagnostic("new-request-during-end-fade");
                step++;
            }
            else if (step == 6 && stage!.TestCurrent(photo))
            {
                Stage.Diagnostic("queued-photo-faded-after-end");
                stage.Load(file);
                // With repeat on, the next step waits for at least one restart and fails if the
                // video reports finished.
                stage.TestSetRepeat(true);
                step++;
            }
            else if (step == 7 && stage!.TestRestarts >= 1)
            {
                if (stage.TestFinished) throw new Exception("Repeat unexpectedly ended");
                Stage.Diagnostic("repeat-enabled-replayed");
                stage.TestSetRepeat(false);
                step++;
            }
            else if (step == 8 && stage!.TestFinished)
            {
                stage.TestBlack();
                Stage.Diagnostic("repeat-off-ended-black");
                stage = Show("test", file);
                stage.TestBlack();
                step++;
            }
            else if (step == 9 && stage!.TestReady)
            {
                if (handle != new WindowInteropHelper(stage.Output).Handle || stage.TestRepeating) throw new Exception("Replacement state incorrect");
                Stage.Diagnostic("video-faded-from-black-same-window-repeat-off");
                stage.Render(Path.Combine(dir, "v3-new-from-black.png"));
                schedule.Stop();
                CloseAll();
                Stage.Diagnostic("closed-output");
                app.Shutdown();
            }
            stage?.Sample();
        };
        schedule.Start();
    }

    /// <summary>
    /// Simulates a monitor disconnect and reconnect through TestConnection. Output must stay hidden
    /// and paused, Toggle must not resume without a display, and reconnecting alone must not
    /// resume, all within 22 s.
    /// </summary>
    internal void TestDisconnect(string file)
    {
        var dir = Path.Combine(Directory.GetCurrentDirectory(), "work");
        Directory.CreateDirectory(dir);
        var log = Path.Combine(dir, "disconnect-test.txt");
        File.WriteAllText(log, "");
        var gate = new object();
        Stage.Diagnostic = s => { lock (gate) File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + "\n"); };
        SetVolume(0);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long time = 0;
        var at = DateTime.UtcNow;
        int step = 0;
        Stage? stage = null;
        var schedule = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        schedule.Tick += delegate
        {
            if (sw.ElapsedMilliseconds > 22000) throw new Exception("Disconnect test timed out");
            if (step == 0)
            {
                stage = Show("test", file);
                stage.TestConnection(false);
                // Disconnecting during loading must suspend and hide the output, and Toggle must
                // not resume it.
                if (!stage.TestSuspended || stage.Output.IsVisible) throw new Exception("Loading output not hidden");
                stage.Toggle();
                if (!stage.TestSuspended) throw new Exception("Resumed without monitor");
                Stage.Diagnostic("loading-disconnect-kept-hidden");
                at = DateTime.UtcNow;
                step++;
            }
            else if (step == 1 && (DateTime.UtcNow - at).TotalSeconds > 1)
            {
                stage!.TestConnection(true);
                if (stage.Output.IsVisible || !stage.TestSuspended) throw new Exception("Reconnected output auto-showed");
                stage.Toggle();
                step++;
            }
            else if (step == 2 && stage!.TestReady && stage.TestTime > 800)
            {
                stage.TestShell();
                stage.TestSetRepeat(true);
                stage.TestConnection(false);
                at = DateTime.UtcNow;
                step++;
            }
            else if (step == 3 && (DateTime.UtcNow - at).TotalMilliseconds > 600)
            {
                // Records the paused position after 600 ms. Later checks allow 150 ms of drift, so
                // with time 5000 any value from 4850 to 5150 passes.
                time = stage!.TestTime;
                at = DateTime.UtcNow;
                step++;
            }
            else if (step == 4 && (DateTime.UtcNow - at).TotalSeconds > 2)
            {
                if (Math.Abs(stage!.TestTime - time) > 150 || !stage.TestSuspended || stage.Output.IsVisible || !stage.Mini.IsVisible || !stage.TestRepeating)
                    throw new Exception("Pause state was not retained");
                var h = new WindowInteropHelper(stage.Output).Handle;
                // SWP_SHOWWINDOW asks Windows to show the window. The output must stay hidden even
                // when something outside the app tries to show it.
                Native.SetWindowPos(h, IntPtr.Zero, 0, 0, 640, 360, Native.SWP_SHOWWINDOW);
                if (Native.IsWindowVisible(h)) throw new Exception("Native relocation exposed output");
                Stage.Diagnostic("native-relocation-show-blocked");
                stage.Render(Path.Combine(dir, "v3-disconnected.png"));
                stage.Toggle();
                if (!stage.TestSuspended) throw new Exception("Missing display allowed playback");
                stage.TestShell();
                Stage.Diagnostic($"paused-time-retained={time} repeat-retained mini-visible output-hidden");
                stage.TestConnection(true);
                at = DateTime.UtcNow;
                step++;
            }
            else if (step == 5 && (DateTime.UtcNow - at).TotalSeconds > 1)
            {
                if (stage!.Output.IsVisible || Math.Abs(stage.TestTime - time) > 150) throw new Exception("Reconnect automatically resumed");
                stage.Render(Path.Combine(dir, "v3-reconnected.png"));
                stage.Toggle();
                at = DateTime.UtcNow;
                step++;
            }
            else if (step == 6 && (DateTime.UtcNow - at).TotalSeconds > 1.5)
            {
                // After 1.5 s of explicit resume the position must be at least 600 ms past time,
                // and Native.Display must refuse the primary screen as a secondary.
                if (stage!.TestSuspended || !stage.Output.IsVisible || stage.TestTime < time + 600) throw new Exception("Explicit resume failed");
                if (Native.Display(System.Windows.Forms.Screen.PrimaryScreen!.DeviceName, false, out _)) throw new Exception("Primary accepted as secondary");
                Stage.Diagnostic($"explicit-resume-advanced={stage.TestTime} primary-rejected");
                schedule.Stop();
                CloseAll();
                app.Shutdown();
            }
        };
        schedule.Start();
    }

    /// <summary>
    /// Returns early once closed is set. It detaches the static events first, then stops polling,
    /// disposes the stages, and releases the hotkey and the cursor.
    /// </summary>
    public void Dispose()
    {
        if (closed) return;
        closed = true;
        SystemEvents.DisplaySettingsChanging -= DisplayChanging;
        SystemEvents.DisplaySettingsChanged -= DisplayChanged;
        timer.Stop();
        CloseAll();
        Native.UnregisterHotKey(hotkey.Handle, 1);
        hotkey.Dispose();
        Native.ReleaseCursor(IntPtr.Zero);
    }
}
