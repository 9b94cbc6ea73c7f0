/*
 * Downloads an application archive in parts listed by a JSON manifest, checks each part's size and
 * SHA-256 and then the joined archive's hash, unpacks it into a versioned folder under the user's
 * local application data, and creates a desktop shortcut to the executable. The button's click
 * handler runs Run on a worker thread, and Run reports progress back through BeginInvoke. Once Run
 * sets installedExe, the same button launches the program instead of installing it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class Installer: Form{
 /// <summary>
 /// The environment variable overrides the download host, and every URL, including each part path,
 /// is built by prefixing this value.
 /// </summary>
 static readonly string Host=Environment.GetEnvironmentVariable("SATURN_MUSIC_HOST")??"https://app-downloads.example";
 string staging, installedExe;
 Label status=new Label{Dock=DockStyle.Fill,Text="Saturn Music 2.1.0\nУстановка в профиль пользователя. Личные файлы не отправляются.",Padding=new Padding(20)};
 Button install=new Button{Text="Скачать и установить",Dock=DockStyle.Bottom,Height=50};
 /// <summary>
 /// The button is disabled while Run works so a second click cannot start a parallel install, and
 /// it is re-enabled on both success and failure.
 /// </summary>
 Installer(){Text="Установка Saturn Music";Width=520;Height=230;Controls.Add(status);Controls.Add(install);install.Click+=async delegate{
  if(installedExe!=null){Process.Start(new ProcessStartInfo(installedExe){UseShellExecute=true});return;}
  install.Enabled=false;try{await System.Threading.Tasks.Task.Run(Run);status.Text="Saturn Music установлен. Ярлык создан на рабочем столе.";install.Text="Запустить";install.Enabled=true;}
  catch(Exception ex){status.Text="Установка не завершена: "+ex.Message;install.Enabled=true;}};}
 /// <summary>
 /// Returns lowercase hex with the dashes removed, which is the form the manifest's sha256 strings
 /// are compared against.
 /// </summary>
 static string Hash(Stream s){using(var h=SHA256.Create()){return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}}
 /// <summary>
 /// A part path must start with the downloads folder and contain no "..", colon or backslash before
 /// it is appended to Host.
 /// </summary>
 static string SafeURL(string path){if(!path.StartsWith("/downloads/windows/")||path.Contains("..")||path.Contains(":")||path.Contains("\\"))throw new Exception("Недопустимая ссылка");return Host+path;}
 /// <summary>
 /// Run executes off the UI thread, so label updates are marshalled to the form's thread through
 /// BeginInvoke.
 /// </summary>
 void Progress(string s){BeginInvoke(new Action(()=>status.Text=s));}
 void Run(){
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","SaturnMusic");Directory.CreateDirectory(root);
  // Each run gets its own GUID-named staging folder, and the finally block deletes it only if it
  // still resolves inside root.
  staging=Path.Combine(root,"download-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);
  try{using(var web=new WebClient()){
   web.Headers["User-Agent"]="SaturnMusic-Installer/2.0";
   string manJson=web.DownloadString(Host+"/downloads/windows/manifest.json");
   var manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(manJson);
   string ver=(string)manifest["version"];if(ver!="2.1.0")throw new Exception("Неожиданная версия установщика");
   // Download and verify every part, then the complete archive.
   string archive=Path.Combine(staging,"app.zip");var parts=(ArrayList)manifest["parts"];
   using(var output=File.Create(archive)){
    int i=0;
    foreach(Dictionary<string,object> p in parts){
     Progress("Загрузка "+(++i)+" / "+parts.Count);
     byte[] data=web.DownloadData(SafeURL((string)p["path"]));
     // The size is checked before hashing, so a truncated part fails without computing a digest.
     if(data.LongLength!=Convert.ToInt64(p["size"]))throw new Exception("Неполная загрузка");
     using(var m=new MemoryStream(data)) if(Hash(m)!=(string)p["sha256"])throw new Exception("Контрольная сумма не совпала");
     output.Write(data,0,data.Length);
    }}
   using(var f=File.OpenRead(archive))if(Hash(f)!=(string)manifest["sha256"])throw new Exception("Архив поврежден");
   // The trailing separator in prefix stops a sibling folder such as "2.1.0x" from passing the
   // StartsWith check in the extraction loop.
   string app=Path.Combine(root,ver);Directory.CreateDirectory(app);string prefix=Path.GetFullPath(app)+Path.DirectorySeparatorChar;
   Progress("Распаковка приложения…");
   using(var z=ZipFile.OpenRead(archive))foreach(var e in z.Entries){string destination=Path.GetFullPath(Path.Combine(app,e.FullName));
    if(!destination.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new Exception("Недопустимый путь архива");
    // An entry with an empty Name is a directory entry, and extracted files overwrite any existing
    // copies.
    if(String.IsNullOrEmpty(e.Name))Directory.CreateDirectory(destination);else{Directory.CreateDirectory(Path.GetDirectoryName(destination));e.ExtractToFile(destination,true);}}
   string exe=Path.Combine(app,"SaturnMusic","SaturnMusic.exe");if(!File.Exists(exe))throw new Exception("Приложение отсутствует в архиве");
   dynamic shell=Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");dynamic link=shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Saturn Music.lnk"));
   // installedExe is set last, only after the shortcut has been saved.
   link.TargetPath=exe;link.WorkingDirectory=Path.GetDirectoryName(exe);link.Description="Saturn Music";link.Save();installedExe=exe;
  }}
  finally{if(staging!=null&&Path.GetFullPath(staging).StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&Directory.Exists(staging))Directory.Delete(staging,true);}
 }
 [STAThread] static void Main(){Application.EnableVisualStyles();Application.Run(new Installer());}
}
