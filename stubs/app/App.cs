// Stand-in for the installed Saturn Music app: records beside itself that it was started, and exits.
using System;
using System.IO;

class App{
 static void Main(){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"started"),DateTime.Now.ToString("o"));}
}
