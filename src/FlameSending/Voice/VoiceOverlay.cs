/*
 * Shows voice-dictation progress in a borderless, topmost WPF window that never takes focus, with
 * listening, processing, inserted and error states, transcript text, a waveform, an elapsed timer
 * and action buttons. Listening starts a session and returns its id, and Live, SourceProcessing
 * and UpdateSource drop calls whose id or state no longer match. Present is the shared path that
 * sets heading, text, colors and animations, then shows and positions the window. Hide and
 * Complete stop timers and animations, and a presentation counter cancels stale deferred scrolls
 * and fades. Dragging the header runs on native window messages, and the result is clamped to the
 * monitor's work area and saved.
 */
using System.Runtime.InteropServices;
using System.Windows;using System.Windows.Controls;using System.Windows.Documents;using System.Windows.Media;using System.Windows.Media.Animation;using System.Windows.Input;using System.Windows.Interop;using System.Windows.Shapes;using System.Windows.Threading;using WinFormsScreen=System.Windows.Forms.Screen;

namespace FlameSending.Voice;

public sealed class VoiceOverlay:Window
{
    private readonly VoiceOverlayVisual visual = new();
    private readonly VoiceOverlayPositionStore positionStore;
    private readonly TextBlock label;
    private readonly TextBlock stateLabel;
    private readonly Ellipse statusDot;
    private readonly ScrollViewer transcriptScroll;
    private readonly StackPanel actions;
    private readonly Border microphone;
    private readonly VoiceWaveform waveform;
    private readonly Run committedRun = new(), partialRun = new();
    private readonly Grid header;
    /// <summary>
    /// Session id, incremented by Listening and ResetPreview so that late preview callbacks
    /// carrying an older id are ignored.
    /// </summary>
    private long session;
    /// <summary>
    /// Set by the hide button and cleared when a new session starts; while it is set, preview and
    /// processing updates are ignored.
    /// </summary>
    private bool hiddenByUser;
    /// <summary>
    /// True when the session shows live source text, which changes which guards pass and keeps that
    /// text on insertion.
    /// </summary>
    private bool sourcePreview;
    /// <summary>
    /// Last text shown as the transcript, reused as the body of later states and exposed through
    /// Transcript.
    /// </summary>
    private string previewText="";
    /// <summary>
    /// timer drives auto-hide after Inserted and after transient errors, and elapsedTimer refreshes
    /// the mm:ss label once a second.
    /// </summary>
    private readonly DispatcherTimer timer=new(),elapsedTimer=new(){Interval=TimeSpan.FromSeconds(1)};
    private VoiceOverlayPosition? savedPosition;
    private HwndSource? source;
    private bool dragging;
    private bool closing;
    /// <summary>
    /// Incremented by every Present and Hide; deferred scrolls and the Complete fade act only if it
    /// is unchanged.
    /// </summary>
    private int presentationGeneration;
    /// <summary>
    /// Defers clearing savedPosition until the next ApplyPreset, so a visible overlay is not moved.
    /// </summary>
    private bool resetPositionPending;
    /// <summary>
    /// Screen-pixel cursor positions: mouseScreen is refreshed by NoActivate on every mouse move or
    /// press, and dragStart copies it when a drag begins.
    /// </summary>
    private NativePoint dragStart,mouseScreen;
    /// <summary>
    /// Window rectangle at drag start, which each mouse move offsets by the cursor delta.
    /// </summary>
    private NativeRect dragBounds;
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint{public int X;public int Y;}
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect{public int Left;public int Top;public int Right;public int Bottom;}
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h,out NativeRect rect);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int width,int height,uint flags);
    [DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")] private static extern long GetWindowLongPtr(nint h,int index);
    [DllImport("user32.dll",EntryPoint="SetWindowLongPtrW")] private static extern long SetWindowLongPtr(nint h,int index,long value);

    public event Action? UserHidden;
    public VoiceOverlayState State{get;private set;}=VoiceOverlayState.Hidden;
    public Func<VoiceOverlayPreset> PresetProvider {get;set;}=()=>VoiceOverlayPreset.Full;
    public Func<VoiceOverlaySettings> AppearanceProvider {get;set;}=()=>new();
    private readonly System.Diagnostics.Stopwatch elapsed=new();
    public VoiceOverlay(VoiceOverlayPositionStore? positions=null)
    {
        positionStore = positions ?? new VoiceOverlayPositionStore();
        savedPosition = positionStore.Load();
        Width=280;Height=270;WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;
        AllowsTransparency=true;Background=Brushes.Transparent;Foreground=Brushes.White;
        ShowActivated=false;ShowInTaskbar=false;Topmost=true;Focusable=false;Title="IxleRa Voice";
        UseLayoutRounding=true;SnapsToDevicePixels=true;Content=visual;
        label=visual.Transcript;stateLabel=visual.Status;statusDot=visual.Dot;actions=visual.Actions;
        waveform=visual.Waveform;microphone=visual.Microphone;
        header=visual.Header;
        transcriptScroll=visual.Scroller;
        // The hide button marks the session as user-hidden before raising UserHidden, so later
        // updates for this session stay suppressed.
        visual.HideButton.Click+=(_,_)=>{hiddenByUser=true;UserHidden?.Invoke();Hide();};
        elapsedTimer.Tick+=(_,_)=>visual.Elapsed.Text=elapsed.Elapsed.ToString(@"mm\:ss");
        // Losing capture also finishes the drag, so the position is still saved when capture is
        // taken away without a button-up.
        header.PreviewMouseLeftButtonDown+=BeginDrag;header.MouseLeftButtonUp+=EndDrag;header.LostMouseCapture+=(_,_)=>FinishDrag();
        SourceInitialized+=(_,_)=>
        {
            // Adds WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW to the extended style, so clicks do not
            // take focus from the target application and no taskbar button appears.
            var h=new WindowInteropHelper(this).Handle;SetWindowLongPtr(h,-20,GetWindowLongPtr(h,-20)|0x08000000|0x80);
            source=HwndSource.FromHwnd(h);source?.AddHook(NoActivate);
        };
        // One-shot timer: after Inserted it fades out through Complete, and in any other state,
        // such as a transient error, it hides at once.
        timer.Tick+=(_,_)=>{timer.Stop();if(State==VoiceOverlayState.Inserted)Complete();else Hide();};
        Closed += (_,_) => {
            // Setting closing first makes Present and the update methods return without acting
            // after the window closes.
            closing=true;
            elapsed.Stop();elapsedTimer.Stop();timer.Stop();waveform.SetState(VoiceOverlayState.Hidden);
            microphone.BeginAnimation(UIElement.OpacityProperty,null);
            BeginAnimation(UIElement.OpacityProperty,null);
            source?.RemoveHook(NoActivate);
        };
    }

    public VoiceOverlayEffectiveConfiguration ActiveConfiguration=>visual.Configuration;
    /// <summary>
    /// The store is cleared now, and the in-memory position is dropped at the next ApplyPreset.
    /// </summary>
    public void ResetPosition() { positionStore.Reset(); resetPositionPending=true; }
    public VoiceOverlayPreset ActivePreset { get; private set; }
    public VoiceOverlayVisual Visual=>visual;
    /// <summary>
    /// Reads both providers each time, so preset and appearance changes take effect when the next
    /// session or state is shown.
    /// </summary>
    private void ApplyPreset()
    {
        elapsedTimer.Stop();
        if(resetPositionPending) { positionStore.Reset(); savedPosition=null; resetPositionPending=false; }
        ActivePreset=PresetProvider();
        visual.Apply(VoiceOverlayEffectiveConfiguration.Resolve(ActivePreset, AppearanceProvider()));
        Width=ActiveConfiguration.Width; Height=ActiveConfiguration.Height;
        // A locked position shows a plain arrow, matching BeginDrag, which refuses to start a
        // drag.
        header.Cursor=ActiveConfiguration.LockPosition?Cursors.Arrow:Cursors.SizeAll;
    }
    public long Listening(bool ru,bool liveSource=false)
    {
        // ApplyPreset runs here first, which is why Present skips its own ApplyPreset for the
        // Listening state.
        ApplyPreset();
        elapsed.Restart();
        if(ActiveConfiguration.Timer){elapsedTimer.Start();visual.Elapsed.Text="00:00";}
        session++;sourcePreview=liveSource;
        // The hint differs depending on whether live source text will stream into the transcript
        // while recording.
        hiddenByUser=false;previewText="";Present(VoiceOverlayState.Listening,Services.LocalizationService.Current["Listening…"],
            liveSource?Services.LocalizationService.Current["Speak. Russian text appears while recording."]:
            Services.LocalizationService.Current["Speak. Finish recording to insert text."],false);
        // Callers pass this id back to Live, SourceProcessing and UpdateSource.
        return session;
    }
    public void ResetPreview()
    {
        // Invalidates the current session id without touching what is shown, so queued previews
        // are dropped.
        session++;previewText="";hiddenByUser=false;sourcePreview=false;
    }
    public void Live(long id,VoicePreviewText text)
    {
        // Ignored after close, after the user hides the overlay, for an old session, outside
        // Listening, or while the window is not visible.
        if(closing||hiddenByUser||id!=session||State!=VoiceOverlayState.Listening||!IsVisible)return;
        previewText=text.Text;
        // previewText is still updated when the profile hides text, so later states can show it.
        if(!visual.Profile.Text)return;
        // Assigning label.Text in Present replaces the inlines, so the two runs are put back when
        // missing.
        if(!label.Inlines.Contains(committedRun)){label.Inlines.Clear();label.Inlines.Add(committedRun);label.Inlines.Add(partialRun);}
        // The committed run is rewritten only when it changes; the partial run changes on nearly
        // every update.
        if(committedRun.Text!=text.CommittedText)committedRun.Text=text.CommittedText;
        partialRun.Text=text.CurrentPartialText;
        transcriptScroll.ScrollToEnd();
        // A second scroll after layout at background priority reaches the true end once the new
        // text has been measured.
        Dispatcher.BeginInvoke(DispatcherPriority.Background,()=>{if(id==session&&State==VoiceOverlayState.Listening)transcriptScroll.ScrollToEnd();});
    }
    /// <summary>
    /// Shows the collected preview text when there is any; otherwise it shows a generic refining
    /// message.
    /// </summary>
    public void Processing(bool ru){if(!hiddenByUser)Present(VoiceOverlayState.Processing,Services.LocalizationService.Current["Processing…"],previewText.Length>0?previewText:Services.LocalizationService.Current["Refining final text."],false);}
    public void SourceProcessing(long id,string text,bool ru)
    {
        // Applies only to a live-source session that is still Listening, and moves it into
        // Processing.
        if(closing||hiddenByUser||id!=session||!sourcePreview||State!=VoiceOverlayState.Listening) return;
        previewText=text;
        Present(VoiceOverlayState.Processing,Services.LocalizationService.Current["Translating…"],text.Length>0?text:Services.LocalizationService.Current["Refining the Russian source…"],false);
    }
    public void UpdateSource(long id,string text)
    {
        // Accepts only non-blank text for a live-source session already in Processing, while the
        // window is visible.
        if(closing||hiddenByUser||id!=session||!sourcePreview||State!=VoiceOverlayState.Processing||!IsVisible||string.IsNullOrWhiteSpace(text))return;
        previewText=text;
        if(visual.Profile.Text) { label.Text=text; transcriptScroll.ScrollToEnd(); }
    }
    /// <summary>
    /// Error state whose body appends any preview text after a blank line; when transient, Present
    /// starts the 5-second auto-hide.
    /// </summary>
    public void Status(string text,bool transient=false)=>Present(VoiceOverlayState.Error,Services.LocalizationService.Current["Error"],previewText.Length>0?text+"\n\n"+previewText:text,transient);
    public void Inserted(string finalText,bool ru)
    {
        // Does nothing if the overlay is hidden, for example after the user hid it.
        if(!IsVisible)return;
        // For live-source sessions the shown source text is kept instead of the final output.
        if(!sourcePreview)previewText=finalText;
        Present(VoiceOverlayState.Inserted,Services.LocalizationService.Current["Inserted"],previewText.Length>0?previewText:Services.LocalizationService.Current["Text inserted."],false);
        // Auto-hide waits 900 ms for live-source sessions and 550 ms otherwise, then fades out
        // through the timer tick.
        if(ActiveConfiguration.AutoHide){timer.Interval=TimeSpan.FromMilliseconds(sourcePreview?900:550);timer.Start();}
    }
    private void Present(VoiceOverlayState state,string heading,string text,bool transient=false)
    {
        if(closing)return;
        // Coming out of Hidden straight into another state, the preset has not been applied yet
        // for this showing.
        if(State==VoiceOverlayState.Hidden&&state!=VoiceOverlayState.Listening)ApplyPreset();
        presentationGeneration++;
        timer.Stop();
        // Removes any running fade-in or fade-out so the new state starts from a settled opacity.
        BeginAnimation(UIElement.OpacityProperty, null);
        // Action buttons never carry over between states; Preview adds its button after calling
        // Present.
        actions.Children.Clear();State=state;stateLabel.Text=heading;
        if(visual.Profile.Text)label.Text=text;
        if(state!=VoiceOverlayState.Listening){elapsed.Stop();elapsedTimer.Stop();}
        int scrollGeneration=presentationGeneration;
        Dispatcher.BeginInvoke(DispatcherPriority.Background,()=>
        {
            if(scrollGeneration!=presentationGeneration||!visual.Profile.Text)return;
            // Processing and Inserted scroll to the newest text, and other states scroll to the
            // top; a newer presentation cancels this.
            if(state is VoiceOverlayState.Processing or VoiceOverlayState.Inserted)transcriptScroll.ScrollToEnd();else transcriptScroll.ScrollToHome();
        });
        visual.SetState(state);
        // Horizontal profiles grow by 26 units in the error state, scaled. For example, profile
        // height 60 at scale 1.5 gives (60+26)*1.5 = 129.
        if(visual.Profile.Horizontal)Height=(visual.Profile.Height+(state==VoiceOverlayState.Error?26:0))*ActiveConfiguration.Scale;
        // Error tooltips carry at most the first 180 characters of the text.
        microphone.ToolTip=state == VoiceOverlayState.Error ? heading + "\n" + text[..Math.Min(180,text.Length)] : heading;
        var color=state==VoiceOverlayState.Error?Color.FromRgb(255,185,86):Views.UiPalette.Primary;
        stateLabel.Foreground=new SolidColorBrush(color);
        statusDot.Fill=new SolidColorBrush(color);
        microphone.BeginAnimation(UIElement.OpacityProperty,null);
        if(state==VoiceOverlayState.Listening&&SystemParameters.ClientAreaAnimation)
        {
            var pulse=new DoubleAnimation(.65,1,TimeSpan.FromSeconds(1)){AutoReverse=true,
                RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase{EasingMode=EasingMode.EaseInOut}};
            Timeline.SetDesiredFrameRate(pulse,30);
            microphone.BeginAnimation(UIElement.OpacityProperty,pulse);
        }
        // A hidden window starts at opacity 0 so the fade-in below begins from transparent, while
        // an already visible one stays opaque.
        bool wasVisible=IsVisible;Opacity=wasVisible?1:0;Show();EnsurePosition();
        // Positions again after layout, because the size may have changed with this state.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { if (IsVisible) EnsurePosition(); });
        if(!wasVisible)BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(150)));
        if(transient){timer.Interval=TimeSpan.FromSeconds(5);timer.Start();}
    }
    /// <summary>
    /// Replaces Window.Hide so every hide path also ends any drag, which saves its position, and
    /// stops timers and animations.
    /// </summary>
    public new void Hide()
    {
        // Bumping the counter makes a pending Complete fade or deferred scroll do nothing.
        presentationGeneration++;
        if(dragging){FinishDrag();header.ReleaseMouseCapture();}
        elapsed.Stop();elapsedTimer.Stop();
        timer.Stop();waveform.SetState(VoiceOverlayState.Hidden);
        BeginAnimation(UIElement.OpacityProperty,null);microphone.BeginAnimation(UIElement.OpacityProperty,null);State=VoiceOverlayState.Hidden;base.Hide();
    }
    public void Complete()
    {
        elapsed.Stop();elapsedTimer.Stop();timer.Stop();
        microphone.BeginAnimation(UIElement.OpacityProperty,null);
        waveform.SetState(VoiceOverlayState.Hidden);
        // An already hidden window skips the fade but still passes through the full Hide cleanup.
        if(!IsVisible){Hide();return;}
        int generation=presentationGeneration;
        var fade=new DoubleAnimation(Opacity,0,TimeSpan.FromMilliseconds(180));
        // Hides only if no Present or Hide ran during the 180 ms fade, so a new session is not
        // hidden by an old fade.
        fade.Completed+=(_,_)=>{if(generation==presentationGeneration)Hide();};
        BeginAnimation(UIElement.OpacityProperty,fade);
    }
    public void ReportLevel(float rms)=>waveform.ReportLevel(rms);
    public VoiceWaveform Waveform=>waveform;
    public Panel ActionPanel=>actions;
    public string Transcript=>previewText;
    public string StatusText=>stateLabel.Text;
    public void Preview(string text,bool ru)
    {
        // Reuses the error state so the result is shown with the warning color and header.
        Present(VoiceOverlayState.Error,Services.LocalizationService.Current["Insertion unavailable"],Services.LocalizationService.Current["Result — copy into your intended field:\n\n"]+text,false);
        // Added after Present, because Present clears the action panel.
        var copy=new Button{Content=Services.LocalizationService.Current["Copy result"],Focusable=false,Margin=new Thickness(0,12,8,0),
            Padding=new Thickness(10,6,10,6)};
        copy.Click+=(_,_)=>
        {
            try
            {
                Clipboard.SetText(text);
                Services.Log.Input("Voice clipboard fallback completed=True mode=manual");
                // On success the overlay hides; on failure the button stays, so the user can
                // retry.
                Hide();
            }
            catch(Exception exception)
            {
                Services.Log.Input($"Voice clipboard fallback completed=False mode=manual exceptionType={exception.GetType().Name} hresult={exception.HResult}");
                label.Text=Services.LocalizationService.Current["Clipboard busy. Try again."];
            }
        };
        actions.Children.Add(copy);
        if(visual.Profile.Horizontal)
        {
            // Overrides the height set by Present so the button fits, then moves the window back
            // inside the work area.
            Height=112*ActiveConfiguration.Scale;
            EnsurePosition();
        }
    }
    /// <summary>
    /// Returns true when the text reached the clipboard and a 5-second notice is shown; on failure
    /// it falls back to the manual copy button.
    /// </summary>
    public bool ClipboardFallback(string text,bool ru)
    {
        previewText=text;
        try
        {
            Clipboard.SetText(text);
            Services.Log.Input("Voice clipboard fallback completed=True mode=automatic");
            Status(Services.LocalizationService.Current["Could not insert automatically. Text copied."],true);
            return true;
        }
        catch(Exception exception)
        {
            Services.Log.Input($"Voice clipboard fallback completed=False mode=automatic exceptionType={exception.GetType().Name} hresult={exception.HResult}");
            Preview(text,ru);
            return false;
        }
    }
    private void BeginDrag(object sender,MouseButtonEventArgs e)
    {
        if(ActiveConfiguration.LockPosition) return;
        // Presses that land inside any button are left to that button, so the hide button still
        // works on the draggable header.
        if(e.OriginalSource is DependencyObject origin)
            for(DependencyObject? d=origin;d is not null;d=VisualTreeHelper.GetParent(d))
                if(d is Button)return;
        IntPtr h=new WindowInteropHelper(this).Handle;
        if(!GetWindowRect(h,out dragBounds))return;
        // The start point is the cursor position NoActivate last recorded in screen pixels.
        dragStart=mouseScreen;dragging=true;header.CaptureMouse();e.Handled=true;
    }
    private void EndDrag(object sender,MouseButtonEventArgs e)
    {
        // A button-up without a drag in progress passes through unhandled.
        if(!dragging)return;
        FinishDrag();header.ReleaseMouseCapture();e.Handled=true;
    }
    private void FinishDrag()
    {
        if(!dragging)return;
        dragging=false;
        IntPtr h=new WindowInteropHelper(this).Handle;
        if(!GetWindowRect(h,out NativeRect bounds))return;
        // The monitor holding most of the window decides which work area the position is clamped
        // to.
        var screen=WinFormsScreen.FromRectangle(new System.Drawing.Rectangle(bounds.Left,bounds.Top,bounds.Right-bounds.Left,bounds.Bottom-bounds.Top));
        var area=screen.WorkingArea;
        Point clamped=VoiceOverlayPositionStore.Clamp(new Point(bounds.Left,bounds.Top),new(bounds.Right-bounds.Left,bounds.Bottom-bounds.Top),
          new(area.X,area.Y,area.Width,area.Height));
        // Saved in physical pixels together with the monitor's device name, which EnsurePosition
        // uses to find the monitor again.
        savedPosition=new VoiceOverlayPosition(clamped.X,clamped.Y,screen.DeviceName);
        positionStore.Save(savedPosition);
        EnsurePosition();
    }
    private void EnsurePosition()
    {
        IntPtr h=new WindowInteropHelper(this).Handle;
        // Does nothing before the native handle exists or during a drag, when mouse moves own the
        // position.
        if(h==IntPtr.Zero||dragging)return;
        double scale=GetDpiForWindow(h)/96.0;
        // Converts the DIP size to pixels. For example, Width 280 at 144 DPI gives scale 1.5, so
        // 420 px.
        double width=Math.Ceiling(Width*scale),height=Math.Ceiling(Height*scale);
        var screen=WinFormsScreen.PrimaryScreen;
        // Prefers the saved monitor by device name; if it is gone, the monitor nearest the saved
        // point is used.
        if(savedPosition is not null)
            screen=WinFormsScreen.AllScreens.FirstOrDefault(s=>s.DeviceName==savedPosition.Monitor)
                ?? WinFormsScreen.FromPoint(new System.Drawing.Point((int)Math.Clamp(savedPosition.X,int.MinValue,int.MaxValue),
                    (int)Math.Clamp(savedPosition.Y,int.MinValue,int.MaxValue)));
        var area=screen.WorkingArea;
        // Without a saved position the default is the bottom-right of the work area, with a 22-DIP
        // margin.
        Point p=savedPosition is null?new(area.Right-width-22*scale,area.Bottom-height-22*scale):new(savedPosition.X,savedPosition.Y);
        p=VoiceOverlayPositionStore.Clamp(p,new(width,height),new(area.X,area.Y,area.Width,area.Height));
        // SWP_NOSIZE, SWP_NOZORDER and SWP_NOACTIVATE move the window without resizing it,
        // changing its Z order or activating it.
        SetWindowPos(h,IntPtr.Zero,(int)Math.Round(p.X),(int)Math.Round(p.Y),0,0,0x0005|0x0010);
    }
    private IntPtr NoActivate(IntPtr h,int m,IntPtr w,IntPtr l,ref bool handled)
    {
        // Answers WM_MOUSEACTIVATE with MA_NOACTIVATE, so clicking the overlay never activates it.
        if(m==0x0021){handled=true;return (IntPtr)3;}
        if((m==0x0200||m==0x0201)&&GetWindowRect(h,out NativeRect caption))
        {
            // On WM_MOUSEMOVE and WM_LBUTTONDOWN, the signed low and high words of lParam are
            // client coordinates. Adding the window's left and top gives screen pixels, which
            // assumes no border because the window style is None.
            mouseScreen=new NativePoint{X=caption.Left+unchecked((short)(long)l),
                Y=caption.Top+unchecked((short)((long)l>>16))};
            // Moves by the cursor delta. For example, with left 1000, start X 1050 and now 1080,
            // the new left is 1030.
            if(m == 0x0200 && dragging)SetWindowPos(h,IntPtr.Zero,dragBounds.Left+mouseScreen.X-dragStart.X,
                dragBounds.Top+mouseScreen.Y-dragStart.Y,0,0,0x0005|0x0010);
        }
        // After a DPI or display change, the window is repositioned once layout has settled.
        if(m==0x02E0||m==0x007E)Dispatcher.BeginInvoke(DispatcherPriority.Background,()=>{if(IsVisible)EnsurePosition();});
        return IntPtr.Zero;
    }
}
