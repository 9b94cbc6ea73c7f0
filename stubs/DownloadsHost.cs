// Stand-in for the downloads host: publishes an archive as a release in three parts, with its manifest, over HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public class DownloadsHost{
 const string Dir="/downloads/windows/";
 public Dictionary<string,object> Manifest;
 readonly Dictionary<string,byte[]> parts=new Dictionary<string,byte[]>();
 public DownloadsHost(string prefix){
  var listener=new HttpListener();listener.Prefixes.Add(prefix);listener.Start();
  new Thread(()=>{for(;;){var c=listener.GetContext();string path=c.Request.Url.AbsolutePath;byte[] body;
   lock(parts)if(path==Dir+"manifest.json")body=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(Manifest));else parts.TryGetValue(path,out body);
   if(body==null)c.Response.StatusCode=404;else c.Response.OutputStream.Write(body,0,body.Length);c.Response.Close();}}){IsBackground=true}.Start();
 }
 static string Hash(byte[] data){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(data)).Replace("-","").ToLowerInvariant();}
 public void Publish(byte[] archive){lock(parts){
  parts.Clear();var list=new List<Dictionary<string,object>>();int size=(archive.Length+2)/3;
  for(int i=0;i<3;i++){var part=archive.Skip(i*size).Take(size).ToArray();string path=Dir+"app.zip."+(i+1);parts[path]=part;
   list.Add(new Dictionary<string,object>{{"path",path},{"size",part.Length},{"sha256",Hash(part)}});}
  Manifest=new Dictionary<string,object>{{"version","2.1.0"},{"sha256",Hash(archive)},{"parts",list}};}}
 // Arguments: the address to listen on and the folder to publish.
 static void Main(string[] args){
  string zip=Path.Combine(Path.GetTempPath(),Guid.NewGuid()+".zip");ZipFile.CreateFromDirectory(args[1],zip);
  new DownloadsHost(args[0]).Publish(File.ReadAllBytes(zip));File.Delete(zip);Thread.Sleep(Timeout.Infinite);
 }
}
