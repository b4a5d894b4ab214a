/*
 * Runs a small Windows Forms installer. Once the window is shown, it finds the latest release,
 * downloads it into a temporary folder with live progress, verifies the file and runs it with
 * --install, then verifies the installed app. All the work happens in one async method on the UI
 * thread, started by the Shown event or by Retry. The Cancel button and window closing work with
 * that method through a shared cancellation source and two flags, so a close waits until the run
 * ends.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace DraviRa.Bootstrapper{
internal sealed class InstallerWindow:Form{
 /// <summary>
 /// The cancellation field is non-null only while Begin runs, and that tells Cancel and closing
 /// whether work is active. The installing field is true only while setup runs. The closeRequested
 /// field records a close tried during the download, so Begin's finally block can close the window
 /// afterward.
 /// </summary>
 readonly Label status,detail;readonly ProgressBar progress;readonly Button retry,cancel;CancellationTokenSource cancellation;bool installing,closeRequested;string scratch;
 internal InstallerWindow(){
  status=new Label();detail=new Label();progress=new ProgressBar();retry=new Button();cancel=new Button();
  Text="Install DraviRa";ClientSize=new Size(540,355);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;Font=new Font("Segoe UI",10F);BackColor=Color.FromArgb(248,248,253);
  PictureBox logo;
  // The image is copied into a new Bitmap because an image from Image.FromStream needs its stream
  // kept open, and this stream is disposed here. The copy is disposed with the PictureBox.
  using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("DraviRa.Logo"))using(var source=Image.FromStream(stream))logo=new PictureBox{Image=new Bitmap(source),Location=new Point(35,22),Size=new Size(50,50),SizeMode=PictureBoxSizeMode.Zoom,TabStop=false};logo.Disposed+=(_,__)=>logo.Image.Dispose();
  var title=new Label{Text="DraviRa",Location=new Point(95,25),AutoSize=true,Font=new Font("Segoe UI",25F,FontStyle.Bold),ForeColor=Color.FromArgb(35,38,65)};
  var subtitle=new Label{Text="Your print counter, ready on Windows.",Location=new Point(35,77),AutoSize=true,ForeColor=Color.FromArgb(83,91,114)};
  status.SetBounds(35,129,470,30);status.Text="Getting ready…";status.Font=new Font("Segoe UI",12F,FontStyle.Bold);
  detail.SetBounds(35,167,470,48);detail.Text="Checking the latest available version.";
  progress.SetBounds(35,225,470,16);progress.Style=ProgressBarStyle.Marquee;
  retry.SetBounds(285,277,135,40);retry.Text="Retry";retry.Visible=false;retry.BackColor=Color.FromArgb(76,89,42);retry.ForeColor=Color.White;retry.FlatStyle=FlatStyle.Flat;retry.Click+=async(_,__)=>await Begin();
  // While a run is active, Cancel and closing the window only cancel the token, and Begin's catch
  // and finally blocks then reset the window. During setup, Cancel is disabled and closing is
  // refused.
  cancel.SetBounds(430,277,75,40);cancel.Text="Cancel";cancel.Click+=(_,__)=>{
   if(cancellation!=null)cancellation.Cancel();else this.Close();
  };FormClosing+=(_,e)=>{if(installing)e.Cancel=true;else if(cancellation!=null){e.Cancel=true;closeRequested=true;cancellation.Cancel();}};
  var website=new LinkLabel{Text="Download the full offline installer",Location=new Point(35,289),AutoSize=true};
  website.LinkClicked+=(_,__)=>Process.Start(new ProcessStartInfo("https://app.installer.example/downloads/DraviRa-Setup.exe"){UseShellExecute=true});
  Controls.AddRange(new Control[]{logo,title,subtitle,status,detail,progress,retry,cancel,website});Shown+=async(_,__)=>await Begin();
 }
 async Task Begin(){
  // The 30-minute limit cancels the token by itself, so an overlong run lands in the
  // OperationCanceledException branch and is reported as stopped, not as an error.
  retry.Visible=false;cancel.Enabled=true;cancel.Text="Cancel";cancellation=new CancellationTokenSource(TimeSpan.FromMinutes(30));var token=cancellation.Token;
  try{
   if(!Environment.Is64BitOperatingSystem||Environment.OSVersion.Version.Major<10)throw new InvalidOperationException("DraviRa needs 64-bit Windows 10 or Windows 11.");
   progress.Style=ProgressBarStyle.Marquee;status.Text="Checking the latest release";detail.Text="Connecting securely to DraviRa…";
   var origin=new Uri(Package.Resource("DraviRa.Origin"));Release release;using(var client=Package.Client()){
    release=await Package.Latest(client,origin,Package.Resource("DraviRa.ReleaseKey"),token);
    var target=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","PrintShop","DraviRa.exe");
    // Build metadata after '+' is dropped ("2.4.1+abc" becomes 2.4.1) and a missing version counts
    // as 0.0.0; the release counts as four parts (4.12.305 as 4.12.305.0), as Windows files report,
    // and only a strictly newer install blocks, so the same version reinstalls.
    if(File.Exists(target)){Version installed;if(Version.TryParse((FileVersionInfo.GetVersionInfo(target).ProductVersion??"0.0.0").Split('+')[0],out installed)&&installed>new Version(release.Version+".0"))throw new InvalidOperationException("A newer DraviRa version is already installed. Open the installed app instead.");}
    // The run needs the larger of 2,147,483,648 bytes and four times the release size. A
    // 600,000,000-byte release needs 2,400,000,000 bytes free, while a 100 MB release still needs
    // 2,147,483,648.
    scratch=Package.Scratch(Path.GetTempPath());var drive=new DriveInfo(Path.GetPathRoot(scratch));if(drive.AvailableFreeSpace<Math.Max(2147483648L,release.Bytes*4L))throw new IOException("Free at least 2 GB of disk space, then retry.");
    progress.Style=ProgressBarStyle.Continuous;progress.Value=0;status.Text="Downloading DraviRa "+release.Version;
    var watch=Stopwatch.StartNew();var last=TimeSpan.Zero;
    await Package.Download(client,release,Path.Combine(scratch,"DraviRa-Setup.exe.part"),(done,total)=>{
     // The display updates at most every 100 ms, but the final callback, where done equals total,
     // always draws. For example, 5,242,880 of 10,485,760 bytes shows 50% and "5.0 of 10.0 MB ·
     // 50%".
     if(watch.Elapsed-last<TimeSpan.FromMilliseconds(100)&&done!=total)return;last=watch.Elapsed;
     progress.Value=(int)(done*100/total);detail.Text=string.Format(CultureInfo.InvariantCulture,"{0:0.0} of {1:0.0} MB · {2}%",done/1048576.0,total/1048576.0,progress.Value);
    },token);
   }
   status.Text="Verifying your download";detail.Text="Checking the complete application before installation.";progress.Style=ProgressBarStyle.Marquee;
   // The token only stops verification from starting. The check after it ensures that a cancel
   // during verification still ends the run before the file is renamed.
   var partial=Path.Combine(scratch,"DraviRa-Setup.exe.part");await Task.Run(()=>Package.VerifyFile(partial,release),token);token.ThrowIfCancellationRequested();
   // The .part suffix is dropped only after verification passes, so setup never runs an unchecked
   // download.
   var setup=Path.Combine(scratch,"DraviRa-Setup.exe");File.Move(partial,setup);
   // From here the run can't be cancelled: Cancel is disabled and the installing flag blocks
   // closing.
   installing=true;cancel.Enabled=false;status.Text="Installing DraviRa";detail.Text="Confirm installation in the DraviRa setup window.";
   using(var process=Process.Start(new ProcessStartInfo(setup,"--install"){UseShellExecute=false})){
    if(process==null)throw new IOException("Setup could not start.");
    // Waiting on a pool thread keeps the window responsive, and any nonzero exit code counts as a
    // failure.
    await Task.Run(()=>process.WaitForExit());
    if(process.ExitCode!=0)throw new IOException("Setup did not finish. Close DraviRa and retry.");
   }
   var installedApp=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","PrintShop","DraviRa.exe");
   // The installed executable is checked against the same release, without the token, because
   // cancelling is already off.
   await Task.Run(()=>Package.VerifyFile(installedApp,release));
   status.Text="DraviRa is installed";detail.Text="Open it from your desktop or Start menu.";progress.Style=ProgressBarStyle.Continuous;progress.Value=100;cancel.Text="Close";
  }catch(OperationCanceledException){
   status.Text="Download stopped";detail.Text="Nothing has been installed. Retry when you are ready.";progress.Style=ProgressBarStyle.Continuous;progress.Value=0;retry.Visible=true;
  }catch(Exception e){
   // Only these three exception types show their own message. Any other failure, such as a network
   // error, gets generic advice.
   status.Text="Setup needs your attention";detail.Text=(e is InvalidDataException||e is IOException||e is InvalidOperationException)?e.Message:"Check your internet connection, Windows clock and available disk space, then retry.";progress.Style=ProgressBarStyle.Continuous;progress.Value=0;retry.Visible=true;
  }finally{
   // The scratch folder is removed and the cancellation source is disposed and cleared, which
   // returns Cancel and closing to their idle behaviour. A close requested during the run now
   // succeeds because both guards are off.
   installing=false;cancel.Enabled=true;cancel.Text="Close";if(scratch!=null){Package.Cleanup(scratch);scratch=null;}cancellation.Dispose();cancellation=null;if(closeRequested)Close();
  }
 }
}
}
