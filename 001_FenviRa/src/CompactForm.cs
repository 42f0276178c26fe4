/*
 * Shows a fixed 680×504 window with the selected live quote, the entry, stop and target prices of
 * the current reference view, and a voice-status line. User actions are reported only through the
 * Action fields, which the owner wires up. The owner pushes state in through SetLive, Select,
 * SetVoice and the preview setters; each stores fields and invalidates, and Draw repaints
 * everything from those fields. A 50 ms timer copies stopwatch seconds into phase to animate the
 * orbit and voice bars. A user close or the background button hides the window rather than closing
 * it, and Present or Restore bring it back.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace FenviRa
{
    internal sealed class CompactForm : TechWindow
    {
        /// <summary>
        /// Entry i pairs with periodButtons[i] and with the i-th column drawn at x = 24 + i*215;
        /// the loops here assume exactly three entries.
        /// </summary>
        private readonly int[] periods = new[] { 15, 60, 240 };
        private readonly TechButton[] periodButtons = new TechButton[3];
        private readonly Timer animation;
        /// <summary>
        /// Started at construction and never reset, so phase is seconds since the form was built
        /// and the animation stays smooth even when ticks arrive late.
        /// </summary>
        private readonly Stopwatch motion = Stopwatch.StartNew();
        private LiveDataModel live;
        private ReferenceView current;
        private string speech = "整曲提醒 · 后台监测即停止音乐";
        private bool speaking;
        private bool preview;
        /// <summary>
        /// When set, timer ticks leave phase alone and UpdateAnimation keeps the timer off, so one
        /// fixed frame is drawn.
        /// </summary>
        private bool frozenPreview;
        private bool musicPreview;
        /// <summary>
        /// Animation clock in seconds, read by DrawOrbit and DrawVoice.
        /// </summary>
        private double phase;

        /// <summary>
        /// Each callback is null-checked before it is invoked, so an unassigned one makes its
        /// button do nothing.
        /// </summary>
        internal Action<int> PeriodRequested;
        internal Action MusicPreviewRequested;
        internal Action StopRequested;
        internal Action BackgroundRequested;

        internal CompactForm() : base(680, 504)
        {
            Text = "Welterix · 实时同步 · 整曲提醒";
            AccessibleName = Text;
            for (int i=0;i<3;i++)
            {
                // Copied into a loop-local so each click closure keeps its own period; capturing i
                // would read 3 at click time and index past the array.
                int period=periods[i];
                var button=new TechButton($"{Protocol.PeriodLabel(period)} · 等待数据",false);
                periodButtons[i]=button;
                Place(button,24+i*215,86F,202,32);
                button.Click+=delegate
                {
                    if(PeriodRequested!=null) PeriodRequested(period);
                };
            }
            var play=new TechButton("音乐试听",false);
            Place(play,24,427,146,42);
            play.Click+=delegate
            {
                if(MusicPreviewRequested!=null) MusicPreviewRequested();
            };
            var stop=new TechButton("停止音乐",false);
            Place(stop,182,427,146,42);
            stop.Click+=delegate
            {
                if(StopRequested!=null) StopRequested();
            };
            var background=new TechButton("后台监测  →",true);
            Place(background,469,427,187,42);
            background.Click+=delegate{Background();};
            // Makes the background button the form's accept button, so the form calls its
            // PerformClick through IButtonControl.
            AcceptButton=background;
            // Only a user close is cancelled and turned into hiding; other close reasons go ahead.
            FormClosing+=delegate(object sender,FormClosingEventArgs e){if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Background();}};

            animation=new Timer{Interval=50};
            animation.Tick+=delegate
            {
                if(frozenPreview)return; phase=motion.Elapsed.TotalSeconds;Invalidate();
            };
            VisibleChanged+=delegate{UpdateAnimation();};
            Resize+=delegate
            {
                // Minimizing also requests a stop and drops TopMost before the timer is
                // re-evaluated.
                if(WindowState==FormWindowState.Minimized){if(StopRequested!=null)StopRequested();TopMost=false;}
                UpdateAnimation();
            };
        }

        internal ReferenceView Current{get{return current;}}
        internal bool AnimationRunning{get{return animation.Enabled;}}
        internal string MainTitle
        {
            // Falls back to the idle label when no view is selected.
            get{return current==null?"观望":current.Title;}
        }

        internal void Select(ReferenceView view)
        {
            current=view;UpdateDescription();Invalidate();
        }
        internal void SetVoice(string text){SetVoice(text,false);}
        internal void SetVoice(string text,bool playing){SetVoice(text,playing,false);}
        internal void SetVoice(string text,bool playing,bool audition)
        {
            speech=text;speaking=playing;musicPreview=audition;UpdateDescription();Invalidate();
        }

        /// <summary>
        /// Relabels each period button from its snapshot and highlights the one matching
        /// model.Selected.Period.
        /// </summary>
        internal void SetLive(LiveDataModel model)
        {
            live=model;
            for(int i=0;i<3;i++)
            {
                var quote=model.ForPeriod(periods[i]);
                // Priority is: observing the reference, then Ready, then a quote available, then
                // not connected.
                string state=quote.ObservingReference?"原参考观察":quote.Ready?"观望":quote.QuoteAvailable?"最近报价":"待连接";
                // A non-demo current view whose signal period matches this button overrides the
                // label with paused, long (Direction == 1) or short, unless the snapshot is
                // observing the reference.
                if(!quote.ObservingReference && current!=null && !current.Demo && current.Signal.Period==periods[i])
                {
                    state=current.Inactive?"已暂停":current.Signal.Direction==1?"做多参考":"做空参考";
                }
                string text=$"{Protocol.PeriodLabel(periods[i])}  ·  {state}";
                // Assigned only when it differs, because every Text change fires OnTextChanged and
                // repaints the button.
                if(periodButtons[i].Text!=text)periodButtons[i].Text=text;
                periodButtons[i].Primary=model.Selected.Period==periods[i];
            }
            UpdateDescription();Invalidate();
        }

        private void UpdateDescription()
        {
            // Builds the screen-reader text as title, then symbol, status and bid (or a
            // placeholder), then the speech line.
            AccessibleDescription=MainTitle+"；"+(live==null?"等待实时行情":live.Selected.Symbol+" "+live.Selected.StatusText+" Bid "+(live.Selected.Bid==null?"暂无":Protocol.Price(live.Selected.Bid.Value)))+"；"+speech;
        }

        internal void SetPreview(ReferenceView view,int ready,string text)
        {
            // Voice bars animate only for demo views; preview stays set and switches the header
            // and footer to their preview texts.
            preview=true;current=view;speech=text;speaking=view!=null&&view.Demo;Invalidate();
        }
        /// <summary>
        /// Pins phase to the given seconds so orbit and voice bars freeze at that exact frame.
        /// </summary>
        internal void FreezePreview(double seconds){preview=true;frozenPreview=true;phase=seconds;animation.Stop();Invalidate();}
        internal void SetLiveCapture(){preview=true;frozenPreview=true;phase=.65;animation.Stop();Invalidate();}
        private void UpdateAnimation()
        {
            // Returns early while the timer field is still unassigned.
            if(animation==null)return;
            animation.Enabled=Visible&&WindowState!=FormWindowState.Minimized&&!frozenPreview;
        }
        private void Background()
        {
            // The callback runs before the window is hidden.
            if(BackgroundRequested!=null)BackgroundRequested();TopMost=false;Hide();
        }
        internal void Present()
        {
            if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;
            var area=Screen.FromControl(this).WorkingArea;
            // Clamps the window into the screen's working area. For example, with area.Right 1920,
            // Width 680 and Left 1500, Left becomes min(1500, 1240) = 1240.
            Location=new Point(Math.Max(area.Left,Math.Min(Left,area.Right-Width)),Math.Max(area.Top,Math.Min(Top,area.Bottom-Height)));
            TopMost=true;Show();Activate();
        }
        internal void Restore()
        {
            if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Show();Activate();
        }

        protected override void Draw(Graphics g)
        {
            LivePeriodSnapshot quote=live==null?null:live.Selected;
            bool ready=quote!=null&&quote.Ready;
            bool quoteReady=quote!=null&&quote.QuoteAvailable;
            // Counts how many of the periods are Ready; this feeds the header's n/3 text.
            int readyCount=live==null?0:live.Periods.Count(x=>x.Ready);
            Color muted=Color.FromArgb(185,204,220);
            // Muted when there is no view or it is inactive; otherwise long or short colour by
            // Direction.
            Color accent=current==null||current.Inactive?muted:current.Signal.Direction==1?Theme.Long:Theme.Short;
            // Header text priority: preview, then music preview, then demo view, then live count,
            // then stale quote, then waiting.
            string state=preview?"预览 · 非入场信号":musicPreview?(readyCount>0?"音乐试听 · 行情实时":"音乐试听 · 待连接"):current!=null&&current.Demo?"界面预览":readyCount>0?$"实时行情 · {readyCount}/3":quoteReady?"最近报价 · 等待更新":"等待行情";
            // Amber flags any non-live state: preview, demo, or a quote that exists but is not
            // Ready.
            Header(g,"REALTIME  /  强趋势监测",state,preview||(current!=null&&current.Demo)||(quoteReady&&!ready)?Theme.Amber:(readyCount>0?muted:Theme.Muted));

            Glass(g,new RectangleF(24,136,632,144),current==null?muted:accent);
            DrawOrbit(g,316,202,accent,ready||(current!=null&&current.Demo));
            Theme.TextAt(g,"当前状态  /  "+Protocol.PeriodLabel(quote==null?15:quote.Period),43,150,270,23,11,Theme.Muted,false,false);
            Theme.TextAt(g,MainTitle,39,178,326,55,current==null?40:31,accent,true,false);
            // Uses the snapshot's status text when it is Ready and observing the reference;
            // otherwise the view's message; otherwise a generic waiting text.
            string desc=ready&&quote.ObservingReference?quote.StatusText:current!=null?current.Message:(ready?"等待强趋势收盘确认":(quoteReady?"最近报价 · 等待更新":"等待实时行情，暂不提供方向"));
            Theme.TextAt(g,desc,43,246,300,22,11,current!=null&&current.Demo?Theme.Amber:Theme.Muted,false,false);
            using(Pen divider=new Pen(Color.FromArgb(35,56,74)))g.DrawLine(divider,376,155,376,262);
            string symbol=quote==null||string.IsNullOrEmpty(quote.Symbol)?"等待品种":quote.Symbol;
            Theme.TextAt(g,$"{symbol}  ·  Bid",399,150,236,24,13,Theme.Muted,false,false);
            // The format shows at least two and at most eight decimals, so 1.5 becomes "1.50".
            string bid=quoteReady&&quote.Bid!=null?quote.Bid.Value.ToString("0.00######",Protocol.Inv):"—";
            // Drops to a 22-size font once the text is longer than 12 characters so long prices
            // fit.
            Theme.TextAt(g,bid,396,176,244,43,bid.Length>12?22:30,Theme.Text,false,true);
            DrawSparkline(g,quote,new RectangleF(402,225,225,24),accent);
            // Drops the first six characters of ServerLabel's text, so it relies on that text
            // being at least six characters long.
            string time=quoteReady&&quote.ServerTime!=null?(ready?"行情时间 ":"报价时间 ")+Protocol.ServerLabel(quote.ServerTime.Value).Substring(6):"当前没有新鲜报价";
            Theme.TextAt(g,time,400,256,238,18,9,Theme.Muted,false,false);

            string[] labels={"入场参考","止损参考","止盈参考"};
            // Zeros are only placeholders; with no view each card shows a dash instead.
            double[] values=current==null?new[]{0d,0d,0d}:new[]{current.Signal.Entry,current.Signal.Stop,current.Signal.Target};
            for(int i=0;i<3;i++)
            {
                float x=24+i*215;
                Glass(g,new RectangleF(x,298,202,80),Color.FromArgb(68,89,108));
                Theme.TextAt(g,labels[i],x+17,310,168,22,11,Theme.Muted,false,false);
                // Target draws in the long colour and stop in the short colour; entry uses plain
                // text colour.
                Color color=current!=null&&!current.Inactive?(i==2?Theme.Long:i==1?Theme.Short:Theme.Text):muted;
                string text=current==null?"—":Protocol.Price(values[i]);
                // Font shrinks by length: over 12 characters uses 17, over 9 uses 21, otherwise
                // 27.
                Theme.TextAt(g,text,x+14,337,174,34,text.Length>12?17:text.Length>9?21:27,color,false,true);
            }

            // The dot turns amber when the speech text contains the unavailable marker.
            Theme.Dot(g,31,401,speech.Contains("不可用")?Theme.Amber:muted);
            Theme.TextAt(g,speech,45,389,470,24,11,Theme.Muted,false,false);
            DrawVoice(g,581,401,accent);
            Theme.TextAt(g,"仅供参考，不构成投资建议",24,483,420,17,10,Theme.Muted,false,false);
            Theme.TextAt(g,preview?"样式 / 动效预览":"M15  ·  H1  ·  H4",512,483,144,17,9,Theme.Muted,false,true);
        }

        private void Glass(Graphics g,RectangleF r,Color accent)
        {
            using(var path=Theme.Round(r,16))
            using(var brush=new LinearGradientBrush(r,Color.FromArgb(19,32,48),Color.FromArgb(11,21,34),90F))
            using(var border=new Pen(Color.FromArgb(46,65,83)))
            {
                g.FillPath(brush,path);g.DrawPath(border,path);
            }
            // Draws a faint accent line along the top edge, inset 18 px from each side.
            using(var glow=new Pen(Color.FromArgb(55,accent)))g.DrawLine(glow,r.X+18,r.Y+1,r.Right-18,r.Y+1);
        }

        private void DrawOrbit(Graphics g,float x,float y,Color accent,bool active)
        {
            // Turns 26 degrees per second; at phase 10 the outer arc starts at 260°. Inactive
            // orbits sit fixed at -60°.
            float rotation=active?(float)((phase*26)%360):-60;
            // Ranges from 0 to 1, so arc alpha swings between 70 and 142.
            float pulse=active?(float)(.5+.5*Math.Sin(phase*2.2)):0;
            using(Pen faint=new Pen(Color.FromArgb(21,accent)))
            {
                g.DrawEllipse(faint,x-35,y-35,70,70);
                g.DrawEllipse(faint,x-27,y-27,54,54);
            }
            using(Pen arcPen=new Pen(Color.FromArgb((int)(70+pulse*72),accent),1.4F))
            {
                g.DrawArc(arcPen,x-35,y-35,70,70,rotation,78);
                // The inner arc uses the negated angle, so it turns the other way.
                g.DrawArc(arcPen,x-27,y-27,54,54,-rotation,108);
            }
            if(active)
            {
                float radian=(float)(rotation*Math.PI/180);
                // Places the dot at the outer arc's start angle, on radius 35.
                float dx=x+(float)Math.Cos(radian)*35,dy=y+(float)Math.Sin(radian)*35;
                using(Brush brush=new SolidBrush(Color.FromArgb(115,accent)))g.FillEllipse(brush,dx-2,dy-2,4,4);
            }
            using(Pen cross=new Pen(Color.FromArgb(32,accent)))
            {
                g.DrawLine(cross,x-8,y,x+8,y);g.DrawLine(cross,x,y-8,x,y+8);
            }
        }

        private static void DrawSparkline(Graphics g,LivePeriodSnapshot quote,RectangleF r,Color accent)
        {
            // Draws a dotted baseline instead of a line when there is no Ready snapshot or fewer
            // than two samples; DrawLines needs two points, and the x step divides by Count - 1.
            if(quote==null || !quote.Ready || quote.Samples.Count<2)
            {
                using(Pen faint=new Pen(Color.FromArgb(47,63,78)))
                {
                    faint.DashStyle=DashStyle.Dot;
                    g.DrawLine(faint,r.Left,r.Bottom-3,r.Right,r.Bottom-3);
                }
                return;
            }
            double min=quote.Samples.Min(x=>x.Bid), max=quote.Samples.Max(x=>x.Bid), span=max-min;
            PointF[] points=new PointF[quote.Samples.Count];
            for(int i=0;i<points.Length;i++)
            {
                // X is spread evenly; three samples across 225 px land at offsets 0, 112.5 and
                // 225. Y maps min to the bottom and max to the top, and a near-zero span draws a
                // flat midline instead of dividing by it.
                points[i]=new PointF(r.X+r.Width*i/(points.Length-1),span<.00000001?(r.Y+r.Height/2):r.Bottom-(float)((quote.Samples[i].Bid-min)/span)*r.Height);
            }
            using(Pen glow=new Pen(Color.FromArgb(22,accent),4F)) g.DrawLines(glow,points);
            using(Pen line=new Pen(Color.FromArgb(170,accent),1.3F)) g.DrawLines(line,points);
        }
        private void DrawVoice(Graphics g,float x,float y,Color accent)
        {
            for(int i=0;i<10;i++)
            {
                // While speaking, each bar's height runs from 3 to 13, and each bar is 0.9 rad
                // further along the wave; otherwise all bars stay at 3.
                float height=speaking?3+(float)((Math.Sin(phase*9+i*.9)+1)*5):3;
                using(Pen pen=new Pen(Color.FromArgb(speaking?180:56,accent),2))
                {
                    pen.StartCap=pen.EndCap=System.Drawing.Drawing2D.LineCap.Round;
                    g.DrawLine(pen,x+i*7,y-height/2,x+i*7,y+height/2);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Stops the timer before disposing it so no tick invalidates a disposed form.
            if(disposing){animation.Stop();animation.Dispose();motion.Stop();}
            base.Dispose(disposing);
        }
    }
}
