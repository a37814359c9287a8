/*
 * Builds an update prompt entirely in code from the release held by the update service, with
 * wording that changes when the update is required. The Update button starts the install, disables
 * both buttons and blocks closing until it finishes. On success Started is set and the window
 * closes; on failure the error is logged and the buttons come back for a retry. The other button
 * only closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
namespace FlameSending.Views;
public sealed class UpdateWindow:Window
{bool installing;
/// <summary>
/// Becomes true only after InstallAsync completes without throwing, so the caller can read it once
/// the window has closed.
/// </summary>
public bool Started{get;private set;}
public UpdateWindow()
{
var service=Services.UpdateService.Current;var release=service.Release;
Title="ShuFlow — "+Services.LocalizationService.Current["Update"];Width=540;Height=390;WindowStartupLocation=WindowStartupLocation.CenterOwner;ResizeMode=ResizeMode.NoResize;
var root=new DockPanel{Margin=new Thickness(24)};
// The bottom-docked panels are added before the release notes so the scroll viewer, as the last
// child, fills the space that remains.
var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};DockPanel.SetDock(buttons,Dock.Bottom);
var update=new Button{Content=Services.LocalizationService.Current["Update"],MinWidth=110,Margin=new Thickness(8)};
// Even when the update is required and the button reads Exit, it only closes the window.
var later=new Button{Content=service.Required?Services.LocalizationService.Current["Exit"]:Services.LocalizationService.Current["Later"],MinWidth=100,Margin=new Thickness(8)};
later.Click+=(_,_)=>Close();buttons.Children.Add(later);buttons.Children.Add(update);root.Children.Add(buttons);
var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,12)};DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);
var headline=new TextBlock{FontSize=20,TextWrapping=TextWrapping.Wrap,Text=(service.Required?Services.LocalizationService.Current["Update required"]:Services.LocalizationService.Current["New version available"])+" "+release.LatestVersion,Margin=new Thickness(0,0,0,16)};
DockPanel.SetDock(headline,Dock.Top);root.Children.Add(headline);
var versions=new TextBlock{Text=Services.LocalizationService.Current["Current version: "]+Shared.AppVersion.Current+"\n"+Services.LocalizationService.Current["New version: "]+release.LatestVersion+(service.Required?Services.LocalizationService.Current["\nUpdate ShuFlow to continue."]:""),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};
DockPanel.SetDock(versions,Dock.Top);root.Children.Add(versions);root.Children.Add(new ScrollViewer{Content=new TextBlock{Text=release.ReleaseNotes,TextWrapping=TextWrapping.Wrap}});
Content=root;
update.Click+=async (_,_)=>
{installing=true;update.IsEnabled=false;later.IsEnabled=false;status.Text=Services.LocalizationService.Current["Downloading and verifying installer…"];
// installing is cleared before Close, otherwise the Closing handler would cancel the close.
try{await service.InstallAsync();Started=true;installing=false;Close();}
catch(Exception ex){Services.Log.Error(ex);status.Text=Services.LocalizationService.Current["Update failed. Check your connection and retry. A file with an invalid checksum is never launched."];installing=false;update.IsEnabled=true;later.IsEnabled=true;}};
// Cancels every close attempt during the install, the title-bar close button included.
Closing+=(_,e)=>{if(installing)e.Cancel=true;};
}
}
