// Stand-in for the document viewer and its installer, which these machines lack.
// Run as the setup ("/s /v/qn", as 2ndboot runs the downloaded file) it installs a copy of itself
// as the viewer, current\DocViewer.exe under %LOCALAPPDATA%\DocViewer (the defaults of 2ndboot's
// ViewerInstallPath and ViewerExeName), and exits 0, or 1 when it can't.
// Run as the viewer it prints the arguments it got and exits with their count.
using System;
using System.IO;
using System.Reflection;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "/s" && args[1] == "/v/qn")
        {
            try
            {
                string dir = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "DocViewer", "current");
                Directory.CreateDirectory(dir);
                File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(dir, "DocViewer.exe"), true);
                Console.WriteLine("installed into " + dir);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
        Console.WriteLine("viewer: " + args.Length + " argument(s): " + string.Join(" | ", args));
        return args.Length;
    }
}
