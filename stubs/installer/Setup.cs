// Stand-in for the vendor's setup program, served by stubs/update-server as the update package:
// it installs nothing, prints the arguments it got, one a line, also into setup-args.txt in its
// working folder, and exits.
using System;
using System.IO;

static class Setup
{
    static int Main(string[] args)
    {
        Console.WriteLine("setup stand-in:"+Environment.NewLine+string.Join(Environment.NewLine,args));
        File.WriteAllLines("setup-args.txt",args);
        return 0;
    }
}
