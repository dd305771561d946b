/*
 * Each test builds a fresh AutoCqEngine whose request delegates only append a word to commands and
 * keep the last decode in replied, so a test can assert the exact order of CQ, Halt and reply
 * requests. Input arrives as JTDX state through OnStatus, decodes through OnDecode and stamped log
 * lines through OnLine, each with an explicit arrival time, and the engine acts only when Tick is
 * called. The second Tick argument says whether the JTDX link is up; false disarms the engine. All
 * times are offsets from T0, so every period boundary in a test is known in advance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace JtdxAutoCq
{
    /// <summary>
    /// Drives AutoCqEngine through the calls MainForm makes (OnStatus, OnDecode, OnLine, Tick,
    /// Start, Stop), with a clock of the test's own. JTDX's answers are played by hand.
    /// </summary>
    public class EngineTests
    {
        /// <summary>
        /// T0 is 0.5 s after a whole minute, which is also a 15 s period boundary, so T0 lies early
        /// in one period and T0 + 15 s early in the next.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 1, 15, 12, 0, 0, 500, DateTimeKind.Utc);
        private readonly AutoCqEngine engine = new AutoCqEngine();
        /// <summary>
        /// commands keeps the requests in the order the engine issued them; notices keeps every
        /// text passed to Notice.
        /// </summary>
        private readonly List<string> commands = new List<string>();
        private readonly List<string> notices = new List<string>();
        /// <summary>
        /// The decode handed to the last Reply or CallerReply request, so a test can check which
        /// station was answered.
        /// </summary>
        private DecodedMessage replied;

        public EngineTests()
        {
            engine.Notice = notices.Add;
            engine.RequestCq = () => commands.Add("CQ");
            engine.RequestHalt = () => commands.Add("Halt");
            engine.RequestReply = d => { commands.Add("Reply"); replied = d; };
            engine.RequestCallerReply = d => { commands.Add("CallerReply"); replied = d; };
        }

        /// <summary>
        /// The stamp carries milliseconds and is followed by one space and the text.
        /// </summary>
        private static string Line(DateTime at, string text) { return at.ToString("yyyyMMdd_HHmmss.fff") + " " + text; }

        [Fact] // Job 9: monitoring calls a target heard calling CQ and explains why another station is skipped.
        public void MonitoringCallsOnlyTargets()
        {
            engine.Options = new AutoCqOptions { MonitorEnabled = true, MonitorCalls = new[] { "W2ABC" } };
            engine.OnStatus(Jtdx.State(), T0);
            engine.Start(T0);
            Assert.True(engine.Monitoring);
            // The JA1XYZ CQ is stamped with the period from T0 + 15 s and arrives 14 s later; the
            // Tick half a second on must request nothing, as JA1XYZ is not in MonitorCalls.
            engine.OnDecode(Jtdx.Message("CQ JA1XYZ PM95", T0.AddSeconds(15)), T0.AddSeconds(29));
            engine.Tick(T0.AddSeconds(29.5), true);
            Assert.Empty(commands);
            Assert.Equal("Станция не входит в цели мониторинга.", engine.ExplainCq("JA1XYZ", T0.AddSeconds(29.5)));
            // A CQ from the target in the same period brings a plain Reply carrying that very
            // decode.
            engine.OnDecode(Jtdx.Message("CQ W2ABC FN20", T0.AddSeconds(15)), T0.AddSeconds(29.6));
            engine.Tick(T0.AddSeconds(30), true);
            Assert.Equal(new[] { "Reply" }, commands);
            Assert.Equal("CQ W2ABC FN20", replied.Message);
            Assert.Contains("Цель мониторинга W2ABC. Вызываю по CQ.", notices);
            // A target that does not answer goes to «Пауза мониторинга».
            engine.OnStatus(Jtdx.State("W2ABC", txEnabled: true), T0.AddSeconds(30.2));
            // JTDX now reports W2ABC as DX with TX on; its counter halt logged at T0 + 44 s is
            // what puts W2ABC among the monitor timeouts read at T0 + 45 s.
            engine.OnLine(Line(T0.AddSeconds(44), "Halt Tx triggered at TX: counter triggered"), T0.AddSeconds(44));
            Assert.Equal("W2ABC", engine.Cqs.MonitorTimeouts(T0.AddSeconds(45)).Single().Call);
        }

        [Fact] // After the set number of unanswered CQs the engine listens out its reply period, halts, and calls a left-window station.
        public void UnansweredCqsStartTheSearch()
        {
            engine.Options = new AutoCqOptions { CqAttemptsBeforeSearch = 1 };
            engine.OnStatus(Jtdx.State(), T0);
            engine.Start(T0);
            // With the link up, the first Tick after Start asks for CQ.
            engine.Tick(T0.AddSeconds(1), true);
            Assert.Equal(new[] { "CQ" }, commands);
            engine.OnStatus(Jtdx.State(txEnabled: true), T0.AddSeconds(1.2));
            // The CQ transmitted from T0 + 29.6 s is the one attempt CqAttemptsBeforeSearch = 1
            // allows.
            engine.OnStatus(Jtdx.State(txEnabled: true, transmitting: true), T0.AddSeconds(29.8));
            engine.OnLine(Line(T0.AddSeconds(29.6), "Transmitting 14.074 MHz  FT8:  CQ K1ABC FN42"), T0.AddSeconds(29.9));
            // TX ends at T0 + 43 s with TX still enabled, so the next Tick asks for Halt instead
            // of another CQ.
            engine.OnStatus(Jtdx.State(txEnabled: true), T0.AddSeconds(43));
            engine.Tick(T0.AddSeconds(43.2), true);
            Assert.Equal(new[] { "CQ", "Halt" }, commands);
            // Only after JTDX reports TX off and logs the UDP halt is a station sought: the CQ
            // from the period at T0 + 44.5 s, delivered at T0 + 58 s, is answered at T0 + 59.8 s
            // and the engine is searching.
            engine.OnStatus(Jtdx.State(), T0.AddSeconds(43.4));
            engine.OnLine(Line(T0.AddSeconds(43.4), "Halt Tx triggered at RX: UDP request"), T0.AddSeconds(43.5));
            engine.OnDecode(Jtdx.Message("CQ JA1XYZ PM95", T0.AddSeconds(44.5)), T0.AddSeconds(58));
            engine.Tick(T0.AddSeconds(59.8), true);
            Assert.Equal(new[] { "CQ", "Halt", "Reply" }, commands);
            Assert.Equal("CQ JA1XYZ PM95", replied.Message);
            Assert.True(engine.Searching);
        }

        [Fact] // A caller from a priority DXCC country is answered before an earlier caller.
        public void PriorityCallerIsAnsweredFirst()
        {
            engine.Options = new AutoCqOptions { PriorityDxcc = new[] { "JA" } };
            engine.IsPriorityCall = call => call.StartsWith("JA");
            engine.OnStatus(Jtdx.State(), T0);
            engine.Start(T0);
            // W2ABC arrives first and JA1XYZ second, both answering K1ABC in the period before
            // Start; the one Tick still answers JA1XYZ, whose JA prefix IsPriorityCall matches,
            // and only one CallerReply is issued.
            engine.OnDecode(Jtdx.Message("K1ABC W2ABC FN20", T0.AddSeconds(-15)), T0.AddSeconds(0.2));
            engine.OnDecode(Jtdx.Message("K1ABC JA1XYZ PM95", T0.AddSeconds(-15)), T0.AddSeconds(0.3));
            engine.Tick(T0.AddSeconds(1), true);
            Assert.Equal(new[] { "CallerReply" }, commands);
            Assert.Equal("K1ABC JA1XYZ PM95", replied.Message);
        }

        [Fact] // When the session time is over, the engine halts CQ and finishes the session.
        public void SessionTimerFinishesTheSession()
        {
            OperatingSession finished = null;
            engine.SessionFinished = session => finished = session;
            engine.Options = new AutoCqOptions { RunMinutes = 1 };
            engine.OnStatus(Jtdx.State(), T0);
            engine.Start(T0);
            // Start at T0 with RunMinutes = 1 puts the Tick at T0 + 61 s past the 60 s limit, so
            // the engine enters Finishing and asks for Halt.
            engine.Tick(T0.AddSeconds(1), true);
            engine.OnStatus(Jtdx.State(txEnabled: true), T0.AddSeconds(1.2));
            engine.Tick(T0.AddSeconds(61), true);
            Assert.True(engine.Finishing);
            Assert.Equal(new[] { "CQ", "Halt" }, commands);
            // The session ends only once JTDX confirms TX off and logs the halt; the next Tick
            // disarms the engine and passes the session with its stop reason to SessionFinished.
            engine.OnStatus(Jtdx.State(), T0.AddSeconds(61.2));
            engine.OnLine(Line(T0.AddSeconds(61.2), "Halt Tx triggered at RX: UDP request"), T0.AddSeconds(61.3));
            engine.Tick(T0.AddSeconds(62.5), true);
            Assert.False(engine.Armed);
            Assert.Equal("Время вышло. Текущая связь и доступная очередь завершены; автомат выключен.", finished.StopReason);
        }

        [Fact] // The engine refuses to start without a usable JTDX state, and stops on a lost link or a changed band.
        public void StartRefusalsAndStops()
        {
            Assert.Equal("Ожидается состояние JTDX.", Assert.Throws<InvalidOperationException>(() => engine.Start(T0)).Message);
            engine.OnStatus(Jtdx.State(dx: "W2ABC"), T0);
            Assert.StartsWith("Очистите DX в JTDX", Assert.Throws<InvalidOperationException>(() => engine.Start(T0)).Message);
            // DX is still W2ABC here, yet the missing-target message comes back, so that check
            // runs ahead of the DX one.
            engine.Options.MonitorEnabled = true;
            Assert.Equal("Добавьте хотя бы одну цель мониторинга.", Assert.Throws<InvalidOperationException>(() => engine.Start(T0)).Message);
            engine.Options.MonitorEnabled = false;
            // A state with Watchdog set is refused even with DX clear.
            var watchdog = Jtdx.State(); watchdog.Watchdog = true;
            engine.OnStatus(watchdog, T0);
            Assert.Equal("Сработал сторожевой таймер JTDX.", Assert.Throws<InvalidOperationException>(() => engine.Start(T0)).Message);

            engine.OnStatus(Jtdx.State(), T0);
            engine.Start(T0);
            // A Tick with the link flag false disarms and sends Halt, and a changed frequency in
            // OnStatus does the same, so commands holds one Halt per stop and no CQ, since no Tick
            // with the link up ran.
            engine.Tick(T0.AddSeconds(0.5), false);
            Assert.False(engine.Armed);
            Assert.Contains("Потеряна связь с JTDX: автомат выключен.", notices);
            engine.Start(T0);
            var moved = Jtdx.State(); moved.Frequency = 7074000;
            engine.OnStatus(moved, T0.AddSeconds(1));
            Assert.False(engine.Armed);
            Assert.Equal("Изменены диапазон, режим или период TX: автомат выключен.", notices[notices.Count - 1]);
            Assert.Equal(new[] { "Halt", "Halt" }, commands);
        }
    }
}
