/*
 * Waits for the process in args[0] to exit, checks the installer in args[1] against the SHA-256 in
 * args[2], runs it silently into folder args[3], then deletes it and starts the client in args[4].
 * The installer must lie under the temp folder, and the client must be FlameSending.exe directly
 * inside the target. Any failure deletes a matching temp setup file, shows a message and sets exit
 * code 1.
 */
using System;
using System.IO;
using System.Threading.Tasks;

internal class Program{static async Task Main(string[] args){try{if(args.Length!=5|| !int.TryParse(args[0],out var pid))throw new InvalidDataException();string installer=Path.GetFullPath(args[1]),target=Path.GetFullPath(args[3]),client=Path.GetFullPath(args[4]);
if(!installer.StartsWith(Path.GetFullPath(Path.GetTempPath()),StringComparison.OrdinalIgnoreCase)||!File.Exists(installer)||!string.Equals(Path.GetDirectoryName(client),target.TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)||Path.GetFileName(client)!="FlameSending.exe")throw new InvalidDataException();
// GetProcessById throws ArgumentException when no such process runs, so that case skips the wait;
// otherwise up to two minutes are allowed.
try{using var p=System.Diagnostics.Process.GetProcessById(pid);if(!await Task.Run(()=>p.WaitForExit(120000)))throw new TimeoutException();}catch(ArgumentException){}
// Holding a read-share handle through hashing and setup blocks writers, so the verified file is
// the one launched.
using(new FileStream(installer,FileMode.Open,FileAccess.Read,FileShare.Read)){if(!await FlameSending.Shared.UpdateDownload.VerifyAsync(installer,args[2]))throw new InvalidDataException("SHA256 mismatch");var info=new System.Diagnostics.ProcessStartInfo(installer){UseShellExecute=false};foreach(var v in new[]{"/SP-","/SILENT","/SUPPRESSMSGBOXES","/NORESTART","/CLOSEAPPLICATIONS","/NORESTARTAPPLICATIONS","/DIR="+target})info.ArgumentList.Add(v);using var setup=System.Diagnostics.Process.Start(info)??throw new IOException();await setup.WaitForExitAsync();if(setup.ExitCode!=0)throw new IOException("Installer did not complete");}
File.Delete(installer);System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(client){UseShellExecute=false,WorkingDirectory=target});}catch{if(args.Length>1){try{var p=Path.GetFullPath(args[1]);if(p.StartsWith(Path.GetFullPath(Path.GetTempPath()),StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(p).StartsWith("FlameSending-Setup-",StringComparison.Ordinal))File.Delete(p);}catch{}}System.Windows.Forms.MessageBox.Show("Update could not be completed. Start Flame Sending and retry.\nНе удалось завершить обновление. Запустите Flame Sending и повторите.","Flame Sending");Environment.ExitCode=1;}}}
