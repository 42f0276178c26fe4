using System;

namespace FenviRa
{
    /// <summary>
    /// One signal's entry/stop/target reference as the window shows it. A closed plan or an
    /// expired signal ends the view for good; losing validity within the signal's 120 s only
    /// pauses it. A demo view keeps its demo texts whatever Refresh is given.
    /// </summary>
    internal sealed class ReferenceView
    {
        internal readonly Signal Signal;
        internal readonly bool Demo;
        private bool ended;
        internal bool Inactive{get;private set;}
        internal string Title{get;private set;}
        internal string Message{get;private set;}
        private string Side{get{return Signal.Direction==1?"做多":"做空";}}

        internal ReferenceView(Signal signal,bool demo)
        {
            Signal=signal;Demo=demo;
            if(demo){Title=Side+"演示";Message="演示数据，不代表实际行情";}
            else Set(false,Side+"参考","强趋势收盘确认 · 参考有效");
        }
        private void Set(bool inactive,string title,string message){Inactive=inactive;Title=title;Message=message;}

        internal void Refresh(QuoteStatus status,DateTime now)
        {
            if(Demo||ended)return;
            if(status!=null&&Protocol.Fresh(status.WrittenUtc,now,5)&&status.PlanId==Signal.PlanId&&status.State=="CLOSED")
            {ended=true;Set(true,Side+"已结束","计划已结束 · 参考停止");}
            else if(PlaybackValidity.Active(Signal,status,now))Set(false,Side+"参考","价格在止损与止盈之间 · 参考有效");
            // The pause lasts only while the signal file is within its 120 s; past that the
            // reference is stale and never comes back.
            else if(Protocol.Fresh(Signal.WrittenUtc,now,120))Set(true,Side+"已暂停","行情暂不可用 · 恢复后继续");
            else{ended=true;Set(true,Side+"已过时","参考已过时 · 等待新信号");}
        }
    }
}
