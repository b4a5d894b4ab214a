/*
 * Checks a file's embedded signature through WinVerifyTrust, then pins the signer: the SHA-256
 * hash of the signing certificate must equal an expected hex value. Either failure throws
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace DraviRa.Bootstrapper{
/// <summary>Verifies the downloaded application's publisher signature without showing any Windows trust UI.</summary>
internal static class PublisherTrust{
 [DllImport("wintrust.dll",EntryPoint="WinVerifyTrust",ExactSpelling=true)]static extern int WinVerifyTrust(IntPtr hwnd,ref Guid action,ref TrustData data);
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct FileInfoData{public uint Size;public IntPtr Path,File,Subject;}
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct TrustData{public uint Size;public IntPtr Policy;public IntPtr Sip;public uint Ui,Revocation,Choice;public IntPtr File;public uint State;public IntPtr StateData,Url;public uint Flags,Context;public IntPtr SignatureSettings;}
 internal static void Verify(string file,string certificateSha256){
  // The path and the file-info struct live in unmanaged memory because TrustData points to them,
  // and both are freed in the finally block.
  var path=Marshal.StringToCoTaskMemUni(file);
  var info=new FileInfoData{Size=(uint)Marshal.SizeOf(typeof(FileInfoData)),Path=path};
  var infoPointer=Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(FileInfoData)));
  Marshal.StructureToPtr(info,infoPointer,false);
  var action=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
  var data=new TrustData{Size=(uint)Marshal.SizeOf(typeof(TrustData)),Ui=2,Choice=1,File=infoPointer,State=1,Flags=0x80};
  // The finally block repeats the call on the same data with State set to 2, then frees both
  // buffers, whether verification passed or threw.
  try{
   if(WinVerifyTrust(new IntPtr(-1),ref action,ref data)!=0)throw new InvalidDataException("The Windows publisher signature is invalid or untrusted.");
   using(var certificate=new X509Certificate2(X509Certificate.CreateFromSignedFile(file)))using(var sha256=SHA256.Create()){
    // The whole DER certificate is hashed and formatted as lowercase hex without dashes. The
    // expected value is lowercased too, so either case matches.
    var thumbprint=BitConverter.ToString(sha256.ComputeHash(certificate.RawData)).Replace("-","").ToLowerInvariant();
    if(thumbprint!=certificateSha256.ToLowerInvariant())throw new InvalidDataException("The Windows publisher does not match this release.");
   }
  }finally{data.State=2;WinVerifyTrust(new IntPtr(-1),ref action,ref data);Marshal.FreeCoTaskMem(infoPointer);Marshal.FreeCoTaskMem(path);}
 }
}
}
