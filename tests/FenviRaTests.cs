using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FenviRa;
using Xunit;

public class FenviRaTests
{
    internal static bool Pump(Func<bool> reached,int milliseconds)
    {
        var until=DateTime.UtcNow.AddMilliseconds(milliseconds);
        while(!reached()&&DateTime.UtcNow<until){Application.DoEvents();Thread.Sleep(20);}
        return reached();
    }

    [Fact]
    public void SelfTestModePasses()
    {
        Assert.Equal(0,SelfTests.Run());
    }

    // What the MT4 indicator writes: the active chart and the three period states, then events.
    static void Write(string path,params object[] fields){File.WriteAllText(path,string.Join("\t",fields)+"\tEND",Encoding.Unicode);}
    static long Now(){return DateTimeOffset.UtcNow.ToUnixTimeSeconds();}
    static void Chart(string root,string scope,string symbol,string plan)
    {
        Write(Path.Combine(root,"active_chart.status"),"F9AC2",scope,symbol,7,15,"2500","2500.3",Now(),1,1);
        foreach(int period in new[]{15,60,240})
            Write(Path.Combine(root,"status",scope+"_"+period+".status"),"F9SS2",scope,symbol,period,period==15?plan:"",period==15&&plan!=""?"ACTIVE":"WAIT",1,"2500","2500.3",Now(),1);
    }
    static string Event(string root,string scope,string symbol,string plan)
    {
        long close=Now();string id=scope+"_15_"+(close-900)+"_L",path=Path.Combine(root,"events",id+".event");
        Write(path,"F9SA1",id,scope,symbol,15,1,plan,close-900,close,close,close,"2500","2490","2520","31","27","30","14",1);
        return path;
    }

    [Fact]
    public void MonitorShowsEachSignalOnceForTheActiveChart()
    {
        string root=Path.Combine(Path.GetTempPath(),"fenvira-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root,"status"));Directory.CreateDirectory(Path.Combine(root,"events"));
        Chart(root,"1_2","XAUUSD","");
        using(var app=new FenviRa.AppContext(root,false))
        {
            Assert.True(Pump(()=>app.Form.AccessibleDescription.Contains("XAUUSD"),3000));
            // An event file the writer has only begun is left for a later poll, not taken as bad.
            string path=Event(root,"1_2","XAUUSD","P1");string whole=File.ReadAllText(path);
            File.WriteAllBytes(path,new byte[0]);Chart(root,"1_2","XAUUSD","P1");Pump(()=>false,600);
            File.WriteAllText(path,whole,Encoding.Unicode);
            Assert.True(Pump(()=>app.Form.Current!=null,3000));
            ReferenceView shown=app.Form.Current;
            Assert.Equal(new[]{2500d,2490d,2520d},new[]{shown.Signal.Entry,shown.Signal.Stop,shown.Signal.Target});
            Assert.Contains("做多",shown.Title);

            // H1 has no reference; the M15 event must not come back while it is selected.
            app.Form.PeriodRequested(60);
            Assert.False(Pump(()=>app.Form.Current!=null,1000));
            app.Form.PeriodRequested(15);
            Assert.Same(shown,app.Form.Current);

            // A signal of a chart other than the active one is never shown.
            Write(Path.Combine(root,"status","3_4_15.status"),"F9SS2","3_4","EURUSD",15,"P2","ACTIVE",1,"1.1","1.1002",Now(),1);
            app.Form.PeriodRequested(60);Event(root,"3_4","EURUSD","P2");Chart(root,"1_2","XAUUSD","P1");
            Assert.False(Pump(()=>app.Form.Current!=null,1500));
        }
    }

    sealed class Playback : IMusicPlayback
    {
        internal int Plays,Position;internal bool Playing=true,StopFails;
        public int DurationMilliseconds{get{return 10000;}}
        public int PositionMilliseconds{get{return Position;}}
        bool IMusicPlayback.Playing{get{return Playing;}}
        public void PlayFromStart(){Plays++;Playing=true;Position=0;}
        public void Stop(){if(StopFails)throw new IOException("device");Playing=false;}
        public void Dispose(){}
    }

    [Fact]
    public void MusicPlayerRules()
    {
        long clock=0;var device=new Playback();var player=new MusicPlayer(device,()=>clock);
        // One play per id, even after it has stopped.
        Assert.True(player.Start("a",1,false));
        player.Stop();
        Assert.False(player.Start("a",1,false));
        Assert.Equal(1,device.Plays);
        // The music stops once the signal is no longer valid.
        Assert.True(player.Start("b",-1,false));
        player.Tick(id=>false);
        Assert.False(player.IsPlaying);Assert.Equal("参考已暂停，音乐停止",player.StatusText);
        // A device that stopped near the end is the natural end; elsewhere a plain stop.
        Assert.True(player.Start("c",1,false));
        clock+=9800;device.Position=9800;device.Playing=false;player.Tick(id=>true);
        Assert.Equal("音乐播放结束",player.StatusText);
        Assert.True(player.Start("d",1,false));
        clock+=500;device.Position=2000;device.Playing=false;player.Tick(id=>true);
        Assert.Equal("音乐已停止",player.StatusText);
        // A stop that fails disables the player for good.
        Assert.True(player.Start("e",1,false));
        device.StopFails=true;player.Stop();
        Assert.StartsWith("停止音乐失败",player.Error);
        device.StopFails=false;
        Assert.False(player.Start("f",1,false));
    }

    [Fact]
    public void AlertMusicPlaysToItsEnd()
    {
        using(var player=new MusicPlayer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"audio","alert.mp3")))
        {
            Assert.Equal("",player.Error);
            Assert.True(player.Start("alert",1,false));
            var seen=new List<string>{player.StatusText};
            Assert.True(Pump(()=>{player.Tick(id=>true);if(!seen.Contains(player.StatusText))seen.Add(player.StatusText);return !player.IsPlaying;},8000));
            Assert.Equal("音乐提醒 00:00 / 00:03",seen[0]);Assert.Contains("音乐提醒 00:01 / 00:03",seen);Assert.Contains("音乐提醒 00:02 / 00:03",seen);
            Assert.Equal("音乐播放结束",seen[seen.Count-1]);
        }
    }
}
