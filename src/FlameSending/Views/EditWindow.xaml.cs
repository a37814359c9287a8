using FlameSending.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace FlameSending.Views;

public partial class EditWindow:UserControl
{
    private readonly Func<string,string?> validate; private bool recording; public event Action<bool>? Completed;
    public string Title => LocalizationService.Current["Edit shortcut • ShuFlow"];
    private void Cancel(object sender,RoutedEventArgs e)=>Completed?.Invoke(false);
    public string MessageName => NameInput.Text; public string MessageText => MessageInput.Text; public string HotkeyText => KeyInput.Text.Trim();
    /// <summary>
    /// In master mode the name is locked and the message box is hidden.
    /// </summary>
    public EditWindow(string name,string text,string hotkey,Func<string,string?> validation,bool master=false){InitializeComponent();NameInput.Text=name;MessageInput.Text=text;KeyInput.Text=hotkey;validate=validation;if(master){NameInput.IsEnabled=false;MessageInput.Visibility=Visibility.Collapsed;}PreviewKeyDown+=Capture;}
    private void Record(object sender,RoutedEventArgs e){recording=true;ErrorText.Text=LocalizationService.Current["Press a key combination…"];KeyInput.Focus();}
    /// <summary>
    /// Alt combinations arrive as Key.System with the real key in SystemKey. Presses of modifier
    /// keys alone return with recording still on, so it waits for a main key. Modifiers are joined
    /// in a fixed order, e.g. "Ctrl+Shift+F5". Marking the key handled keeps it from being typed
    /// into the box.
    /// </summary>
    private void Capture(object sender,System.Windows.Input.KeyEventArgs e){if(!recording)return;e.Handled=true;var key=e.Key==System.Windows.Input.Key.System?e.SystemKey:e.Key;if(key is System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin or (>=System.Windows.Input.Key.LeftShift and <=System.Windows.Input.Key.RightAlt))return;var p=new List<string>();var m=System.Windows.Input.Keyboard.Modifiers;if(m.HasFlag(System.Windows.Input.ModifierKeys.Control))p.Add("Ctrl");if(m.HasFlag(System.Windows.Input.ModifierKeys.Alt))p.Add("Alt");if(m.HasFlag(System.Windows.Input.ModifierKeys.Shift))p.Add("Shift");if(m.HasFlag(System.Windows.Input.ModifierKeys.Windows))p.Add("Win");p.Add(key.ToString());KeyInput.Text=string.Join("+",p);recording=false;ErrorText.Text="";}
    /// <summary>
    /// The hotkey is checked first. The validator returns null when the hotkey is accepted,
    /// otherwise a message to show.
    /// </summary>
    private void Save(object sender,RoutedEventArgs e){var error=validate(HotkeyText);if(error is not null)ErrorText.Text=error;else if(string.IsNullOrWhiteSpace(MessageName))ErrorText.Text=LocalizationService.Current["Enter a name."];else Completed?.Invoke(true);}
}
