// Stand-in for the MT4 terminal and its strong-trend indicator: it writes FenviRa's data folder
// (active_chart.status, status/SCOPE_PERIOD.status, events/ID.event) as UTF-16 text. Quotes come
// from the options, times from the clock, plans and signals from the commands on standard input:
// long|short [M15|H1|H4], close, pause, resume, quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Terminal
{
    static class Program
    {
        static readonly CultureInfo Inv=CultureInfo.InvariantCulture;
        static readonly int[] Periods={15,60,240};
        static readonly Dictionary<string,string> Options=new Dictionary<string,string>
        {
            {"--root",null},{"--scope","1001_2002"},{"--symbol","XAUUSD"},{"--chart-id","1"},{"--period","15"},
            {"--bid","2500.00"},{"--ask","2500.30"},{"--stop","10"},{"--target","20"},
            {"--adx","31.5"},{"--adx-before","27.5"},{"--di-high","29.5"},{"--di-low","14.5"}
        };
        static readonly Dictionary<int,string> Plans=new Dictionary<int,string>();
        static readonly Dictionary<int,string> States=new Dictionary<int,string>();
        static readonly object Gate=new object();
        static bool live=true;
        static string root;

        static string Option(string name){return Options[name];}
        static double Number(string name){return double.Parse(Option(name),Inv);}
        static string Text(double value){return value.ToString("0.#####",Inv);}
        static long Now(){return DateTimeOffset.UtcNow.ToUnixTimeSeconds();}
        static int PeriodOf(string label){return label=="H1"?60:label=="H4"?240:label=="M15"?15:int.Parse(label,Inv);}

        // Each file is written beside its place and moved over it, so a reader sees it whole.
        static void Write(string path,params object[] fields)
        {
            string temp=Path.ChangeExtension(path,".tmp");
            File.WriteAllText(temp,string.Join("\t",fields)+"\tEND",Encoding.Unicode);
            if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
        }

        static void Publish()
        {
            long now=Now();
            Write(Path.Combine(root,"active_chart.status"),"F9AC2",Option("--scope"),Option("--symbol"),Option("--chart-id"),PeriodOf(Option("--period")),Option("--bid"),Option("--ask"),now,1,1);
            foreach(int period in Periods)
            {
                string plan;Plans.TryGetValue(period,out plan);string state;States.TryGetValue(period,out state);
                Write(Path.Combine(root,"status",Option("--scope")+"_"+period+".status"),"F9SS2",Option("--scope"),Option("--symbol"),period,plan??"",state??"WAIT",live?1:0,Option("--bid"),Option("--ask"),now,1);
            }
        }

        // A signal on the bar that closes now: entry at the bid, stop and target from the options.
        static void Signal(int direction,int period)
        {
            long close=Now(),open=close-period*60L;double bid=Number("--bid");
            string id=Option("--scope")+"_"+period+"_"+open+(direction==1?"_L":"_S"),plan="PLAN_"+period+"_"+open;
            Plans[period]=plan;States[period]="ACTIVE";
            Write(Path.Combine(root,"events",id+".event"),"F9SA1",id,Option("--scope"),Option("--symbol"),period,direction,plan,open,close,close,close,
                Text(bid),Text(bid-direction*Number("--stop")),Text(bid+direction*Number("--target")),Option("--adx"),Option("--adx-before"),
                direction==1?Option("--di-high"):Option("--di-low"),direction==1?Option("--di-low"):Option("--di-high"),1);
            Console.WriteLine("event "+id);
        }

        static int Main(string[] args)
        {
            for(int i=0;i+1<args.Length;i+=2)
            {
                if(!Options.ContainsKey(args[i])){Console.Error.WriteLine("unknown option "+args[i]);return 2;}
                Options[args[i]]=args[i+1];
            }
            if(Option("--root")==null){Console.Error.WriteLine("usage: terminal.exe --root DIR [--scope S --symbol X --bid B --ask A --period M15 ...]");return 2;}
            root=Path.GetFullPath(Option("--root"));
            Directory.CreateDirectory(Path.Combine(root,"events"));Directory.CreateDirectory(Path.Combine(root,"status"));
            using(new Timer(delegate{lock(Gate)Publish();},null,0,1000))
            {
                string line;
                while((line=Console.ReadLine())!=null)
                {
                    string[] words=line.Trim().Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);
                    if(words.Length==0)continue;
                    int period=PeriodOf(words.Length>1?words[1]:Option("--period"));
                    lock(Gate)
                    {
                        if(words[0]=="quit")return 0;
                        if(words[0]=="long"||words[0]=="short")Signal(words[0]=="long"?1:-1,period);
                        else if(words[0]=="close")States[period]="CLOSED";
                        else if(words[0]=="pause")live=false;
                        else if(words[0]=="resume")live=true;
                        else{Console.WriteLine("commands: long|short [M15|H1|H4], close [period], pause, resume, quit");continue;}
                        Publish();
                    }
                }
                // Without standard input it keeps writing until it is ended.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
