using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
namespace DraviRa.Bootstrapper{
/// <summary>
/// Runs the window's checks from the command line and installs nothing: Run on a release kept on
/// disk, Live on the release that the origin serves now.
/// </summary>
internal static class SelfTest{
 internal static int Run(string folder){
  try{
   var release=Package.Verify(File.ReadAllBytes(Path.Combine(folder,"dravira-release.json")),new Uri(Package.Resource("DraviRa.Origin")),Package.Resource("DraviRa.ReleaseKey"),DateTime.UtcNow);
   Package.VerifyFile(Path.Combine(folder,"DraviRa-Setup.exe"),release);
   Console.WriteLine("DraviRa "+release.Version+" verified.");return 0;
  }catch(Exception e){Console.Error.WriteLine(e.Message);return 1;}
 }
 internal static async Task<int> Live(string folder){
  string scratch=null;
  try{
   using(var client=Package.Client()){
    var release=await Package.Latest(client,new Uri(Package.Resource("DraviRa.Origin")),Package.Resource("DraviRa.ReleaseKey"),CancellationToken.None);
    scratch=Package.Scratch(folder);var partial=Path.Combine(scratch,"DraviRa-Setup.exe.part");
    await Package.Download(client,release,partial,(done,total)=>{},CancellationToken.None);
    Package.VerifyFile(partial,release);
    Console.WriteLine("DraviRa "+release.Version+" verified.");return 0;
   }
  }catch(Exception e){Console.Error.WriteLine(e.Message);return 1;}
  finally{if(scratch!=null)Package.Cleanup(scratch);}
 }
}
}
