/*
 * Turns quote status rows, or a main-chart status file, into per-period display snapshots for the
 * 15, 60 and 240 periods. LiveDataModel.Update filters the rows, picks one quote per period, works
 * out readiness and status text, grows a bounded bid series through Record, and then replaces each
 * period's LivePeriodSnapshot. In follow-chart mode, UpdateActive takes identity and prices from
 * an ActiveChart that ActiveChartProtocol.Read and Parse build, and uses status rows only for
 * their State and Live flags. Callers read Selected or Periods after each Update, because
 * snapshots are rebuilt rather than changed. DemoReturnGate is an independent one-shot delay.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FenviRa
{
    // one exact-period current bid sample; server time
    // is the observation identity so retained repeats never draw twice
    internal sealed class LiveQuotePoint {
        internal readonly long ServerTime;
        internal readonly double Bid;
        internal LiveQuotePoint(long serverTime, double bid) { ServerTime = serverTime; Bid = bid; }
    }

    // stable display data extracted from one model refresh; visual rendering
    // borrows it briefly but never mutates its samples
    internal sealed class LivePeriodSnapshot {
        internal readonly int Period; internal readonly string Scope; internal readonly string Symbol; 
        internal readonly string StatusText; internal readonly bool Fresh; internal readonly bool Ready;
        internal readonly bool QuoteAvailable; internal readonly bool ObservingReference;
        internal readonly double? Bid; internal readonly double? Ask; internal readonly long? ServerTime;
        internal readonly ReadOnlyCollection<LiveQuotePoint> Samples;
        internal LivePeriodSnapshot(int period, string scope, string symbol, string text, bool fresh,
            bool ready, bool quoteAvailable, bool observingReference, double? bid, double? ask, long? serverTime,
            IEnumerable<LiveQuotePoint> samples) {
            Period = period; Scope = scope; Symbol = symbol; StatusText = text; Fresh = fresh;
            Ready = ready; QuoteAvailable = quoteAvailable; ObservingReference = observingReference;
            Bid = bid; Ask = ask; ServerTime = serverTime;
            // Copies the samples into a new list, so later Record calls on the model's live list
            // cannot change a snapshot that has already been handed out.
            Samples = new List<LiveQuotePoint>(samples).AsReadOnly();
        }
    }

    // binds to the current trusted scope/symbol, remembers period selection,
    // and keeps a bounded exact current-bid series for each loaded period
    internal sealed class LiveDataModel {
        /// <summary>
        /// Record removes the oldest point when the 61st would be kept, so a series holds at most
        /// this many points.
        /// </summary>
        internal const int SampleLimit = 60;
        /// <summary>
        /// The periods dictionary holds exactly these keys, and Periods lists their snapshots in
        /// this order.
        /// </summary>
        private static readonly int[] Supported = { 15, 60, 240 };
        /// <summary>
        /// UpdateActive raises this each time it clears every period's history, so a reader can
        /// tell that a new, unconnected series has begun.
        /// </summary>
        internal int PresentationRevision { get; private set; }

        /// <summary>
        /// Mutable per-period state. A LastObserved of DateTime.MinValue means nothing has been
        /// recorded since the last Clear.
        /// </summary>
        sealed class PeriodMemory {
            internal LivePeriodSnapshot Snapshot;
            internal readonly List<LiveQuotePoint> Samples = new List<LiveQuotePoint>();
            internal DateTime LastObserved = DateTime.MinValue;
            internal void Clear() { Samples.Clear(); LastObserved = DateTime.MinValue; }
        }

        private readonly Dictionary<int, PeriodMemory> periods = new Dictionary<int, PeriodMemory>();
        private int selected;
        private string scope = ""; private string symbol = "";
        /// <summary>
        /// Fixed at construction. When true, every Update is routed to UpdateActive and the
        /// row-based binding below is never used.
        /// </summary>
        private readonly bool followActiveChart;
        private long chartId;
        /// <summary>
        /// Holds whether the previous UpdateActive saw a ready quote. Accepts uses it as a gate,
        /// and UpdateActive uses it to detect a change from ready to not ready.
        /// </summary>
        private bool activeReady;
        internal string Scope { get { return scope; } }
        internal string Symbol { get { return symbol; } }
        /// <summary>
        /// Binding depends on scope alone, so an empty scope means unbound.
        /// </summary>
        internal bool IsBound { get { return scope.Length > 0; } }
        internal int SelectedPeriod { get { return selected; } }
        internal LivePeriodSnapshot Selected { get { return ForPeriod(selected); } }
        internal ReadOnlyCollection<LivePeriodSnapshot> Periods {
            get { return Supported.Select(ForPeriod).ToList().AsReadOnly(); }
        }

        internal LiveDataModel() : this(15) {}
        internal LiveDataModel(int initialPeriod) : this(initialPeriod, false) {}
        /// <summary>
        /// Each supported period starts with an empty snapshot and waiting text, so ForPeriod
        /// returns a snapshot even before the first Update.
        /// </summary>
        internal LiveDataModel(int initialPeriod, bool followChart) {
            followActiveChart = followChart;
            RequirePeriod(initialPeriod); selected = initialPeriod;
            foreach (int period in Supported) {
                PeriodMemory memory = new PeriodMemory(); periods.Add(period, memory);
                memory.Snapshot = Snapshot(period, memory, null, false, false, "观望 · 等待图表连接");
            }
        }

        private static void RequirePeriod(int period) {
            if (!Protocol.PeriodOkay(period))
                throw new ArgumentOutOfRangeException("period");
        }

        internal void SelectPeriod(int period) { RequirePeriod(period); selected = period; }
        internal LivePeriodSnapshot ForPeriod(int period) { RequirePeriod(period); return periods[period].Snapshot; }
        /// <summary>
        /// A signal passes only if its scope and symbol match the bound ones by ordinal comparison
        /// and, in follow mode, the last update was ready.
        /// </summary>
        internal bool Accepts(Signal signal) {
            return IsBound && (!followActiveChart || activeReady) && signal != null &&
                Protocol.PeriodOkay(signal.Period) && string.Equals(scope, signal.Scope, StringComparison.Ordinal) &&
                string.Equals(symbol, signal.Symbol, StringComparison.Ordinal);
        }

        internal void Update(Monitor monitor, DateTime now) {
            // A null monitor counts as an unhealthy source with no rows. This clears every history
            // and shows the paused text.
            if (monitor == null) { Update(new QuoteStatus[0], null, now, false); return; }
            Update(monitor.Status.Values, monitor.CurrentChart,
                now, monitor.Error == "" && !monitor.Seen.Fault);
        }

        internal void Update(IEnumerable<QuoteStatus> statuses, DateTime now, bool sourceHealthy) {
            Update(statuses, null, now, sourceHealthy);
        }

        internal void Update(IEnumerable<QuoteStatus> statuses, ActiveChart activeChart,
            DateTime now, bool sourceHealthy) {
            // Rows that are null or have a malformed scope, symbol or period are dropped before
            // any binding or selection.
            List<QuoteStatus> usable = (statuses ?? new QuoteStatus[0]).Where(x => x != null && IdentityOkay(x)).ToList();
            if (followActiveChart) { UpdateActive(usable, activeChart, now, sourceHealthy); return; }
            // Binding happens at most once on this path. The first ready row from a healthy source
            // sets scope and symbol, and later rows never rebind.
            if (!IsBound && sourceHealthy) {
                QuoteStatus first = usable.FirstOrDefault(x => ReadyQuote(x, now));
                if (first != null) { scope = first.Scope; symbol = first.Symbol; }
            }

            foreach (int period in Supported) {
                PeriodMemory memory = periods[period];
                // Among matching rows the newest WrittenUtc wins. For example, of rows written at
                // 10:00:01 and 10:00:03, the second is used.
                QuoteStatus quote = IsBound ? usable.Where(x => x.Period == period && string.Equals(x.Scope, scope, StringComparison.Ordinal) && string.Equals(x.Symbol, symbol, StringComparison.Ordinal))
                    .OrderByDescending(x => x.WrittenUtc).FirstOrDefault() : null;
                bool freshFile = quote != null && Protocol.Fresh(quote.WrittenUtc, now, 5.0);
                bool ready = sourceHealthy && freshFile && ReadyQuote(quote, now);
                string text;
                // The conditions are tested in order and the first failure picks the text. For
                // example, an unhealthy source shows the paused text even when its quote is fresh.
                if (!sourceHealthy) text = "观望 · 数据暂停";
                else if (!IsBound) text = "观望 · 等待图表连接";
                else if (quote == null) text = "观望 · 等待 " + symbol + " 的 " + Protocol.PeriodLabel(period) + " 行情";
                else if (!freshFile) text = "观望 · 行情已中断";
                else if (!ready) text = "观望 · 行情暂停";
                else if (quote.State == "ACTIVE" && !quote.Live) text = "行情同步 · 原参考观察中";
                else text = "观望 · 等待新的强趋势信号";

                // Any update that is not ready throws away the period's history, so a drawn series
                // never bridges a gap.
                if (ready) Record(memory, quote, now); else memory.Clear();
                memory.Snapshot = Snapshot(period, memory, quote, freshFile, ready, text);
            }
        }

        private void UpdateActive(List<QuoteStatus> statuses, ActiveChart activeChart, DateTime now,
            bool sourceHealthy) {
            bool activeFresh = ActiveChartProtocol.Fresh(activeChart, now);
            bool identityChanged = false;
            // Identity is taken only from a fresh chart with a valid scope and symbol. Otherwise
            // the previous scope, symbol and ChartId stay in place.
            if (activeFresh && Protocol.ScopePattern.IsMatch(activeChart.Scope ?? "") &&
                activeChart.Symbol != null && Protocol.TextOkay(activeChart.Symbol)) {
                identityChanged = scope != activeChart.Scope || symbol != activeChart.Symbol ||
                    chartId != activeChart.ChartId;
                scope = activeChart.Scope; symbol = activeChart.Symbol; chartId = activeChart.ChartId;
            }
            // Readable also requires the chart to still match the stored identity, on top of a
            // healthy source and an available quote.
            bool activeReadable = sourceHealthy && activeFresh && ActiveChartProtocol.Available(activeChart, now) &&
                activeChart.Scope == scope && activeChart.Symbol == symbol && activeChart.ChartId == chartId;
            bool activeQuoteReady = activeReadable && ActiveChartProtocol.Ready(activeChart, now);
            // For example, a ChartId change from 7 to 8 clears all three series. So does a quote
            // that was ready on the last call and is not ready now.
            if (identityChanged || (activeReady && !activeQuoteReady)) {
                // cached history must never join independent sessions
                PresentationRevision++;
                foreach (PeriodMemory memory in periods.Values) memory.Clear();
            }
            activeReady = activeQuoteReady;
            foreach (int period in Supported) {
                PeriodMemory memory = periods[period];
                // The retained row supplies only State and Live. Bid, ask and times come from the
                // chart, so every period records the same chart quote.
                QuoteStatus retained = statuses.Where(x => x.Period == period && x.Scope == scope &&
                    x.Symbol == symbol && Protocol.Fresh(x.WrittenUtc, now, 5.0))
                    .OrderByDescending(x => x.WrittenUtc).FirstOrDefault();
                QuoteStatus quote = activeReadable ? new QuoteStatus { Scope = scope, Symbol = symbol,
                    Period = period, Bid = activeChart.Bid, Ask = activeChart.Ask,
                    ServerTime = activeChart.TickTime, WrittenUtc = activeChart.WrittenUtc,
                    QuoteLive = activeQuoteReady, State = retained == null ? "WAIT" : retained.State,
                    Live = retained != null && retained.Live } : null;
                // The checks run from source health, to chart freshness, to readability, to
                // liveness. Only a live quote reaches the state-based texts.
                string text = !sourceHealthy ? "观望 · 数据暂停" : !activeFresh ? "观望 · 等待主图连接" :
                    !activeReadable ? "观望 · 等待 " + symbol + " 新鲜报价" :
                    !activeQuoteReady ? "最近报价 · 等待更新" :
                    (quote.State == "ACTIVE" && !quote.Live ? "行情同步 · 原参考观察中" :
                     "观望 · 等待新的强趋势信号");
                if (activeQuoteReady) Record(memory, quote, now); else memory.Clear();
                // Passing activeReadable as quoteAvailable lets a readable but non-live quote
                // still show bid and ask, while its series stays cleared.
                memory.Snapshot = Snapshot(period, memory, quote, activeFresh, activeQuoteReady, text,
                    activeReadable);
            }
        }

        // compatibility overload: rows are treated as coming from a healthy source
        internal void Update(IEnumerable<QuoteStatus> statuses, DateTime now) {
            Update(statuses, now, true);
        }

        /// <summary>
        /// quote must be non-null whenever ready or quoteAvailable is true, and both callers meet
        /// this. Bid, ask and server time are nulled unless the quote is available.
        /// </summary>
        private LivePeriodSnapshot Snapshot(int period, PeriodMemory memory, QuoteStatus quote,
            bool fresh, bool ready, string text, bool? quoteAvailable = null) {
            bool availableForScale = quoteAvailable ?? ready;
            return new LivePeriodSnapshot(period, scope, symbol, text, fresh, ready, availableForScale,
                ready && quote.State == "ACTIVE" && !quote.Live,
                availableForScale ? quote.Bid : (double?)null, availableForScale ? quote.Ask : (double?)null,
                availableForScale ? quote.ServerTime : (long?)null, memory.Samples);
        }
        private static bool IdentityOkay(QuoteStatus q) {
            return q.Scope != null && Protocol.ScopePattern.IsMatch(q.Scope) && q.Symbol != null && Protocol.TextOkay(q.Symbol) && Protocol.PeriodOkay(q.Period);
        }
        private static bool FinitePositive(double x) { return !double.IsNaN(x) && !double.IsInfinity(x) && x > 0.0; }
        /// <summary>
        /// Besides freshness and QuoteLive, this requires a state of WAIT, ACTIVE or CLOSED, a
        /// finite positive bid and ask with ask at least bid, and a server time above 0 and no more
        /// than 4102444800.
        /// </summary>
        private static bool ReadyQuote(QuoteStatus q, DateTime now) {
            return q != null && Protocol.Fresh(q.WrittenUtc, now, 5.0) && q.QuoteLive &&
                (q.State == "WAIT" || q.State == "ACTIVE" || q.State == "CLOSED") &&
                FinitePositive(q.Bid) && FinitePositive(q.Ask) && q.Ask >= q.Bid && q.ServerTime > 0 &&
                q.ServerTime <= 4102444800L;
        }
        /// <summary>
        /// Example: with samples at server times 100 and 101, a quote at 103 is appended because
        /// the gap is 2. A quote at 107 would clear first because the gap is 6, then start a new
        /// series at 107.
        /// </summary>
        private static void Record(PeriodMemory memory, QuoteStatus quote, DateTime now) {
            // A wall-clock gap of more than 5 seconds since the last record, or a clock that went
            // backwards, restarts the series.
            if (memory.LastObserved != DateTime.MinValue && ((now - memory.LastObserved).TotalSeconds > 5.0
                || now < memory.LastObserved)) memory.Clear();
            if (memory.Samples.Count > 0) {
                long last = memory.Samples[memory.Samples.Count - 1].ServerTime;
                // A server time that goes backwards, or jumps by more than 5, also restarts the
                // series.
                if (quote.ServerTime < last || quote.ServerTime - last > 5) memory.Clear();
            }
            LiveQuotePoint lastSample = memory.Samples.Count == 0 ? null : memory.Samples[memory.Samples.Count - 1];
            // A repeat with the same server time and the same bid is not stored again. It still
            // refreshes LastObserved below.
            if (lastSample == null || lastSample.ServerTime != quote.ServerTime || lastSample.Bid != quote.Bid) {
                memory.Samples.Add(new LiveQuotePoint(quote.ServerTime, quote.Bid));
                if (memory.Samples.Count > SampleLimit) memory.Samples.RemoveAt(0);
            }
            memory.LastObserved = now;
        }
    }

    // becomes due once, a short delay after a demonstration starts while no speech is playing
    internal sealed class DemoReturnGate {
        private DateTime due = DateTime.MinValue;
        internal void Reset() { due = DateTime.MinValue; }
        /// <summary>
        /// Example: the first qualifying call at t sets due to t+800 ms and returns false. A call
        /// at t+0.5 s returns false, and one at t+0.9 s returns true and resets, so the next call
        /// starts a new delay.
        /// </summary>
        internal bool Due(bool demonstration, bool speaking, DateTime now) {
            // Leaving demonstration mode, or starting speech, cancels any pending delay.
            if (!demonstration || speaking) { Reset(); return false; }
            if (due == DateTime.MinValue) { due = now.AddMilliseconds(800.0); return false; }
            if (now < due) return false;
            Reset(); return true;
        }
    }

    // the main chart publishes this surface; scope/symbol/id identify the source
    internal sealed class ActiveChart {
        internal string Scope; internal string Symbol; internal long ChartId; internal long TickTime;
        internal int Period; internal double Bid; internal double Ask; internal bool QuoteAvailable;
        internal bool QuoteLive; internal DateTime WrittenUtc;
    }

    // pure contract for the main-chart authority.  Built-in MT4 periods are
    // allowed, other values are not; Read samples a file only when its
    // timestamp is stable around the read.
    internal static class ActiveChartProtocol {
        internal static bool PeriodOkay(int period) {
            return period == 1 || period == 5 || period == 15 || period == 30 || period == 60 ||
                   period == 120 || period == 240 || period == 360 || period == 480 || period == 720 ||
                   period == 1440 || period == 10080 || period == 43200;
        }
        /// <summary>
        /// The header decides whether 11 or 10 fields are expected. In the ten-field form,
        /// QuoteAvailable and QuoteLive both come from field 8. Identity and quote problems raise
        /// FormatException with different messages.
        /// </summary>
        internal static ActiveChart Parse(string text, DateTime written) {
            bool fifteen = text.StartsWith("F9AC2\t", StringComparison.Ordinal);
            string[] f = Protocol.Parts(text, fifteen ? 11 : 10); long id;
            if (f[0] != (fifteen ? "F9AC2" : "F9AC1") || !Protocol.ScopePattern.IsMatch(f[1]) ||
                !Protocol.TextOkay(f[2]) || !long.TryParse(f[3], NumberStyles.None, Protocol.Inv, out id) || id <= 0) throw new FormatException("invalid active chart identity");
            long ts; ActiveChart r = new ActiveChart { Scope = f[1], Symbol = f[2], ChartId = id,
                Period = Protocol.Integer(f[4]), Bid = Protocol.Number(f[5]), Ask = Protocol.Number(f[6]),
                QuoteAvailable = Protocol.Bit(f[8]), QuoteLive = Protocol.Bit(f[fifteen ? 9 : 8]),
                WrittenUtc = written };
            // Tick time must parse as an unsigned integer in 0 to 4102444800. An available quote
            // needs a positive bid and tick time, and a live quote must also be available.
            if (!PeriodOkay(r.Period) || !long.TryParse(f[7], NumberStyles.None, Protocol.Inv, out ts) ||
                ts < 0 || ts > 4102444800L || r.Bid < 0.0 || r.Ask < r.Bid ||
                (r.QuoteAvailable && (r.Bid <= 0.0 || ts <= 0)) || (r.QuoteLive && !r.QuoteAvailable))
                throw new FormatException("invalid active chart quote");
            r.TickTime = ts; return r;
        }
        internal static bool Fresh(ActiveChart value, DateTime now) {
            return value != null && value.Scope != null && Protocol.ScopePattern.IsMatch(value.Scope) &&
                value.Symbol != null && Protocol.TextOkay(value.Symbol) && value.ChartId > 0 &&
                PeriodOkay(value.Period) && Protocol.Fresh(value.WrittenUtc, now, 5.0);
        }
        /// <summary>
        /// Adds NaN and Infinity checks on bid and ask that Parse does not make, along with the
        /// freshness and identity checks in Fresh.
        /// </summary>
        internal static bool Available(ActiveChart value, DateTime now) {
            return Fresh(value, now) && value.QuoteAvailable && value.Bid > 0.0 && value.Ask >= value.Bid &&
                !double.IsNaN(value.Bid) && !double.IsInfinity(value.Bid) && !double.IsNaN(value.Ask) &&
                !double.IsInfinity(value.Ask) && value.TickTime > 0 && value.TickTime <= 4102444800L;
        }
        internal static bool Ready(ActiveChart value, DateTime now) {
            return Available(value, now) && value.QuoteLive;
        }
        /// <summary>
        /// Returns null on any exception, or when the file's last write time changed during the
        /// read. Callers then see no chart, because Fresh rejects null.
        /// </summary>
        internal static ActiveChart Read(string root) {
            string path = Path.Combine(root, "active_chart.status");
            try { DateTime before = File.GetLastWriteTimeUtc(path); string text = Protocol.Read(path);
                DateTime after = File.GetLastWriteTimeUtc(path); return before == after ? Parse(text, after) : null; }
            catch (Exception) { return null; }
        }
    }

    // build selector: this build follows the active chart
    internal static class CloudBuild {
        internal const bool FollowActiveChart = true;
    }
}
