using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace FenviRa
{
    /// <summary>
    /// Borderless dark window designed in layout units. Children keep their layout bounds and are
    /// placed again at UiScale whenever the window changes size; the header strip carries its own
    /// caption buttons and drags the window.
    /// </summary>
    internal abstract class TechWindow : Form
    {
        private const float HeaderHeight=70;
        private readonly SizeF design;
        private readonly Dictionary<Control,RectangleF> layout=new Dictionary<Control,RectangleF>();
        private Point dragStart;
        private bool dragging;

        protected TechWindow(int width,int height)
        {
            design=new SizeF(width,height);
            AutoScaleMode=AutoScaleMode.None;FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.CenterScreen;
            BackColor=Theme.Back;ForeColor=Theme.Text;Font=Theme.Font(9,FontStyle.Regular);ClientSize=new Size(width,height);
            SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true);
            var minimize=new TechButton("最小化",false){Caption=true,Glyph="min"};
            Place(minimize,width-86,14,32,32);
            minimize.Click+=delegate{WindowState=FormWindowState.Minimized;};
            var close=new TechButton("关闭",false){Caption=true,Glyph="close"};
            Place(close,width-48,14,32,32);
            close.Click+=delegate{Close();};
        }

        /// <summary>
        /// The current size over the designed size; the smaller ratio keeps every child inside.
        /// </summary>
        internal float UiScale{get{return Math.Max(.1F,Math.Min(ClientSize.Width/design.Width,ClientSize.Height/design.Height));}}

        internal void Place(Control control,float x,float y,float width,float height)
        {
            layout[control]=new RectangleF(x,y,width,height);Controls.Add(control);Arrange(control);
        }
        private void Arrange(Control control)
        {
            RectangleF r=layout[control];float s=UiScale;
            control.Bounds=Rectangle.FromLTRB((int)Math.Ceiling(r.X*s),(int)Math.Ceiling(r.Y*s),(int)Math.Floor(r.Right*s),(int)Math.Floor(r.Bottom*s));
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            foreach(Control control in layout.Keys)Arrange(control);
        }

        protected abstract void Draw(Graphics g);
        protected override void OnPaint(PaintEventArgs e)
        {
            var g=e.Graphics;g.Clear(Theme.Back);
            g.SmoothingMode=SmoothingMode.AntiAlias;g.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;
            g.ScaleTransform(UiScale,UiScale);
            using(var frame=Theme.Round(new RectangleF(.5F,.5F,design.Width-1,design.Height-1),14))using(var pen=new Pen(Theme.Line))g.DrawPath(pen,frame);
            Draw(g);
        }

        /// <summary>
        /// Title on the left, the state badge before the caption buttons, a divider below.
        /// </summary>
        protected void Header(Graphics g,string title,string state,Color color)
        {
            Theme.Dot(g,31,30,Theme.Cyan);
            float badge=design.Width-96-168;
            Theme.TextAt(g,title,44,16,badge-54,28,11,Theme.Text,true,false);
            var r=new RectangleF(badge,16,168,28);
            using(var path=Theme.Round(r,14))using(var fill=new SolidBrush(Theme.Panel))using(var pen=new Pen(Color.FromArgb(110,color)))
            {
                g.FillPath(fill,path);g.DrawPath(pen,path);
            }
            Theme.Dot(g,badge+16,30,color);
            Theme.TextAt(g,state,badge+27,16,134,28,9,color,false,false);
            using(var divider=new Pen(Theme.Line))g.DrawLine(divider,24,HeaderHeight-4,design.Width-24,HeaderHeight-4);
        }

        // With no system title bar, a left drag on the header moves the window.
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if(e.Button==MouseButtons.Left&&e.Y<HeaderHeight*UiScale){dragging=true;dragStart=e.Location;}
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if(dragging)Location=new Point(Left+e.X-dragStart.X,Top+e.Y-dragStart.Y);
            base.OnMouseMove(e);
        }
        protected override void OnMouseUp(MouseEventArgs e){dragging=false;base.OnMouseUp(e);}
    }
}
