using System;
using System.IO;
using System.Reflection;
namespace DraviRa.Setup{
/// <summary>
/// Stand-in for DraviRa's full installer: with --install it copies its own file to the path that
/// InstallerWindow checks and verifies.
/// </summary>
internal static class Setup{
 static int Main(string[] args){
  if(args.Length!=1||args[0]!="--install")return 2;
  var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","PrintShop");
  Directory.CreateDirectory(folder);File.Copy(Assembly.GetExecutingAssembly().Location,Path.Combine(folder,"DraviRa.exe"),true);return 0;
 }
}
}
