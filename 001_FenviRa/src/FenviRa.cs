/*
 * Watches a folder for signal event files and per-chart quote status files, checks their one-line
 * tab-separated UTF-16 records, and picks which signals should pop up. Monitor.Poll first reloads
 * every status file into Status, then walks unseen event files oldest-first, parsing each through
 * Protocol and either consuming it in SeenStore's append-only ledger or leaving it for a later
 * poll. A signal is returned only after its id is committed to the ledger and Eligible accepts it
 * against a fresh, live, ACTIVE status for the same scope, symbol, period and plan.
 * DisplayScheduler then holds at most three visible signals. Once the ledger faults or the folder
 * fails, Poll returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace FenviRa {
    /// <summary>
    /// Parsed event record; StatusKey matches QuoteStatus.Key, so scope "12_34" with period 60
    /// looks up status "12_34_60".
    /// </summary>
    internal sealed class Signal {
        public string Id;
        public string Scope;
        public string Symbol;
        public string PlanId;
        public int Period;
        public int Direction;
        public long SignalTime;
        public long CloseTime;
        public long EntryTime;
        public long LocalCreated;
        public double Entry;
        public double Stop;
        public double Target;
        public double Adx;
        public double PreviousAdx;
        public double PlusDi;
        public double MinusDi;
        public bool Sound;
        public DateTime WrittenUtc;
        public string StatusKey { get { return Scope + "_" + Period; } }
    }

    /// <summary>
    /// Parsed status record; for the older F9SS1 format QuoteLive simply copies Live.
    /// </summary>
    internal sealed class QuoteStatus {
        public string Scope;
        public string Symbol;
        public string PlanId;
        public string State;
        public int Period;
        public bool Live;
        public bool QuoteLive;
        public double Bid;
        public double Ask;
        public long ServerTime;
        public DateTime WrittenUtc;
        public string Key { get { return Scope + "_" + Period; } }
    }

    internal static class Protocol {
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        internal static readonly Regex ScopePattern = new Regex("^\\d{1,10}_\\d{1,10}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// An id is scope, period, signal time and side; ParseSignal also requires it to equal the
        /// string rebuilt from those fields.
        /// </summary>
        internal static readonly Regex IdPattern = new Regex("^\\d{1,10}_\\d{1,10}_(15|60|240)_\\d{1,12}_[LS]$", RegexOptions.CultureInvariant);

        internal static bool PeriodOkay(int value) { return value == 15 || value == 60 || value == 240; }
        internal static bool TextOkay(string value) { return value.Length > 0 && value.Length <= 100 && !value.Any(char.IsControl); }
        internal static double Number(string value) {
            double parsed;
            // TryParse accepts NaN and infinities, so they are rejected here and later comparisons
            // never see them.
            if (!double.TryParse(value, NumberStyles.Float, Inv, out parsed) || double.IsInfinity(parsed) || double.IsNaN(parsed)) throw new FormatException("invalid number");
            return parsed;
        }
        internal static long Stamp(string value) {
            long parsed;
            // NumberStyles.None admits digits only, with no sign or spaces; the value must be
            // positive and not above the fixed ceiling.
            if (!long.TryParse(value, NumberStyles.None, Inv, out parsed) || parsed <= 0 || parsed > 4102444800L) throw new FormatException("invalid time");
            return parsed;
        }
        internal static int Integer(string value) {
            int parsed;
            // A leading sign is allowed so that a direction of -1 parses.
            if (!int.TryParse(value, NumberStyles.AllowLeadingSign, Inv, out parsed)) throw new FormatException("invalid integer");
            return parsed;
        }
        internal static bool Bit(string value) {
            if (value != "0" && value != "1") throw new FormatException("invalid bit");
            return value == "1";
        }

        /// <summary>
        /// Strips only trailing line breaks, then rejects any inner CR, LF or NUL; the field count
        /// must match exactly and the last field must be literally END, so a record cut short fails
        /// here.
        /// </summary>
        internal static string[] Parts(string text, int count) {
            text = text.TrimEnd('\r', '\n');
            if (text.IndexOf('\r') >= 0 || text.IndexOf('\n') >= 0 || text.IndexOf('\0') >= 0) throw new FormatException("not one line");
            string[] pieces = text.Split('\t');
            if (pieces.Length != count || pieces[count - 1] != "END") throw new FormatException("invalid field count");
            return pieces;
        }

        internal static Signal ParseSignal(string text, DateTime written) {
            string[] p = Parts(text, 20);
            if (p[0] != "F9SA1" || !IdPattern.IsMatch(p[1]) || !ScopePattern.IsMatch(p[2]) || !TextOkay(p[3]) || !TextOkay(p[6])) throw new FormatException("invalid signal identity");
            var s = new Signal();
            s.Id = p[1]; s.Scope = p[2]; s.Symbol = p[3]; s.Period = Integer(p[4]); s.Direction = Integer(p[5]); s.PlanId = p[6];
            s.SignalTime = Stamp(p[7]); s.CloseTime = Stamp(p[8]); s.EntryTime = Stamp(p[9]); s.LocalCreated = Stamp(p[10]);
            s.Entry = Number(p[11]); s.Stop = Number(p[12]); s.Target = Number(p[13]); s.Adx = Number(p[14]); s.PreviousAdx = Number(p[15]);
            s.PlusDi = Number(p[16]); s.MinusDi = Number(p[17]); s.Sound = Bit(p[18]); s.WrittenUtc = written;
            // Example: scope "7_3", period 15, SignalTime 1000, direction -1 must carry id
            // "7_3_15_1000_S".
            if (!PeriodOkay(s.Period) || (s.Direction != 1 && s.Direction != -1) || s.Id != s.Scope + "_" + s.Period + "_" + s.SignalTime + (s.Direction == 1 ? "_L" : "_S")) throw new FormatException("identity mismatch");
            // The bar must close exactly one period after it opened and entry must fall within 120
            // s of the close: SignalTime 1000 at period 15 needs CloseTime 1900 and EntryTime 1900
            // to 2020.
            if (s.CloseTime != s.SignalTime + s.Period * 60L || s.EntryTime < s.CloseTime || s.EntryTime > s.CloseTime + 120L) throw new FormatException("stale close");
            // Multiplying by Direction makes one test serve both sides; short example Entry 100,
            // Stop 105, Target 88 gives 5 > 0 and 12 ≥ 9.99999999, so it passes.
            if (s.Entry <= 0 || s.Stop <= 0 || s.Target <= 0 || s.Direction * (s.Entry - s.Stop) <= 0 || s.Direction * (s.Target - s.Entry) < 9.99999999) throw new FormatException("invalid levels");
            // ADX must be at least 25 and rising, and the larger DI must agree with Direction.
            if (s.Adx < 25 || s.Adx > 100 || s.PreviousAdx < 0 || s.PreviousAdx > 100 || s.Adx <= s.PreviousAdx || s.PlusDi < 0 || s.PlusDi > 100 || s.MinusDi < 0 || s.MinusDi > 100 || s.Direction * (s.PlusDi - s.MinusDi) <= 0) throw new FormatException("not strong");
            return s;
        }

        internal static QuoteStatus ParseStatus(string text, DateTime written) {
            // The version tag picks the layout: F9SS2 has 12 fields with QuoteLive at index 10,
            // F9SS1 has 11.
            bool richer = text.StartsWith("F9SS2\t", StringComparison.Ordinal);
            string[] p = Parts(text, richer ? 12 : 11);
            if (p[0] != (richer ? "F9SS2" : "F9SS1") || !ScopePattern.IsMatch(p[1]) || !TextOkay(p[2])) throw new FormatException("invalid status identity");
            var s = new QuoteStatus();
            s.Scope = p[1]; s.Symbol = p[2]; s.Period = Integer(p[3]); s.PlanId = p[4]; s.State = p[5]; s.Live = Bit(p[6]);
            s.Bid = Number(p[7]); s.Ask = Number(p[8]); s.WrittenUtc = written;
            s.QuoteLive = richer ? Bit(p[10]) : s.Live;
            // A literal "0" server time is accepted only in version 2 when both live flags are
            // off; otherwise Stamp rejects it.
            s.ServerTime = richer && !s.Live && !s.QuoteLive && p[9] == "0" ? 0L : Stamp(p[9]);
            // An empty plan is allowed here; only ACTIVE requires one, below.
            if (!PeriodOkay(s.Period) || (s.State != "ACTIVE" && s.State != "CLOSED" && s.State != "WAIT" && s.State != "PAUSED") || s.PlanId.Length > 100 || s.PlanId.Any(char.IsControl)) throw new FormatException("invalid state");
            // Quotes are validated only when some live flag is set, so a paused status may carry
            // zero prices.
            if ((s.Live || s.QuoteLive) && (s.Bid <= 0 || s.Ask < s.Bid)) throw new FormatException("invalid quote");
            if (s.State == "ACTIVE" && !TextOkay(s.PlanId)) throw new FormatException("missing plan");
            return s;
        }

        /// <summary>
        /// Size must be 2 to 8192 bytes and even, as UTF-16 needs; the share flags let the writer
        /// keep the file open or delete it meanwhile.
        /// </summary>
        internal static string Read(string path) {
            byte[] raw;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                if (stream.Length < 2 || stream.Length > 8192 || stream.Length % 2 != 0) throw new FormatException("invalid size");
                raw = new byte[(int)stream.Length];
                int offset = 0; int ready;
                while (offset < raw.Length && (ready = stream.Read(raw, offset, raw.Length - offset)) > 0) offset += ready;
                // The loop tolerates partial reads; a file that shrank during the read ends short
                // and throws IOException.
                if (offset != raw.Length) throw new IOException("short read");
            }
            // A little-endian byte order mark is skipped; the decoder is set to throw on invalid
            // sequences rather than substitute.
            int start = raw[0] == 255 && raw[1] == 254 ? 2 : 0;
            return new UnicodeEncoding(false, false, true).GetString(raw, start, raw.Length - start);
        }

        /// <summary>
        /// Age may be up to 5 s negative; example written 10:00:00, now 10:00:03, limit 5 gives age
        /// 3, fresh.
        /// </summary>
        internal static bool Fresh(DateTime written, DateTime now, double seconds) {
            double age = (now - written).TotalSeconds;
            return age >= -5 && age <= seconds;
        }
        internal static bool Eligible(Signal signal, QuoteStatus status, DateTime now) {
            // The signal file must be at most 120 s old and the status at most 5 s, and the server
            // clock must sit at or after entry and within 120 s of the bar close.
            if (status == null || !Fresh(signal.WrittenUtc, now, 120) || !Fresh(status.WrittenUtc, now, 5) || !status.Live || status.State != "ACTIVE" ||
                signal.Scope != status.Scope || signal.Symbol != status.Symbol || signal.Period != status.Period || signal.PlanId != status.PlanId ||
                status.ServerTime < signal.EntryTime || status.ServerTime - signal.CloseTime > 120L) return false;
            // A long is checked against the bid, a short against the ask.
            double price = signal.Direction == 1 ? status.Bid : status.Ask;
            // Price must lie strictly between stop and target: long stop 95, target 110, bid 100
            // gives 5 > 0 and 10 > 0.
            return signal.Direction * (price - signal.Stop) > 0 && signal.Direction * (signal.Target - price) > 0;
        }

        /// <summary>
        /// Any period other than 60 or 15 is labelled H4.
        /// </summary>
        internal static string PeriodLabel(int p) { return p == 60 ? "H1" : (p == 15 ? "M15" : "H4"); }
        internal static string Price(double p) { return p.ToString("0.########", Inv); }
        /// <summary>
        /// The stamp is read as Unix seconds and formatted with no time zone conversion.
        /// </summary>
        internal static string ServerLabel(long stamp) { return new DateTime(1970, 1, 1).AddSeconds(stamp).ToString("MM-dd HH:mm:ss", Inv); }
    }

    /// <summary>
    /// Append-only UTF-8 ledger of consumed event ids, one per line; any stored line not matching
    /// IdPattern faults the whole store at load.
    /// </summary>
    internal sealed class SeenStore {
        private readonly string path;
        private readonly HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
        internal string Error = "";
        internal SeenStore(string filename) {
            path = filename;
            try {
                if (File.Exists(path)) foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
                    if (!Protocol.IdPattern.IsMatch(line)) throw new InvalidDataException("invalid ledger");
                    ids.Add(line);
                }
            }
            catch (Exception error) { Fail(error); }
        }
        internal bool Fault;
        /// <summary>
        /// Fault is never cleared, so every later Commit returns false.
        /// </summary>
        private void Fail(Exception error) { Fault = true; Error = "提醒记录无法保存，已暂停弹窗：" + error.GetType().Name; }
        internal bool Contains(string id) { return ids.Contains(id); }
        /// <summary>
        /// Returns true for a known id; false tells the caller to stop, because the store is now
        /// faulted.
        /// </summary>
        internal bool Commit(string id) {
            if (Fault) return false;
            if (ids.Contains(id)) return true;
            if (!Protocol.IdPattern.IsMatch(id)) { Fail(new InvalidDataException()); return false; }
            try {
                byte[] bytes = Encoding.UTF8.GetBytes(id + "\n");
                using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read)) {
                    // The id is flushed to disk before being added in memory, so the set never
                    // holds an id the file lacks.
                    stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
                }
                ids.Add(id); return true;
            }
            catch (Exception error) { Fail(error); return false; }
        }
    }

    internal sealed class Monitor {
        private readonly string root;
        private readonly bool followActiveChart;
        internal ActiveChart CurrentChart;
        internal readonly SeenStore Seen;
        internal readonly Dictionary<string, QuoteStatus> Status = new Dictionary<string, QuoteStatus>(StringComparer.Ordinal);
        internal int Rejected;
        internal string Error = "";

        internal Monitor(string folder) : this(folder, false) { }
        internal Monitor(string folder, bool followChart) {
            followActiveChart = followChart;
            root = Path.GetFullPath(folder);
            // The ledger is opened before the directories are created; with no file it simply
            // starts empty.
            Seen = new SeenStore(Path.Combine(root, "desktop_seen_v1.log"));
            try {
                Directory.CreateDirectory(root); Directory.CreateDirectory(Path.Combine(root, "events")); Directory.CreateDirectory(Path.Combine(root, "status"));
                // Every well-formed event already present at startup is marked seen, so old events
                // never pop up after a restart.
                foreach (string path in Directory.GetFiles(Path.Combine(root, "events"), "*.event")) {
                    string id = Path.GetFileNameWithoutExtension(path);
                    if (Protocol.IdPattern.IsMatch(id) && !Seen.Commit(id)) break;
                }
            }
            catch (Exception error) { Error = "监测目录不可用，已暂停弹窗：" + error.GetType().Name; }
        }

        internal void RefreshActiveChart() { if (followActiveChart) CurrentChart = ActiveChartProtocol.Read(root); }

        internal List<Signal> Poll(DateTime now) {
            var output = new List<Signal>();
            RefreshActiveChart();
            if (Error != "" || Seen.Fault) return output;
            try {
                // Status files that fail to read or parse, or whose name differs from their key,
                // are skipped silently.
                var current = new Dictionary<string, QuoteStatus>(StringComparer.Ordinal);
                foreach (string path in Directory.GetFiles(Path.Combine(root, "status"), "*.status")) {
                    try {
                        QuoteStatus q = Protocol.ParseStatus(Protocol.Read(path), File.GetLastWriteTimeUtc(path));
                        if (Path.GetFileNameWithoutExtension(path) == q.Key) current[q.Key] = q;
                    }
                    catch (Exception) { continue; }
                }
                // Status is replaced only after every status file has been read, so a failing
                // directory listing leaves the previous map in place.
                Status.Clear();
                foreach (KeyValuePair<string, QuoteStatus> pair in current) Status.Add(pair.Key, pair.Value);
                // Events are handled oldest write time first.
                foreach (string path in Directory.GetFiles(Path.Combine(root, "events"), "*.event").OrderBy(File.GetLastWriteTimeUtc)) {
                    string fileId = Path.GetFileNameWithoutExtension(path);
                    if (!Protocol.IdPattern.IsMatch(fileId) || Seen.Contains(fileId)) continue;
                    Signal signal; string text;
                    // Read fails on a file the writer has not finished (empty, odd-sized or cut inside a
                    // character), so it is left for the next poll instead of being judged.
                    try { text = Protocol.Read(path); } catch (Exception) { continue; }
                    try { signal = Protocol.ParseSignal(text, File.GetLastWriteTimeUtc(path)); if (signal.Id != fileId) throw new FormatException("filename mismatch"); }
                    catch (IOException) { continue; }
                    catch (Exception) { Rejected++; if (!Seen.Commit(fileId)) break; continue; }
                    // Each rejecting branch consumes the file; when Commit fails the store is
                    // faulted and the loop stops.
                    if (followActiveChart && (!ActiveChartProtocol.Ready(CurrentChart, now) || signal.Scope != CurrentChart.Scope || signal.Symbol != CurrentChart.Symbol)) { if (Seen.Commit(fileId)) continue; break; }
                    if (!Protocol.Fresh(signal.WrittenUtc, now, 120)) { if (Seen.Commit(fileId)) continue; break; }
                    QuoteStatus latest; Status.TryGetValue(signal.StatusKey, out latest);
                    // A fresh status showing the same plan CLOSED drops the signal.
                    if (latest != null && Protocol.Fresh(latest.WrittenUtc, now, 5) && latest.PlanId == signal.PlanId && latest.State == "CLOSED") { if (Seen.Commit(fileId)) continue; break; }
                    if (Protocol.Eligible(signal, latest, now)) {
                        if (!Seen.Commit(fileId)) break;
                        if (!followActiveChart || (ActiveChartProtocol.Ready(CurrentChart, now) && signal.Scope == CurrentChart.Scope && signal.Symbol == CurrentChart.Symbol)) output.Add(signal);
                    }
                }
            }
            catch (Exception error) { Error = "读取提醒中断，已暂停弹窗：" + error.GetType().Name; }
            return output;
        }

        internal QuoteStatus For(Signal signal) { QuoteStatus value; Status.TryGetValue(signal.StatusKey, out value); return value; }
        /// <summary>
        /// Judges only the most recently written status for the period, checking freshness, then
        /// pause, then sync state.
        /// </summary>
        internal string Health(int period, DateTime now) {
            var rows = Status.Values.Where(x => x.Period == period).ToList();
            if (rows.Count == 0) return "等待图表数据";
            QuoteStatus row = rows.OrderByDescending(x => x.WrittenUtc).First();
            if (!Protocol.Fresh(row.WrittenUtc, now, 5)) return "数据中断 · 请检查图表";
            if (!row.QuoteLive || row.State == "PAUSED") return "行情暂停 · 不提醒";
            if (!row.Live && row.State == "ACTIVE") return "行情同步 · 原参考观察中";
            return row.Symbol + " · " + (row.State == "ACTIVE" ? "参考跟踪中" : "监测就绪，等待强信号");
        }
    }

    internal sealed class DisplayChange {
        internal bool Show;
        internal readonly List<string> RemoveIds = new List<string>();
    }

    /// <summary>
    /// Slots is ordered oldest first.
    /// </summary>
    internal sealed class DisplayScheduler {
        internal readonly List<Signal> Slots = new List<Signal>();
        internal DisplayChange Admit(Signal signal) {
            var change = new DisplayChange();
            // A signal already shown yields Show false with no removals.
            if (Slots.Any(x => x.Id == signal.Id)) return change;
            // A newer signal for the same chart key and symbol replaces the old one.
            foreach (Signal old in Slots.Where(x => x.StatusKey == signal.StatusKey && x.Symbol == signal.Symbol).ToArray()) {
                change.RemoveIds.Add(old.Id); Slots.Remove(old);
            }
            // Oldest slots are evicted to make room: slots A, B, C plus a new D on another chart
            // leaves B, C, D.
            while (Slots.Count >= 3) { change.RemoveIds.Add(Slots[0].Id); Slots.RemoveAt(0); }
            Slots.Add(signal); change.Show = true;
            return change;
        }
        /// <summary>
        /// Removes the slot without producing a DisplayChange.
        /// </summary>
        internal void Dismiss(string id) { Slots.RemoveAll(x => x.Id == id); }
    }
}
