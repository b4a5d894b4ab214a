/*
 * Tests Package's rules directly rather than through the window. Verify gets envelopes that
 * Support signs during the test. Download and Latest run against an in-memory HTTP handler whose
 * announced length can differ from its body. VerifyFile gets altered copies of the served setup,
 * and Scratch and Cleanup work in temporary folders. Each refusal is asserted by its exception
 * type and exact message, so changing a message text in Package breaks these tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;
namespace DraviRa.Bootstrapper.Tests{
/// <summary>The rules that the jobs rest on.</summary>
public class PackageTests{
 /// <summary>
 /// Envelopes signed with stubs/release-key.xml are accepted against this embedded key, so the two
 /// must stay a matching pair.
 /// </summary>
 static readonly string Key=Package.Resource("DraviRa.ReleaseKey");
 /// <summary>
 /// Checks against the current UTC time, which is why Support.Payload stamps publishedAt now and
 /// expiresAt thirty days ahead.
 /// </summary>
 static Release Verify(byte[] envelope){return Package.Verify(envelope,Support.Origin,Key,DateTime.UtcNow);}

 [Fact]public void VerifyAcceptsASignedReleaseAndRefusesAChangedPayload(){
  var release=Verify(Support.Envelope(Support.Payload()));
  // Payload's authenticode block only sets required to false, so no certificate hash comes back.
  Assert.Equal("4.12.305",release.Version);Assert.Equal(1000,release.Bytes);Assert.False(release.PublisherRequired);Assert.Null(release.CertificateSha256);
  Assert.Equal("The release signature could not be verified.",Assert.Throws<InvalidDataException>(()=>Verify(Support.Envelope(Support.Payload(),true))).Message);
 }
 [Theory]
 [InlineData("schema","2","This is not a supported DraviRa release.")]
 [InlineData("product","\"Other\"","This is not a supported DraviRa release.")]
 [InlineData("version","\"4.12.305-beta\"","This is not a supported DraviRa release.")]
 [InlineData("url","\"https://app.installer.example/downloads/Other.exe?v=4.12.305\"","The release uses an unexpected download address.")]
 [InlineData("bytes","\"1000\"","The release size is invalid.")]
 [InlineData("bytes","536870913","The release size or checksum is invalid.")]
 [InlineData("sha256","\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA\"","The release size or checksum is invalid.")]
 [InlineData("publishedAt","\"2099-01-01T00:00:00Z\"","The release has expired or your Windows clock needs checking.")]
 [InlineData("expiresAt","\"2020-01-01T00:00:00Z\"","The release has expired or your Windows clock needs checking.")]
 [InlineData("authenticode",null,"The publisher policy is missing.")]
 [InlineData("authenticode","{\"required\":1}","The publisher policy is invalid.")]
 [InlineData("authenticode","{\"required\":true,\"certificateSha256\":\"00\"}","The publisher certificate is invalid.")]
 public void VerifyRefusesAReleaseThatBreaksARule(string field,string json,string message){
  // Removing the field before setting it lets a null json case mean the field is absent. Otherwise
  // the value keeps its JSON type, so "1000" reaches Verify as a string rather than a number.
  var payload=Support.Payload();payload.Remove(field);if(json!=null)payload[field]=new JavaScriptSerializer().DeserializeObject(json);
  Assert.Equal(message,Assert.Throws<InvalidDataException>(()=>Verify(Support.Envelope(payload))).Message);
 }

 /// <summary>Answers every request with the body, announcing length bytes.</summary>
 sealed class Reply:HttpMessageHandler{
  /// <summary>
  /// The length is announced separately from the body, so a test can make the Content-Length header
  /// disagree with the bytes actually sent.
  /// </summary>
  readonly byte[] body;readonly long length;
  internal Reply(byte[] body,long length){this.body=body;this.length=length;}
  protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token){
   var content=new StreamContent(new MemoryStream(body));content.Headers.ContentLength=length;
   return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK){Content=content});
  }
 }
 [Fact]public async Task DownloadsRefuseChangedOrOversizedResponses(){
  var release=new Release{Url=new Uri("https://app.installer.example/downloads/DraviRa-Setup.exe?v=4.12.305"),Bytes=4};var folder=Support.Temp();
  // Four bytes arrive under an announced five, for a release of four bytes. The mismatch is
  // expected as an IOException that asks for a retry.
  using(var client=new HttpClient(new Reply(new byte[4],5)))
   Assert.Equal("The download changed or is unavailable. Retry to get the latest version.",(await Assert.ThrowsAsync<IOException>(()=>Package.Download(client,release,Path.Combine(folder,"changed"),(done,total)=>{},CancellationToken.None))).Message);
  // Five bytes arrive under an announced four, so the body runs past the release's verified size
  // and an InvalidDataException is expected.
  using(var client=new HttpClient(new Reply(new byte[5],4)))
   Assert.Equal("The download exceeded its verified size.",(await Assert.ThrowsAsync<InvalidDataException>(()=>Package.Download(client,release,Path.Combine(folder,"oversized"),(done,total)=>{},CancellationToken.None))).Message);
  // Latest receives 65537 zero bytes, and the size message is expected rather than a parse error.
  using(var client=new HttpClient(new Reply(new byte[65537],65537)))
   Assert.Equal("The release information is too large.",(await Assert.ThrowsAsync<InvalidDataException>(()=>Package.Latest(client,Support.Origin,Key,CancellationToken.None))).Message);
 }

 [Fact]public void VerifyFileRefusesAnyOtherFileOrPublisher(){
  var served=Path.Combine(Support.Downloads,"DraviRa-Setup.exe");
  var release=Verify(File.ReadAllBytes(Path.Combine(Support.Downloads,"dravira-release.json")));
  // Builds a release whose size and lowercase hex SHA-256 match the given file, so a later check
  // in VerifyFile is the one that fails.
  Func<string,Release> about=file=>{using(var hash=SHA256.Create())return new Release{Bytes=new FileInfo(file).Length,Sha256=BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(file))).Replace("-","").ToLowerInvariant(),PublisherRequired=true,CertificateSha256=release.CertificateSha256};};
  var copy=Path.Combine(Support.Temp(),"DraviRa-Setup.exe");var bytes=File.ReadAllBytes(served);
  Action<int> change=index=>{var changed=(byte[])bytes.Clone();changed[index]^=1;File.WriteAllBytes(copy,changed);};
  // The file is all zeros and one byte longer than the served file, so against the real release
  // the size check is the one expected to fail.
  File.WriteAllBytes(copy,new byte[bytes.Length+1]);
  Assert.Equal("The downloaded file size is incorrect.",Assert.Throws<InvalidDataException>(()=>Package.VerifyFile(copy,release)).Message);
  // Flipping the first byte keeps the size, and about recomputes the checksum, so only the Windows
  // application check fails.
  change(0);
  Assert.Equal("The download is not a Windows application.",Assert.Throws<InvalidDataException>(()=>Package.VerifyFile(copy,about(copy))).Message);
  // A flipped middle byte, checked against the real release, fails on its checksum.
  change(bytes.Length/2);
  Assert.Equal("The download checksum failed. Nothing was installed.",Assert.Throws<InvalidDataException>(()=>Package.VerifyFile(copy,release)).Message);
  // The unaltered served file with a zeroed certificate hash fails only the publisher match.
  release.CertificateSha256=new string('0',64);
  Assert.Equal("The Windows publisher does not match this release.",Assert.Throws<InvalidDataException>(()=>Package.VerifyFile(served,release)).Message);
  var unsigned=Path.Combine(Support.Root,"stubs","out","setup","DraviRa-Setup.exe");
  // A signature failure is expected here, even though about also carries the zeroed certificate
  // hash set above.
  Assert.Equal("The Windows publisher signature is invalid or untrusted.",Assert.Throws<InvalidDataException>(()=>Package.VerifyFile(unsigned,about(unsigned))).Message);
 }

 [Fact]public void ScratchRefusesLinksAndCleanupRemovesOnlyItsOwnFiles(){
  var parent=Support.Temp();var link=Path.Combine(parent,"link");
  // The link is made with the ln command, so this test needs ln on the path.
  Process.Start("ln",$"-s \"{Support.Temp()}\" \"{link}\"").WaitForExit();
  Assert.Equal("Choose a local folder without symbolic links.",Assert.Throws<IOException>(()=>Package.Scratch(link)).Message);
  var scratch=Package.Scratch(parent);
  // These are the two names a download leaves behind. With only these present, Cleanup removes the
  // whole folder.
  foreach(var name in new[]{"DraviRa-Setup.exe.part","DraviRa-Setup.exe"})File.WriteAllText(Path.Combine(scratch,name),"MZ");
  Package.Cleanup(scratch);
  Assert.False(Directory.Exists(scratch));
  // An unknown file makes Cleanup keep both the folder and that file. A folder that does not exist
  // is passed too, and the call must not throw.
  scratch=Package.Scratch(parent);File.WriteAllText(Path.Combine(scratch,"other"),"");
  Package.Cleanup(scratch);Package.Cleanup(Path.Combine(parent,"missing"));
  Assert.True(File.Exists(Path.Combine(scratch,"other")));
 }
}
}
