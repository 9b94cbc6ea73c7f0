// Stand-in for the Windows shell's WScript.Shell object: Save writes the shortcut as a small text file.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class Shell{
 public Shortcut CreateShortcut(string path){return new Shortcut{FullName=path};}
}
public class Shortcut{
 public string FullName,TargetPath,WorkingDirectory,Description;
 public void Save(){Directory.CreateDirectory(Path.GetDirectoryName(FullName));File.WriteAllText(FullName,"Target="+TargetPath+"\nWorkingDirectory="+WorkingDirectory+"\nDescription="+Description+"\n");}
}
