/*
 * The entry point picks one of three modes: a self-test run, an offscreen preview that renders a
 * demo chart to PNG files, or the normal run, which needs a root folder and allows one instance
 * per root through a named mutex. Alert music is an MP3 played through winmm MCI string commands.
 * MciMusicPlayback owns one opened MCI alias, and MusicPlayer drives it: it starts each signal id
 * at most once, polls the position on Tick, and stops when a validity callback rejects the id,
 * time runs out or playback ends. PlaybackValidity.Active is a rule such a callback can apply.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FenviRa
{
    static class Program
    {
        internal static Signal Demo()
        {
            return Demo(1);
        }

        /// <summary>
        /// Builds a sample signal with a new Guid-based Id on every call. Direction 1 puts the stop
        /// below entry and the target above it (2508 &lt; 2518 &lt; 2542). Any other direction gets
        /// the mirrored levels 2528 and 2498, and the DI values swap to match.
        /// </summary>
        internal static Signal Demo(int direction)
        {
            return new Signal
            {
                Id="DEMO_"+Guid.NewGuid().ToString("N"), Scope="DEMO", Symbol="演示品种", Period=15,
                Direction=direction, PlanId="DEMO", SignalTime=1791882000L, CloseTime=1791882900L, EntryTime=1791882901L,
                Entry=2518, Stop=direction==1?2508:2528, Target=direction==1?2542:2498,
                Adx=31.7, PreviousAdx=28.6, PlusDi=direction==1?30.2:13.4, MinusDi=direction==1?13.4:30.2,
                Sound=true, WrittenUtc=DateTime.UtcNow
            };
        }

        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // Self-test is checked before visual styles are enabled, and its result becomes
                // the process exit code.
                if(args.Contains("--self-test")) return SelfTests.Run();
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                // Preview mode reads the value after each flag with args[index+1]. A flag given
                // last throws IndexOutOfRangeException, which the outer catch turns into exit code
                // 1.
                int previewIndex=Array.IndexOf(args,"--render-preview");
                if(previewIndex>=0)
                {
                    // The view defaults to "long". "short" builds a direction -1 signal, and
                    // "waiting" leaves chart null. Only "long" and "short" pass true to
                    // ReferenceView.
                    string view="long"; int viewIndex=Array.IndexOf(args,"--preview-view");
                    if(viewIndex>=0) view=args[viewIndex+1];
                    var preview=new CompactForm();
                    try
                    {
                        var signal=Demo(view=="short"?-1:1); signal.Symbol="ETHUSDm";
                        var chart=view=="waiting"?null:new ReferenceView(signal,view=="long"||view=="short");
                        // "ended" and "paused" are never "waiting", so chart is non-null on these
                        // two lines.
                        if(view=="ended") chart.Refresh(new QuoteStatus{PlanId=signal.PlanId,State="CLOSED",WrittenUtc=DateTime.UtcNow},DateTime.UtcNow);
                        if(view=="paused") chart.Refresh(null,DateTime.UtcNow);
                        preview.SetPreview(chart,3,chart==null?"整曲提醒 · 后台监测即停止音乐":view=="ended"||view=="paused"?"音乐已停止":"音乐试听 00:08 / 03:07");
                        var rendered=new LiveDataModel(15);
                        // With a snapshot root, each *.status file under its status folder is
                        // parsed. A file is kept only when its name matches the parsed Key. Files
                        // that fail to read or parse are skipped silently.
                        int snapshotRoot=Array.IndexOf(args,"--snapshot-root");
                        if(snapshotRoot>=0)
                        {
                            var latest=new List<QuoteStatus>();
                            foreach(var file in Directory.GetFiles(Path.Combine(args[snapshotRoot+1],"status"),"*.status"))
                            {
                                try {
                                    var parsed=Protocol.ParseStatus(Protocol.Read(file),File.GetLastWriteTimeUtc(file));
                                    if(Path.GetFileNameWithoutExtension(file)==parsed.Key) latest.Add(parsed);
                                } catch {}
                            }
                            rendered.Update(latest,DateTime.UtcNow,true);
                        }
                        preview.SetLive(rendered);
                        preview.FreezePreview(0.8);
                        // The form is shown at -32000,-32000 and kept out of the taskbar, so it
                        // gets a window and layout for DrawToBitmap without appearing on screen.
                        preview.ShowInTaskbar=false; preview.TopMost=false; preview.StartPosition=FormStartPosition.Manual; preview.Location=new Point(-32000,-32000); preview.Show();
                        // DoEvents processes pending messages so layout has run before the
                        // capture.
                        preview.PerformLayout(); Application.DoEvents();
                        using(var bitmap=new Bitmap(preview.Width,preview.Height))
                        {
                            preview.DrawToBitmap(bitmap,new Rectangle(0,0,bitmap.Width,bitmap.Height));
                            bitmap.Save(Path.GetFullPath(args[previewIndex+1]),System.Drawing.Imaging.ImageFormat.Png);
                        }
                        if(snapshotRoot>=0)
                        {
                            // ChangeExtension swaps the output extension, so out.png gives
                            // out.snapshot.txt beside the image.
                            string proof=Path.ChangeExtension(args[previewIndex+1],"snapshot.txt");
                            File.WriteAllText(proof,"Read-only MT4 status snapshot. No Monitor or real queue opened.\nSymbol="+rendered.Symbol+"\nReady="+rendered.Selected.Ready+"\nBid="+(rendered.Selected.Bid.HasValue?Protocol.Price(rendered.Selected.Bid.Value):"unavailable")+"\nServerTime="+rendered.Selected.ServerTime+"\nCapturedUTC="+DateTime.UtcNow.ToString("o"));
                        }
                        int framesDir=Array.IndexOf(args,"--frames-dir");
                        if(framesDir>=0)
                        {
                            string frames=Path.GetFullPath(args[framesDir+1]); Directory.CreateDirectory(frames);
                            var timing=System.Diagnostics.Stopwatch.StartNew();
                            for(int f=0;f<48;f++)
                            {
                                // Frame f passes f/16.0, so the 48 frames step by 0.0625 from 0 to
                                // 2.9375.
                                preview.FreezePreview(f/16.0);
                                using(var frame=new Bitmap(preview.Width,preview.Height))
                                {
                                    preview.DrawToBitmap(frame,new Rectangle(0,0,frame.Width,frame.Height));
                                    frame.Save(Path.Combine(frames,f.ToString("000")+".png"),System.Drawing.Imaging.ImageFormat.Png);
                                }
                            }
                            timing.Stop();
                            File.WriteAllText(Path.Combine(frames,"render_metrics.txt"),"frames=48\nrender_and_png_total_ms="+timing.ElapsedMilliseconds+"\nIncludes PNG compression and filesystem I/O; not a live CPU measurement.");
                        }
                    }
                    finally { preview.Dispose(); }
                    return 0;
                }
                int idx=Array.IndexOf(args,"--root");
                // The normal run needs --root followed by a value.
                if(idx<0||idx+1>=args.Length) throw new ArgumentException("--root is required");
                string root=Path.GetFullPath(args[idx+1]);
                string hash;
                // The mutex name uses the first 32 hex characters of a SHA-256 over the
                // upper-cased full path. Relative paths or different casing for the same folder
                // therefore map to the same instance.
                using(var sha=SHA256.Create()) { hash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Replace("-","").Substring(0,32); }
                // The mutex is requested as initially owned. first is false when another process
                // in the same session already holds it.
                bool first; using(var mutex=new Mutex(true,"Local\\FenviRa_"+hash,out first)) {
                    // A second instance shows only a notice and exits with 0, without opening the
                    // root.
                    if(!first) { using(var notice=new RunningNotice()) Application.Run(notice); return 0; }
                    try { using(var ctx=new AppContext(root,args.Contains("--demo"))) { Application.Run(ctx); } }
                    finally { mutex.ReleaseMutex(); }
                }
                return 0;
            }
            catch(Exception ex) { Console.Error.WriteLine(ex.ToString()); return 1; }
        }
    }

    // In-process MP3 playback through the winmm MCI string interface.
    sealed class MciMusicPlayback : IMusicPlayback, IDisposable
    {
        [DllImport("winmm.dll",EntryPoint="mciSendStringW",CharSet=CharSet.Unicode)]
        static extern uint SendString(string command,StringBuilder answer,int count,IntPtr callback);
        [DllImport("winmm.dll",EntryPoint="mciGetErrorStringW",CharSet=CharSet.Unicode)]
        static extern bool GetErrorString(uint error,StringBuilder text,int count);
        /// <summary>
        /// Sends one MCI command with a 256-character reply buffer. A nonzero code is turned into
        /// text by mciGetErrorString and thrown. Otherwise the reply is returned trimmed.
        /// </summary>
        string Command(string command)
        {
            var answer=new StringBuilder(256);
            uint code=SendString(command,answer,answer.Capacity,IntPtr.Zero);
            if(code!=0) { var detail=new StringBuilder(256); GetErrorString(code,detail,detail.Capacity); throw new InvalidOperationException("MP3播放器 "+code+"："+detail); }
            return answer.ToString().Trim();
        }
        /// <summary>
        /// A fresh alias per instance keeps separate players from sharing an MCI device name.
        /// </summary>
        readonly string alias="welterix_"+Guid.NewGuid().ToString("N");
        bool opened,disposed; int duration;
        internal MciMusicPlayback(string path)
        {
            path=Path.GetFullPath(path); var file=new FileInfo(path);
            // The file must exist, be between 128 bytes and 64 MiB, and end in .mp3.
            if(!file.Exists||file.Length<128||file.Length>64*1024*1024||!string.Equals(file.Extension,".mp3",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("请检查 audio/alert.mp3 音乐文件");
            // The path is embedded in a double-quoted command string, so a quote or NUL would
            // break the command.
            if(path.IndexOf('"')>=0||path.IndexOf('\0')>=0) throw new InvalidDataException("音乐路径无效");
            try {
                // opened is set right after open succeeds, so the Dispose in the catch closes the
                // alias if a later step fails.
                Command("open \""+path+"\" type mpegvideo alias "+alias); opened=true;
                Command("set "+alias+" time format milliseconds");
                // The length is read in milliseconds and must lie between 250 and 3,600,000, which
                // is one hour.
                if(!int.TryParse(Command("status "+alias+" length"),NumberStyles.Integer,CultureInfo.InvariantCulture,out duration)||duration<250||duration>3600000) throw new InvalidDataException("无法读取音乐时长");
                Command("setaudio "+alias+" volume to 600");
            } catch { Dispose(); throw; }
        }
        void Ready() { if(disposed||!opened) throw new ObjectDisposedException("MP3播放器"); }
        public int DurationMilliseconds { get { Ready(); return duration; } }
        /// <summary>
        /// int.Parse throws if MCI returns a non-integer position.
        /// </summary>
        public int PositionMilliseconds { get { Ready(); return int.Parse(Command("status "+alias+" position"),CultureInfo.InvariantCulture); } }
        public bool Playing { get { Ready(); return Command("status "+alias+" mode")=="playing"; } }
        /// <summary>
        /// Stopping first makes play restart from 0 even when the track is already playing.
        /// </summary>
        public void PlayFromStart() { Ready(); Command("stop "+alias); Command("play "+alias+" from 0"); }
        /// <summary>
        /// Stop does nothing once closed. If the stop command fails, the alias is released and the
        /// error is rethrown.
        /// </summary>
        public void Stop() { if(disposed||!opened) return; try { Command("stop "+alias); } catch { Dispose(); throw; } }
        // Verification-only helpers used by tests.
        internal void SetMutedForTest() { Ready(); Command("setaudio "+alias+" off"); }
        internal void SeekForTest(int milliseconds)
        {
            Ready(); if(milliseconds<0||milliseconds>=duration) throw new ArgumentOutOfRangeException();
            Command("play "+alias+" from "+milliseconds.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Calls SendString directly and ignores its codes, so a stop or close failure cannot make
        /// Dispose throw.
        /// </summary>
        public void Dispose() { if(disposed) return; disposed=true; if(opened) { SendString("stop "+alias,null,0,IntPtr.Zero); SendString("close "+alias,null,0,IntPtr.Zero); opened=false; } }
    }
    // Plays the alert track once per signal id; stops when the signal is no
    // longer valid, the track ends, or on stop and dispose.
    sealed class MusicPlayer : IDisposable
    {
        readonly IMusicPlayback playback;
        readonly Func<long> clock;
        bool disposed;
        /// <summary>
        /// began and lastPoll are readings of clock in milliseconds. duration is copied from
        /// playback at each Start.
        /// </summary>
        long began,lastPoll; int duration;
        readonly Stopwatch watch=Stopwatch.StartNew();
        /// <summary>
        /// Ids are recorded before playback is tried, so an id whose start failed is not retried.
        /// </summary>
        readonly HashSet<string> started=new HashSet<string>(StringComparer.Ordinal);
        internal bool IsPlaying { get; private set; }
        internal bool IsDemo { get; private set; }
        internal string CurrentId { get; private set; }
        internal string Error { get; private set; }
        internal string StatusText { get; private set; }
        /// <summary>
        /// An open failure becomes Error, playback stays null, and every later Start returns false.
        /// </summary>
        internal MusicPlayer(string path)
        {
            clock=()=>watch.ElapsedMilliseconds;
            CurrentId=""; Error=""; StatusText="整曲提醒 · 后台监测即停止音乐";
            try { playback=new MciMusicPlayback(path); }
            catch(Exception ex) { Error="音乐暂不可用："+ex.Message; StatusText=Error; }
        }
        /// <summary>
        /// Takes an injected output and clock so timing can be driven without real audio.
        /// </summary>
        internal MusicPlayer(IMusicPlayback output,Func<long> time)
        {
            if(output==null||time==null) throw new ArgumentNullException();
            playback=output; clock=time; CurrentId=""; Error=""; StatusText="整曲提醒 · 后台监测即停止音乐";
        }
        internal bool Start(string id,int side,bool demo)
        {
            if(disposed||playback==null||Error!="") return false;
            if(string.IsNullOrEmpty(id)||id.Length>256||(side!=1&&side!=-1)||started.Contains(id)) return false;
            // Stopping with an empty status halts any earlier track but keeps the current status
            // text. If that stop fails, Error is set and the start is refused.
            StopInternal("");
            if(Error!="") return false;
            started.Add(id); CurrentId=id; IsDemo=demo;
            try
            {
                duration=playback.DurationMilliseconds; if(duration<250||duration>3600000) throw new InvalidDataException("音乐时长无效");
                // Setting lastPoll 200 ms back makes the first Tick poll the position at once.
                playback.PlayFromStart(); began=clock(); lastPoll=began-200; IsPlaying=true; UpdateTime(0); return true;
            }
            catch(Exception ex) { Fail(ex); return false; }
        }
        /// <summary>
        /// Clamps negatives to 0. For example, 187000 ms is 187 s, which gives 03:07.
        /// </summary>
        static string TimeLabel(int ms)
        {
            int seconds=Math.Max(0,ms)/1000; int m=seconds/60;
            return m.ToString("00")+":"+(seconds%60).ToString("00");
        }
        void UpdateTime(int position) { StatusText=(IsDemo?"音乐试听 ":"音乐提醒 ")+TimeLabel(position)+" / "+TimeLabel(duration); }
        /// <summary>
        /// Checks run from cheapest to dearest. Validity and clock checks run on every call, but
        /// MCI is queried at most once per 200 ms. Playing counts as ended when the elapsed time
        /// passes duration+3000 ms, or when MCI reports not playing within 300 ms of the end.
        /// </summary>
        internal void Tick(Func<string,bool> stillValid)
        {
            if(disposed||!IsPlaying) return;
            try {
                if(stillValid==null||!stillValid(CurrentId)) { StopInternal(IsDemo?"试听已停止":"参考已暂停，音乐停止"); return; }
                long now=clock(); if(now<began) { StopInternal("播放计时已重置"); return; }
                if(now-began>duration+3000) { StopInternal("音乐播放结束"); return; }
                if(now-lastPoll<200) return;
                lastPoll=now; int position=playback.PositionMilliseconds;
                if(!playback.Playing) { StopInternal(position>=duration-300?"音乐播放结束":"音乐已停止"); return; }
                UpdateTime(position);
            } catch(Exception ex) { Fail(ex); }
        }
        void Fail(Exception ex) { Error="音乐暂不可用："+ex.Message; StopInternal(Error); }
        void StopInternal(string status)
        {
            IsPlaying=false;
            // If stopping fails, playback is disposed and Error is set, which blocks any later
            // Start.
            try { if(playback!=null) playback.Stop(); }
            catch(Exception ex) { Error="停止音乐失败："+ex.Message; status=Error; try { playback.Dispose(); } catch {} }
            // An empty status leaves StatusText unchanged.
            if(status!="") StatusText=status;
        }
        internal void Stop() { if(!disposed) StopInternal("音乐已停止 · 继续监测"); }
        /// <summary>
        /// Marks disposed only after the final stop, so StopInternal still runs against live
        /// playback.
        /// </summary>
        public void Dispose() { if(disposed) return; StopInternal("音乐已停止"); disposed=true; if(playback!=null) playback.Dispose(); watch.Stop(); }
    }
    static class PlaybackValidity
    {
        /// <summary>
        /// The quote must be fresh, live, ACTIVE, match the signal's scope, symbol, period and
        /// plan, and have ServerTime at or after EntryTime. Price must lie strictly between stop
        /// and target: bid for longs, ask for shorts. For a long with stop 2508 and target 2542, a
        /// bid of 2520 gives 12 and 22, both positive, so it is active. A bid of 2508 gives 0, so
        /// it is not.
        /// </summary>
        internal static bool Active(Signal signal,QuoteStatus status,DateTime now)
        {
            if(signal==null||status==null||(signal.Direction!=1&&signal.Direction!=-1)) return false;
            if(!Protocol.Fresh(status.WrittenUtc,now,5)||!status.Live||status.State!="ACTIVE") return false;
            if(signal.Scope!=status.Scope||signal.Symbol!=status.Symbol||signal.Period!=status.Period||signal.PlanId!=status.PlanId||status.ServerTime<signal.EntryTime) return false;
            double price=signal.Direction==1?status.Bid:status.Ask;
            return signal.Direction*(price-signal.Stop)>0&&signal.Direction*(signal.Target-price)>0;
        }
    }
}
