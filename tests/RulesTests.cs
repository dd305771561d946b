/*
 * Unit tests for the rules under the jobs. Each test builds its input with the Jtdx helpers,
 * QtWriter or literal text and asserts the exact result. The areas covered are packet parsing and
 * building, the UDP bridge, the caller queue, the heard-CQ list, monitor targets, callsigns,
 * options, decode times, INI editing, settings preparation, the country table, ADIF and logbook
 * reading, session matching and the XML stores. The tests share only the two fixed instants, Now
 * and Heard. Temporary homes come from Ui.NewHome, so no test depends on another's files or on the
 * order they run in.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace JtdxAutoCq
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// The reference clock that the queue, list and expiry calls receive as the current time.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 1, 15, 12, 0, 20, DateTimeKind.Utc);
        /// <summary>
        /// Time stamped on most synthetic decodes: five seconds before Now, so those decodes count
        /// as current. Decodes that must count as stale are shifted back three minutes from this
        /// value.
        /// </summary>
        private static readonly DateTime Heard = new DateTime(2026, 1, 15, 12, 0, 15, DateTimeKind.Utc);

        [Fact]
        public void QtPacketRefusesMalformedDatagrams()
        {
            // The status packet's fields come from the Jtdx helper, and the tuple below pins what
            // Parse must return for them.
            byte[] status = Jtdx.Status("W2ABC", true, false, false);
            QtPacket parsed = QtPacket.Parse(status);
            Assert.Equal(new object[] { 1u, "JTDX", 14074000ul, "W2ABC", "K1ABC", true, false }, new object[] { parsed.Type, parsed.Id, parsed.Status.Frequency, parsed.Status.DxCall, parsed.Status.DeCall, parsed.Status.TxEnabled, parsed.Status.TxFirst });
            // A heartbeat must expose the version string exactly as the helper wrote it.
            Assert.Equal("2.2.160-32A-rc10", QtPacket.Parse(Jtdx.Heartbeat()).Version);
            Assert.Equal(-10, QtPacket.Parse(Jtdx.Decode("CQ W2ABC FN20", Heard)).Decode.Snr);

            // Corrupts only the first byte, which must make Parse refuse the packet as invalid
            // data rather than read on.
            byte[] magic = (byte[])status.Clone(); magic[0] = 0;
            Assert.Throws<InvalidDataException>(() => QtPacket.Parse(magic));
            // A packet with a header and no body must fail as malformed, not as a short read.
            using (var w = new QtWriter(1, "JTDX", 1)) Assert.Throws<InvalidDataException>(() => QtPacket.Parse(w.Bytes()));
            // Dropping the last byte must surface as EndOfStreamException, so truncation stays
            // distinguishable from bad content.
            Assert.Throws<EndOfStreamException>(() => QtPacket.Parse(status.Take(status.Length - 1).ToArray()));
            using (var w = new QtWriter(2, "JTDX", 2))
            {
                // A type 2 body whose millisecond field is 86400000, one full day. That is the
                // first value outside a day, the same limit that DecodedMessage.UtcTime rejects
                // further down, so Parse must refuse it.
                w.Bool(true); w.U32(86400000); w.U32(0); w.Double(0); w.U32(0); w.Text("~"); w.Text("CQ"); w.Bool(false); w.Bool(false);
                Assert.Throws<InvalidDataException>(() => QtPacket.Parse(w.Bytes()));
            }
            // The first four 0xff bytes are the Qt null-length marker and read as an empty string.
            // The next length prefix declares far more bytes than the single one left, so the
            // reader must reject it as invalid rather than wait for more data.
            using (var r = new QtReader(new byte[] { 0xff, 0xff, 0xff, 0xff, 0, 0, 0xff, 0xe4, 2 }))
            {
                Assert.Equal("", r.Text());
                Assert.Throws<InvalidDataException>(() => r.Text());
            }
            // A bool byte other than 0 or 1 is refused.
            Assert.Throws<InvalidDataException>(() => new QtReader(new byte[] { 2 }).Bool());
        }

        [Fact]
        public void QtPacketCommandsCarryTheirFields()
        {
            // The same decoded CQ feeds both reply builders, so any difference in the packets
            // comes only from the builder chosen.
            DecodedMessage decode = Jtdx.Message("CQ W2ABC FN20", Heard);
            byte[] reply = QtPacket.Reply("JTDX", 2, decode), caller = QtPacket.ReplyToCaller("JTDX", 2, decode);
            // Reply must produce type 4 and ReplyToCaller type 52.
            Assert.Equal(4u, QtPacket.Parse(reply).Type);
            Assert.Equal(52u, QtPacket.Parse(caller).Type);
            // The trailing byte of each packet is pinned, which also fixes the field order both
            // builders write.
            Assert.Equal(new byte[] { 0, 168 }, new[] { reply[reply.Length - 1], caller[caller.Length - 1] });
            // A call with two suffixes cannot be called directly, matching Callsign.IsDirect
            // below.
            Assert.Throws<InvalidOperationException>(() => QtPacket.CallStation("JTDX", 2, "W2ABC/P/QRP"));
            // HoldNativeSelection's flags are read from the last byte of the packet.
            Func<byte[], byte> flags = data => data[data.Length - 1];
            // The expected bytes are 15, 1 and 11 for these three combinations. With the second
            // argument false the byte drops to 1 even though the others stay true.
            Assert.Equal(15, flags(QtPacket.HoldNativeSelection("JTDX", 2, true, true, true, true)));
            Assert.Equal(1, flags(QtPacket.HoldNativeSelection("JTDX", 2, true, false, true, true)));
            Assert.Equal(11, flags(QtPacket.HoldNativeSelection("JTDX", 2, true, true, true, false)));
        }

        [Fact]
        public void UdpBridgeAdoptsOneClientAndRelaysTheLogger()
        {
            // Every socket binds to port 0 on loopback, so the test never collides with a running
            // program.
            using (var logger = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var jtdx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var bridge = new UdpBridge(0, "JTDX") { Upstream = (IPEndPoint)logger.Client.LocalEndPoint })
            {
                // Collects every packet the bridge hands up, letting the test count what was
                // accepted.
                var received = new System.Collections.Generic.List<QtPacket>();
                bridge.Received = received.Add;
                var at = new IPEndPoint(IPAddress.Loopback, bridge.Port);
                // Each send waits 100 ms so the datagram arrives, then runs one Poll, which is how
                // the bridge reads its socket in this test.
                Action<UdpClient, byte[]> send = (from, data) => { from.Send(data, data.Length, at); System.Threading.Thread.Sleep(100); bridge.Poll(); };
                // The first heartbeat from the jtdx socket makes that endpoint the adopted client.
                send(jtdx, Jtdx.Heartbeat());
                // A status from a second endpoint must be ignored once a client is adopted.
                send(other, Jtdx.Status());
                // A packet from the adopted endpoint but with a different id is ignored too, which
                // is why only the first heartbeat was received.
                using (var w = new QtWriter(1, "WSJT-X", 2)) send(jtdx, w.Bytes());
                Assert.Single(received);
                Assert.Equal(jtdx.Client.LocalEndPoint, bridge.Client);
                IPEndPoint from2 = null;
                // Both receive timeouts are set so that a missing relay fails the test instead of
                // blocking forever.
                logger.Client.ReceiveTimeout = jtdx.Client.ReceiveTimeout = 2000;
                // The client's heartbeat must also be forwarded to the Upstream logger endpoint.
                Assert.Equal(0u, QtPacket.Parse(logger.Receive(ref from2)).Type);
                // Of the two commands from the logger, only the type 8 halt reaches the client.
                // Available being 0 proves the second command was not relayed.
                send(logger, QtPacket.Halt("JTDX", 2));
                send(logger, QtPacket.HoldNativeSelection("JTDX", 2, true));
                Assert.Equal(8u, QtPacket.Parse(jtdx.Receive(ref from2)).Type);
                Assert.Equal(0, jtdx.Available);
                // A type 6 packet from the client drops the adoption, leaving Client null.
                using (var w = new QtWriter(6, "JTDX", 2)) send(jtdx, w.Bytes());
                Assert.Null(bridge.Client);
            }
        }

        [Fact]
        public void CallerQueueTakesCallersAndKeepsItsOrder()
        {
            // SetContext gives the queue the own call and TX period from the status, against which
            // replies are judged.
            var queue = new CallerQueue();
            RadioStatus status = Jtdx.State();
            queue.SetContext(status);
            // Only messages addressed to K1ABC are kept. Of those, the 73 signoff is dropped, the
            // bare call is kept, and the bracketed call is cleaned to W6ABC. The report and
            // R-report forms are kept as well.
            foreach (string message in new[] { "K1ABC W2ABC -05", "K1ABC W3ABC 73", "K9XYZ W4ABC FN20", "K1ABC W5ABC", "K1ABC <W6ABC> FN20", "K1ABC W7ABC R+03" })
                queue.Observe(Jtdx.Message(message, Heard), status, null, Now);
            // The rows keep the order in which the callers were heard.
            Assert.Equal(new[] { "W2ABC", "W5ABC", "W6ABC", "W7ABC" }, queue.Rows.Select(r => r.Call));
            Assert.Equal("Ожидает", queue.State(queue.Find("W2ABC"), status));
            // The same row reads differently once the status puts the operator in the other TX
            // period.
            Assert.Equal("Другой период TX", queue.State(queue.Find("W2ABC"), Jtdx.State(txFirst: false)));
            // A reply heard three minutes before Now is too old to queue.
            queue.Observe(Jtdx.Message("K1ABC W8ABC FN20", Heard.AddMinutes(-3)), status, null, Now);
            Assert.Null(queue.Find("W8ABC"));

            // After Complete, a further reply from the same call is not queued again, unless
            // AnswerWorkedB4 is set.
            queue.Complete("W2ABC", Now);
            queue.Observe(Jtdx.Message("K1ABC W2ABC -05", Heard.AddSeconds(15)), status, null, Now.AddSeconds(15));
            Assert.Null(queue.Find("W2ABC"));
            queue.AnswerWorkedB4 = true;
            queue.Observe(Jtdx.Message("K1ABC W2ABC -05", Heard.AddSeconds(30)), status, null, Now.AddSeconds(30));
            Assert.NotNull(queue.Find("W2ABC"));

            // Worked trace: the rows are W5, W6, W7, W2. Moving W5 up does nothing, because it is
            // already first. Moving W7 up swaps it with W6, giving W5, W7, W6, W2.
            queue.Move("W5ABC", -1);
            queue.Move("W7ABC", -1);
            Assert.Equal(new[] { "W5ABC", "W7ABC", "W6ABC", "W2ABC" }, queue.Rows.Select(r => r.Call));
            queue.Add("K2XYZ", Now);
            // Duplicate detection ignores case, and Rename cannot collide with an existing call.
            Assert.Throws<InvalidOperationException>(() => queue.Add("k2xyz"));
            Assert.Throws<InvalidOperationException>(() => queue.Rename("K2XYZ", "W6ABC"));
            Assert.Equal("Готов к прямому вызову", queue.State(queue.Find("K2XYZ"), status));
            // Ten minutes on with a five-minute limit expires every row except the listed calls,
            // which match regardless of case. The operator-added K2XYZ goes too.
            queue.Expire(Now.AddMinutes(10), TimeSpan.FromMinutes(5), "w6abc", "W7ABC");
            Assert.Equal(new[] { "W7ABC", "W6ABC" }, queue.Rows.Select(r => r.Call));
        }

        [Fact]
        public void CallerQueueLoadsSavedRowsAndPausesThem()
        {
            var queue = new CallerQueue();
            // The first two saved rows differ only in case. Only one W2ABC survives, upper-cased.
            queue.Load(new[] {
                new WaitingStation { Call = "w2abc", PauseReason = CallerQueue.ReplyRejected },
                new WaitingStation { Call = "W2ABC" },
                new WaitingStation { Call = "W3ABC", PauseReason = CallerQueue.NoAnswer, Frequency = 14074000, Decode = new DecodedMessage() } });
            Assert.Equal(new[] { "W2ABC", "W3ABC" }, queue.Rows.Select(r => r.Call));
            // The W2ABC row, which has no decode or frequency, loads as operator-added with its
            // pause cleared, while W3ABC keeps NoAnswer.
            Assert.True(queue.Rows[0].AddedByOperator);
            Assert.Null(queue.Rows[0].PauseReason);
            Assert.Equal(CallerQueue.NoAnswer, queue.Rows[1].PauseReason);

            var paused = new CqStation { Call = "W3ABC", HeardUtc = Now };
            // A NoAnswer pause blocks a CQ heard at the pause instant, but a CQ heard 15 s later
            // may be used again. A ReplyRejected pause blocks even that later CQ.
            queue.Pause("W3ABC", CallerQueue.NoAnswer, Now);
            Assert.False(queue.CanUseCq(paused));
            paused.HeardUtc = Now.AddSeconds(15);
            Assert.True(queue.CanUseCq(paused));
            queue.Pause("W3ABC", CallerQueue.ReplyRejected, Now);
            Assert.False(queue.CanUseCq(paused));
            // Load rejects a row whose call does not parse.
            Assert.Throws<InvalidOperationException>(() => queue.Load(new[] { new WaitingStation { Call = "?" } }));
        }

        [Fact]
        public void HeardCqListFollowsCqsAndSignoffs()
        {
            var list = new HeardCqList();
            RadioStatus status = Jtdx.State();
            list.SetContext(status);
            // The call is taken from the CQ even when the grid comes before it. The list skips the
            // operator's own CQ and the stale one, and adds the station that sent RR73 with its
            // signoff recorded.
            list.Observe(Jtdx.Message("CQ DX FN20 W2ABC", Heard), status, Now);
            list.Observe(Jtdx.Message("CQ K1ABC FN42", Heard), status, Now);
            list.Observe(Jtdx.Message("K9XYZ JA1XYZ RR73", Heard), status, Now);
            list.Observe(Jtdx.Message("CQ W9OLD EN50", Heard.AddMinutes(-3)), status, Now);
            Assert.Equal(new[] { "W2ABC", "JA1XYZ" }, list.Rows.Select(r => r.Call));
            Assert.Equal("RR73", list.Find("JA1XYZ").Signoff);
            // A signoff row is fresh 30.5 s after it was heard but not at 31 s, while a plain CQ
            // row is still fresh 120 s later.
            Assert.True(list.Fresh(list.Find("JA1XYZ"), Heard.AddSeconds(30.5)));
            Assert.False(list.Fresh(list.Find("JA1XYZ"), Heard.AddSeconds(31)));
            Assert.True(list.Fresh(list.Find("W2ABC"), Heard.AddSeconds(120)));
            Assert.Equal("W2ABC", list.Next(Now).Call);
            // Next with a predicate skips rows that fail it, so the signoff row is chosen over the
            // first CQ.
            Assert.Equal("JA1XYZ", list.Next(Now, null, true, r => r.Signoff != null).Call);

            // Seeing W2ABC answer someone else marks its row busy, not removed.
            list.Observe(Jtdx.Message("DL1ABC W2ABC -07", Heard.AddSeconds(15)), status, Now.AddSeconds(15));
            Assert.Equal("Занят другой связью", list.State(list.Find("W2ABC"), Now.AddSeconds(15)));
            // Attempt starts a retry wait for the row, and Complete marks it as logged.
            list.Attempt("JA1XYZ", Now);
            Assert.StartsWith("Повтор после", list.State(list.Find("JA1XYZ"), Now));
            list.Complete("JA1XYZ");
            Assert.Equal("Связь записана", list.State(list.Find("JA1XYZ"), Now));
            // A change of TX period keeps the rows, but a change of frequency clears the list.
            list.SetContext(Jtdx.State(txFirst: false));
            Assert.NotEmpty(list.Rows);
            var other = Jtdx.State(); other.Frequency = 7074000;
            list.SetContext(other);
            Assert.Empty(list.Rows);
        }

        [Fact]
        public void MonitorTargetsMatchCallsMasksAndCountriesOncePerBand()
        {
            // Validate upper-cases and checks the lists before MonitorTargets uses them.
            var options = new AutoCqOptions { MonitorCalls = new[] { "W2ABC" }, MonitorMasks = new[] { "JA*", "K?XYZ" }, MonitorDxcc = new[] { "dl" } };
            options.Validate();
            // The lambda stands in for the country lookup, returning "DL" for DL calls. JA1AAA is
            // the only call already worked.
            var targets = new MonitorTargets(options, call => call.StartsWith("DL") ? "DL" : null, new[] { "JA1AAA" });
            // Exact calls match regardless of case.
            Assert.Equal(MonitorEligibility.Ready, targets.Eligibility("w2abc"));
            // JA2BBB matches JA*, but that target already has JA1AAA worked on this band, so the
            // result is Worked rather than Ready.
            Assert.Equal(MonitorEligibility.Worked, targets.Eligibility("JA2BBB"));
            Assert.Equal(MonitorEligibility.Ready, targets.Eligibility("K1XYZ"));
            // ? matches exactly one character, so K12XYZ falls outside K?XYZ.
            Assert.Equal(MonitorEligibility.Outside, targets.Eligibility("K12XYZ"));
            // Completing DL1ABC uses up the DL country target, so another DL call cannot be tried.
            // With MonitorOnePerBand off, the earlier JA contact no longer blocks JA2BBB.
            targets.Complete("DL1ABC");
            Assert.False(targets.CanTry("DL2XYZ"));
            options.MonitorOnePerBand = false;
            Assert.True(new MonitorTargets(options, call => null, new[] { "JA1AAA" }).CanTry("JA2BBB"));

            // Masks are upper-cased and repeated stars collapse to one. Duplicates are dropped
            // after normalising, keeping the first order.
            Assert.Equal(new[] { "JA*", "K?XYZ" }, MonitorTargets.NormalizeMasks(new[] { "ja**", "K?XYZ", "JA*" }));
            // A mask with no wildcard is refused, as is a wildcard given among plain calls.
            Assert.Throws<InvalidOperationException>(() => MonitorTargets.NormalizeMasks(new[] { "JA1ABC" }));
            Assert.Throws<InvalidOperationException>(() => MonitorTargets.NormalizeCalls(new[] { "W2ABC", "*" }));
        }

        [Fact]
        public void CallsignsAreCleanedAndChecked()
        {
            // Clean trims, strips the angle brackets and upper-cases.
            Assert.Equal("DL1ABC", Callsign.Clean(" <dl1abc> "));
            // Parse returns null for a call with no digit, one with no letters, or one with a
            // trailing slash. A prefixed portable call passes through whole.
            Assert.Equal(new[] { "K1ABC", null, null, null, "VP2E/W1ABC" }, new[] { "k1abc", "ABC", "123", "K1ABC/", "VP2E/W1ABC" }.Select(Callsign.Parse));
            Assert.Throws<InvalidOperationException>(() => Callsign.Require("Я1АБВ"));
            // Direct calling allows one suffix but not a prefix with a suffix, nor two suffixes.
            Assert.True(Callsign.IsDirect("W1ABC/P"));
            Assert.False(Callsign.IsDirect("VP2E/W1ABC/P"));
            Assert.False(Callsign.IsDirect("W1ABC/P/QRP"));
        }

        [Fact]
        public void OptionsValidateRangesAndNormalizeLists()
        {
            // Validate replaces a null list with an empty one and removes duplicates regardless of
            // case.
            var options = new AutoCqOptions { ExcludedDxcc = null, MonitorCalls = new[] { "w2abc", "W2ABC" } };
            options.Validate();
            Assert.Empty(options.ExcludedDxcc);
            Assert.Equal(new[] { "W2ABC" }, options.MonitorCalls);
            // Each value sits just past its allowed range: 21 periods, 0 attempts, 1441 minutes
            // (one more than a day) and 0 queue minutes.
            Assert.Throws<InvalidOperationException>(() => new AutoCqOptions { Wait73Periods = 21 }.Validate());
            Assert.Throws<InvalidOperationException>(() => new AutoCqOptions { CallAttempts = 0 }.Validate());
            Assert.Throws<InvalidOperationException>(() => new AutoCqOptions { RunMinutes = 1441 }.Validate());
            Assert.Throws<InvalidOperationException>(() => new AutoCqOptions { QueueMinutes = 0 }.Validate());
            // Copy must duplicate the arrays, so editing the copy leaves the original list intact.
            AutoCqOptions copy = options.Copy();
            copy.MonitorCalls[0] = "K1XYZ";
            Assert.Equal("W2ABC", options.MonitorCalls[0]);
        }

        [Fact]
        public void DecodeTimesCrossMidnight()
        {
            // Decodes carry only milliseconds since midnight, and UtcTime picks the day closest to
            // the reference. 23:59:45 with a reference 5 s after midnight resolves to the day
            // before. 5000 ms with a reference at 23:59:58 resolves to the next day.
            var late = new DecodedMessage { Milliseconds = (uint)new TimeSpan(23, 59, 45).TotalMilliseconds };
            Assert.Equal(new DateTime(2026, 1, 14, 23, 59, 45), late.UtcTime(new DateTime(2026, 1, 15, 0, 0, 5)));
            var early = new DecodedMessage { Milliseconds = 5000 };
            Assert.Equal(new DateTime(2026, 1, 16, 0, 0, 5), early.UtcTime(new DateTime(2026, 1, 15, 23, 59, 58)));
            Assert.Throws<InvalidDataException>(() => new DecodedMessage { Milliseconds = 86400000 }.UtcTime(Now));
        }

        [Fact]
        public void IniFileKeepsOtherLinesAndPlacesNewKeys()
        {
            string file = Path.Combine(Ui.NewHome(), "JTDX.ini");
            // The file mixes a comment line, a value containing '=' and a key that will be
            // removed, so every editing rule is exercised in one save.
            File.WriteAllLines(file, new[] { "; comment", "[Configuration]", "Url=http://a/?b=c", "Old=1", "[Common]", "X=2" });
            var ini = new IniFile(file);
            // Only the first '=' splits key from value.
            Assert.Equal("http://a/?b=c", ini.Get("Configuration", "Url", null));
            Assert.Equal("fallback", ini.Get("Common", "Url", "fallback"));
            // The result shows the new key placed directly after its section header, the null
            // value removing the line, and the new section appended after a blank line.
            ini.Put("Common", "New", "3");
            ini.Put("Configuration", "Old", null);
            ini.Put("Extra", "Y", "4");
            ini.Save(file);
            Assert.Equal(new[] { "; comment", "[Configuration]", "Url=http://a/?b=c", "[Common]", "New=3", "X=2", "", "[Extra]", "Y=4" }, File.ReadAllLines(file));
        }

        [Fact]
        public void PrepareTwiceKeepsTheOriginalsAndRefusesAChangedEndpoint()
        {
            // Jtdx.Profile writes a profile under a fresh home, where SettingsManager finds it.
            string ini = Jtdx.Profile(Ui.NewHome());
            var settings = new SettingsManager();
            settings.Prepare(new AutoCqOptions { CallAttempts = 2 });
            // A second Prepare applies the new attempt count but keeps the originals saved by the
            // first. Restore therefore removes the counter key, which did not exist before.
            settings.Prepare(new AutoCqOptions { CallAttempts = 4 });
            Assert.Contains("SeqAnswerCQCounterValue=4", File.ReadAllLines(ini));
            Assert.Equal("DX", settings.Direction());
            settings.Restore();
            Assert.DoesNotContain(File.ReadAllLines(ini), line => line.StartsWith("SeqAnswerCQCounterValue"));
            settings.Prepare();
            // An outside change of the UDP port between preparations makes the next Prepare refuse
            // to run.
            var edited = new IniFile(ini); edited.Put("Configuration", "UDPServerPort", "2240"); edited.Save(ini);
            Assert.Throws<InvalidOperationException>(() => settings.Prepare());
            edited.Put("Configuration", "UDPServerPort", "2247"); edited.Put("Configuration", "AcceptUDPRequests", "false"); edited.Save(ini);
            // After further edits, Restore writes back port 2237, and AcceptUDPRequests ends as
            // false.
            settings.Restore();
            string[] restored = File.ReadAllLines(ini);
            Assert.Contains("UDPServerPort=2237", restored);
            Assert.Contains("AcceptUDPRequests=false", restored);
            // A profile holding only port 2247 is refused by a new manager.
            File.WriteAllLines(ini, new[] { "[Configuration]", "UDPServerPort=2247" });
            Assert.Throws<InvalidOperationException>(() => new SettingsManager().Prepare());
        }

        [Fact]
        public void DxccCountriesFindTheLongestPrefix()
        {
            // Each country has a colon-separated header line followed by its prefix list ended by
            // ';'. An entry starting with '=' names one exact call.
            DxccCountries table = DxccCountries.Parse(new[] {
                "United States: 05: 08: NA: 37: 91: 5: K:", "    AA,K,N,W,=KG4AB;",
                "Guantanamo Bay: 08: 11: NA: 20: 75: 5: KG4:", "    KG4;",
                "Japan: 25: 45: AS: 36: -138: -9: JA:", "    JA,JE;",
                "Short header: 1:", "    ZZ;",
                "Germany: 14: 28: EU: 51: -10: -1: DL:", "    DA,DL;" });
            // Worked results: KG4XY takes the longer KG4 prefix while KG4ABC falls back to K. A /P
            // suffix is ignored. A digit suffix keeps the home country, but a country suffix such
            // as /DL moves it. /MM gives no country. ZZ1A finds nothing because its header is too
            // short to be kept. The exact entry maps KG4AB to K.
            Assert.Equal(new[] { "K", "KG4", "K", "JA", "K", "DL", null, null, "K" },
                new[] { "W1ABC", "KG4XY", "KG4ABC", "JA1XYZ/P", "W1ABC/4", "W1ABC/DL", "W1ABC/MM", "ZZ1A", "KG4AB" }.Select(call => table.Find(call)?.Prefix));
            // The short-header entry is skipped, leaving four countries.
            Assert.Equal(4, table.Countries.Count());
            // Text with no country at all is invalid data.
            Assert.Throws<InvalidDataException>(() => DxccCountries.Parse(new[] { "no countries" }));
        }

        [Fact]
        public void AdifReadsByDeclaredLengthAndSkipsSwl()
        {
            // Values are read by their declared length, so the comment value is "a <b:2>c" and its
            // inner tag is not parsed. The SWL record is skipped. W4ABC has no band or frequency
            // and is dropped. 7.074 MHz becomes 40m. W6ABC declares 9 band characters past the end
            // and is dropped.
            var contacts = JtdxAdif.ContactsFromText("<call:5>W2ABC<comment:7>a <b:2>c<band:3>40M<eor><call:5>W3ABC<band:3>20m<swl:1>Y<eor><call:5>W4ABC<eor><call:5>W5ABC<freq:5>7.074<eor><call:5>W6ABC<band:9>20m");
            Assert.Equal(new[] { "W2ABC/40m", "W5ABC/40m" }, contacts.Select(q => q.Call + "/" + q.Band));
            Assert.Null(contacts[0].StartedUtc);
            // Band maps hertz to a band name and returns null for a frequency outside every band.
            Assert.Equal("20m", JtdxAdif.Band(14074000));
            Assert.Null(JtdxAdif.Band(11000000));
            // A contact logged under another station callsign does not count as worked for K1ABC.
            Assert.Empty(JtdxAdif.WorkedCallsFromText("<call:5>W2ABC<band:3>20m<station_callsign:5>K9XYZ<eor>", "20m", "K1ABC"));
            // A LogHX row with too few tab-separated columns is invalid, and so is a plain .txt
            // path given to Read.
            Assert.Throws<InvalidDataException>(() => LogbookHistory.ReadLogHxRows("W2ABC\t20m\n"));
            Assert.Throws<InvalidDataException>(() => LogbookHistory.Read("log.txt"));
        }

        [Fact] // The rule behind job 19: each logged contact matches the closest record of the same call, band and mode.
        public void SessionMatchesTheClosestRecords()
        {
            var start = new DateTime(2026, 1, 15, 12, 0, 0, DateTimeKind.Utc);
            var first = new SessionContact { Call = "W2ABC", LoggedUtc = start.AddMinutes(1) };
            var second = new SessionContact { Call = "W2ABC", LoggedUtc = start.AddMinutes(5) };
            var early = new SessionContact { Call = "W3ABC", LoggedUtc = start };
            var session = new OperatingSession { StartedUtc = start, OwnCall = "K1ABC", Band = "20m", Mode = "FT8", Contacts = { first, second, early } };
            // Builds a logbook record of the session's band, differing only by call, end time and
            // mode.
            Func<string, DateTime, string, LogbookQso> qso = (call, at, mode) => new LogbookQso { Call = call, Band = "20m", Mode = mode, EndedUtc = at };
            // Against first (+1:00) there are W2ABC records at +2:20 and +1:20. At +5:00 there is
            // only an FT4 record, so the mode does not match, and W3ABC's record ends a minute
            // before the session start. Only first is found.
            var history = new LogbookHistory("main.adi", new System.Collections.Generic.List<LogbookQso> {
                qso("W2ABC", start.AddMinutes(1).AddSeconds(80), "FT8"), qso("W2ABC", start.AddMinutes(1).AddSeconds(20), "FT8"),
                qso("W2ABC", start.AddMinutes(5), "FT4"), qso("W3ABC", start.AddSeconds(-60), "FT8") });
            Assert.Equal(new[] { first }, session.FindIn(history));
            // Moving the +2:20 record to +6:30, 90 s after second, lets it match second, while
            // first keeps its +1:20 record.
            history.Records[0].EndedUtc = start.AddMinutes(5).AddSeconds(90);
            Assert.Equal(new[] { first, second }, session.FindIn(history).OrderBy(c => c.LoggedUtc));
        }

        [Fact]
        public void PreferencesSurviveASaveAndLoad()
        {
            string state = Path.Combine(Ui.NewHome(), "state");
            var store = new AppPreferencesStore(state);
            // Loading from an empty directory yields defaults with automatic updates on.
            Assert.True(store.Load().AutomaticUpdates);
            var saved = new AppPreferences { JtdxPath = "/j/jtdx.exe", LogbookPath = "/l.adi", NotifiedVersion = "0.9.17", AutomaticUpdates = false, LastUpdateCheckUtc = Now,
                LastSession = new OperatingSession { StartedUtc = Now, Contacts = { new SessionContact { Call = "W2ABC", ConfirmedUtc = Now } } } };
            saved.Profiles.Add(new OperatorProfile { Name = "Ночь", Options = new AutoCqOptions { RunMinutes = 40 } });
            store.Save(saved);
            // Saving twice must leave only preferences.xml in the directory, checked at the end.
            store.Save(saved);
            AppPreferences loaded = store.Load();
            Assert.Equal(new object[] { "/j/jtdx.exe", "/l.adi", "0.9.17", false, Now, "W2ABC", Now, "Ночь", 40 },
                new object[] { loaded.JtdxPath, loaded.LogbookPath, loaded.NotifiedVersion, loaded.AutomaticUpdates, loaded.LastUpdateCheckUtc, loaded.LastSession.Contacts[0].Call, loaded.LastSession.Contacts[0].ConfirmedUtc, loaded.Profiles[0].Name, loaded.Profiles[0].Options.RunMinutes });
            // A store with no directory keeps nothing, so a later Load returns defaults.
            var memory = new AppPreferencesStore(null);
            memory.Save(saved);
            Assert.Equal("", memory.Load().JtdxPath);
            Assert.Equal(new[] { "preferences.xml" }, Directory.GetFiles(state).Select(Path.GetFileName));
        }

        [Fact]
        public void OperatorStateRoundTripsAndValidates()
        {
            string state = Path.Combine(Ui.NewHome(), "state");
            var store = new OperatorStateStore(state);
            // Available is saved as true but loads as false.
            store.Save(new AutoCqOptions { RunMinutes = 30, MonitorMasks = new[] { "JA*" } }, new[] { new WaitingStation { Call = "W2ABC", QueuedUtc = Now, Available = true } });
            OperatorState loaded = store.Load();
            Assert.Equal(30, loaded.Options.RunMinutes);
            Assert.Equal("JA*", loaded.Options.MonitorMasks.Single());
            Assert.Equal(Now, loaded.Stations.Single().QueuedUtc);
            Assert.False(loaded.Stations.Single().Available);
            // The saved XML holds a FirstHeardUtc element even though the station was given only
            // QueuedUtc.
            Assert.Contains("<FirstHeardUtc>", File.ReadAllText(Path.Combine(state, "operator.xml")));
            // Save validates the options first, so an out-of-range attempt count writes nothing.
            Assert.Throws<InvalidOperationException>(() => store.Save(new AutoCqOptions { CallAttempts = 9 }, new WaitingStation[0]));
        }
    }
}
