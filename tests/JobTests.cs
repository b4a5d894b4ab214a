using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
namespace DraviRa.Bootstrapper.Tests{
/// <summary>Each job as Program joins it, against the stand-in host that stubs/host runs.</summary>
public class JobTests{
 static T Field<T>(InstallerWindow window,string name){return (T)typeof(InstallerWindow).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(window);}
 // Mono posts every await's continuation to the thread that made its first control, so all
 // windows run on this one thread.
 static readonly BlockingCollection<Action> interfaceThread=Start();
 static BlockingCollection<Action> Start(){
  var queue=new BlockingCollection<Action>();var thread=new Thread(()=>{foreach(var work in queue.GetConsumingEnumerable())work();}){IsBackground=true};
  thread.SetApartmentState(ApartmentState.STA);thread.Start();return queue;
 }
 /// <summary>
 /// Shows the window with LocalApplicationData in the given folder (XDG_DATA_HOME under Mono)
 /// until Begin ends, then returns its status, its detail and whether Retry shows.
 /// </summary>
 static Tuple<string,string,bool> Window(string data,Action<InstallerWindow> shown=null){
  Environment.SetEnvironmentVariable("XDG_DATA_HOME",data);Tuple<string,string,bool> result=null;
  using(var done=new ManualResetEventSlim()){
   interfaceThread.Add(()=>{
    var window=new InstallerWindow();if(shown!=null)window.Shown+=(_,__)=>shown(window);
    var timer=new System.Windows.Forms.Timer{Interval=100};var watch=Stopwatch.StartNew();
    timer.Tick+=(_,__)=>{
     if(Field<Button>(window,"cancel").Text!="Close"&&watch.Elapsed<TimeSpan.FromMinutes(2))return;
     timer.Stop();result=Tuple.Create(Field<Label>(window,"status").Text,Field<Label>(window,"detail").Text,Field<Button>(window,"retry").Visible);window.Close();
    };
    timer.Start();Application.Run(window);done.Set();
   });
   done.Wait();
  }
  return result;
 }
 static int Run(string arguments){
  using(var process=Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DraviRa-Web-Setup.exe"),arguments){UseShellExecute=false})){process.WaitForExit();return process.ExitCode;}
 }

 [Fact]public void WindowInstallsTheServedSetup(){
  var data=Support.Temp();
  Assert.Equal(Tuple.Create("DraviRa is installed","Open it from your desktop or Start menu.",false),Window(data));
  Assert.Equal(File.ReadAllBytes(Path.Combine(Support.Downloads,"DraviRa-Setup.exe")),File.ReadAllBytes(Path.Combine(data,"Programs","PrintShop","DraviRa.exe")));
  // The installed copy reports the four-part product version 4.12.305.0, and the same release reinstalls.
  Assert.Equal(Tuple.Create("DraviRa is installed","Open it from your desktop or Start menu.",false),Window(data));
 }
 [Fact]public void WindowBlocksWhenANewerVersionIsInstalled(){
  var data=Support.Temp();Directory.CreateDirectory(Path.Combine(data,"Programs","PrintShop"));
  // A file whose product version, 17.13.0, is above the served 4.12.305.
  File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Microsoft.TestPlatform.CoreUtilities.dll"),Path.Combine(data,"Programs","PrintShop","DraviRa.exe"));
  Assert.Equal(Tuple.Create("Setup needs your attention","A newer DraviRa version is already installed. Open the installed app instead.",true),Window(data));
 }
 [Fact]public void WindowCancelledDuringTheReleaseCheckStops(){
  // Shown handlers run in order, so Begin already awaits the release check when Cancel is pressed.
  var data=Support.Temp();
  Assert.Equal(Tuple.Create("Download stopped","Nothing has been installed. Retry when you are ready.",true),Window(data,window=>Field<Button>(window,"cancel").PerformClick()));
  Assert.False(Directory.Exists(Path.Combine(data,"Programs")));
 }
 [Fact]public void SelfTestChecksAReleaseOnDisk(){
  var copy=Support.Temp();
  foreach(var file in Directory.GetFiles(Support.Downloads))File.Copy(file,Path.Combine(copy,Path.GetFileName(file)));
  Assert.Equal(0,Run("--self-test \""+copy+"\""));
  var setup=Path.Combine(copy,"DraviRa-Setup.exe");var bytes=File.ReadAllBytes(setup);bytes[bytes.Length/2]^=1;File.WriteAllBytes(setup,bytes);
  Assert.Equal(1,Run("--self-test \""+copy+"\""));
  Assert.Equal(2,Run("--self-test"));
 }
 [Fact]public async Task VerifyLiveChecksTheServedReleaseAndLeavesNothing(){
  var folder=Support.Temp();
  Assert.Equal(0,await SelfTest.Live(folder));
  Assert.Empty(Directory.GetFileSystemEntries(folder));
 }
}
}
