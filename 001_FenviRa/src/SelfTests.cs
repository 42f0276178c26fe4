/*
 * Runs an in-process battery of checks over record parsing, eligibility rules, the polled file
 * queue and its seen ledger, the display scheduler, reference views, the compact notice window,
 * buttons and the demo return gate. It then prints a JSON summary and returns a process exit code.
 * Event and Status build tab-separated records, and Change mutates them one field at a time. The
 * records go either straight to Protocol or into a temporary queue directory that Monitor polls.
 * Check bumps a static counter and stores each failed name in a static list; neither is ever
 * reset, so a second Run in one process would add to earlier totals.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace FenviRa
{
    /// <summary>
    /// Static harness whose only state is the three static fields below, shared by every helper and
    /// by Run.
    /// </summary>
    internal static class SelfTests
    {
        /// <summary>
        /// Failed check names in the order they failed; Run also adds a single entry holding the
        /// text of any unexpected exception.
        /// </summary>
        private static readonly List<string> failures = new List<string>();
        /// <summary>
        /// Fixed reference clock passed to every parse and eligibility call, so the results do not
        /// depend on the machine clock.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 10, 13, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Counts every Check call, passing or failing, and also serves as the label suffix for the
        /// field-boundary cases.
        /// </summary>
        private static int checks;

        private static void Check(bool condition, string name)
        {
            checks++;
            if (!condition) failures.Add(name);
        }

        private static string Event(int period, int direction, int ordinal)
        {
            // Each ordinal moves creation forward by whole periods, and expiry is one period after
            // creation; for period 15 and ordinal 1, created is the base plus 900 and expires is
            // the base plus 1800.
            long created = 1791882000L + ordinal * period * 60L;
            long expires = created + period * 60L;
            // The id is field 1 and also becomes the event file name, so a different period,
            // ordinal or side gives a distinct file.
            string id = "123_456_" + period + "_" + created + (direction == 1 ? "_L" : "_S");
            // Builds twenty fields ending in END. For direction 1 the stop at 2508 sits below the
            // 2518 entry and the target at 2542 above it; the short side mirrors this with 2528
            // and 2498.
            return string.Join("\t", new[] { "F9SA1", id, "123_456", "ETHUSDm",
                period.ToString(), direction.ToString(), "PLAN_" + ordinal,
                created.ToString(), expires.ToString(), (expires + 1L).ToString(),
                "1791882901", "2518", direction == 1 ? "2508" : "2528",
                direction == 1 ? "2542" : "2498", "31.7", "28.6",
                direction == 1 ? "30.2" : "13.4", direction == 1 ? "13.4" : "30.2",
                "1", "END" });
        }

        /// <summary>
        /// Builds an eleven-field status record: marker, scope, symbol, period, plan, state, live
        /// flag, bid 2517.9, ask 2518.1, server time and END.
        /// </summary>
        private static string Status(int period, string plan, string state, string live)
        {
            int ordinal = 0;
            // A plan without a numeric suffix fails TryParse, which leaves ordinal at 0.
            int.TryParse(plan.Replace("PLAN_", ""), out ordinal);
            // Server time lands two seconds after the matching event's expires value; for period
            // 15 and PLAN_0 it is the base plus 902.
            long server = 1791882000L + (ordinal + 1) * period * 60L + 2L;
            return string.Join("\t", new[] { "F9SS1", "123_456", "ETHUSDm",
                period.ToString(), plan, state, live,
                "2517.9", "2518.1", server.ToString(), "END" });
        }

        /// <summary>
        /// An index past the last field throws IndexOutOfRangeException. A value containing a tab
        /// adds fields once rejoined, which the symbol case "ETH\tUSD" relies on.
        /// </summary>
        private static string Change(string text, int at, string value)
        {
            string[] fields = text.Split('\t');
            fields[at] = value;
            return string.Join("\t", fields);
        }

        private static bool RejectEvent(string text)
        {
            // Any exception counts as a rejection, so these helpers cannot tell a validation error
            // from some other fault.
            try { Protocol.ParseSignal(text, Now); return false; }
            catch (Exception) { return true; }
        }

        private static bool RejectStatus(string text)
        {
            try { Protocol.ParseStatus(text, Now); return false; }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Writes UTF-16 with a byte order mark. The caller must already have created the events
        /// directory. The back-dated write time lets the expiry case place a file 121 seconds in
        /// the past.
        /// </summary>
        private static string WriteEvent(string root, string text, DateTime when)
        {
            string[] fields = text.Split('\t');
            string path = Path.Combine(root, "events", fields[1] + ".event");
            File.WriteAllText(path, text, Encoding.Unicode);
            File.SetLastWriteTimeUtc(path, when);
            return path;
        }

        private static string WriteStatus(string root, int period, string text, DateTime when)
        {
            // The status path depends only on the period, so a later status for the same period
            // overwrites the earlier one.
            string path = Path.Combine(root, "status", "123_456_" + period + ".status");
            // Little-endian UTF-16 without a byte order mark, so queue reads cover both encodings.
            File.WriteAllText(path, text, new UnicodeEncoding(false, false));
            File.SetLastWriteTimeUtc(path, when);
            return path;
        }

        private static bool ChildBoundsFit(Control parent)
        {
            // For an auto-scrolling parent, the display rectangle can be larger than the client
            // area, so scrolled content is not treated as overflow.
            Size available = parent is ScrollableControl &&
                ((ScrollableControl)parent).AutoScroll ? parent.DisplayRectangle.Size : parent.ClientSize;
            foreach (Control child in parent.Controls)
            {
                // Any child outside the available area, or any descendant that fails the same test
                // recursively, fails the whole tree.
                if (child.Left < 0 || child.Top < 0 ||
                        child.Right > available.Width || child.Bottom > available.Height ||
                        !ChildBoundsFit(child))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Window-state changes may arrive only once messages are pumped (Mono/X11), so this pumps
        /// for at most two seconds until the state is reached.
        /// </summary>
        private static void Pump(Func<bool> reached)
        {
            // A hundred passes of 20 ms give about two seconds. If time runs out it returns
            // quietly, so the caller's Check gives the verdict.
            for (int i = 0; i < 100 && !reached(); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        internal static int Run()
        {
            string productRoot = AppDomain.CurrentDomain.BaseDirectory;
            // The "N" format gives 32 hex digits without hyphens, so each run gets its own scratch
            // directory.
            string dir = Path.Combine(productRoot, "selftest-" +
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string evt = Event(15, 1, 0);
                string stat = Status(15, "PLAN_0", "ACTIVE", "1");
                // Three periods times two sides gives six parse checks and six eligibility checks
                // on unmodified records.
                foreach (int period in new[] { 15, 60, 240 })
                {
                    foreach (int direction in new[] { 1, -1 })
                    {
                        Signal s = Protocol.ParseSignal(Event(period, direction, 0), Now);
                        QuoteStatus q = Protocol.ParseStatus(Status(period, "PLAN_0", "ACTIVE", "1"), Now);
                        Check(s.Period == period && s.Direction == direction,
                            "parse period/side " + period + "/" + direction);
                        Check(Protocol.Eligible(s, q, Now),
                            "eligible period/side " + period + "/" + direction);
                    }
                }
                // Covers an extra trailing field, a record missing its last four characters (the
                // tab and END), a second appended line, and a carriage return or NUL inside the
                // symbol.
                foreach (string bad in new[] { evt + "\textra", evt.Substring(0, evt.Length - 4),
                        evt + "\nother", evt.Replace("ETHUSDm", "ETH\rUSDm"),
                        evt.Replace("ETHUSDm", "ETH\0USDm") })
                    Check(RejectEvent(bad), "field boundary " + checks);

                // Keys are event field indexes from 0 through 19, so every field is covered, and
                // each value is substituted on its own; for example, key 19 replaces the END
                // terminator with "" and then "STOP".
                var malformed = new Dictionary<int, string[]>
                {
                    { 0, new[] { "F9SA2", "" } },
                    { 1, new[] { "../x", "123_456_15_1791882000_S" } },
                    { 2, new[] { "evil", "9_8" } },
                    { 3, new[] { "", "ETH\tUSD" } },
                    { 4, new[] { "1", "30", "480" } },
                    { 5, new[] { "0", "2" } },
                    { 6, new[] { "", "bad\nplan" } },
                    { 7, new[] { "0", "NaN", "99999999999999" } },
                    { 8, new[] { "1791882899", "1791882901" } },
                    { 9, new[] { "1791882899", "1791883021" } },
                    { 10, new[] { "0", "-1" } },
                    { 11, new[] { "NaN", "Infinity", "0" } },
                    { 12, new[] { "2518", "2520", "-3" } },
                    { 13, new[] { "2527.99", "2500", "Infinity" } },
                    { 14, new[] { "24.99", "28.6", "101", "NaN" } },
                    { 15, new[] { "31.7", "35", "-1" } },
                    { 16, new[] { "13.4", "0", "101" } },
                    { 17, new[] { "40", "-1", "NaN" } },
                    { 18, new[] { "2", "true" } },
                    { 19, new[] { "", "STOP" } }
                };
                Dictionary<int, string[]> cases = malformed;
                foreach (KeyValuePair<int, string[]> c in cases)
                    foreach (string value in c.Value)
                        Check(RejectEvent(Change(evt, c.Key, value)),
                            "reject event field " + c.Key + "=" + value);
                // Field 7 is the bid; an ask of 2510 against the 2517.9 bid gives the crossed
                // quote, field 5 is the state and field 6 the live flag.
                foreach (string value in new[] { "NaN", "Infinity", "-1" })
                    Check(RejectStatus(Change(stat, 7, value)), "reject bad bid " + value);
                Check(RejectStatus(Change(stat, 8, "2510")), "crossed quote");
                Check(RejectStatus(Change(stat, 5, "UNKNOWN")), "bad state");
                Check(RejectStatus(Change(stat, 6, "2")), "bad live bit");

                Signal s1 = Protocol.ParseSignal(evt, Now);
                QuoteStatus q1 = Protocol.ParseStatus(stat, Now);
                // Both records are parsed at Now, so these two checks pin the status age limit at
                // five seconds inclusive.
                Check(Protocol.Eligible(s1, q1, Now.AddSeconds(5)), "status exact five seconds");
                Check(!Protocol.Eligible(s1, q1, Now.AddSeconds(5.01)), "status older than five seconds");
                // The status write time moves forward so it stays fresh and only the signal's age
                // decides: 120 seconds passes and 120.01 fails.
                q1.WrittenUtc = Now.AddSeconds(120); Check(Protocol.Eligible(s1, q1, Now.AddSeconds(120)), "signal exactly 120 seconds");
                Check(!Protocol.Eligible(s1, q1, Now.AddSeconds(120.01)), "signal exceeds TTL");
                // Write times six seconds ahead of the evaluation clock are refused. Each record
                // is shifted alone and then restored, so every case isolates one cause.
                q1.WrittenUtc = Now.AddSeconds(6); Check(!Protocol.Eligible(s1, q1, Now), "future status rejected");
                q1.WrittenUtc = Now; s1.WrittenUtc = Now.AddSeconds(6);
                Check(!Protocol.Eligible(s1, q1, Now), "future event rejected");
                s1.WrittenUtc = Now; Check(!Protocol.Eligible(s1, null, Now), "missing status");
                // Field 9 at the base plus 1021 puts the quote's server time past the event's
                // validity.
                Check(!Protocol.Eligible(s1, Protocol.ParseStatus(Change(stat, 9, "1791883021"), Now), Now), "server quote beyond signal validity");
                // Keys are status field indexes, and each single change must turn the otherwise
                // eligible pair ineligible; key 9 sets server time exactly equal to the event's
                // expires value (base plus 900).
                var blockers = new Dictionary<int, string>
                {
                    { 1, "999_111" }, { 2, "OTHER" }, { 3, "60" },
                    { 4, "OTHER_PLAN" }, { 5, "CLOSED" }, { 6, "0" },
                    { 9, "1791882900" }
                };
                foreach (KeyValuePair<int, string> c in blockers)
                    Check(!Protocol.Eligible(s1, Protocol.ParseStatus(Change(stat, c.Key, c.Value), Now), Now), "identity/live blocker " + c.Key);
                // For the long record, a bid at the 2508 stop or the 2542 target, with the ask 0.2
                // above, means the level was already reached.
                Check(!Protocol.Eligible(s1, Protocol.ParseStatus(Change(Change(stat, 7, "2508"), 8, "2508.2"), Now), Now), "already stop touched");
                Check(!Protocol.Eligible(s1, Protocol.ParseStatus(Change(Change(stat, 7, "2542"), 8, "2542.2"), Now), Now), "already target touched");

                string queue = Path.Combine(dir, "lifecycle");
                Directory.CreateDirectory(Path.Combine(queue, "events"));
                Directory.CreateDirectory(Path.Combine(queue, "status"));
                // Both files exist before the monitor is created, which sets up the cold-start
                // case.
                WriteEvent(queue, evt, Now); WriteStatus(queue, 15, stat, Now);
                var monitor = new Monitor(queue);
                // The first poll takes pre-existing events as a baseline: nothing is presented,
                // but the id is recorded in Seen.
                Check(monitor.Poll(Now).Count == 0, "cold start consumes preexisting event");
                Check(monitor.Seen.Contains(s1.Id), "cold start persisted baseline");
                // The parse result is discarded, but a malformed record would throw and end the
                // run through the catch.
                string newer = Event(15, 1, 1); Protocol.ParseSignal(newer, Now);
                // The status still names PLAN_0, so the PLAN_1 event must wait rather than be
                // presented or consumed.
                WriteEvent(queue, newer, Now); Check(monitor.Poll(Now).Count == 0, "wait for matching plan state");
                WriteStatus(queue, 15, Status(15, "PLAN_1", "ACTIVE", "1"), Now);
                Check(monitor.Poll(Now).Count == 1, "new active signal presents once");
                Check(monitor.Poll(Now).Count == 0, "same signal no repeated polling popup");
                // A fresh Monitor on the same queue must not present the event again, so
                // deduplication has to survive in the directory rather than in memory.
                var restart = new Monitor(queue);
                Check(restart.Poll(Now).Count == 0, "restart persistent dedupe");
                // The closed status exists before any poll sees this event, so it must be consumed
                // and recorded without being shown.
                string closed = Event(60, -1, 2);
                WriteEvent(queue, closed, Now);
                WriteStatus(queue, 60, Status(60, "PLAN_2", "CLOSED", "1"), Now);
                Check(restart.Poll(Now).Count == 0, "closed before delivery");
                Check(restart.Seen.Contains(Protocol.ParseSignal(closed, Now).Id), "closed event consumed permanently");
                string expired = Event(240, 1, 3);
                // Written 121 seconds before Now, one second past the 120-second window.
                WriteEvent(queue, expired, Now.AddSeconds(-121));
                WriteStatus(queue, 240, Status(240, "PLAN_3", "ACTIVE", "1"), Now);
                Check(restart.Poll(Now).Count == 0, "old queue expires");
                string paused = Event(15, 1, 4);
                WriteEvent(queue, paused, Now);
                // A paused status with the live flag at 0 holds the event back. The active status
                // one second later must still release it, because the event is inside its TTL.
                WriteStatus(queue, 15, Status(15, "PLAN_4", "PAUSED", "0"), Now);
                Check(restart.Poll(Now).Count == 0, "paused source no initial popup");
                WriteStatus(queue, 15, Status(15, "PLAN_4", "ACTIVE", "1"), Now.AddSeconds(1));
                Check(restart.Poll(Now.AddSeconds(1)).Count == 1, "status can arrive after event within TTL");
                // A file named with a valid id but holding junk. Rejected must equal exactly 1 on
                // this instance at this point.
                string malformedFile = Path.Combine(queue, "events", Protocol.ParseSignal(Event(15, 1, 5), Now).Id + ".event");
                File.WriteAllText(malformedFile, "broken", Encoding.Unicode);
                Check(restart.Poll(Now).Count == 0 && restart.Rejected == 1, "malformed event fail closed");
                // Three bytes is an odd length, which cannot split into 16-bit code units.
                string odd = Path.Combine(dir, "odd.event"); File.WriteAllBytes(odd, new byte[] { 1, 2, 3 });
                bool oddRejected = false; try { Protocol.Read(odd); } catch (Exception) { oddRejected = true; }
                Check(oddRejected, "odd UTF16 rejected");
                string bom = Path.Combine(dir, "bom.event");
                File.WriteAllText(bom, evt, Encoding.Unicode); Check(Protocol.Read(bom) == evt, "UTF16 BOM read");
                File.WriteAllText(bom, evt, new UnicodeEncoding(false, false)); Check(Protocol.Read(bom) == evt, "UTF16 no BOM read");
                string ledgerRoot = Path.Combine(dir, "blocked-ledger");
                Directory.CreateDirectory(ledgerRoot);
                // The ledger root is an existing empty directory; the check expects Commit to
                // fail, set Fault and record nothing.
                var blocked = new SeenStore(ledgerRoot);
                Check(!blocked.Commit(s1.Id) && blocked.Fault && !blocked.Contains(s1.Id), "ledger IO failure cannot consume or popup");
                string corruptRoot = Path.Combine(dir, "broken-ledger");
                // Here the ledger root is a plain file rather than a directory.
                File.WriteAllText(corruptRoot, "damaged\n");
                var corrupt = new SeenStore(corruptRoot);
                Check(corrupt.Fault && !corrupt.Commit(s1.Id), "corrupt ledger fail closed");
                string failedRoot = Path.Combine(dir, "failed-root");
                var failedMonitor = new Monitor(failedRoot);
                // The directory is created at the ledger file's name only after the Monitor
                // exists, so the later commit hits an unwritable path and the event must not be
                // presented.
                Directory.CreateDirectory(Path.Combine(failedRoot, "desktop_seen_v1.log"));
                WriteEvent(failedRoot, evt, Now); WriteStatus(failedRoot, 15, stat, Now);
                Check(failedMonitor.Poll(Now).Count == 0 &&
                    failedMonitor.Seen.Fault,
                    "event cannot present without durable commit");
                // Six seconds after the last period-240 status write, past the five-second
                // freshness limit, the health text must carry the stale diagnostic.
                Check(restart.Health(240, Now.AddSeconds(6)).Contains("中断"),
                    "dashboard stale diagnostic");

                var scheduler = new DisplayScheduler();
                Signal m15 = Protocol.ParseSignal(Event(15, 1, 7), Now);
                Signal h1 = Protocol.ParseSignal(Event(60, -1, 7), Now);
                Signal h4 = Protocol.ParseSignal(Event(240, 1, 7), Now);
                // Each period holds its own slot, so M15, H1 and H4 all show together, while
                // admitting H1 a second time shows nothing.
                Check(scheduler.Admit(m15).Show && scheduler.Slots.Count == 1, "M15 displayed");
                Check(scheduler.Admit(h1).Show && scheduler.Slots.Count == 2,
                    "unclosed M15 does not block H1");
                Check(scheduler.Admit(h4).Show && scheduler.Slots.Count == 3,
                    "unclosed M15 and H1 do not block H4");
                Check(!scheduler.Admit(h1).Show && scheduler.Slots.Count == 3,
                    "display duplicate cannot sound again");
                // Same scope and period on the opposite side, so it takes over the M15 slot and
                // reports only the old m15 id for removal.
                Signal newM15 = Protocol.ParseSignal(Event(15, -1, 8), Now);
                DisplayChange replaced = scheduler.Admit(newM15);
                Check(replaced.Show && replaced.RemoveIds.Count == 1 &&
                    replaced.RemoveIds[0] == m15.Id && scheduler.Slots.Count == 3,
                    "new same-slot signal replaces only its old window");
                // Dismissing the replaced id must leave its successor's slot in place.
                scheduler.Dismiss(m15.Id);
                Check(scheduler.Slots.Count == 3,
                    "closing replaced old window cannot remove successor");
                // Replacing "123_456" changes both the id prefix and the scope field. With three
                // slots full, the new scope retires h1, which is the oldest surviving admission.
                Signal extra = Protocol.ParseSignal(Event(15, 1, 9).Replace("123_456", "777_888"), Now);
                DisplayChange extraReplaced = scheduler.Admit(extra);
                Check(extraReplaced.Show && extraReplaced.RemoveIds.Count == 1 &&
                    extraReplaced.RemoveIds[0] == h1.Id && scheduler.Slots.Count == 3,
                    "extra scope shows latest and retires oldest slot");
                scheduler.Dismiss(extra.Id);
                Check(scheduler.Slots.Count == 2, "dismiss releases its slot only");

                // Layout is checked at 100 to 200 percent scaling, against a 400 by 290 minimum
                // and full child containment.
                foreach (float scale in new[] { 1f, 1.25f, 1.5f, 2f })
                {
                    using (var notice = new CompactForm())
                    {
                        notice.Scale(new SizeF(scale, scale));
                        notice.PerformLayout();
                        Check(notice.Width >= 400 && notice.Height >= 290 &&
                            ChildBoundsFit(notice),
                            "single window controls fit " + scale);
                    }
                }

                // The false argument marks a real signal; the demo views below pass true.
                Signal live = Protocol.ParseSignal(evt, Now);
                QuoteStatus activeQuote = Protocol.ParseStatus(stat, Now);
                var reference = new ReferenceView(live, false);
                reference.Refresh(activeQuote, Now);
                Check(!reference.Inactive && reference.Title.Contains("做多"), "real long display");
                // A missing status pauses a young reference, which then resumes. A closed status
                // ends it for good, and even an active status afterwards cannot rearm it.
                reference.Refresh(null, Now);
                Check(reference.Inactive && reference.Title.Contains("暂停"), "missing data pauses display");
                reference.Refresh(activeQuote, Now);
                Check(!reference.Inactive, "fresh data resumes temporary pause");
                reference.Refresh(Protocol.ParseStatus(Status(15, "PLAN_0", "CLOSED", "1"), Now), Now);
                Check(reference.Inactive && reference.Title.Contains("结束"), "closed reference stays ended");
                reference.Refresh(activeQuote, Now);
                Check(reference.Inactive, "closed reference never rearms");
                // Parsed 300 seconds later with server time pushed forward by the same amount, so
                // the quote looks current long after the 120-second notification window.
                QuoteStatus still = Protocol.ParseStatus(stat, Now.AddSeconds(300));
                still.ServerTime += 300L;
                var continuing = new ReferenceView(live, false);
                continuing.Refresh(still, Now.AddSeconds(300));
                Check(!continuing.Inactive && continuing.Title.Contains("做多"),
                    "same active reference continues past notification TTL");
                Check(!Protocol.Eligible(live, still, Now.AddSeconds(300)),
                    "active reference after TTL cannot become a new notification");
                // Losing data at 300 seconds gives the expired title rather than the paused one
                // seen for a young signal.
                continuing.Refresh(null, Now.AddSeconds(300));
                Check(continuing.Inactive && continuing.Title.Contains("过时"),
                    "old reference expires when live validity is lost");
                var expiredRef = new ReferenceView(live, false);
                // At 121 seconds with no status, the reference is expired; a later active status
                // still cannot rearm it.
                expiredRef.Refresh(null, Now.AddSeconds(121));
                Check(expiredRef.Inactive && expiredRef.Title.Contains("过时"), "expired reference muted");
                expiredRef.Refresh(activeQuote, Now);
                Check(expiredRef.Inactive, "expired reference cannot rearm");
                var demo = new ReferenceView(live, true);
                // A demo view keeps its demo marking and disclaimer even a day later with no data.
                demo.Refresh(null, Now.AddDays(1));
                Check(demo.Title.Contains("演示") && demo.Message.Contains("不代表实际"), "demo stays explicitly marked");
                Check(new ReferenceView(Program.Demo(-1), true).Title.Contains("做空"), "short demonstration distinct");

                // The form sits at -32000,-32000 and stays out of the taskbar, so showing it
                // during the run is not visible on screen.
                using (var noticeForm = new CompactForm())
                {
                    bool quietRequested = false;
                    bool stopRequested = false;
                    noticeForm.StopRequested = delegate { quietRequested = true; };
                    noticeForm.BackgroundRequested = delegate { stopRequested = true; };
                    noticeForm.StartPosition = FormStartPosition.Manual;
                    noticeForm.Location = new Point(-32000, -32000);
                    noticeForm.ShowInTaskbar = false;
                    noticeForm.Show();
                    // Close must hide the window rather than dispose it, and invoke
                    // BackgroundRequested.
                    noticeForm.Close();
                    Check(!noticeForm.IsDisposed && !noticeForm.Visible && stopRequested,
                        "close hides same window and requests voice stop");
                    Check(!noticeForm.AnimationRunning, "hidden window stops visual animation");
                    noticeForm.Show(); noticeForm.WindowState = FormWindowState.Minimized;
                    // Minimizing must invoke StopRequested; the pump gives the window manager time
                    // to deliver the state change.
                    Pump(() => quietRequested);
                    Check(quietRequested, "minimize requests immediate silence");
                    noticeForm.Restore();
                    Pump(() => noticeForm.WindowState == FormWindowState.Normal && noticeForm.AnimationRunning);
                    Check(noticeForm.WindowState == FormWindowState.Normal && noticeForm.Visible,
                        "tray restore can recover minimized window");
                    Check(noticeForm.AnimationRunning, "restored window resumes bounded animation");
                    // A live model for period 15 gets only the active status, which must leave the
                    // form with no current signal and the neutral title.
                    var host = new LiveDataModel(15);
                    host.Update(new QuoteStatus[] { activeQuote }, Now);
                    noticeForm.SetLive(host);
                    Check(noticeForm.Current == null && noticeForm.MainTitle == "观望",
                        "real ACTIVE status alone never becomes a directional signal");
                    foreach (Control control in noticeForm.Controls)
                    {
                        if (!(control is TechButton)) continue;
                        var button = (TechButton)control;
                        int clicks = 0; EventHandler handler = delegate { clicks++; };
                        button.Click += handler;
                        button.Click -= handler;
                        // Each button is rendered to a bitmap, and its top-left and bottom-right
                        // pixels must equal the theme background, so the rounded corners are
                        // painted over.
                        using (var corners = new Bitmap(control.Width, control.Height))
                        {
                            control.DrawToBitmap(corners, new Rectangle(0, 0, control.Width, control.Height));
                            Check(corners.GetPixel(0, 0).ToArgb() == Theme.Back.ToArgb()
                                && corners.GetPixel(control.Width - 1, control.Height - 1).ToArgb()
                                    == Theme.Back.ToArgb(), "rounded button corners cleared " + control.Text);
                        }
                    }
                }

                // Activating through IButtonControl must fire Click exactly once, and PerformClick
                // on a disabled button must not fire it.
                using (var button = new TechButton("测试", false))
                {
                    int clicks = 0;
                    button.Click += delegate { clicks++; };
                    ((IButtonControl)button).NotifyDefault(true);
                    ((IButtonControl)button).PerformClick();
                    Check(clicks == 1, "managed button activates once");
                    button.Enabled = false;
                    button.PerformClick();
                    Check(clicks == 1, "disabled button cannot activate");
                }

                var returnGate = new DemoReturnGate();
                // Due stays false while the second flag is set. Once it clears, an 800 ms delay
                // starts: 799 ms is still false and 800 ms is true. With the first flag false, Due
                // stays false even after two seconds.
                Check(!returnGate.Due(true, true, Now), "demo remains while voice playing");
                Check(!returnGate.Due(true, false, Now), "demo completion starts return delay");
                Check(!returnGate.Due(true, false, Now.AddMilliseconds(799)), "demo brief completion state");
                Check(returnGate.Due(true, false, Now.AddMilliseconds(800)), "demo returns to realtime after 800ms");
                Check(!returnGate.Due(false, false, Now.AddSeconds(2)), "real signal never auto-dismissed as demo");
            }
            catch (Exception ex)
            {
                // Any unexpected throw skips all remaining checks and is reported as one failure
                // carrying the full exception text.
                failures.Add("unexpected " + ex.ToString());
            }
            finally
            {
                // The self-test intentionally creates and corrupts files. Remove
                // only the disposable child whose resolved path is under this
                // product's own binary directory.
                try
                {
                    // Appending the separator stops a sibling such as "bin2" from matching a "bin"
                    // prefix. Deletion errors are swallowed so the summary still prints.
                    string product = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory)
                        .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (Path.GetFullPath(dir).StartsWith(product, StringComparison.OrdinalIgnoreCase))
                        Directory.Delete(dir, true);
                }
                catch (Exception) { }
            }
            // Builds the JSON by hand. Backslashes are escaped first so the backslashes added for
            // quotes, CR and LF are not doubled.
            Console.WriteLine("{\"checks\":" + checks + ",\"failures\":" + failures.Count +
                ",\"messages\":[" + string.Join(",", failures.ConvertAll<string>(delegate(string x) {
                    return "\"" + x.Replace("\\", "\\\\").Replace("\"", "\\\"")
                        .Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
                }).ToArray()) + "]}");
            // The exit code is 0 only when no check failed.
            return failures.Count == 0 ? 0 : 1;
        }
    }
}
