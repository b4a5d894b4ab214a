/*
 * Gives the tests shared paths, fresh temporary folders and release envelopes signed at test time.
 * Root lies four directories above the test binaries, and the served downloads and the signing key
 * are found under its stubs folder. Payload builds a release that Verify accepts, and Envelope
 * wraps any payload, valid or altered, with a signature over its exact JSON bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;
[assembly:CollectionBehavior(DisableTestParallelization=true)]
namespace DraviRa.Bootstrapper.Tests{
/// <summary>What the tests share: the stand-in host's files and envelopes signed in the test.</summary>
static class Support{
 internal static readonly string Root=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..","..","..",".."));
 internal static readonly string Downloads=Path.Combine(Root,"stubs","out","downloads");
 internal static readonly Uri Origin=new Uri("https://app.installer.example/");
 /// <summary>
 /// Each call returns a new empty folder named with a 32-digit GUID, so no two tests write to the
 /// same place.
 /// </summary>
 internal static string Temp(){var folder=Path.Combine(Path.GetTempPath(),"dravira-test-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);return folder;}
 internal static Dictionary<string,object> Payload(){
  // The timestamps are taken at call time, so an envelope stays inside its validity window during
  // the test run.
  return new Dictionary<string,object>{{"schema",1},{"product","DraviRa"},{"version","4.12.305"},{"url","https://app.installer.example/downloads/DraviRa-Setup.exe?v=4.12.305"},{"bytes",1000},{"sha256",new string('a',64)},
   {"publishedAt",DateTime.UtcNow.ToString("o")},{"expiresAt",DateTime.UtcNow.AddDays(30).ToString("o")},{"authenticode",new Dictionary<string,object>{{"required",false}}}};
 }
 /// <summary>Signs the payload with stubs/release-key.xml; tampered changes one payload byte after signing.</summary>
 internal static byte[] Envelope(Dictionary<string,object> payload,bool tampered=false){
  var json=new JavaScriptSerializer();var bytes=Encoding.UTF8.GetBytes(json.Serialize(payload));byte[] signature;
  // Signs the serialized bytes with SHA-256 and PKCS#1 v1.5 padding, using the private key read
  // from the XML file.
  using(var rsa=new RSACryptoServiceProvider()){rsa.FromXmlString(File.ReadAllText(Path.Combine(Root,"stubs","release-key.xml")));signature=rsa.SignData(bytes,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);}
  // The byte is changed after the signature is computed, so the signature no longer matches the
  // payload that is sent.
  if(tampered)bytes[bytes.Length-2]^=1;
  // The payload is carried as base64 of the exact signed bytes, so the signature covers those
  // bytes and not a reserialized copy.
  return Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string,object>{{"payload",Convert.ToBase64String(bytes)},{"signature",Convert.ToBase64String(signature)}}));
 }
}
}
