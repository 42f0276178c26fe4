using System.Drawing;

namespace FenviRa
{
    /// <summary>
    /// Shown instead of a second monitor when one already runs on the same data folder.
    /// </summary>
    internal sealed class RunningNotice : TechWindow
    {
        internal RunningNotice() : base(440,230)
        {
            Text="提醒助手 · 已在运行";
            var ok=new TechButton("知道了",true);
            Place(ok,278,166,138,40);
            ok.Click+=delegate{Close();};
            AcceptButton=ok;
        }

        protected override void Draw(Graphics g)
        {
            Header(g,"提醒助手","已在运行",Theme.Amber);
            Theme.TextAt(g,"提醒助手已在监测这个数据目录",28,86,384,28,12,Theme.Text,false,false);
            Theme.TextAt(g,"请从任务栏托盘图标打开已有的窗口",28,120,384,24,10,Theme.Muted,false,false);
        }
    }
}
