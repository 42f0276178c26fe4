/*
 * Draws a themed button itself and implements IButtonControl, so a form can use it as its accept
 * button. Mouse and keyboard handlers keep the hover and pressed flags and focus state current,
 * and each change repaints. OnPaint scales drawing by the parent TechWindow's UiScale, or by
 * height for caption buttons, then draws a rounded gradient face with text or a minimize/close
 * glyph.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FenviRa
{
    internal sealed class TechButton : Control, IButtonControl
    {
        private bool primary,hover,pressed;
        /// <summary>
        /// Caption buttons scale by their own height and blend into the background until hovered.
        /// </summary>
        internal bool Caption;
        internal bool Primary
        {
            get { return primary; }
            // Repaints only when the value actually changes.
            set { if(primary==value)return; primary=value;Invalidate(); }
        }
        public DialogResult DialogResult { get; set; }
        internal string Glyph="";
        internal TechButton(string text,bool main)
        {
            Text=text;primary=main;Cursor=Cursors.Hand;BackColor=Theme.Back;ForeColor=Theme.Text;
            TabStop=true;AccessibleRole=AccessibleRole.PushButton;AccessibleName=text;
            SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.StandardClick|ControlStyles.Selectable|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        }
        /// <summary>
        /// Ignores the value and just repaints.
        /// </summary>
        public void NotifyDefault(bool value) { Invalidate(); }
        /// <summary>
        /// Raises Click only when the button is enabled and not disposed, which is how the form's
        /// accept key and the key handler click it.
        /// </summary>
        public void PerformClick() { if(Enabled&&!IsDisposed)OnClick(EventArgs.Empty); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e);AccessibleName=Text;Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { hover=true;Invalidate();base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover=false;pressed=false;Invalidate();base.OnMouseLeave(e); }
        /// <summary>
        /// A left press takes focus so the focus ring and key handling follow the mouse.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if(e.Button==MouseButtons.Left){Focus();pressed=true;Invalidate();}base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed=false;Invalidate();base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate();base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { pressed=false;Invalidate();base.OnLostFocus(e); }
        protected override bool IsInputKey(Keys key)
        {
            // Treats Space and Return as input keys so they reach OnKeyDown here instead of being
            // handled as dialog keys.
            if(key==Keys.Space || key==Keys.Return)return true;
            return base.IsInputKey(key);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if(e.KeyCode==Keys.Space||e.KeyCode==Keys.Return){pressed=true;e.Handled=true;Invalidate();}
            base.OnKeyDown(e);
        }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Clicks only when this control saw the key-down; losing focus in between clears
            // pressed and cancels the click.
            if((e.KeyCode==Keys.Space||e.KeyCode==Keys.Return)&&pressed)
            {pressed=false;e.Handled=true;PerformClick();Invalidate();}
            base.OnKeyUp(e);
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Theme.Back);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Skips painting when too small for the inset rectangle to have positive size.
            if(Width<3||Height<3)return;
            var g=e.Graphics;g.Clear(Theme.Back);g.SmoothingMode=SmoothingMode.AntiAlias;
            float scale=Parent is TechWindow?((TechWindow)Parent).UiScale:1;
            // A caption button 24 px high scales by 24/32 = 0.75; scale never falls below 0.5.
            if(Caption)scale=Height/32F;
            scale=Math.Max(.5F,scale);g.ScaleTransform(scale,scale);
            // Logical size after the transform, so the layout below is written at scale 1.
            float w=Width/scale,h=Height/scale;
            Color c1=primary?Color.FromArgb(34,55,73):Color.FromArgb(18,29,43);
            Color c2=primary?Color.FromArgb(23,39,55):Color.FromArgb(13,23,35);
            Color border=primary?Color.FromArgb(91,134,159):Color.FromArgb(39,58,76);
            // Hover overrides the primary colours, pressed then darkens the fill, and an unhovered
            // caption becomes invisible.
            if(hover){c1=Color.FromArgb(34,53,70);c2=Color.FromArgb(23,37,53);border=Theme.Cyan;}
            if(pressed){c1=Color.FromArgb(10,19,30);c2=c1;}
            if(Caption&&!hover){c1=c2=Theme.Back;border=Theme.Back;}
            var rect=new RectangleF(1,1,w-2,h-2);
            using(var path=Theme.Round(rect,Caption?8:10))
            using(var brush=new LinearGradientBrush(rect,c1,c2,90F))
            using(var pen=new Pen(border))
            {
                g.FillPath(brush,path);g.DrawPath(pen,path);
            }
            if(primary&&!Caption)using(var shine=new Pen(Color.FromArgb(100,Theme.Cyan)))g.DrawLine(shine,14,1,w-14,1);
            Color textColor=Enabled?(primary||hover?Theme.Text:Color.FromArgb(169,190,207)):Theme.Muted;
            // Only the glyph names "min" and "close" draw an icon; any other value falls through
            // to centred text.
            if(Glyph=="min"||Glyph=="close")
            {
                using(var pen=new Pen(hover?Theme.Text:Theme.Muted,1.5F))
                {
                    if(Glyph=="close"){g.DrawLine(pen,w/2-4,h/2-4,w/2+4,h/2+4);g.DrawLine(pen,w/2+4,h/2-4,w/2-4,h/2+4);}
                    else g.DrawLine(pen,w/2-4,h/2+2,w/2+4,h/2+2);
                }
            }
            else using(var font=Theme.Font(h<36?12:13,FontStyle.Regular))using(var textBrush=new SolidBrush(textColor))using(var format=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter})
                g.DrawString(Text,font,textBrush,new RectangleF(8,0,w-16,h),format);
            // The focus ring is drawn only when Windows says focus cues should be shown.
            if(Focused&&ShowFocusCues)
            using(var pen=new Pen(Color.FromArgb(140,Theme.Cyan)))
            using(var path=Theme.Round(new RectangleF(4,4,w-8,h-8),6))g.DrawPath(pen,path);
        }
    }
}
