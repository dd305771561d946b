// Stand-in for JTDX, the host program, which this machine lacks. No radio and no decoder: it speaks
// JTDX's UDP protocol to the endpoint named in JTDX.ini, takes its decodes from a scenario file,
// writes the month's ALL.TXT and prints each command it receives. Start it with stubs/jtdx, so that
// its process is named jtdx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace JtdxAutoCq.Stubs
{
    internal sealed class JtdxStandIn
    {
        private const string Id = "JTDX", Version = "2.2.160-32A-rc10";
        private const uint Schema = 3;
        private static readonly long Period = TimeSpan.FromSeconds(15).Ticks;
        private readonly SettingsManager settings = new SettingsManager();
        private readonly UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly List<DecodedMessage> scenario = new List<DecodedMessage>();
        private List<DecodedMessage> recent = new List<DecodedMessage>();
        /// <summary>
        /// Frequency and mode stay at 14.074 MHz FT8 for the whole run, unlike JTDX, which reports
        /// the rig's dial frequency and the mode chosen there.
        /// </summary>
        private readonly RadioStatus status = new RadioStatus { Frequency = 14074000, Mode = "FT8", DxCall = "", TxFirst = true };
        private readonly IPEndPoint target;
        private volatile bool stopping;

        /// <summary>
        /// Each scenario line is one decode: SNR, DT, DF and the message. Lines starting with # are
        /// comments.
        /// </summary>
        internal JtdxStandIn(string scenarioFile)
        {
            Seed();
            var ini = new IniFile(settings.IniPath);
            status.DeCall = ini.Get("Configuration", "MyCall", "K1ABC");
            target = new IPEndPoint(IPAddress.Parse(ini.Get("Configuration", "UDPServer", "127.0.0.1")), int.Parse(ini.Get("Configuration", "UDPServerPort", "2237")));
            foreach (string line in scenarioFile == null ? new string[0] : File.ReadAllLines(scenarioFile))
            {
                string[] part = line.Trim().Split(new[] { ' ', '\t' }, 4, StringSplitOptions.RemoveEmptyEntries);
                if (part.Length < 4 || part[0].StartsWith("#")) continue;
                scenario.Add(new DecodedMessage { IsNew = true, Snr = int.Parse(part[0], CultureInfo.InvariantCulture), DeltaTime = double.Parse(part[1], CultureInfo.InvariantCulture),
                    DeltaFrequency = uint.Parse(part[2], CultureInfo.InvariantCulture), Mode = "~", Message = part[3].Trim() });
            }
        }

        /// <summary>
        /// A first run leaves a JTDX.ini and a small cty.dat in the profile folder.
        /// </summary>
        private void Seed()
        {
            Directory.CreateDirectory(settings.Profile);
            if (!File.Exists(settings.IniPath))
                File.WriteAllLines(settings.IniPath, new[] { "[Configuration]", "MyCall=K1ABC", "MyGrid=FN42", "UDPServer=127.0.0.1", "UDPServerPort=2237", "CQdirection=", "TxWatchdogTimer=6", "", "[Common]", "SingleShotQSO=true" });
            string cty = Path.Combine(settings.Profile, "cty.dat");
            if (!File.Exists(cty))
                File.WriteAllLines(cty, new[] {
                    "United States:            05:  08:  NA:   37.53:    91.67:     5.0:  K:", "    AA,K,N,W;",
                    "Japan:                    25:  45:  AS:   36.40:  -138.38:    -9.0:  JA:", "    JA,JE,JF,JR;",
                    "Fed. Rep. of Germany:     14:  28:  EU:   51.00:   -10.00:    -1.0:  DL:", "    DA,DB,DC,DD,DF,DG,DJ,DK,DL;",
                    "Brazil:                   11:  15:  SA:  -10.00:    53.00:     3.0:  PY:", "    PP,PY,ZV;",
                    "New Zealand:              32:  60:  OC:  -41.83:  -173.27:   -12.0:  ZL:", "    ZL,ZM;",
                    "European Russia:          16:  29:  EU:   53.65:   -41.37:    -4.0:  UA:", "    R,U,=R1ANA;" });
        }

        internal int Run()
        {
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; stopping = true; };
            Console.WriteLine("JTDX stand-in " + Version + ": " + status.DeCall + " sends to " + target + ", profile " + settings.Profile + ". Ctrl+C stops it.");
            long slot = DateTime.UtcNow.Ticks / Period;
            DateTime nextStatus = DateTime.MinValue, nextHeartbeat = DateTime.MinValue;
            while (!stopping)
            {
                DateTime now = DateTime.UtcNow;
                if (now >= nextHeartbeat) { Heartbeat(); nextHeartbeat = now.AddSeconds(15); }
                if (now.Ticks / Period != slot) { slot = now.Ticks / Period; NewPeriod(slot); nextStatus = now; }
                if (now >= nextStatus) { SendStatus(); nextStatus = now.AddSeconds(1.5); }
                if (socket.Client.Poll(200000, SelectMode.SelectRead))
                {
                    IPEndPoint remote = null;
                    byte[] data = socket.Receive(ref remote);
                    try { Handle(data); } catch (Exception error) when (error is InvalidDataException || error is EndOfStreamException) { Console.WriteLine("Unreadable datagram: " + error.Message); }
                    SendStatus();
                }
            }
            using (var w = new QtWriter(6, Id, Schema)) Send(w.Bytes());
            Console.WriteLine("Close (6) sent.");
            return 0;
        }

        private void Send(byte[] data) { socket.Send(data, data.Length, target); }

        private void Heartbeat()
        {
            using (var w = new QtWriter(0, Id, Schema)) { w.U32(Schema); w.Text(Version); w.Text(""); Send(w.Bytes()); }
        }

        private void SendStatus()
        {
            using (var w = new QtWriter(1, Id, Schema))
            {
                w.U64(status.Frequency); w.Text(status.Mode); w.Text(status.DxCall); w.Text(""); w.Text(status.Mode);
                w.Bool(status.TxEnabled); w.Bool(status.Transmitting); w.Bool(status.Decoding); w.U32(1500); w.U32(1500);
                // The grid is always FN42 and the watchdog flag always false here, whatever MyGrid
                // and TxWatchdogTimer say in JTDX.ini; JTDX reports its configured grid and raises
                // the watchdog flag when its TX watchdog runs out.
                w.Text(status.DeCall); w.Text("FN42"); w.Text(""); w.Bool(false); w.Text(""); w.Bool(false); w.Bool(status.TxFirst);
                Send(w.Bytes());
            }
        }

        private void SendDecode(DecodedMessage d)
        {
            using (var w = new QtWriter(2, Id, Schema))
            {
                w.Bool(d.IsNew); w.U32(d.Milliseconds); w.U32((uint)d.Snr); w.Double(d.DeltaTime); w.U32(d.DeltaFrequency);
                w.Text(d.Mode); w.Text(d.Message); w.Bool(false); w.Bool(false);
                Send(w.Bytes());
            }
        }

        /// <summary>
        /// Our own periods are the even 15 s slots when TxFirst is set. With TX enabled we transmit
        /// in them; after each period of the other parity the scenario is decoded, stamped with the
        /// start of that period.
        /// </summary>
        private void NewPeriod(long slot)
        {
            DateTime start = new DateTime(slot * Period, DateTimeKind.Utc), previous = start.AddTicks(-Period);
            bool own = slot % 2 == 0 == status.TxFirst;
            status.Transmitting = own && status.TxEnabled;
            if (status.Transmitting)
                AllTxt(start.ToString("yyyyMMdd_HHmmss.fff", CultureInfo.InvariantCulture) + "(0) Transmitting 14.074 MHz + 1500Hz FT8: "
                    + (status.DxCall.Length == 0 ? "CQ " + status.DeCall : status.DxCall + " " + status.DeCall) + " FN42");
            if (!own) return;
            status.Decoding = true; SendStatus();
            recent = scenario.Select(template => { DecodedMessage d = template.Copy(); d.Milliseconds = (uint)previous.TimeOfDay.TotalMilliseconds; return d; }).ToList();
            foreach (DecodedMessage d in recent)
            {
                SendDecode(d);
                AllTxt(string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd_HHmmss} {1,3} {2,4:0.0} {3,4} ~ {4}", previous, d.Snr, d.DeltaTime, d.DeltaFrequency, d.Message));
            }
            status.Decoding = false;
        }

        private void AllTxt(string line)
        {
            File.AppendAllText(Path.Combine(settings.Profile, DateTime.UtcNow.ToString("yyyyMM", CultureInfo.InvariantCulture) + "_ALL.TXT"), line + "\n");
        }

        /// <summary>
        /// Prints the command with its fields and changes the status the way JTDX reports it.
        /// </summary>
        private void Handle(byte[] data)
        {
            using (var r = new QtReader(data))
            {
                if (r.U32() != QtPacket.Magic) throw new InvalidDataException("magic");
                r.U32(); uint type = r.U32(); string id = r.Text();
                if (type == 4 || type == 52)
                {
                    var d = new DecodedMessage { Milliseconds = r.U32(), Snr = (int)r.U32(), DeltaTime = r.Double(), DeltaFrequency = r.U32(), Mode = r.Text(), Message = r.Text(), LowConfidence = r.Bool() };
                    byte marker = r.Byte();
                    Console.WriteLine((type == 4 ? "Reply (4)" : "Queued reply (52)") + ": id=" + id + " marker=" + marker + " time=" + d.Milliseconds + " snr=" + d.Snr + " dt=" + d.DeltaTime.ToString(CultureInfo.InvariantCulture) + " df=" + d.DeltaFrequency + " mode=" + d.Mode + " message=" + d.Message);
                    string[] words = d.Message.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A direct call (170) carries only the call; a reply answers the sender of the decode.
                    status.DxCall = marker == 170 ? words[0] : words.Skip(1).FirstOrDefault(word => word.Any(char.IsDigit) && word != status.DeCall) ?? "";
                    if (marker != 170) status.TxFirst = CallerQueue.ReplyFirst(d, status.Mode);
                    status.TxEnabled = true;
                }
                else if (type == 51)
                {
                    string direction = r.Text(); bool txFirst = r.Bool(), send = r.Bool();
                    Console.WriteLine("Trigger CQ (51): id=" + id + " direction=" + direction + " txFirst=" + txFirst + " send=" + send);
                    status.DxCall = ""; status.TxFirst = txFirst; status.TxEnabled = send;
                }
                else if (type == 53) Console.WriteLine("Hold native selection (53): id=" + id + " flags=" + r.Byte());
                else if (type == 8)
                {
                    // The autoOnly flag is printed but ignored, and both TX enable and
                    // transmitting drop at once; JTDX with autoOnly set only turns off Enable Tx
                    // and lets a transmission in progress finish.
                    Console.WriteLine("Halt Tx (8): id=" + id + " autoOnly=" + r.Bool());
                    status.TxEnabled = status.Transmitting = false;
                    AllTxt(DateTime.UtcNow.ToString("yyyyMMdd_HHmmss.fff", CultureInfo.InvariantCulture) + "(0) Halt Tx triggered at RX: UDP request");
                }
                else if (type == 7)
                {
                    Console.WriteLine("Replay (7): id=" + id + ", " + recent.Count + " decodes");
                    foreach (DecodedMessage d in recent) { DecodedMessage old = d.Copy(); old.IsNew = false; SendDecode(old); }
                }
                else Console.WriteLine("Datagram type " + type + " from " + id);
            }
        }
    }
}
