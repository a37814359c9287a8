/*
 * Shows a modal prompt saying hotkey text insertion needs a signed-in account, returning true from
 * the dialog to mean sign in and false to mean dismiss. It also hides its illustration when the
 * window is narrow. UiPalette exposes accent colours read from application resources plus two
 * fixed brushes.
 */
using System.Windows;
using System.Windows.Input;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Brushes = System.Windows.Media.Brushes;
namespace FlameSending.Views
{
 public partial class SignInRequiredDialog:Window{public SignInRequiredDialog(){InitializeComponent();LaterButton.Content=Services.LocalizationService.Current["OK"];SignInButton.Content=Services.LocalizationService.Current["Sign in"];
 Title=Services.LocalizationService.Current["Sign in required"];Heading.Text=Services.LocalizationService.Current["Sign in to use hotkeys"];Description.Text=Services.LocalizationService.Current["Quick messages, the radial menu and voice input insert text only for a signed-in account with active access."];Loaded+=(_,_)=>SignInButton.Focus();
 // Escape always closes with false, while Enter closes with true only when the sign-in button is
 // enabled; otherwise the key is swallowed and the dialog stays open.
 PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape){e.Handled=true;DialogResult=false;}else if(e.Key==Key.Enter){e.Handled=true;if(SignInButton.IsEnabled)DialogResult=true;}};}
 void SignIn(object sender,RoutedEventArgs e)=>DialogResult=true;
 void Dismiss(object sender,RoutedEventArgs e)=>DialogResult=false;
 /// <summary>
 /// Returns early while RobotColumn is still unassigned. Below 504 px, e.g. a width of 480, the
 /// robot and gap columns drop to zero and the illustration collapses; at 504 or more they go back
 /// to 170 and 18.
 /// </summary>
 void DialogSizeChanged(object sender,SizeChangedEventArgs e){if(RobotColumn is null)return;var compact=ActualWidth<504;RobotColumn.Width=new GridLength(compact?0:170);IllustrationGap.Width=new GridLength(compact?0:18);Illustration.Visibility=compact?Visibility.Collapsed:Visibility.Visible;}
}
 /// <summary>
 /// Each access looks the key up again in application resources, so a missing key or a non-Color
 /// value makes the cast throw.
 /// </summary>
 internal static class UiPalette{public static System.Windows.Media.Color Primary=>(System.Windows.Media.Color)System.Windows.Application.Current.Resources["PrimaryAccentColor"];
public static System.Windows.Media.Color Glow=>(System.Windows.Media.Color)System.Windows.Application.Current.Resources["GlowAccentColor"];
public static System.Windows.Media.Color Dark=>(System.Windows.Media.Color)System.Windows.Application.Current.Resources["DarkAccentColor"];
public static System.Windows.Media.Brush Secondary=>Brushes.LightGray;
public static System.Windows.Media.Brush Text=>Brushes.White;}
}
