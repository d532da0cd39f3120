/*
 * Drives one extra monitor: a borderless, topmost output window fills that display with an image
 * or a video, and a small controller window sits at the bottom-right of the primary screen's work
 * area. Load puts each new item on an invisible layer above the current one and fades it in. Only
 * when that fade completes does the item become current and the old one get disposed; requests
 * that arrive during a fade are held, and only the last is kept. A 100 ms timer polls video state
 * to update the seek bar and clock, to loop or fade to black at the end, and to give up on loads
 * that stall. A window hook and display checks suspend everything when the monitor disappears:
 * output is hidden, media paused and muted, until the user resumes through Toggle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Automation = System.Windows.Automation.AutomationProperties;
using Timer = System.Windows.Threading.DispatcherTimer;
using Screen = System.Windows.Forms.Screen;

sealed class Stage : IDisposable
{
    /// <summary>
    /// Length in milliseconds of every fade: the cross-fade on load, the fade to black at the end,
    /// and the volume ramps in ApplyAudio that track them. It is static, so a change affects all
    /// stages.
    /// </summary>
    internal static int Duration = 350;
    /// <summary>
    /// Sink for trace lines; the empty default delegate lets every call site invoke it without a
    /// null check.
    /// </summary>
    internal static Action<string> Diagnostic = delegate { };
    /// <summary>
    /// Decoded stills shared by all stages, keyed by path plus last write time. Order holds keys in
    /// insertion order so Photo can evict down to four entries, and CacheGate guards both because
    /// Photo runs on pool threads.
    /// </summary>
    static readonly Dictionary<string, BitmapSource> Cache = new Dictionary<string, BitmapSource>();
    static readonly Queue<string> Order = new Queue<string>();
    static readonly object CacheGate = new object();

    /// <summary>
    /// One displayed item: its layer on the canvas, the image that receives the still or the video
    /// frames, and an optional video. Dispose releases only the video, so callers remove the layer
    /// from the canvas themselves.
    /// </summary>
    sealed class MediaNode : IDisposable
    {
        internal string File;
        internal Border Layer;
        internal Image Image;
        internal VideoFrame Video;
        internal bool IsVideo { get { return Video != null; } }
        public void Dispose() { if (Video != null) Video.Dispose(); }
    }

    internal readonly Window Output, Mini;
    readonly Host host;
    readonly Grid canvas = new Grid { Background = Brushes.Black, ClipToBounds = true };
    /// <summary>
    /// current is the item fully shown and loading is the one being prepared or faded in; during a
    /// transition both are set, and loading sits above current in the canvas.
    /// </summary>
    MediaNode current, loading;
    internal readonly string Device;
    readonly TextBlock name, status, clock;
    readonly Image preview;
    readonly Slider seek;
    readonly Button play, restart;
    readonly CheckBox repeat;
    readonly Slider volume;
    readonly TextBlock speaker;
    readonly Button mute;
    bool syncingVolume;
    readonly CheckBox mouse;
    readonly Timer timer;
    /// <summary>
    /// transition marks a load fade and finishing the fade to black; finished holds black after the
    /// end. updating and dragging keep the seek handler from seeking. restarting blocks repeated
    /// replays while the state still reads ended, and placingMini merges queued placements.
    /// </summary>
    bool closed, transition, paused, updating, dragging, finishing, finished, restarting, suspended, placingMini;
    /// <summary>
    /// Counts only real SetWindowPos moves, so TestShell can prove that idle checks leave the
    /// output in place.
    /// </summary>
    int positionChanges;
    bool testMissing;
    int loopRestarts;
    DateTime finishAt;
    Border blackout;
    /// <summary>
    /// generation is a ticket raised by every load, failure and Dispose so stale image
    /// continuations drop out. tickCount spaces the video diagnostics to every tenth tick, about
    /// once per second.
    /// </summary>
    int generation, tickCount;
    /// <summary>
    /// Latest path requested during a fade; each later request overwrites it, so intermediate picks
    /// are skipped.
    /// </summary>
    string queued;
    DateTime transitionAt;

    internal bool DisplayActive { get { return !closed && !suspended; } }

    static TextBlock Label(string s, int size, Brush b)
    {
        return new TextBlock
        {
            Text = s, FontSize = size, Foreground = b,
            Margin = new Thickness(0, 0, 0, 7),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
    }

    static Button Button(string s)
    {
        return new Button
        {
            Content = s, FontSize = 11,
            Padding = new Thickness(5, 5, 5, 5),
            Margin = new Thickness(0, 0, 3, 0),
            MinHeight = 30
        };
    }

    /// <summary>
    /// Builds both windows and their controls, wires the events, shows both windows and starts the
    /// timer. The output window is placed on its display only once its native handle exists, in
    /// SourceInitialized.
    /// </summary>
    internal Stage(Host host, Screen screen)
    {
        this.host = host;
        Device = screen.DeviceName;
        var fg = new SolidColorBrush(Color.FromRgb(232, 238, 249));
        var sub = new SolidColorBrush(Color.FromRgb(165, 182, 203));
        Output = new Window
        {
            Title = "SecondScreenAV:" + Device,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.Black,
            Topmost = true,
            ShowInTaskbar = false, ShowActivated = false,
            Cursor = Cursors.None,
            Content = canvas
        };
        Mini = new Window
        {
            Title = "CastScreen", Width = 230, SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            Topmost = true, Background = new SolidColorBrush(Color.FromRgb(19, 27, 42)),
            ShowInTaskbar = true,
            Icon = new BitmapImage(new Uri(Path.Combine(Program.Base, "Assets", "CastScreen.ico")))
        };
        var panel = new StackPanel();
        Mini.Content = new Border
        {
            Padding = new Thickness(14), BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(50, 86, 112)),
            Child = panel
        };
        var title = new DockPanel { Margin = new Thickness(0, 0, 0, 8), Cursor = Cursors.SizeAll };
        title.MouseLeftButtonDown += (s, e) => Mini.DragMove();
        title.Children.Add(new Image
        {
            Source = new BitmapImage(new Uri(Path.Combine(Program.Base, "Assets", "Logo44.png"))),
            Width = 22, Height = 22, Margin = new Thickness(0, 0, 6, 0)
        });
        // Device names carry a leading \\.\ prefix, which is stripped so the label shows only the
        // display name.
        title.Children.Add(Label("CastScreen · " + Device.Replace("\\\\.\\", ""), 11, fg));
        panel.Children.Add(title);
        name = Label("เตรียมสื่อ…", 12, fg);
        panel.Children.Add(name);
        preview = new Image { Height = 112.5, Stretch = Stretch.Uniform };
        panel.Children.Add(new Border
        {
            Background = Brushes.Black, Height = 112.5,
            Margin = new Thickness(0, 0, 0, 8), Child = preview
        });
        status = Label("กำลังเตรียมสื่อ…", 12, fg);
        panel.Children.Add(status);
        seek = new Slider { Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true,
            IsEnabled = false, Margin = new Thickness(0, 0, 0, 3) };
        Automation.SetName(seek, "ตำแหน่งวิดีโอ");
        // While the thumb is dragged, seeking waits until the drag completes, and value changes
        // during the drag only update the clock text as a preview.
        seek.AddHandler(Thumb.DragStartedEvent,
            new DragStartedEventHandler(delegate { dragging = true; }));
        seek.AddHandler(Thumb.DragCompletedEvent,
            new DragCompletedEventHandler(delegate { dragging = false; Seek(); }));
        // Clicks and keyboard changes seek at once; Tick sets updating around its own writes so
        // polling the position never seeks the video back.
        seek.ValueChanged += delegate { if (!updating && !dragging) Seek(); if (dragging) Clock((long)seek.Value); };
        panel.Children.Add(seek);
        clock = Label("", 12, sub);
        var clockRow = new DockPanel();
        repeat = new CheckBox
        {
            Content = "วนซ้ำ", Foreground = fg, IsChecked = false, IsEnabled = false,
            FontSize = 11, VerticalContentAlignment = VerticalAlignment.Center, Height = 23,
            Margin = new Thickness(5, 0, 0, 5), ToolTip = "ติ๊กเพื่อเล่นวิดีโอวนซ้ำ ค่าเริ่มต้นเป็นปิด"
        };
        Automation.SetName(repeat, "วนซ้ำวิดีโอ");
        DockPanel.SetDock(repeat, Dock.Right);
        clockRow.Children.Add(repeat);
        clockRow.Children.Add(clock);
        panel.Children.Add(clockRow);
        var controls = new Grid();
        for (int i = 0; i < 3; i++)
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new ColumnDefinition());
        play = Button("พัก");
        play.Click += delegate { Toggle(); };
        controls.Children.Add(play);
        restart = Button("เริ่มใหม่");
        // Restart acts only on a live video that is neither suspended nor ending, and it also
        // unpauses playback.
        restart.Click += delegate
        {
            if (!suspended && !finished && !finishing && current != null && current.Video != null)
            { current.Video.Seek(0); current.Video.Pause(false); paused = false; play.Content = "พัก"; }
        };
        Grid.SetColumn(restart, 1);
        controls.Children.Add(restart);
        var close = Button("ปิดสื่อ");
        // Closing is handed to the host with this stage's device name rather than done here.
        close.Click += delegate { host.Close(Device); };
        Grid.SetColumn(close, 2);
        controls.Children.Add(close);
        var audio = new Grid { Margin = new Thickness(3, 0, 0, 0) };
        audio.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        audio.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(audio, 3);
        speaker = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12, Foreground = sub, VerticalAlignment = VerticalAlignment.Center };
        mute = new Button { Content = speaker, Width = 20, Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, MinHeight = 28 };
        mute.Click += delegate { host.ToggleMute(); };
        Automation.SetName(mute, "เปิดหรือปิดเสียง CastScreen");
        audio.Children.Add(mute);
        // The slider starts at the host level. Its handler is skipped while syncingVolume is set,
        // so RefreshAudio can write the value without echoing it back through host.SetVolume.
        volume = new Slider { Minimum = 0, Maximum = 100, Value = host.Level, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center, SmallChange = 5, LargeChange = 10, MinWidth = 40 };
        Grid.SetColumn(volume, 1); Automation.SetName(volume, "ระดับเสียง CastScreen");
        volume.ValueChanged += delegate { if (!syncingVolume) host.SetVolume((int)Math.Round(volume.Value)); };
        audio.Children.Add(volume);
        controls.Children.Add(audio);
        panel.Children.Add(controls);
        RefreshAudio();
        mouse = new CheckBox
        {
            Content = "ล็อกเมาส์จอหลัก", ToolTip = "Ctrl+Alt+M ล็อก/ปลดล็อกเมาส์",
            Foreground = sub,
            Margin = new Thickness(0, 10, 0, 0),
            IsChecked = host.MouseLocked
        };
        mouse.Click += delegate { host.SetMouse(mouse.IsChecked == true); };
        panel.Children.Add(mouse);
        panel.Children.Add(new TextBlock
        {
            Text = "Powered by Alex Example", FontSize = 10, Foreground = sub,
            Margin = new Thickness(0, 6, 0, 0)
        });
        // The first load docks the controller at the corner; later size changes only clamp its
        // current position back inside the work area.
        Mini.Loaded += delegate { PlaceMini(true); };
        Mini.SizeChanged += delegate { QueueMiniPlacement(); };
        // Closing either window by hand goes through the host. The closed check stops the Close
        // calls inside Dispose from re-entering it.
        Mini.Closed += delegate { if (!closed) host.Close(Device); };
        Output.Closed += delegate { if (!closed) host.Close(Device); };
        Mini.KeyDown += delegate(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) host.Close(Device);
            // Space is left to a focused slider, so it does not toggle playback while the user
            // adjusts seek or volume.
            if (e.Key == Key.Space && !(e.OriginalSource is Slider)) { Toggle(); e.Handled = true; }
        };
        // Once the handle exists, the output is marked with the NonRudeHWND property (TestShell
        // checks it), the placement hook is attached, and the window is sized to its display.
        Output.SourceInitialized += delegate
        {
            var handle = new WindowInteropHelper(Output).Handle;
            Native.SetProp(handle, "NonRudeHWND", new IntPtr(1));
            HwndSource.FromHwnd(handle).AddHook(OutputHook);
            Position(screen);
        };
        Output.Show();
        Mini.Show();
        Mini.Activate();
        // A 100 ms interval; ten ticks make roughly the one-second spacing of the video
        // diagnostics.
        timer = new Timer { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += Tick;
        timer.Start();
        Diagnostic("window-created " + Device + " handle=" +
            new WindowInteropHelper(Output).Handle);
    }

    internal void SetMouse(bool value)
    {
        mouse.IsChecked = value;
    }

    /// <summary>
    /// Copies the host's level and effective volume into the slider, the speaker glyph and the
    /// tooltips, then reapplies the volume to the media playing now. It shows one glyph when the
    /// effective volume is zero and another otherwise.
    /// </summary>
    internal void RefreshAudio()
    {
        syncingVolume = true; volume.Value = host.Level; syncingVolume = false;
        speaker.Text = host.EffectiveVolume == 0 ? "\uE74F" : "\uE767";
        mute.ToolTip = host.EffectiveVolume == 0 ? "เปิดเสียง" : "ปิดเสียง";
        volume.ToolTip = "เสียง " + host.Level + "%";
        ApplyAudio();
    }

    /// <summary>
    /// The level is zero while suspended. Fades ramp it linearly with elapsed time: with Duration
    /// 350 and level 80, at 175 ms p is 0.5, so the incoming video gets 40 and the outgoing one 40.
    /// Tick calls this during fades, so the ramp moves in 100 ms steps.
    /// </summary>
    void ApplyAudio()
    {
        int level = suspended ? 0 : host.EffectiveVolume;
        if (finishing)
        {
            double p = Math.Min(1, (DateTime.UtcNow - finishAt).TotalMilliseconds / Duration);
            if (current != null && current.Video != null) current.Video.Volume((int)((1 - p) * level));
        }
        else if (transition)
        {
            double p = Math.Min(1, (DateTime.UtcNow - transitionAt).TotalMilliseconds / Duration);
            if (loading != null && loading.Video != null) loading.Video.Volume((int)(p * level));
            if (current != null && current.Video != null) current.Video.Volume((int)((1 - p) * level));
        }
        else if (current != null && current.Video != null) current.Video.Volume(level);
    }

    // NonRude still gets a chance to move the new output. Once its placement
    // fails, we suppress that *invalid* placement directly; it must not mute
    // NonRude for unrelated monitor/taskbar events.
    IntPtr OutputHook(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        // After Dispose no placement is altered.
        if (closed) return IntPtr.Zero;
        // The proposed position in l is read, edited and written back in place, which changes the
        // move before it happens.
        if (msg == 0x0046) // WM_WINDOWPOSCHANGING
        {
            Native.Rect r; bool found = FindDisplay(out r);
            var pos = (Native.WindowPos)Marshal.PtrToStructure(l, typeof(Native.WindowPos));
            // With the display gone or the stage suspended, any move is turned into a hide that
            // neither moves, resizes nor activates. Suspension is posted to the dispatcher instead
            // of being run inside the hook.
            if (suspended || !found)
            {
                // SWP_HIDEWINDOW | SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE
                pos.Flags = (pos.Flags & ~Native.SWP_SHOWWINDOW) | 0x80u | Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE;
                Marshal.StructureToPtr(pos, l, false);
                if (!suspended)
                    Mini.Dispatcher.BeginInvoke(DispatcherPriority.Send, SuspendDisplay);
            }
            else if ((pos.Flags & 0x80u) == 0)
            {
                if ((pos.Flags & Native.SWP_NOMOVE) == 0) { pos.X = r.Left; pos.Y = r.Top; }
                if ((pos.Flags & Native.SWP_NOSIZE) == 0)
                {
                    pos.Width = r.Right - r.Left; pos.Height = r.Bottom - r.Top;
                }
                Marshal.StructureToPtr(pos, l, false);
            }
        }
        // A change in display topology re-runs the check, which may suspend the stage or re-place
        // the output.
        if (msg == 0x007E) CheckDisplay(); // WM_DISPLAYCHANGE
        return IntPtr.Zero;
    }

    /// <summary>
    /// The screen argument is unused; the display is looked up again by device name on every check.
    /// </summary>
    internal void Position(Screen screen) { CheckDisplay(); }

    /// <summary>
    /// In testing mode, TestConnection can report the display as missing through testMissing even
    /// while it is present.
    /// </summary>
    bool FindDisplay(out Native.Rect r)
    {
        bool found = Native.Display(Device, host.Testing, out r);
        return found && (!host.Testing || !testMissing);
    }

    /// <summary>
    /// A missing display suspends the stage. While suspended, only the controller is refreshed, and
    /// play is enabled just when the display is back, so resuming is always a user action through
    /// Toggle.
    /// </summary>
    internal void CheckDisplay()
    {
        if (closed) return;
        Native.Rect r;
        bool found = FindDisplay(out r);
        if (!found && !suspended) SuspendDisplay();
        if (suspended)
        {
            play.IsEnabled = found;
            play.Content = "เล่นต่อ";
            status.Text = found ? "จอเสริมพร้อมแล้ว · กดเล่นต่อ" : "จอเสริมหลุด · พักสื่อไว้แล้ว";
            status.TextWrapping = TextWrapping.Wrap;
            QueueMiniPlacement();
            return;
        }
        PositionOutput(r);
    }

    /// <summary>
    /// Skips SetWindowPos when the window already matches the rectangle, so repeated checks do not
    /// move the output and positionChanges does not grow.
    /// </summary>
    void PositionOutput(Native.Rect r)
    {
        var handle = new WindowInteropHelper(Output).Handle;
        Native.Rect current;
        if (Native.GetWindowRect(handle, out current) &&
            current.Left == r.Left && current.Top == r.Top &&
            current.Right == r.Right && current.Bottom == r.Bottom) return;
        Native.SetWindowPos(handle, IntPtr.Zero, r.Left, r.Top,
            r.Right - r.Left, r.Bottom - r.Top,
            Native.SWP_NOZORDER | Native.SWP_NOOWNERZORDER | Native.SWP_NOACTIVATE);
        positionChanges++;
    }

    /// <summary>
    /// Merges bursts of size and display events into one PlaceMini(false) at ContextIdle, which
    /// runs after layout has settled.
    /// </summary>
    void QueueMiniPlacement()
    {
        if (placingMini || closed) return;
        placingMini = true;
        Mini.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(delegate
        {
            placingMini = false;
            if (!closed) PlaceMini(false);
        }));
    }

    /// <summary>
    /// Converts the primary work area from device pixels to WPF units. When docking, it places the
    /// window 16 units from the bottom-right corner, then clamps it inside. At 100% scale with a
    /// 1920×1040 work area and a 230×400 controller, it lands at Left 1674, Top 624.
    /// </summary>
    void PlaceMini(bool dock)
    {
        if (!Mini.IsLoaded) return;
        System.Drawing.Rectangle area = Screen.PrimaryScreen.WorkingArea;
        PresentationSource source = PresentationSource.FromVisual(Mini);
        if (source == null || source.CompositionTarget == null) return;
        var transform = source.CompositionTarget.TransformFromDevice;
        Point p = transform.Transform(new Point(area.Left, area.Top));
        Point q = transform.Transform(new Point(area.Right, area.Bottom));
        double wantedLeft = dock ? q.X - Mini.ActualWidth - 16 : Mini.Left;
        double wantedTop = dock ? q.Y - Mini.ActualHeight - 16 : Mini.Top;
        Mini.Left = Math.Max(p.X, Math.Min(wantedLeft, q.X - Mini.ActualWidth));
        Mini.Top = Math.Max(p.Y, Math.Min(wantedTop, q.Y - Mini.ActualHeight));
    }

    /// <summary>
    /// Hides the output, pauses both nodes, mutes, disables the media controls, brings the
    /// controller back docked and tells the host. The closing CheckDisplay updates the play button
    /// in case the display has already returned; the suspended guard keeps that call from
    /// recursing.
    /// </summary>
    internal void SuspendDisplay()
    {
        if (closed || suspended) return;
        suspended = true;
        Native.ShowWindow(new WindowInteropHelper(Output).Handle, Native.SW_HIDE);
        Output.Hide();
        paused = true;
        PauseNodes(true);
        ApplyAudio();
        seek.IsEnabled = restart.IsEnabled = repeat.IsEnabled = false;
        play.Content = "เล่นต่อ";
        status.Text = "จอเสริมหลุด · พักสื่อไว้แล้ว";
        status.TextWrapping = TextWrapping.Wrap;
        Mini.Show();
        PlaceMini(true);
        QueueMiniPlacement();
        host.DisplayLost(this);
        Diagnostic("display-paused time=" + TestTime);
        CheckDisplay();
    }

    void PauseNodes(bool value)
    {
        if (current != null && current.Video != null) current.Video.Pause(value);
        if (loading != null && loading.Video != null) loading.Video.Pause(value);
    }

    /// <summary>
    /// Called only from Toggle. If the display is still missing, the stage stays suspended and only
    /// the message is refreshed. Seek is not re-enabled here; the next Tick does that.
    /// </summary>
    void ResumeDisplay()
    {
        Native.Rect r; 
        if (!FindDisplay(out r)) { CheckDisplay(); return; }
        suspended = false;
        PositionOutput(r);
        Output.Show();
        paused = false;
        PauseNodes(false);
        ApplyAudio();
        restart.IsEnabled = repeat.IsEnabled =
            !finished && !finishing && current != null && current.Video != null;
        play.Content = "พัก";
        status.Text = finished ? "เล่นจบแล้ว · จอดำ" : "เชื่อมต่อจอเสริมแล้ว";
        host.RefreshMouse();
        Diagnostic("display-resumed time=" + TestTime);
    }

    /// <summary>
    /// Refuses while suspended and keeps the current item if the file is missing. During a fade it
    /// only records the path. Otherwise it drops any unfinished loading node, adds a transparent
    /// layer on top and starts decoding; the first picture leads to Fade and any error to Fail.
    /// </summary>
    internal void Load(string path)
    {
        if (closed) return;
        if (suspended)
        {
            status.Text = "สื่อยังพักอยู่ · ต่อจอแล้วกดเล่นต่อ หรือปิดสื่อก่อน";
            Mini.Activate();
            return;
        }
        if (!File.Exists(path)) { status.Text = "ไม่พบไฟล์ — สื่อเดิมยังแสดงอยู่"; return; }
        // The full path gives TestCurrent and the image cache key a single form for the same file.
        path = Path.GetFullPath(path);
        // Rapid media/folder changes retain only the final request. Transient
        // layers left by a preempted fade are discarded after the active fade.
        if (transition || finishing) { queued = path; return; }
        repeat.IsChecked = false; repeat.IsEnabled = false; restarting = false;
        // The captured ticket lets the image continuation detect that a later load, failure or
        // Dispose has superseded it.
        int ticket = ++generation;
        if (loading != null)
        {
            loading.Dispose(); canvas.Children.Remove(loading.Layer); loading = null;
        }
        name.Text = Path.GetFileName(path);
        name.ToolTip = path;
        Mini.Title = "CastScreen — " + Path.GetFileName(path);
        status.Text = "กำลังเตรียมสื่อใหม่…";
        var node = new MediaNode
        {
            File = path,
            Image = new Image { Stretch = Stretch.Uniform }
        };
        node.Layer = new Border { Background = Brushes.Black, Child = node.Image, Opacity = 0 };
        loading = node;
        canvas.Children.Add(node.Layer);
        Diagnostic("load " + path + " window=" + new WindowInteropHelper(Output).Handle);

        // The extension alone decides the path: the listed types are decoded as stills, and
        // everything else is opened as video.
        string[] images = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };
        bool image = Array.IndexOf(images, Path.GetExtension(path).ToLowerInvariant()) >= 0;
        if (image)
        {
            // Decoding runs on the thread pool, and the continuation returns to the controller's
            // dispatcher before touching any UI.
            Task<BitmapSource> loader = Task.Run(() => Photo(path));
            loader.ContinueWith(delegate(Task<BitmapSource> task)
            {
                return Mini.Dispatcher.BeginInvoke((Action)(delegate
                {
                    if (closed || ticket != generation) return;
                    if (task.IsFaulted) { Fail(node, task.Exception.GetBaseException().Message); return; }
                    node.Image.Source = task.Result;
                    Fade(node);
                }));
            });
        }
        else
        {
            // Frames from a node that is neither loading nor current are dropped. The first frame
            // of the loading node starts its fade, and frames of the current node also feed the
            // preview.
            node.Video = new VideoFrame(Mini.Dispatcher, delegate(BitmapSource bitmap, bool first)
            {
                if (closed || (node != loading && node != current)) return;
                node.Image.Source = bitmap;
                if (first && node == loading)
                {
                    Diagnostic("first-frame ms=" + node.Video.Loading.ElapsedMilliseconds + " " + path);
                    Fade(node);
                }
                if (node == current) preview.Source = bitmap;
            }, delegate(string error) { Fail(node, error); });
            node.Video.Open(path);
        }
    }

    /// <summary>
    /// The cache key includes the last write time, so an edited file is decoded again. Only the
    /// header is read first, to pick a decode width that fits 1920×1080 without upscaling: for
    /// 4000×3000, scale is min(0.48, 0.36), giving a width of 1440. The image is frozen so it can
    /// leave the pool thread.
    /// </summary>
    static BitmapSource Photo(string file)
    {
        DateTime time = File.GetLastWriteTimeUtc(file);
        string key = file + "|" + time.Ticks;
        lock (CacheGate)
        {
            BitmapSource cached;
            if (Cache.TryGetValue(key, out cached)) return cached;
        }
        int decodeWidth;
        using (FileStream fs = File.OpenRead(file))
        {
            var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            var frame = decoder.Frames[0];
            double scale = Math.Min(1, Math.Min(1920.0 / frame.PixelWidth, 1080.0 / frame.PixelHeight));
            decodeWidth = Math.Max(1, (int)(frame.PixelWidth * scale));
        }
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = decodeWidth;
        image.UriSource = new Uri(file);
        image.EndInit();
        image.Freeze();
        lock (CacheGate)
        {
            // If two decodes of the same key race, the first one stored is kept, so Order holds
            // each key once and eviction keeps the newest four.
            if (!Cache.ContainsKey(key))
            {
                Cache[key] = image; Order.Enqueue(key);
                while (Order.Count > 4) Cache.Remove(Order.Dequeue());
            }
        }
        return image;
    }

    /// <summary>
    /// Acts only on the node that is still loading. It raises generation, removes that node's layer
    /// and restores the name and title of the item still shown.
    /// </summary>
    void Fail(MediaNode node, string error)
    {
        if (closed || loading != node) return;
        generation++;
        canvas.Children.Remove(node.Layer); node.Dispose(); loading = null;
        status.Text = "เปิดสื่อไม่ได้ — " + error;
        status.ToolTip = error;
        status.TextWrapping = TextWrapping.Wrap;
        seek.IsEnabled = false;
        repeat.IsEnabled = current != null && current.Video != null;
        if (current != null)
        {
            name.Text = Path.GetFileName(current.File);
            Mini.Title = "CastScreen — " + name.Text;
        }
        Diagnostic("failed " + error);
    }

    /// <summary>
    /// Fades the loading layer from 0 to 1 over Duration; it is ignored while another fade runs.
    /// paused takes the suspended state, so a stage that became suspended while the item loaded
    /// brings in the new video paused.
    /// </summary>
    void Fade(MediaNode node)
    {
        if (closed || loading != node || transition) return;
        finished = false;
        transition = true; transitionAt = DateTime.UtcNow; paused = suspended;
        status.Text = "กำลังเฟดสื่อ…";
        preview.Source = node.Image.Source;
        var animation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(Duration))
        { FillBehavior = FillBehavior.HoldEnd };
        animation.Completed += delegate
        {
            if (closed) return;
            // Only now does the new node become current and the old one get removed and disposed,
            // so the screen never shows a gap between items.
            var old = current;
            current = node; loading = null; transition = false;
            // Remove the animation's hold value; otherwise the layer's Opacity
            // cannot be changed after the fade completes.
            node.Layer.BeginAnimation(UIElement.OpacityProperty, null);
            node.Layer.Opacity = 1;
            if (old != null)
            {
                canvas.Children.Remove(old.Layer);
                old.Dispose();
            }
            if (node.Video != null)
            {
                // The new video gets full volume at once, since ApplyAudio's ramp stops as soon as
                // transition clears.
                node.Video.Pause(paused); node.Video.Volume(suspended ? 0 : host.EffectiveVolume);
            }
            play.Content = paused ? "เล่นต่อ" : "พัก";
            preview.Source = node.Image.Source;
            restart.IsEnabled = !suspended && node.Video != null;
            repeat.IsEnabled = !suspended && node.Video != null;
            Diagnostic("fade-complete " + node.File + " layers=" + canvas.Children.Count);
            // A path held back during the fade is loaded now, starting the next cross-fade.
            string next = queued; queued = null;
            if (next != null) Load(next);
        };
        node.Layer.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    /// <summary>
    /// The order matters. A suspended stage keeps its nodes paused, and a fade to black only ramps
    /// audio. A loading video fails if it errors, ends early or shows no first frame within 45 s;
    /// only then is the current item updated.
    /// </summary>
    void Tick(object sender, EventArgs e)
    {
        tickCount++;
        if (closed) return;
        if (suspended) { PauseNodes(true); ApplyAudio(); return; }
        if (finishing) { ApplyAudio(); return; }
        if (loading != null && !transition && loading.Video != null)
        {
            int loadingState = loading.Video.State;
            if (loadingState == VideoFrame.StateError || loadingState == VideoFrame.StateEnded ||
                loading.Video.Loading.ElapsedMilliseconds > 45000)
                Fail(loading, "ไม่สามารถอ่านเฟรมวิดีโอได้");
        }
        if (finished) return;
        if (transition) ApplyAudio();
        if (current == null) return;
        VideoFrame video = current.Video;
        if (video != null && tickCount % 10 == 0)
            Diagnostic("video-tick time=" + video.Time + " state=" + video.State + " frames=" + video.Frames);
        if (!transition && loading == null)
            status.Text = video == null ? "● กำลังแสดงรูปภาพ" :
                (paused ? "Ⅱ พักวิดีโอ" : "● กำลังเล่นวิดีโอ");
        play.IsEnabled = video != null;
        seek.Visibility = clock.Visibility = video == null ?
            Visibility.Collapsed : Visibility.Visible;
        if (video != null)
        {
            int state = video.State;
            if (state == VideoFrame.StatePlaying) restarting = false;
            // End handling waits until no load is pending, so a new item's fade is not cut off.
            // With repeat on, Replay runs once, and restarting stays set until the state reports
            // playing, so the following ended ticks do not replay again.
            if (state == VideoFrame.StateEnded && loading == null && !transition)
            {
                if (repeat.IsChecked == true)
                {
                    if (!restarting) { restarting = true; loopRestarts++; video.Replay();
                        paused = false; play.Content = "พัก"; Diagnostic("loop-restart " + loopRestarts); }
                }
                else
                {
                    FinishToBlack(); return;
                }
            }
            if (state == VideoFrame.StateError) status.Text = "วิดีโอหยุดทำงาน — ลองเลือกไฟล์ใหม่";
            // Seeking is allowed only for a seekable video with a known positive length, and Seek
            // checks this flag.
            seek.IsEnabled = video.Seekable && video.Length > 0;
            if (!dragging)
            {
                // updating keeps the seek handler from seeking back to the position just read.
                updating = true;
                seek.Maximum = Math.Max(1, video.Length);
                seek.Value = Math.Max(0, video.Time);
                updating = false;
                Clock(video.Time);
            }
        }
    }

    /// <summary>
    /// Fades a black border over the canvas while Tick ramps the audio down. On completion the
    /// video is disposed and both image sources cleared, so the current layer's black background is
    /// what stays on screen. finished holds until the next Load, and a path queued meanwhile then
    /// runs.
    /// </summary>
    void FinishToBlack()
    {
        if (finishing || finished || closed || current == null) return;
        finishing = true;
        finishAt = DateTime.UtcNow;
        play.IsEnabled = restart.IsEnabled = seek.IsEnabled = repeat.IsEnabled = false;
        updating = true; seek.Value = seek.Maximum; updating = false;
        Clock((long)seek.Maximum);
        status.Text = "กำลังเฟดเป็นจอดำ…";
        blackout = new Border { Background = Brushes.Black, Opacity = 0 };
        canvas.Children.Add(blackout);
        var animation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(Duration))
        { FillBehavior = FillBehavior.HoldEnd };
        animation.Completed += delegate
        {
            if (closed) return;
            if (current.Video != null) { current.Video.Dispose(); current.Video = null; }
            current.Image.Source = null;
            preview.Source = null;
            current.Layer.BeginAnimation(UIElement.OpacityProperty, null);
            current.Layer.Opacity = 1;
            canvas.Children.Remove(blackout); blackout = null;
            finishing = false; finished = true;
            status.Text = "เล่นจบแล้ว · จอดำ";
            Diagnostic("ended-black-held window=" + new WindowInteropHelper(Output).Handle);
            string next = queued; queued = null;
            if (next != null) Load(next);
        };
        blackout.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    /// <summary>
    /// Acts only when Tick has enabled the seek bar, that is, for a seekable video with positive
    /// length.
    /// </summary>
    void Seek()
    {
        if (current != null && current.Video != null && seek.IsEnabled)
            current.Video.Seek((long)seek.Value);
    }

    /// <summary>
    /// Moves the slider to half the length; the value-change handler then performs the actual seek
    /// unless updating or dragging is set.
    /// </summary>
    internal void TestSeek()
    {
        if (current != null && current.Video != null)
        {
            seek.Value = Math.Max(0, current.Video.Length / 2);
            Diagnostic("seek=" + seek.Value);
        }
    }

    /// <summary>
    /// Polls up to 50 times at 10 ms, about half a second, for the audio level to come within 1 of
    /// expected. It blocks the calling thread and throws if the level never settles.
    /// </summary>
    void WaitAudio(int expected)
    {
        for (int i = 0; i < 50; i++)
        {
            if (current != null && current.Video != null && Math.Abs(current.Video.AudioLevel - expected) <= 1) return;
            System.Threading.Thread.Sleep(10);
        }
        throw new Exception("Audio did not settle at " + expected);
    }

    /// <summary>
    /// Checks that the host's volume and mute changes reach the current video: 30, then muted to 0,
    /// then back to 30.
    /// </summary>
    internal void TestAudio()
    {
        if (current == null || current.Video == null) throw new Exception("Video not ready for audio check");
        host.SetVolume(30); WaitAudio(30);
        host.ToggleMute(); WaitAudio(0);
        host.ToggleMute(); WaitAudio(30);
        Diagnostic("audio-tested 30 -> 0 -> 30");
    }

    internal void TestRetainedAudio() { WaitAudio(30); Diagnostic("audio-retained-after-switch=30"); }

    /// <summary>
    /// While suspended this is the resume action. Otherwise it flips pause only for a live video
    /// that is not ending.
    /// </summary>
    internal void Toggle()
    {
        if (suspended) { ResumeDisplay(); return; }
        if (finished || finishing || current == null || current.Video == null) return;
        paused = !paused;
        current.Video.Pause(paused);
        play.Content = paused ? "เล่นต่อ" : "พัก";
        Diagnostic("paused=" + paused);
    }

    internal long TestTime { get { return current == null || current.Video == null ? 0 : current.Video.Time; } }
    internal bool TestReady { get { return current != null && current.Video != null && !transition; } }
    internal bool TestSuspended { get { return suspended; } }
    /// <summary>
    /// Simulates losing or regaining the display in testing mode and re-checks right away.
    /// </summary>
    internal void TestConnection(bool connected) { testMissing = !connected; CheckDisplay(); }

    /// <summary>
    /// Checks three things: the NonRudeHWND mark on the output, that ten idle display checks cause
    /// no moves, and that the controller's bottom-right corner lies within the primary work area,
    /// with 1 unit of tolerance.
    /// </summary>
    internal void TestShell()
    {
        var handle = new WindowInteropHelper(Output).Handle;
        if (!Native.GetProp(handle, "NonRudeHWND").Equals(new IntPtr(1)))
            throw new Exception("Output may suppress taskbar");
        int before = positionChanges;
        for (int i = 0; i < 10; i++) CheckDisplay();
        if (positionChanges != before) throw new Exception("Idle topology checks moved the output");
        PresentationSource source = PresentationSource.FromVisual(Mini);
        var area = Screen.PrimaryScreen.WorkingArea;
        Point bottom = source.CompositionTarget.TransformFromDevice.Transform(
            new Point(area.Right, area.Bottom));
        if (Mini.Top + Mini.ActualHeight > bottom.Y + 1 ||
            Mini.Left + Mini.ActualWidth > bottom.X + 1) throw new Exception("Mini controller extends under taskbar");
        Diagnostic("shell-policy-set idle-checks-no-reposition mini-within-work-area");
    }

    internal bool TestFinished { get { return finished; } }
    internal bool TestFinishing { get { return finishing; } }
    internal bool TestCurrent(string path) { return current != null && current.File == path && !transition && loading == null && !finished; }
    internal bool TestRepeating { get { return repeat.IsChecked == true; } }
    internal int TestRestarts { get { return loopRestarts; } }
    internal void TestSetRepeat(bool value) { repeat.IsChecked = value; }

    /// <summary>
    /// Renders the canvas and reads the centre pixel. In Pbgra32 the first three bytes are blue,
    /// green and red, and all must be zero.
    /// </summary>
    internal void TestBlack()
    {
        if (!finished || !Output.IsVisible || current == null || current.Video != null)
            throw new Exception("Black output was not held");
        var bitmap = new RenderTargetBitmap((int)canvas.ActualWidth, (int)canvas.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(canvas);
        byte[] pixel = new byte[4];
        bitmap.CopyPixels(new Int32Rect(bitmap.PixelWidth / 2, bitmap.PixelHeight / 2, 1, 1), pixel, 4, 0);
        if (pixel[0] != 0 || pixel[1] != 0 || pixel[2] != 0) throw new Exception("Output was not black");
        Diagnostic("black-pixel-verified held=True");
    }

    /// <summary>
    /// Formats as h:mm:ss from one hour up, otherwise as mm:ss: 3725000 ms gives 1:02:05 and 65000
    /// ms gives 01:05. Negative input clamps to zero.
    /// </summary>
    static string Stamp(long ms)
    {
        TimeSpan t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1 ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds) :
            string.Format("{0:00}:{1:00}", (int)t.TotalMinutes, t.Seconds);
    }

    /// <summary>
    /// The total comes from the seek bar's maximum, which Tick sets from the video length.
    /// </summary>
    void Clock(long ms)
    {
        clock.Text = Stamp(ms) + " / " + Stamp((long)seek.Maximum);
    }

    /// <summary>
    /// Saves a 96-dpi PNG snapshot of the controller window to the given path.
    /// </summary>
    internal void Render(string path)
    {
        var bitmap = new RenderTargetBitmap((int)Mini.ActualWidth, (int)Mini.ActualHeight,
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(Mini);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path)) png.Save(stream);
    }

    /// <summary>
    /// Logs fade progress only during a transition, when loading is set.
    /// </summary>
    internal void Sample()
    {
        if (!transition) return;
        Diagnostic("fade-sample opacity=" + loading.Layer.Opacity.ToString("F2", CultureInfo.InvariantCulture) +
            " layers=" + canvas.Children.Count + " visible=" + Output.IsVisible +
            " window=" + new WindowInteropHelper(Output).Handle);
    }

    /// <summary>
    /// closed is set first, so window Closed handlers, the hook and pending callbacks all stop.
    /// Raising generation voids in-flight image loads, and the hook is removed before the windows
    /// close.
    /// </summary>
    public void Dispose()
    {
        if (closed) return;
        closed = true;
        generation++;
        timer.Stop();
        if (current != null) current.Dispose();
        if (loading != null) loading.Dispose();
        var source = HwndSource.FromHwnd(new WindowInteropHelper(Output).Handle);
        if (source != null) source.RemoveHook(OutputHook);
        Mini.Close();
        Output.Close();
        Diagnostic("window-closed " + Device);
    }
}
