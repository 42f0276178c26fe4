using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FenviRa
{
    /// <summary>
    /// The --root program: polls the MT4 data folder, keeps the live quotes, shows each accepted
    /// signal's reference with its music, and lives in the tray until exit.
    /// </summary>
    internal sealed class AppContext : ApplicationContext
    {
        private readonly Monitor monitor;
        private readonly LiveDataModel live;
        private readonly DisplayScheduler scheduler=new DisplayScheduler();
        private readonly DemoReturnGate demoReturn=new DemoReturnGate();
        private readonly MusicPlayer music;
        private readonly List<ReferenceView> views=new List<ReferenceView>();
        private readonly NotifyIcon tray;
        private readonly Timer timer;
        internal readonly CompactForm Form;

        internal AppContext(string root,bool demo)
        {
            monitor=new Monitor(root,CloudBuild.FollowActiveChart);
            live=new LiveDataModel(15,CloudBuild.FollowActiveChart);
            music=new MusicPlayer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"audio","alert.mp3"));
            Form=new CompactForm();
            Form.PeriodRequested=ShowPeriod;
            Form.MusicPreviewRequested=ShowDemo;
            Form.StopRequested=delegate{music.Stop();};
            Form.BackgroundRequested=delegate{music.Stop();};
            var menu=new ContextMenuStrip{Renderer=new DarkMenuRenderer()};
            menu.Items.Add("打开提醒助手",null,delegate{Form.Restore();});
            menu.Items.Add("退出",null,delegate{ExitThread();});
            foreach(ToolStripItem item in menu.Items)item.ForeColor=Theme.Text;
            tray=new NotifyIcon{Icon=SystemIcons.Information,Text="提醒助手",ContextMenuStrip=menu,Visible=true};
            tray.DoubleClick+=delegate{Form.Restore();};
            timer=new Timer{Interval=250};
            timer.Tick+=delegate{Tick(DateTime.UtcNow);};
            Form.SetLive(live);Form.Show();
            if(demo)ShowDemo();
            timer.Start();
        }

        private void Tick(DateTime now)
        {
            List<Signal> polled=monitor.Poll(now);
            live.Update(monitor,now);
            foreach(Signal signal in polled)
            {
                if(!live.Accepts(signal))continue;
                DisplayChange change=scheduler.Admit(signal);
                views.RemoveAll(x=>change.RemoveIds.Contains(x.Signal.Id));
                if(!change.Show)continue;
                var view=new ReferenceView(signal,false);
                view.Refresh(monitor.For(signal),now);views.Add(view);
                live.SelectPeriod(signal.Period);Form.Select(view);Form.Present();
                if(signal.Sound)music.Start(signal.Id,signal.Direction,false);
            }
            foreach(ReferenceView view in views)view.Refresh(monitor.For(view.Signal),now);
            ReferenceView shown=Form.Current;
            // A real signal plays while its reference holds; a demo while it is still shown.
            music.Tick(id=>music.IsDemo?shown!=null&&shown.Demo&&shown.Signal.Id==id:views.Any(x=>x.Signal.Id==id&&PlaybackValidity.Active(x.Signal,monitor.For(x.Signal),now)));
            if(demoReturn.Due(shown!=null&&shown.Demo,music.IsPlaying,now))ShowPeriod(live.SelectedPeriod);
            Form.SetLive(live);
            Form.SetVoice(music.StatusText,music.IsPlaying,music.IsPlaying&&music.IsDemo);
            string health=monitor.Error!=""?monitor.Error:monitor.Seen.Error!=""?monitor.Seen.Error:monitor.Health(live.SelectedPeriod,now);
            if(tray.Text!=health)tray.Text=health;
        }

        private void ShowPeriod(int period)
        {
            live.SelectPeriod(period);
            Form.Select(views.LastOrDefault(x=>x.Signal.Period==period));
            Form.SetLive(live);
        }

        private void ShowDemo()
        {
            var demo=new ReferenceView(Program.Demo(),true);
            Form.Select(demo);Form.Present();
            music.Start(demo.Signal.Id,demo.Signal.Direction,true);
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                timer.Stop();timer.Dispose();music.Dispose();Form.Dispose();
                // Hiding the icon first takes it off the tray at once.
                tray.Visible=false;tray.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
