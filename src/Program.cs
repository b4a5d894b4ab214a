/*
 * Opens the installer window when started with no arguments, runs a self-test for --self-test or
 * --verify-live plus one value, and returns exit code 2 for any other arguments.
 */
using System;
using System.Net;
using System.Windows.Forms;
namespace DraviRa.Bootstrapper{
internal static class Program{
 [STAThread]static int Main(string[] args){
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  if(args.Length==2&&args[0]=="--self-test")return SelfTest.Run(args[1]);
  if(args.Length==2&&args[0]=="--verify-live")return SelfTest.Live(args[1]).GetAwaiter().GetResult();
  if(args.Length!=0)return 2;
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new InstallerWindow());return 0;
 }
}
}
