/*
 * Builds in code a settings page for a hold-to-open radial overlay. The page covers the trigger
 * key, hold delay, sector count, size, opacity and display options, and shows a static preview and
 * one row per sector. Each control change goes through Change, which copies the current settings
 * with one field replaced and stores the whole object. Refresh then rewrites every control from
 * the stored value while a refreshing flag stops the controls' own change handlers from writing
 * back. Key capture runs on key events passed in from outside through HandleCaptureKey and ends on
 * the dispatcher in AcceptCapture. A popup search list binds a message of the active profile to
 * the chosen sector.
 */
using System.Windows;
using System.Windows.Input;
using FlameSending.Models;
using FlameSending.Services;
using FlameSending.ViewModels;
using FlameSending.Voice;
using System.Globalization;
using System.ComponentModel;
using System.Collections.Specialized;
using Controls = System.Windows.Controls;
using Data = System.Windows.Data;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;

namespace FlameSending.Views;

public sealed class RadialSettingsView : Controls.UserControl, IDisposable {
    private readonly MainViewModel vm;
    private readonly Func<string, string?> validate;
    private readonly Action cancelOverlay;
    /// <summary>
    /// Capture helper; its Capturing, Modifiers and Captured callbacks are wired in the
    /// constructor, once the view's own state exists.
    /// </summary>
    private readonly VoiceHotkey capture = new() { GetKey=()=>"", Allowed=()=>false };
    /// <summary>
    /// Key codes of modifier keys held down during a capture. HandleCaptureKey adds them on key
    /// down and removes them on key up, and the capture helper reads them as one bitmask.
    /// </summary>
    private readonly HashSet<uint> modifiers = [];
    private readonly Controls.Viewbox preview = new() { Height=180, MaxWidth=200, Stretch=Media.Stretch.Uniform, HorizontalAlignment=HorizontalAlignment.Left };
    private readonly Controls.StackPanel slots = new();
    private readonly Controls.TextBlock warning = new() { Foreground=Media.Brushes.Orange, TextWrapping=TextWrapping.Wrap, Visibility=Visibility.Collapsed };
    private readonly Controls.TextBlock trigger = new() { VerticalAlignment=VerticalAlignment.Center, FontWeight=FontWeights.SemiBold };
    private readonly Controls.TextBlock hint = new() { FontSize=12, Foreground=Media.Brushes.LightGray, Visibility=Visibility.Collapsed };
    private readonly Controls.CheckBox enabled = new(), icons = new(), titles = new(), textPreview = new();
    private readonly Controls.ComboBox delay = new() { ItemsSource=new[] { 100, 150, 200, 250, 350, 500 } };
    private readonly Controls.Slider opacity = new() { Minimum=40, Maximum=100 };
    private readonly Controls.TextBlock percent = new() { Width=42, TextAlignment=TextAlignment.Right };
    private readonly Controls.Primitives.Popup selector = new() { AllowsTransparency=true, StaysOpen=false, Placement=Controls.Primitives.PlacementMode.Bottom };
    private readonly Controls.TextBox search = new() { Margin=new Thickness(0,0,0,8) };
    private readonly Controls.ListBox results = new() { MaxHeight=235, HorizontalContentAlignment=HorizontalAlignment.Stretch };
    /// <summary>
    /// Profile and shortcuts that currently carry this view's handlers, kept so that ObserveProfile
    /// and Dispose can detach exactly those handlers.
    /// </summary>
    private Profile? observed; private readonly HashSet<Shortcut> messages = [];
    /// <summary>
    /// refreshing is true only inside Refresh, so control events raised by setting values there do
    /// not loop back into Change. selectedSector and selectedProfile record which sector and which
    /// profile the search popup was opened for.
    /// </summary>
    private Window? owner; private int selectedSector; private Guid selectedProfile; private bool refreshing, disposed;
    public bool IsCapturing { get; private set; }
    public Controls.ScrollViewer PageScroll { get; }
    public RadialOverlayVisual PreviewVisual { get; } = new();
    public Controls.ComboBox CountChoice { get; } = new() { ItemsSource=new[] { 4, 8, 12 } };
    public Controls.ComboBox SizeChoice { get; } = new();
    public Controls.Button ChangeKeyButton { get; } = new();
    /// <summary>
    /// Returns a copy of the current rows; Refresh replaces the rows on every call, so older copies
    /// hold detached elements.
    /// </summary>
    public IReadOnlyList<FrameworkElement> SectorRows => [.. slots.Children.Cast<FrameworkElement>()];
    public Controls.TextBox SearchInput => search;
    public Controls.ListBox SearchResults => results;
    public string CaptureStatus => warning.Text;
    private string T(string en, string ru) => LocalizationService.Current.Translate(en, ru);
    /// <summary>
    /// Read anew on each use; changes are made by assigning a new object with `with`, never by
    /// editing this one in place.
    /// </summary>
    private RadialOverlaySettings Current => vm.Settings.RadialOverlay;
    public RadialSettingsView(MainViewModel model, Func<string, string?> validateKey, Action testOverlay, Action back, Action? cancelPendingOverlay = null) {
        // A missing cancel callback becomes a no-op, so BeginCapture can call it unconditionally.
        vm=model; validate=validateKey; cancelOverlay=cancelPendingOverlay ?? (() => { });
        UseLayoutRounding=true; SnapsToDevicePixels=true;
        var content = new Controls.StackPanel { Margin=new Thickness(0,0,8,0) };
        PageScroll = new Controls.ScrollViewer { VerticalScrollBarVisibility=Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=Controls.ScrollBarVisibility.Disabled, CanContentScroll=false, Content=content };
        Content = PageScroll;
        var header = new Controls.DockPanel { Margin=new Thickness(0,0,0,12) };
        var returnButton = B(LocalizationService.Current["← Quick Messages"]); returnButton.Margin=new Thickness(12,0,0,0);
        // Ends any capture and closes the popup first, so neither stays active after leaving the
        // page.
        returnButton.Click += (_, _) => { EndCapture(); selector.IsOpen=false; back(); };
        Controls.DockPanel.SetDock(returnButton, Controls.Dock.Right); header.Children.Add(returnButton);
        var title = new Controls.StackPanel();
        title.Children.Add(H(LocalizationService.Current["Radial overlay"],22));
        title.Children.Add(M(LocalizationService.Current["Hold → select → release. Centre or Esc cancels."]));
        header.Children.Add(title); content.Children.Add(header);
        // Two-column settings; each column has its own header.
        var settings = new Controls.Grid(); settings.ColumnDefinitions.Add(new() { Width=new GridLength(1,GridUnitType.Star) }); settings.ColumnDefinitions.Add(new() { Width=new GridLength(1,GridUnitType.Star) }); ResponsiveGrid.SetBreakpoint(settings, 620);
        var left = new Controls.StackPanel(); var right = new Controls.StackPanel(); left.Margin=new Thickness(0,0,16,0); Controls.Grid.SetColumn(right,1);
        settings.Children.Add(left); settings.Children.Add(right);
        left.Children.Add(H(LocalizationService.Current["Basic settings"],17));
        // Change can return without storing anything, so the box is set back to the stored Enabled
        // value afterwards.
        enabled.Content=LocalizationService.Current["Enable overlay"]; enabled.Margin=new Thickness(0,10,0,8); enabled.Click+=(_,_)=>{ Change(Current with { Enabled=enabled.IsChecked == true }); enabled.IsChecked=Current.Enabled; }; left.Children.Add(enabled);
        Label(left,LocalizationService.Current["Trigger key"]); var key=new Controls.Grid(); key.ColumnDefinitions.Add(new() { Width=new GridLength(1,GridUnitType.Star) }); key.ColumnDefinitions.Add(new() { Width=GridLength.Auto });
        var triggerBox=new Controls.Border { Padding=new Thickness(12,7,12,7), CornerRadius=new CornerRadius(7), BorderThickness=new Thickness(1), Child=trigger }; triggerBox.SetResourceReference(Controls.Border.BorderBrushProperty,"AccentQuietBorder"); triggerBox.SetResourceReference(Controls.Border.BackgroundProperty,"AccentDeep"); key.Children.Add(triggerBox);
        ChangeKeyButton.Content=LocalizationService.Current["Change"]; Compact(ChangeKeyButton); ChangeKeyButton.Margin=new Thickness(8,0,0,0); Controls.Grid.SetColumn(ChangeKeyButton,1); key.Children.Add(ChangeKeyButton);
        ChangeKeyButton.Click+=(_,_)=>BeginCapture(); left.Children.Add(key); left.Children.Add(hint); left.Children.Add(warning);
        // SelectedItem is set by Refresh too; the refreshing check keeps that from counting as a
        // user change.
        Label(left,LocalizationService.Current["Opening delay · ms"]); Compact(delay); left.Children.Add(delay); delay.SelectionChanged+=(_,_)=> { if(!refreshing&&delay.SelectedItem is int value)Change(Current with { HoldDelay=value }); };
        // The popup is closed because its stored sector index may be out of range once the count
        // changes.
        Label(left,LocalizationService.Current["Sectors"]); Compact(CountChoice); left.Children.Add(CountChoice); CountChoice.SelectionChanged+=(_,_)=> { if(!refreshing&&CountChoice.SelectedItem is int value) { selector.IsOpen=false; Change(Current with { Sectors=value }); } };
        right.Children.Add(H(LocalizationService.Current["Appearance"],17));
        // Both item lists hold three entries in the same order, so SelectedIndex 0, 1, 2 casts
        // straight to the RadialSize value with that index.
        Label(right,LocalizationService.Current["Circle size"]); SizeChoice.ItemsSource=LocalizationService.Current.Language=="ru" ? new[]{LocalizationService.Current["UI.05c191c0c7cc"],LocalizationService.Current["UI.84ab7f7de9c0"],LocalizationService.Current["UI.05489fd33e1b"]} : new[]{LocalizationService.Current["Small"],LocalizationService.Current["Medium"],LocalizationService.Current["Large"]}; Compact(SizeChoice); right.Children.Add(SizeChoice); SizeChoice.SelectionChanged+=(_,_)=> { if(!refreshing&&SizeChoice.SelectedIndex>=0)Change(Current with { Size=(RadialSize)SizeChoice.SelectedIndex }); };
        // Slider range is 40 to 100. The percent label is only updated by Refresh, which Change
        // calls, so it follows the stored value rather than the raw slider.
        Label(right,LocalizationService.Current["Background opacity"]); var opacityRow=new Controls.DockPanel(); Controls.DockPanel.SetDock(percent,Controls.Dock.Right); opacityRow.Children.Add(percent); opacity.VerticalAlignment=VerticalAlignment.Center; opacityRow.Children.Add(opacity); right.Children.Add(opacityRow); opacity.ValueChanged+=(_,_)=> { if(!refreshing)Change(Current with { Opacity=opacity.Value }); };
        var options=new Controls.WrapPanel { Margin=new Thickness(0,10,0,0) }; foreach(var c in new[]{icons,titles,textPreview}){ c.Margin=new Thickness(0,0,12,6); options.Children.Add(c);} icons.Content=LocalizationService.Current["Icons"]; titles.Content=LocalizationService.Current["Titles"]; textPreview.Content=LocalizationService.Current["Text preview"]; right.Children.Add(options);
        icons.Click+=(_,_)=>Change(Current with{ShowIcons=icons.IsChecked==true}); titles.Click+=(_,_)=>Change(Current with{ShowTitles=titles.IsChecked==true}); textPreview.Click+=(_,_)=>Change(Current with{ShowPreview=textPreview.IsChecked==true});
        content.Children.Add(Card(settings));
        // The fixed first column of 205 fits the preview box, whose MaxWidth is 200.
        var previewRow=new Controls.Grid(); previewRow.ColumnDefinitions.Add(new(){Width=new GridLength(205)}); previewRow.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)}); ResponsiveGrid.SetBreakpoint(previewRow,500);
        preview.Child=PreviewVisual; previewRow.Children.Add(preview);
        var testCard=new Controls.StackPanel { Margin=new Thickness(16,0,0,0), VerticalAlignment=VerticalAlignment.Center }; Controls.Grid.SetColumn(testCard,1);
        testCard.Children.Add(H(LocalizationService.Current["Preview / Test overlay"],17)); testCard.Children.Add(M(LocalizationService.Current["Static preview. Test mode never inserts text or changes statistics."]));
        // Capture is ended before the test overlay opens, so the test's key presses are not taken
        // as a new trigger.
        var test=B(LocalizationService.Current["Test overlay"]); test.SetResourceReference(FrameworkElement.StyleProperty,"PrimaryButton"); test.HorizontalAlignment=HorizontalAlignment.Left; test.Margin=new Thickness(0,8,0,0); test.Click+=(_,_)=>{EndCapture(); testOverlay();}; testCard.Children.Add(test); testCard.Children.Add(M(LocalizationService.Current["Esc closes the test; it expires after 8 seconds."]));
        previewRow.Children.Add(testCard); content.Children.Add(Card(previewRow));
        var sectors=new Controls.StackPanel();
        sectors.Children.Add(H(LocalizationService.Current["Overlay sectors"],17));
        sectors.Children.Add(M(LocalizationService.Current["Assign a message to each sector · 01 at the top, then clockwise."]));
        sectors.Children.Add(slots);
        content.Children.Add(Card(sectors));
        BuildSelector();
        // Captured can fire off the UI thread, so AcceptCapture is queued on the dispatcher; it
        // checks IsCapturing again because the capture may have ended meanwhile. The modifier mask
        // ORs the bit of each held key, so two held modifiers give both bits set.
        capture.Capturing=() => IsCapturing; capture.Modifiers=() => modifiers.Aggregate(0u,(mask,key)=>mask|VoiceHotkey.ModifierBit(key)); capture.Captured=value=>Dispatcher.BeginInvoke(()=>AcceptCapture(value));
        // SystemKey is checked as well because WPF reports Escape there when Alt is involved.
        PreviewKeyDown+=(_,e)=> { if(IsCapturing&&(e.Key==Key.Escape||e.SystemKey==Key.Escape)) { EndCapture(); e.Handled=true; } };
        IsVisibleChanged+=(_,_)=> { if(!IsVisible) { EndCapture(); selector.IsOpen=false; } };
        // The owner window is looked up on Loaded because it is not known in the constructor;
        // losing window focus then ends a capture.
        Loaded+=(_,_)=> { owner=Window.GetWindow(this); if(owner!=null)owner.Deactivated+=Deactivated; };
        Unloaded+=(_,_)=> { EndCapture(); selector.IsOpen=false; if(owner!=null)owner.Deactivated-=Deactivated; owner=null; };
        vm.PropertyChanged+=ModelChanged; vm.Settings.PropertyChanged+=SettingsChanged;
        // ObserveProfile must run before Refresh so that later message edits already trigger
        // refreshes.
        ObserveProfile(); Refresh();
    }
    /// <summary>
    /// An empty text hides the warning line entirely.
    /// </summary>
    private void Warn(string text){ warning.Text=text; warning.Visibility=text.Length==0?Visibility.Collapsed:Visibility.Visible; }
    private void Deactivated(object? sender, EventArgs e)=>EndCapture();
    /// <summary>
    /// Cancels any pending overlay and closes the popup before capturing. The modifier set is
    /// cleared so keys held from earlier do not leak into the new gesture. The view takes focus so
    /// that PreviewKeyDown can see Escape.
    /// </summary>
    public void BeginCapture(){ if(disposed)return; cancelOverlay(); selector.IsOpen=false; Warn(""); modifiers.Clear(); IsCapturing=true; trigger.Text=LocalizationService.Current["Press the desired key…"]; hint.Text=LocalizationService.Current["Esc — cancel"]; hint.Visibility=Visibility.Visible; ChangeKeyButton.IsEnabled=false; Focus(); }
    /// <summary>
    /// Safe to call when no capture is running; it restores the trigger text from stored settings
    /// and re-enables the Change button.
    /// </summary>
    public void EndCapture(){ IsCapturing=false; ChangeKeyButton.IsEnabled=true; trigger.Text=Current.Trigger; hint.Text=""; hint.Visibility=Visibility.Collapsed; }
    /// <summary>
    /// Returns true when the key should count as consumed. Injected keys are ignored. A capture
    /// only counts while the view is visible and its window is active, and a capture that loses
    /// either is ended here. A modifier is added before capture.Handle runs so its bit is in the
    /// mask, and removed only after a key-up has been handled.
    /// </summary>
    public bool HandleCaptureKey(uint key,bool up,bool injected){ if(disposed||injected)return false; bool selected=IsCapturing&&IsVisible&&Window.GetWindow(this)?.IsActive==true; if(IsCapturing&&!selected)EndCapture(); if(!up&&selected&&VoiceHotkey.ModifierBit(key)!=0)modifiers.Add(key); bool result=capture.Handle(key,up,false); if(up)modifiers.Remove(key); return selected||result; }
    /// <summary>
    /// Escape only cancels. Reserved or unparsable gestures are rejected with a warning. A bare key
    /// code 0x14 with no modifiers is stored under the name CapsLock. A modifier-only gesture is
    /// stored under its side-neutral key: right Shift becomes Shift with no modifiers. validate
    /// returns a message to show when it blocks the key, or null to allow it.
    /// </summary>
    private void AcceptCapture(string value) { if(!IsCapturing||disposed)return; EndCapture(); if(value=="Escape")return; if(!VoiceHotkey.TryParse(value,out var gesture)||VoiceHotkey.Reserved(gesture)){Warn(LocalizationService.Current["Reserved system key. Choose another."]);return;} if(gesture.Key==0x14&&gesture.Modifiers==0)value="CapsLock"; if(gesture.ModifierOnly)value=VoiceHotkey.Format((gesture.Key is Native.VK_LSHIFT or Native.VK_RSHIFT?Native.VK_SHIFT:gesture.Key is Native.VK_LCONTROL or Native.VK_RCONTROL?Native.VK_CONTROL:gesture.Key is Native.VK_LMENU or Native.VK_RMENU?Native.VK_MENU:gesture.Key),0); var blocked=validate(value); if(blocked!=null){Warn(blocked);return;} Warn(""); vm.Settings.RadialOverlay=Current with { Trigger=value }; vm.QueueSave(); Refresh(); }
    /// <summary>
    /// The trigger is validated only when the result would be enabled, so a disabled overlay can
    /// keep a blocked key. On a block, Refresh puts the controls back to the stored values.
    /// </summary>
    private void Change(RadialOverlaySettings next) { if(refreshing||disposed)return; var blocked=next.Enabled?validate(next.Trigger):null; if(blocked!=null){Warn(blocked);Refresh();return;} Warn(""); vm.Settings.RadialOverlay=next; Refresh(); }
    /// <summary>
    /// Switching the active profile drops capture and the popup, which both refer to the old
    /// profile, and moves the handlers to the new one.
    /// </summary>
    private void ModelChanged(object? sender, PropertyChangedEventArgs e) { if(e.PropertyName==nameof(MainViewModel.Active)){EndCapture();selector.IsOpen=false;ObserveProfile();Refresh();} }
    private void SettingsChanged(object? sender, PropertyChangedEventArgs e) { if(e.PropertyName==nameof(Settings.RadialOverlay))Refresh(); }
    /// <summary>
    /// Detaches from the previous profile and every tracked shortcut, then attaches to the active
    /// profile's collection and each of its shortcuts. Rerunning it after any collection change
    /// makes added shortcuts get handlers and removed ones lose them.
    /// </summary>
    private void ObserveProfile() { if(observed!=null)observed.Shortcuts.CollectionChanged-=MessagesChanged; foreach(var message in messages)message.PropertyChanged-=MessageChanged;messages.Clear(); observed=vm.Active; observed.Shortcuts.CollectionChanged+=MessagesChanged;foreach(var message in observed.Shortcuts){message.PropertyChanged+=MessageChanged;messages.Add(message);} }
    private void MessagesChanged(object? sender, NotifyCollectionChangedEventArgs e){ ObserveProfile();selector.IsOpen=false;Refresh(); }
    /// <summary>
    /// Only the four properties shown in rows or in the search list cause a refresh; an open popup
    /// list is filtered again so it shows the new values.
    /// </summary>
    private void MessageChanged(object? sender,PropertyChangedEventArgs e){ if(e.PropertyName is nameof(Shortcut.Name)or nameof(Shortcut.Text)or nameof(Shortcut.Hotkey)or nameof(Shortcut.Enabled)){Refresh();if(selector.IsOpen)FilterMessages();} }
    public void Refresh() {
        // Does nothing after Dispose. The finally block makes sure the refreshing flag is cleared
        // even if building the rows throws.
        if(disposed)return; refreshing=true;
        try {
            // While capturing, the trigger text keeps its prompt instead of the stored key.
            enabled.IsChecked=Current.Enabled; delay.SelectedItem=Current.HoldDelay; CountChoice.SelectedItem=Current.Sectors; SizeChoice.SelectedIndex=(int)Current.Size; opacity.Value=Current.Opacity; percent.Text=$"{Current.Opacity:0}%"; icons.IsChecked=Current.ShowIcons; titles.IsChecked=Current.ShowTitles; textPreview.IsChecked=Current.ShowPreview; if(!IsCapturing)trigger.Text=Current.Trigger;
            // Rows are rebuilt from scratch on each call rather than updated in place.
            slots.Children.Clear();
            // Slot values are nullable ids indexed by sector; Resolve turns each into a shortcut,
            // or null when it matches nothing.
            var slotValues = RadialOverlaySettings.Slots(vm.Active,Current.Sectors);
            for(int index=0;index<Current.Sectors;index++) {
                // The for variable is shared across iterations, so each row's lambdas capture
                // their own copy of the index.
                int boundIndex=index;
                var shortcut=RadialOverlaySettings.Resolve(vm.Active,slotValues[index]);
                var grid=new Controls.Grid { Margin=new Thickness(0,4,0,0),MinHeight=36 };
                // Columns: number, icon, name and text, hotkey, Select button, clear button.
                foreach(var width in new GridLength[]{new(32),new(26),new(1,GridUnitType.Star),new(78),new(82),new(32)})grid.ColumnDefinitions.Add(new(){Width=width});
                // Sector numbers are 1-based with two digits: index 0 shows 01, index 11 shows 12.
                var number=new Controls.TextBlock { Text=$"{index+1:00}",VerticalAlignment=VerticalAlignment.Center };number.SetResourceReference(Controls.TextBlock.ForegroundProperty,"Accent"); grid.Children.Add(number);
                var icon=new UiIcon { Kind="Shortcuts",Width=18,Height=18,VerticalAlignment=VerticalAlignment.Center }; Controls.Grid.SetColumn(icon,1); grid.Children.Add(icon);
                var texts=new Controls.StackPanel { VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,0,8,0)}; texts.Children.Add(new Controls.TextBlock{Text=shortcut?.Name??LocalizationService.Current["Unassigned"],FontWeight=FontWeights.SemiBold,TextTrimming=TextTrimming.CharacterEllipsis}); texts.Children.Add(new Controls.TextBlock{Text=shortcut==null?"":Short(shortcut.Text),FontSize=12,Foreground=Media.Brushes.LightGray,TextTrimming=TextTrimming.CharacterEllipsis,TextWrapping=TextWrapping.NoWrap}); Controls.Grid.SetColumn(texts,2); grid.Children.Add(texts);
                var gesture=new Controls.TextBlock{Text=shortcut?.Hotkey??"",FontSize=12,VerticalAlignment=VerticalAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis}; Controls.Grid.SetColumn(gesture,3); grid.Children.Add(gesture);
                var choose=B(LocalizationService.Current["Select"]); choose.Margin=new Thickness(4,0,4,0); Controls.Grid.SetColumn(choose,4); choose.Click+=(_,_)=>OpenSelector(boundIndex,choose); grid.Children.Add(choose);
                // Clear is also enabled for a slot that holds an id which no longer resolves, so
                // stale bindings can still be removed.
                var clear=B("×"); clear.ToolTip=LocalizationService.Current["Clear binding"]; clear.IsEnabled=shortcut!=null||slotValues[index].HasValue; Controls.Grid.SetColumn(clear,5); clear.Click+=(_,_)=>BindSector(boundIndex,null); grid.Children.Add(clear);
                var row=new Controls.Border { BorderThickness=new Thickness(0,0,0,1),Padding=new Thickness(0,3,0,5),Child=grid }; row.SetResourceReference(Controls.Border.BorderBrushProperty,"AccentQuietBorder"); slots.Children.Add(row);
                // Only clicks on the text or the icon open the popup here; the buttons handle
                // their own clicks.
                grid.MouseLeftButtonUp+=(_, e) => { if (e.OriginalSource is Controls.TextBlock or UiIcon) { OpenSelector(boundIndex,choose); e.Handled=true; } };
            }
            // Medium and any other size use 180.
            preview.Height=Current.Size==RadialSize.Small?153:Current.Size==RadialSize.Large?200:180;
            PreviewVisual.Configure(Current,vm.Active,true);
        } finally { refreshing=false; }
    }
    private void BuildSelector() {
        var panel=new Controls.StackPanel(); panel.Children.Add(M(LocalizationService.Current["Search messages in the active profile"])); panel.Children.Add(search); panel.Children.Add(results);
        search.TextChanged+=(_,_)=>FilterMessages();
        // Binds only if the active profile is still the one the popup was opened for. The phrase
        // id is stored when present, else the shortcut id. A null selection, as set by
        // FilterMessages, is ignored.
        results.SelectionChanged+=(_,_)=> { if(results.SelectedItem is Shortcut shortcut&&selectedProfile==vm.Active.Id){BindSector(selectedSector,shortcut.PhraseId??shortcut.Id);selector.IsOpen=false;} };
        var template=new DataTemplate {VisualTree=new(typeof(Controls.StackPanel))}; template.VisualTree.SetValue(FrameworkElement.MarginProperty,new Thickness(6));
        // Two lines per item: Name, then Text shortened by PreviewConverter in a smaller grey
        // font.
        foreach(var path in new[]{nameof(Shortcut.Name),nameof(Shortcut.Text)}){var text=new FrameworkElementFactory(typeof(Controls.TextBlock));text.SetBinding(Controls.TextBlock.TextProperty,new Data.Binding(path){Converter=path==nameof(Shortcut.Text)?new PreviewConverter():null});text.SetValue(Controls.TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);text.SetValue(Controls.TextBlock.TextWrappingProperty,TextWrapping.NoWrap);text.SetValue(FrameworkElement.MaxWidthProperty,360.0);if(path==nameof(Shortcut.Text)){text.SetValue(Controls.TextBlock.FontSizeProperty,12.0);text.SetValue(Controls.TextBlock.ForegroundProperty,Media.Brushes.LightGray);}template.VisualTree.AppendChild(text);}
        results.ItemTemplate=template;
        var border=new Controls.Border { BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Padding=new Thickness(12),Width=400,Child=panel };
        border.SetResourceReference(Controls.Border.BackgroundProperty,"AccentDark"); border.SetResourceReference(Controls.Border.BorderBrushProperty,"AccentQuietBorder");
        // Focus goes to the search box each time the popup opens.
        selector.Child=border; selector.Opened+=(_,_)=>search.Focus();
    }
    /// <summary>
    /// Out-of-range indexes are ignored. The search is cleared and the list filled before the popup
    /// opens, so it never shows results from a previous sector.
    /// </summary>
    public void OpenSelector(int index,FrameworkElement anchor){ if(index<0||index>=Current.Sectors)return; EndCapture(); selectedSector=index; selectedProfile=vm.Active.Id; selector.PlacementTarget=anchor; search.Text=""; FilterMessages(); selector.IsOpen=true; }
    private void FilterMessages(){ results.SelectedItem=null;var query=search.Text.Trim();
        // For phrase library version 1 the list is built from the profile's phrases through
        // PhraseLibrary.Delivery; otherwise the profile's shortcuts are used.
        var messages=vm.Active.PhraseLibraryVersion==1?vm.Active.Phrases.Select(p=>PhraseLibrary.Delivery(vm.Active,p)):vm.Active.Shortcuts;
        // An empty query matches every message. Name and Text are matched case-insensitively under
        // the current culture, the hotkey under ordinal rules. ToArray fixes the result for the
        // list box.
        results.ItemsSource=messages.Where(s=>query.Length==0||s.Name.Contains(query,StringComparison.CurrentCultureIgnoreCase)||s.Text.Contains(query,StringComparison.CurrentCultureIgnoreCase)||s.Hotkey.Contains(query,StringComparison.OrdinalIgnoreCase)).ToArray(); }
    /// <summary>
    /// Rejects an out-of-range index and any non-null id that does not resolve in the active
    /// profile; a null id clears the slot.
    /// </summary>
    public void BindSector(int index,Guid? id){ if(index<0||index>=Current.Sectors||(id.HasValue && RadialOverlaySettings.Resolve(vm.Active,id)==null))return;
        // Writes into the list returned by Slots, stores the resolved shortcut's phrase id when it
        // has one and the given id otherwise, then queues a save and rebuilds the rows.
        var slots=RadialOverlaySettings.Slots(vm.Active,Current.Sectors); slots[index]=id==null?null:RadialOverlaySettings.Resolve(vm.Active,id)?.PhraseId ?? id; vm.QueueSave();Refresh(); }
    /// <summary>
    /// Collapses every whitespace run to one space and trims. Results longer than 90 characters are
    /// cut to 90 plus an ellipsis, so a 100-character line keeps its first 90.
    /// </summary>
    private static string Short(string value){ var one=System.Text.RegularExpressions.Regex.Replace(value,@"\s+"," ").Trim(); return one.Length>90?one[..90]+"…":one; }
    /// <summary>
    /// Combo boxes get height 38 and other controls 32; each has a minimum of 32.
    /// </summary>
    private static void Compact(Controls.Control control){ control.Height=control is Controls.ComboBox?38:32; control.MinHeight=32; control.VerticalAlignment=VerticalAlignment.Center; control.Margin=new Thickness(0);control.Padding=new Thickness(8,5,8,5);}
    private static Controls.Button B(string text) { var button=new Controls.Button { Content=text };Compact(button);return button; }
    private static Controls.TextBlock H(string text,double size=17) => new() { Text=text,FontSize=size,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap };
    private static Controls.TextBlock M(string text) => new() { Text=text,FontSize=12,Foreground=Media.Brushes.LightGray,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,6) };
    private static void Label(Controls.Panel panel,string text)=>panel.Children.Add(new Controls.TextBlock{Text=text,FontSize=12,Foreground=Media.Brushes.LightGray,Margin=new Thickness(0,8,0,4)});
    private static Controls.Border Card(UIElement child) { var border=new Controls.Border { Child=child,Padding=new Thickness(16),Margin=new Thickness(0,0,0,10) }; border.SetResourceReference(FrameworkElement.StyleProperty,"Card"); return border; }
    /// <summary>
    /// One-way only; values edited in the list are not written back.
    /// </summary>
    private sealed class PreviewConverter : Data.IValueConverter { public object Convert(object value,Type type,object? parameter,System.Globalization.CultureInfo culture)=>Short(value as string ?? ""); public object ConvertBack(object value,Type type,object? parameter,System.Globalization.CultureInfo culture)=>Data.Binding.DoNothing; }
    public void Dispose() {
        if(disposed)return;
        // Ends the capture and closes the popup before marking the view disposed; later calls
        // return at the top.
        EndCapture(); selector.IsOpen=false; disposed=true;
        // Removes every handler this view attached, and clears Captured so the capture helper
        // holds no reference back to the view.
        vm.PropertyChanged-=ModelChanged;vm.Settings.PropertyChanged-=SettingsChanged; if(owner!=null)owner.Deactivated-=Deactivated;if(observed!=null)observed.Shortcuts.CollectionChanged-=MessagesChanged;foreach(var message in messages)message.PropertyChanged-=MessageChanged;messages.Clear();capture.Captured=null;
    }
}
