/*
 * Runs the installer form end to end against one local downloads host shared by all tests, with
 * the data and desktop folders moved per test through environment variables. Each test publishes
 * an archive, may tamper with the manifest or the archive's entry names, clicks the form's button,
 * then checks the label and the files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class InstallerTests{
 static readonly DownloadsHost Host;
 /// <summary>
 /// Runs once before any test, so the host address is in the environment and the listener on that
 /// port is up before the first click.
 /// </summary>
 static InstallerTests(){Environment.SetEnvironmentVariable("SATURN_MUSIC_HOST","http://127.0.0.1:18080");Host=new DownloadsHost("http://127.0.0.1:18080/");}
 readonly string root,app,link;
 public InstallerTests(){
  string dir=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));
  // Each test gets a new folder, so installs and shortcuts from one case cannot leak into the
  // next.
  Environment.SetEnvironmentVariable("XDG_DATA_HOME",dir);Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR",Path.Combine(dir,"Desktop"));
  root=Path.Combine(dir,"Programs","SaturnMusic");app=Path.Combine(root,"2.1.0","SaturnMusic");link=Path.Combine(dir,"Desktop","Saturn Music.lnk");
 }
 // Every entry holds the stand-in app's bytes.
 static byte[] Zip(params string[] names){
  var m=new MemoryStream();byte[] exe=File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"SaturnMusic.exe"));
  using(var z=new ZipArchive(m,ZipArchiveMode.Create,true))foreach(var n in names)using(var s=z.CreateEntry(n).Open())s.Write(exe,0,exe.Length);
  return m.ToArray();
 }
 // Clicks the button that many times, each once it is enabled; returns the label's and the button's text.
 static string[] Click(int clicks){
  // The second argument allows a non-public constructor to be used.
  var form=(Form)Activator.CreateInstance(Type.GetType("Installer, Installer"),true);
  var button=form.Controls.OfType<Button>().Single();var label=form.Controls.OfType<Label>().Single();var timer=new System.Windows.Forms.Timer{Interval=100};
  form.Shown+=delegate{button.PerformClick();timer.Start();};
  // While the button is disabled, the previous click's work is still running. Click(1) installs
  // and then closes the form. Click(2) installs and then clicks again to launch the app.
  timer.Tick+=delegate{if(!button.Enabled)return;if(--clicks>0)button.PerformClick();else{timer.Stop();form.Close();}};
  Application.Run(form);
  return new[]{label.Text,button.Text};
 }
 [Fact]
 public void InstallsAppAndShortcut(){
  Host.Publish(Zip("SaturnMusic/SaturnMusic.exe","SaturnMusic/data/track.bin"));
  Assert.Equal(new[]{"Saturn Music установлен. Ярлык создан на рабочем столе.","Запустить"},Click(1));
  Assert.True(File.Exists(Path.Combine(app,"data","track.bin")));
  Assert.Contains("Target="+Path.Combine(app,"SaturnMusic.exe"),File.ReadAllText(link));
  Assert.Empty(Directory.GetDirectories(root,"download-*"));
 }
 [Fact]
 public void LaunchesInstalledApp(){
  Host.Publish(Zip("SaturnMusic/SaturnMusic.exe"));
  Click(2);
  // The app runs in its own process, so the marker file it writes beside itself is polled for up
  // to ten seconds.
  Assert.True(SpinWait.SpinUntil(()=>File.Exists(Path.Combine(app,"started")),10000));
 }
 [Theory]
 [InlineData("version","2.0.9","Неожиданная версия установщика")]
 [InlineData("path","/downloads/linux/app.zip.2","Недопустимая ссылка")]
 [InlineData("path","/downloads/windows/../windows/app.zip.2","Недопустимая ссылка")]
 [InlineData("size",1,"Неполная загрузка")]
 [InlineData("sha256","0","Контрольная сумма не совпала")]
 [InlineData("archive","0","Архив поврежден")]
 [InlineData("entry","../x","Недопустимый путь архива")]
 [InlineData("entry","Player/SaturnMusic.exe","Приложение отсутствует в архиве")]
 public void RefusesAndCleansUp(string field,object value,string reason){
  Host.Publish(Zip(field=="entry"?(string)value:"SaturnMusic/SaturnMusic.exe"));
  // The host serializes Manifest on every request, so edits to this second-part entry reach the
  // installer. For the entry case, the bad name is placed in the archive itself instead.
  var part=((List<Dictionary<string,object>>)Host.Manifest["parts"])[1];
  if(field=="version")Host.Manifest[field]=value;else if(field=="archive")Host.Manifest["sha256"]=value;else if(field!="entry")part[field]=value;
  Assert.Equal("Установка не завершена: "+reason,Click(1)[0]);
  Assert.False(File.Exists(Path.Combine(app,"SaturnMusic.exe")));
  Assert.False(File.Exists(link));
  Assert.Empty(Directory.GetDirectories(root,"download-*"));
 }
}
