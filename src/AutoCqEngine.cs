/*
 * Runs an automatic FT8/FT4 operating session on top of JTDX: it repeats CQ, answers stations that
 * call our own call, and searches stations heard calling CQ or signing off; in monitoring mode it
 * calls only configured targets and incoming callers. The host feeds it JTDX status snapshots
 * through OnStatus, JTDX log lines through OnLine, UDP decodes through OnDecode, and a periodic
 * Tick, and the engine acts only through its delegate fields such as RequestCq, RequestHalt,
 * RequestReply, Notice and SessionFinished. Start needs a prior OnStatus and arms the engine; Stop
 * disarms it and hands the session record to SessionFinished. The next action is planned with
 * pending, due and expires and carried out by Tick, while commandOutstanding with commandDeadline
 * waits for a status showing that JTDX took the command. Each exchange ends through waitingCall
 * and waitUntil, which track the wait for a final 73, and most JTDX behaviour the engine did not
 * ask for ends in Stop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace JtdxAutoCq {
    /// <summary>Timer-driven serial CQ/reply operator.</summary>
    public sealed class AutoCqEngine {
        /// <summary>
        /// Stations that called our own call; the queue gets every RadioStatus even while disarmed
        /// and supplies the next caller to answer.
        /// </summary>
        public readonly CallerQueue Waiting = new CallerQueue();
        /// <summary>
        /// Stations heard calling CQ or signing off, used for search, manual selection and
        /// monitoring targets; it also receives every status and decode.
        /// </summary>
        public readonly HeardCqList Cqs = new HeardCqList();
        /// <summary>
        /// Start validates these and copies Wait73Periods, CallAttempts and SwitchPeriodMinutes
        /// into session fields. Other values such as SearchEnabled, CqAttemptsBeforeSearch,
        /// QueueMinutes and the DXCC lists are read on each use, so changing them affects a running
        /// session.
        /// </summary>
        public AutoCqOptions Options = new AutoCqOptions();
        /// <summary>
        /// User-visible progress text; the default does nothing, so the engine runs without a
        /// listener.
        /// </summary>
        public Action<string> Notice = _ => { };
        /// <summary>
        /// Raised from Stop only when the engine was armed, with StoppedUtc and StopReason already
        /// filled in.
        /// </summary>
        public Action<OperatingSession> SessionFinished = _ => { };
        /// <summary>
        /// Asks the host to start CQ. Tick sets expectedPeriod first, so the status that confirms
        /// the command must show that TX period.
        /// </summary>
        public Action RequestCq = () => { };
        /// <summary>
        /// Asks JTDX to halt TX. Most callers first set cqHaltExpected, terminalHaltRequested or
        /// stoppingRetry, so the resulting Halt Tx log line and TX-off status are recognised as
        /// requested.
        /// </summary>
        public Action RequestHalt = () => { };
        /// <summary>
        /// Asks JTDX to reply to a decode; the engine passes a copy of the stored decode.
        /// </summary>
        public Action<DecodedMessage> RequestReply = _ => { };
        /// <summary>
        /// Optional override for answering queued callers; when it is null, ReplyToQueuedCaller
        /// falls back to RequestReply.
        /// </summary>
        public Action<DecodedMessage> RequestCallerReply;
        /// <summary>
        /// Calls a station by callsign only. It is used for manual queue entries.
        /// </summary>
        public Action<string> RequestDirectCall = _ => { };
        /// <summary>
        /// DXCC exclusion test. A false result blocks calling and answering, refuses Start, and
        /// stops a running session when JTDX enables TX towards such a call.
        /// </summary>
        public Predicate<string> CanCall = _ => true;
        /// <summary>
        /// Priority DXCC test. When Options.PriorityDxcc is non-empty, callers and heard stations
        /// that pass it are tried first.
        /// </summary>
        public Predicate<string> IsPriorityCall = _ => false;
        /// <summary>
        /// Resolves a call's DXCC entity for MonitorTargets; the default returns null.
        /// </summary>
        public Func<string,string> DxccForCall = _ => null;
        /// <summary>
        /// Calls already worked on a band by our own call. Start uses it only when monitoring with
        /// one contact per target per band.
        /// </summary>
        public Func<string,string,IEnumerable<string>> WorkedCallsOnBand = (_,__) => new string[0];
        /// <summary>
        /// Calls already worked on the session band and mode. Start loads them into workedCallers,
        /// so repeat callers rank after new ones.
        /// </summary>
        public Func<string,string,string,IEnumerable<string>> WorkedCallsOnBandMode = (_,__,___) => new string[0];
        /// <summary>
        /// When true, JTDX's own automatic reply may answer callers, and the engine adopts the DX
        /// that JTDX picks, as long as no caller rule or engine-owned exchange needs control.
        /// </summary>
        public bool UseNativeSelection { get; set; }
        /// <summary>
        /// Set from outside only. Before this time, Tick and ListenForTarget skip choosing from the
        /// heard-CQ list.
        /// </summary>
        public DateTime WaitForVisibleCqsUntil { private get; set; }
        /// <summary>
        /// True when at least one DXCC is excluded. OnStatus then stops the session whenever JTDX
        /// enables TX towards an excluded call.
        /// </summary>
        private bool CountryExclusionsActive => Options.ExcludedDxcc != null && Options.ExcludedDxcc.Length > 0;
        /// <summary>
        /// Any active rule means the engine, not JTDX, must pick callers, so JTDX's own picks are
        /// not adopted and LetNativeChoose refuses. A single worked call loaded at Start is enough
        /// to activate this.
        /// </summary>
        private bool CallerRulesActive => CountryExclusionsActive || HasPriorityCountries || workedCallers.Count > 0;
        // Hold JTDX's native selection while an AutoCQ rule or exchange needs to override it.
        public bool HoldNativeSelection { get { return Armed && (Monitoring || CallerRulesActive || NextManual() != null || finishing || Awaiting73 || stoppingRetry != null || terminalHaltRequested || periodSwitchHalt || activeSearchCall != null || ReverseExchangePending || selectedQueuedCall != null || (attemptCall != null && !attemptAnswered) || (commandOutstanding && replyTarget != null)); } }
        /// <summary>
        /// True while the peer has sent its RR73 or RRR again after our reverse 73, until a newer
        /// 73 of ours or a 73 from them clears it.
        /// </summary>
        public bool RepeatFinal73 { get { return Armed && reverseNeedsReply; } }
        /// <summary>
        /// True from our 73 in answer to a recent RR73 or RRR from the same peer, until
        /// ResetContact.
        /// </summary>
        public bool ListenAfterFinal73 { get { return Armed && reverse73; } }
        /// <summary>
        /// A reverse exchange blocks other stations while a repeat is owed or before the next step
        /// is scheduled; once Schedule sets pending and no repeat is owed, it no longer blocks.
        /// </summary>
        private bool ReverseExchangePending { get { return reverse73 && (reverseNeedsReply || !pending); } }
        public bool Pending { get { return pending; } }

        /// <summary>
        /// Arms a new session from the latest status. Every throw happens before Armed is set, so a
        /// refused start leaves the engine disarmed. It refuses when there is no status, the mode
        /// is not FT8 or FT4, the watchdog fired, or the current DX is excluded while TX is on.
        /// </summary>
        public void Start(DateTime now) {
            if (Status == null) throw new InvalidOperationException("Ожидается состояние JTDX.");
            if (Status.Mode != "FT8" && Status.Mode != "FT4") throw new InvalidOperationException("Поддерживаются FT8 и FT4.");
            if (Status.Watchdog) throw new InvalidOperationException("Сработал сторожевой таймер JTDX.");
            if (Status.TxEnabled && !string.IsNullOrEmpty(Status.DxCall) && !CanCall(Status.DxCall)) throw new InvalidOperationException("Текущий позывной входит в исключения DXCC. Завершите связь перед запуском AutoCQ.");
            // Validation runs before any option value is copied into session fields.
            Options.Validate();
            // These three values are frozen for the session, so wait lengths, attempt limits and
            // the period-switch time stay fixed even if Options changes.
            sessionWaitPeriods = Options.Wait73Periods;
            sessionCallAttempts = Options.CallAttempts;
            sessionSwitchMinutes = Options.SwitchPeriodMinutes;
            // From this instant Tick switches to finishing: no new search starts, and only the
            // current exchange and the queue are worked down.
            SessionDeadline = now.AddMinutes(Options.RunMinutes);
            sessionStartedAt = now;
            unconfirmedMonitorCall = null;

            // Monitoring needs at least one target and TX off. In CQ mode, the else branch refuses
            // a DX call left in JTDX with TX off unless a manual queue entry exists to be called
            // first.
            if (Options.MonitorEnabled) {
                if (Options.MonitorDxcc.Length + Options.MonitorCalls.Length + Options.MonitorMasks.Length == 0) throw new InvalidOperationException("Добавьте хотя бы одну цель мониторинга.");
                if (Status.TxEnabled || Status.Transmitting) throw new InvalidOperationException("Выключите передачу в JTDX для запуска мониторинга.");
                var targetBand = JtdxAdif.Band(Status.Frequency);
                // The band must be known when each target counts once per band, because worked
                // calls are then looked up by band.
                if (Options.MonitorOnePerBand && targetBand == null) throw new InvalidOperationException("Не удалось определить диапазон JTDX для учёта связей.");
                // A non-null monitorTargets is what makes Monitoring true once Armed is set below.
                monitorTargets = new MonitorTargets(Options, DxccForCall, Options.MonitorOnePerBand ? WorkedCallsOnBand(targetBand, CleanCall(Status.DeCall)) : null);
            } else if (!Status.TxEnabled && !string.IsNullOrEmpty(Status.DxCall) && NextManual() == null)
                throw new InvalidOperationException("Очистите DX в JTDX для начала CQ или сначала запустите выбранную связь.");

            // Frequency, mode and TX period are locked here. OnStatus stops the session when the
            // frequency or mode changes, or when the period changes without an accepted command.
            sessionFrequency = Status.Frequency;
            sessionMode = Status.Mode;
            sessionPeriod = Status.TxFirst;
            workedCallers.Clear();
            var band = JtdxAdif.Band(sessionFrequency);
            // Seeds workedCallers from the log for this band and mode; when the band is unknown,
            // the set stays empty. The set ignores case.
            if (band != null) foreach (var call in WorkedCallsOnBandMode(band, sessionMode, CleanCall(Status.DeCall))) workedCallers.Add(CleanCall(call));
            hunting = finishing = false;
            manualCq = null;
            ResetCqRound();
            // Starts the no-response timer that Tick compares with the period-switch minutes to
            // move CQ to the other TX period.
            lastResponseAt = now;
            // MinValue means no Decoding finished line yet, so ReplyWindowComplete can complete a
            // window only by time.
            lastDecodeFinished = DateTime.MinValue;
            Armed = true;
            pending = commandOutstanding = false;
            loggedCall = null;
            // lastContact starts as the current DX, so a JTDX halt for that station can be
            // matched. everEnabled lets halt lines count as an ended exchange only once TX has
            // been on in this session.
            lastContact = Status.DxCall;
            everEnabled = Status.TxEnabled;
            Resumes = LoggedCount = ConfirmedCount = Missing73Count = ReplyCommands = 0;
            ResetContact();
            Session = new OperatingSession { StartedUtc = now, Band = band, Mode = sessionMode, OwnCall = CleanCall(Status.DeCall), Monitoring = Options.MonitorEnabled };
            sentAcknowledgedReports.Clear();
            unexplainedStop = null;
            // Monitoring schedules nothing here; Tick calls ListenForTarget once nothing is
            // pending.
            if (Monitoring) { Notice("Мониторинг включён на " + Options.RunMinutes + " мин. Ищу цели и отвечаю на входящие вызовы."); return; }
            Notice("Автомат включён на " + Options.RunMinutes + " мин. CQ без ответа до поиска: " + Options.CqAttemptsBeforeSearch + ".");
            // With TX already on, JTDX keeps running and Tick takes over later. With TX off, the
            // first step is scheduled, and allowClearDx marks the current DX as replaceable when a
            // manual entry waits.
            if (!Status.TxEnabled) {
                allowClearDx = NextManual() != null;
                pendingOwner = Status.DxCall;
                Schedule(now, allowClearDx ? "Проверяю очередь перед началом передачи." : "Первый вызов CQ");
            }
        }

        /// <summary>
        /// Disarms the engine and clears all exchange and CQ-round state; when halt is set, it also
        /// asks JTDX to stop TX. The session is reported only if the engine was armed, so a second
        /// Stop reports nothing. StoppedUtc uses the system clock, not a radio time.
        /// </summary>
        public void Stop(string reason, bool halt) {
            var closed = Armed ? Session : null;
            // Must run before Armed is cleared, because Monitoring turns false once the engine is
            // disarmed.
            if (Monitoring) Cqs.ClearMonitorTimeouts();
            Armed = pending = commandOutstanding = false;
            loggedCall = null;
            unexplainedStop = null;
            manualCq = null;
            hunting = finishing = false;
            ResetCqRound();
            monitorTargets = null;
            unconfirmedMonitorCall = null;
            ResetContact();
            sentAcknowledgedReports.Clear();
            Notice(reason);
            if (halt) RequestHalt();
            if (closed != null) { closed.StoppedUtc = DateTime.UtcNow; closed.StopReason = reason; SessionFinished(closed); }
        }

        /// <summary>
        /// Handles each JTDX status snapshot. It compares the snapshot with the previous one to
        /// find picks that JTDX made itself, stops on band, mode, period or target changes the
        /// engine did not ask for, confirms outstanding commands, and tracks whether the current CQ
        /// slot was sent. Every comparison with the old Status is computed before it is replaced.
        /// </summary>
        public void OnStatus(RadioStatus status, DateTime now) {
            string previousDx = Status == null ? "" : CleanCall(Status.DxCall);
            string newDx = CleanCall(status.DxCall);
            // While a monitoring pick is unconfirmed, the old TX flags are treated as off, so a TX
            // drop in that window counts neither as a stop nor as the end of a CQ transmission.
            bool previousEnable = unconfirmedMonitorCall == null && Status != null && Status.TxEnabled;
            bool previousTransmit = unconfirmedMonitorCall == null && Status != null && Status.Transmitting;
            // JTDX filled an empty DX on its own: no exchange, command or queued selection of ours
            // is active, and with native selection TX must be on.
            bool externalUnexpectedDx = Status != null && string.IsNullOrEmpty(Status.DxCall)
                && !string.IsNullOrEmpty(status.DxCall) && waitingCall == null
                && (!pending || UseNativeSelection && (replyDuringCq || cqListening || allowClearDx))
                && !commandOutstanding && selectedQueuedCall == null && (!UseNativeSelection || status.TxEnabled);
            // The queued station's exchange has reached its 73 stage, so a new DX after it is a
            // follow-on, not an interruption.
            bool queuedContinuesAfterTerminal = received73 && (completedCurrent || receivedFinalAt != null);
            // A DX change with TX on that JTDX's automatic selection made while the engine holds
            // nothing that forbids it. Any 73 wait must have run out first.
            bool userSelectedDx = UseNativeSelection && !Monitoring && !CallerRulesActive && activeSearchCall == null
                && !ReverseExchangePending && status.TxEnabled && !terminalHaltRequested && stoppingRetry == null
                && previousDx != newDx && newDx.Length > 0 && !commandOutstanding
                && (selectedQueuedCall == null || queuedContinuesAfterTerminal) && !finishing
                && (!Awaiting73 || now >= waitUntil) && (previousDx.Length > 0 || externalUnexpectedDx || completedCurrent || queuedContinuesAfterTerminal);
            // Both queues get the status even when disarmed.
            Status = status;
            Waiting.SetContext(status);
            Cqs.SetContext(status);
            if (!Armed) return;
            // In monitoring, band, mode and watchdog changes are checked before anything else; the
            // period check comes later.
            if (Monitoring && (status.Frequency != sessionFrequency || status.Mode != sessionMode || status.Watchdog)) { Stop("Изменены диапазон, режим или сработал сторожевой таймер: мониторинг выключен.", true); return; }
            // A DX that is neither the engine's selected target nor the owner of the scheduled
            // step is taken as the operator's own pick.
            bool userSelectedTarget = Monitoring && newDx.Length > 0 && newDx != selectedQueuedCall && newDx != pendingOwner;
            bool targetEnabled = status.TxEnabled || status.Transmitting;
            // With TX on, the pick gets one second to be confirmed by JTDX's double-click log
            // line, which AdoptManualMonitorCall handles; otherwise Tick stops monitoring. A
            // repeat status for the same call keeps the first deadline.
            if (userSelectedTarget) {
                if (targetEnabled) {
                    if (!CanCall(newDx)) { Stop("JTDX выбрал станцию из исключений DXCC. Автомат выключен.", true); return; }
                    if (unconfirmedMonitorCall != newDx) {
                        unconfirmedMonitorCall = newDx;
                        monitorSelectionDeadline = now.AddSeconds(1);
                    }
                    return;
                }
            }
            unconfirmedMonitorCall = null;
            // An operator pick with TX off is left alone without further checks.
            if (userSelectedTarget) return;
            if (Monitoring && status.TxEnabled && !pending && newDx.Length == 0) { Stop("JTDX включил передачу вне цели мониторинга. Мониторинг выключен.", true); return; }
            if (CountryExclusionsActive && status.TxEnabled && newDx.Length > 0 && !CanCall(newDx)) { Stop("JTDX выбрал станцию из исключений DXCC. Автомат выключен.", true); return; }
            // TX enable just dropped. A 900 ms grace starts when nothing was scheduled, or when a
            // native CQ listen had no halt expected. An explaining halt line or TX coming back on
            // clears the grace; otherwise Tick stops the session.
            if (previousEnable && !status.TxEnabled) {
                // JTDX can clear its transient reply selection right after handling the Reply.
                if (replyDuringCq && !cqListening) { pending = false; replyDuringCq = false; }
                if (!pending || UseNativeSelection && cqListening && !cqHaltExpected && !cqHaltAcknowledged)
                    unexplainedStop = now.AddMilliseconds(900);
            }
            if (status.Watchdog) { Stop("Сторожевой таймер JTDX: автомат выключен.", true); return; }
            // A different TX period is acceptable only while a command is outstanding and JTDX
            // adopted the expected period. With no expected period, the DX must be the manual
            // monitoring call.
            bool periodAccepted = status.TxFirst == sessionPeriod
                || commandOutstanding && (expectedPeriod != null && status.TxFirst == expectedPeriod.Value || expectedPeriod == null && newDx == manualMonitorCall);
            // JTDX's own pick is adopted when it stays on the session band and mode. For its
            // auto-select, the previous exchange is closed first and a missing 73 is counted; in
            // both cases JTDX's period becomes the session period, and the CQ round restarts
            // keeping its count.
            if (userSelectedDx || externalUnexpectedDx && !Monitoring && !CallerRulesActive) {
                if (status.Frequency == sessionFrequency && status.Mode == sessionMode) {
                    if (userSelectedDx) {
                        CompleteConfirmedContact();
                        if (Awaiting73 && !missing73Recorded) Missing73Count++;
                        loggedCall = null;
                        ResetContact();
                        Notice("Автовыбор JTDX: " + newDx + ".");
                    }
                    SetSessionPeriod(status.TxFirst, now);
                    periodAccepted = true;
                    pending = replyDuringCq = false;
                    // Keeps an expected CQ halt only if a CQ listen was running.
                    ResetCqRound(false, cqListening);
                }
            }
            if (status.Frequency != sessionFrequency || status.Mode != sessionMode || !periodAccepted) { Stop("Изменены диапазон, режим или период TX: автомат выключен.", true); return; }
            // During the 73 wait, or while JTDX is still decoding, any other DX station stops the
            // session.
            if (Awaiting73 && (now < waitUntil || status.Decoding)
                && !string.IsNullOrEmpty(status.DxCall) && CleanCall(status.DxCall) != waitingCall) { Stop("JTDX выбрал другую станцию до окончания ожидания 73. Автомат выключен.", true); return; }
            // During a reverse 73 exchange, JTDX may not move to another station.
            if (ReverseExchangePending && newDx.Length > 0 && newDx != waitingCall) { Stop("JTDX сменил корреспондента во время подтверждения 73. Автомат выключен.", true); return; }
            // With native selection and no engine-owned exchange, a DX set during the CQ listen
            // hands the round to JTDX; a DX cleared outside the listen ends the CQ round.
            if (UseNativeSelection && status.TxEnabled && !commandOutstanding && waitingCall == null && selectedQueuedCall == null) {
                bool dxCleared = previousDx.Length > 0 && newDx.Length == 0;
                if (cqListening && (newDx.Length > 0 || dxCleared)) { pending = replyDuringCq = hunting = false; ResetCqRound(false, true); }
                else if (dxCleared) ResetCqRound();
            }
            // JTDX cleared the DX after our exchange, so the next step is due at once. While still
            // awaiting 73 or finishing, TX is halted unless it is transmitting, and the halt is
            // marked as expected.
            if (UseNativeSelection && newDx.Length == 0 && waitingCall != null
                && !commandOutstanding && status.TxEnabled && !pending) {
                pendingOwner = waitingCall;
                allowClearDx = true;
                Schedule(now, Awaiting73 ? "Ожидаю финальный 73 от " + waitingCall + "."
                    : "Связь завершена. Выбираю следующую станцию или CQ.");
                due = now;
                if ((Awaiting73 || finishing) && !status.Transmitting) {
                    cqHaltExpected = true; RequestHalt();
                }
            }
            // JTDX cleared a queued station before any 73 wait began, which is handled like an
            // ended call attempt.
            if (UseNativeSelection && previousDx.Length > 0 && newDx.Length == 0 && !commandOutstanding
                && waitingCall == null && selectedQueuedCall != null && status.TxEnabled && stoppingRetry == null) {
                ContinueAfterRetry(previousDx, now);
            }
            // TX on cancels any unexplained-stop grace.
            if (status.TxEnabled) {
                unexplainedStop = null;
                everEnabled = true;
                // A command counts as accepted when the period matches any expected one and JTDX's
                // DX matches any reply target; the accepted period becomes the session period.
                if (commandOutstanding) {
                    if ((expectedPeriod == null || status.TxFirst == expectedPeriod.Value)
                        && (replyTarget == null || CleanCall(status.DxCall) == replyTarget)) {
                        SetSessionPeriod(status.TxFirst, now);
                        commandOutstanding = pending = false;
                        replyTarget = null;
                        expectedPeriod = null;
                    }
                }
            }
            // While a queued or searched station is being called, JTDX moving to another DX stops
            // the session.
            if (!commandOutstanding && selectedQueuedCall != null && !string.IsNullOrEmpty(status.DxCall)
                && CleanCall(status.DxCall) != selectedQueuedCall) { Stop("Выбрана другая станция во время QSO из очереди. Автомат выключен.", true); return; }
            // A new DX resets loggedCall, so the next log line for it is counted.
            if (!string.IsNullOrEmpty(status.DxCall) && status.DxCall != lastContact) {
                lastContact = status.DxCall; loggedCall = null;
            }
            // Track whether the current CQ slot was actually transmitted.
            if (lastCqTime != DateTime.MinValue && string.IsNullOrEmpty(status.DxCall)) {
                // cqTxEnded needs both a transmission seen in this CQ slot and a drop from
                // transmitting to not transmitting, compared against the previous snapshot.
                if (status.Transmitting) cqTxSeen = true;
                if (previousTransmit && !status.Transmitting && cqTxSeen) cqTxEnded = true;
            }
        }

        // Let JTDX's own selection answer a caller heard in the current RX period
        // while the last CQ's reply window is still open.
        private bool LetNativeChoose(DateTime now, WaitingStation next) {
            // Refused whenever the engine must choose itself: with caller rules, while finishing,
            // with a manual choice or entry waiting, or with TX off.
            if (!UseNativeSelection || CallerRulesActive || finishing || !Status.TxEnabled
                || manualCq != null || NextManual() != null) return false;
            // The caller must have been heard in the current RX period; SameRxPeriod allows 500 ms
            // past the slot.
            if (next == null || !SameRxPeriod(next.LastHeardUtc, now)) return false;
            // JTDX already had its chance: decoding finished at least 500 ms after the call was
            // heard, so the engine answers instead.
            if (!Status.Decoding && lastDecodeFinished >= next.LastHeardUtc.AddMilliseconds(500)) return false;
            if (lastCqTime != DateTime.MinValue) {
                // Example FT8: the last CQ slot started at 12:00:00, so JTDX keeps the choice
                // until 12:00:30.5, which is two slots plus 500 ms.
                if (now < lastCqTime.AddSeconds(2 * SlotDuration.TotalSeconds + 0.5)) return true;
            }
            return false;
        }

        private void SetSessionPeriod(bool period, DateTime now) {
            // Changing the period restarts the no-response timer used for the period switch.
            if (sessionPeriod != period) lastResponseAt = now;
            sessionPeriod = period;
        }

        private bool SameRxPeriod(DateTime heard, DateTime now) {
            // Example FT8: a call heard at 12:00:15 stays in the same RX period until 12:00:30.5;
            // a heard time later than now never matches.
            return heard <= now && now < heard.Add(SlotDuration).AddMilliseconds(500);
        }

        /// <summary>
        /// Parses one JTDX log line. The same line is checked in order for a logged QSO, the end of
        /// decoding, an ignored reply request, a double-click selection, our own transmission, a
        /// decode and a TX halt.
        /// </summary>
        public void OnLine(string line, DateTime now) {
            int at = line.IndexOf("QSO logged: ", StringComparison.Ordinal);
            // Logged QSOs update the queues and worked sets even while disarmed. 12 is the length
            // of the QSO logged prefix, and the call is the first word after it.
            if (at >= 0) { string call = line.Substring(at + 12).Trim().Split(' ')[0]; Waiting.Complete(call, RadioTime(line) ?? now); Cqs.Complete(call); if (Status != null && Status.Frequency == sessionFrequency && Status.Mode == sessionMode) workedCallers.Add(CleanCall(call)); if (Monitoring && Status.Frequency == sessionFrequency) monitorTargets.Complete(call); }
            if (!Armed) return;
            // Radio time is preferred, so window checks compare radio clocks; local time is the
            // fallback.
            if (line.EndsWith("  Decoding finished", StringComparison.Ordinal)) lastDecodeFinished = RadioTime(line) ?? now;
            // JTDX could not find the decode we asked it to answer, so the call is dropped from
            // both lists and the contact state is reset. The pattern needs the call bounded by a
            // space, angle brackets or the end of the line.
            if (commandOutstanding && replyTarget != null
                && line.IndexOf("UDP Reply request ignored, decode not found", StringComparison.Ordinal) >= 0
                && Regex.IsMatch(line, "(?:[ <])" + Regex.Escape(replyTarget) + "(?:[ >]|$)")) {
                var missing = replyTarget;
                Waiting.InvalidateCall(missing);
                Cqs.InvalidateCall(missing);
                commandOutstanding = false; loggedCall = null; lastContact = null; ResetContact();
                if (Monitoring) { pending = false; Notice("Строка " + missing + " исчезла из левого окна. Продолжаю мониторинг."); }
                else {
                    // In CQ mode the next step is due at once. replyDuringCq is set when TX is on
                    // with no DX, so Tick may answer another caller during the running CQ.
                    Schedule(now, "Вызов " + missing + " больше не найден в окне JTDX. Жду его повторения; продолжаю очередь.");
                    due = now; replyDuringCq = Status != null && Status.TxEnabled && string.IsNullOrEmpty(Status.DxCall);
                }
                return;
            }
            // The double-click line is parsed only while monitoring or while a native reply to an
            // acknowledgement awaits confirmation.
            var selected = Monitoring || resumedAcknowledgementCall != null ? ReplySelected.Match(line) : Match.Empty;
            if (selected.Success && Monitoring) AdoptManualMonitorCall(selected.Groups[1].Value, RadioTime(line), now);
            // Native Reply is now confirmed; treat its later 73 as the current remote completion.
            if (selected.Success && CleanCall(selected.Groups[1].Value) == resumedAcknowledgementCall) {
                lastRemoteFinalCall = resumedAcknowledgementCall; lastRemoteFinalAt = now;
            }
            // The text ransmitting matches both Transmitting and Retransmitting and skips the
            // pattern for all other lines.
            var tx = line.IndexOf("ransmitting ", StringComparison.Ordinal) >= 0 ? TxMessage.Match(line) : Match.Empty;
            if (tx.Success) Transmitted(tx.Groups[1].Value, RadioTime(line), now);
            // Transmitted can call Stop.
            if (!Armed) return;

            var rx = RxMessage.Match(line);
            if (rx.Success) Decoded(rx.Groups[1].Value, RadioTime(line), now);
            // Armed-only handling of the same log line; the update above has already run.
            int logged = line.IndexOf("QSO logged: ", StringComparison.Ordinal);
            if (logged >= 0) {
                string call = line.Substring(logged + 12).Trim().Split(' ')[0];
                // Monitoring counts only logs for its own selected or waiting station.
                if (Monitoring && CleanCall(call) != selectedQueuedCall && CleanCall(call) != waitingCall) return;
                if (Awaiting73 && now < waitUntil && CleanCall(call) != waitingCall) { Stop("Записана другая связь до окончания ожидания 73. Автомат выключен.", true); return; }
                // The same call logged again within 120 s is a duplicate line and is not counted
                // twice.
                if (call.Length > 0 && (call != loggedCall || (now - loggedAt).TotalSeconds > 120)) {
                    sentAcknowledgedReports.Remove(CleanCall(call));
                    loggedCall = call; loggedAt = now;
                    LoggedCount++;
                    var row = SessionRow(CleanCall(call));
                    row.LoggedUtc = RadioTime(line) ?? now;
                    completedCurrent = true;
                    // A log that arrives before any terminal transmission was seen starts the 73
                    // wait here.
                    if (waitingCall == null) BeginWaiting(CleanCall(call), now, RadioTime(line));
                    Notice("QSO в журнале: " + call + (Awaiting73 ? ". Ожидаю заключительное 73." : "."));
                }
            }

            // Everything below handles Halt Tx lines. reason starts at that text, which the halt
            // patterns anchor on.
            int halt = line.IndexOf("Halt Tx", StringComparison.Ordinal);
            if (halt < 0) return;
            string reason = line.Substring(halt);
            // This is the halt requested after a call limit or to yield to a caller.
            if (stoppingRetry != null && reason.IndexOf("UDP request", StringComparison.Ordinal) >= 0) { ContinueAfterRetry(stoppingRetry, now); return; }
            // This is the halt requested at the end of a CQ or of a 73 wait. cqHaltAcknowledged is
            // set only during a CQ listen, and Tick then waits for TX to go off.
            if (cqHaltExpected && reason.IndexOf("UDP request", StringComparison.Ordinal) >= 0) { cqHaltExpected = false; cqHaltAcknowledged = cqListening; unexplainedStop = null; return; }
            bool finHalt = reason.IndexOf(": FIN, end of QSO", StringComparison.Ordinal) >= 0;
            bool finished = reason.IndexOf("end of QSO", StringComparison.Ordinal) >= 0
                || reason.IndexOf("S73, none received", StringComparison.Ordinal) >= 0
                || reason.IndexOf("SRR73, none received", StringComparison.Ordinal) >= 0;
            // How long after a log a finished halt still belongs to it: two slots per wait period
            // plus 30 s, and at least 120 s. Example FT8 with five periods: 5 × 30 + 30 = 180 s.
            double callingMargin = Math.Max(120, sessionWaitPeriods * (sessionMode == "FT4" ? 15 : 30) + 30);
            bool loggedNow = loggedCall != null && loggedCall == lastContact
                && (now - loggedAt).TotalSeconds < callingMargin;
            // JTDX's own FIN halt counts when the final from our waiting peer arrived no more than
            // two slots before it.
            bool nativeFinish = finHalt && receivedFinalAt != null
                && waitingCall == lastContact && now >= receivedFinalAt && now - receivedFinalAt.Value <= SlotDuration + SlotDuration;
            string haltPeer = waitingCall ?? selectedQueuedCall ?? attemptCall;
            // A busy-frequency halt concerns our current target only when the peer we own is also
            // the last DX contact.
            bool busyTarget = Monitoring && BusyTargetHalt.IsMatch(reason);
            bool busyCurrentTarget = busyTarget && haltPeer != null && haltPeer == lastContact;
            bool noDecode = NoDecodeHalt.IsMatch(reason);
            bool nativeCounter = reason.IndexOf("counter triggered", StringComparison.Ordinal) >= 0;
            // Counter and no-decode halts are JTDX ending a call on its own, except in hound mode.
            bool nativeContact = reason.IndexOf("m_houndMode", StringComparison.Ordinal) < 0
                && (nativeCounter || noDecode);
            // While monitoring without a current peer, JTDX's own busy or counter halts are ignored.
            if (Monitoring && haltPeer == null && (busyTarget || nativeContact)) return;
            // Treated as the current call ending: a busy current target, a counter halt, or a
            // no-decode halt while a contact is known.
            bool syntheticCurrent = busyCurrentTarget || nativeContact && (nativeCounter || !string.IsNullOrEmpty(lastContact));
            // A halt ends an exchange cleanly only if TX was on at some point in this session, or
            // for a busy current target.
            if (everEnabled || busyCurrentTarget)
                if ((finished && loggedNow)
                    || nativeFinish
                    || syntheticCurrent) {
                    // With no log and no 73 wait, the call failed, so the station is paused and
                    // the next step is chosen. ContinueAfterRetry clears stoppingRetry, so
                    // cqHaltExpected is set to absorb a later UDP request halt line from our own
                    // RequestHalt.
                    if (syntheticCurrent && !loggedNow && waitingCall == null) {
                        if (stoppingRetry != null) cqHaltExpected = true;
                        ContinueAfterRetry(stoppingRetry ?? lastContact, now, busyCurrentTarget, noDecode);
                        return;
                    }
                    // An accepted end: the current DX may be cleared, and the next step runs at
                    // once.
                    unexplainedStop = null;
                    allowClearDx = true;
                    pendingOwner = waitingCall ?? lastContact;
                    Schedule(now, Awaiting73 ? "Ожидаю 73 от " + waitingCall + ": ответных периодов — " + sessionWaitPeriods + "." : Monitoring ? "Обмен с целью завершён. Возвращаюсь на приём." : syntheticCurrent ? "JTDX завершил вызов. Выбираю следующую станцию или CQ." : "Завершение подтверждено: следующая станция или CQ");
                    due = now;
                    return;
                }
            // Any other halt is unexpected. JTDX has already halted, so no further halt is sent.
            Stop("JTDX остановлен. Автомат выключен: " + reason, false);
        }

        /// <summary>
        /// Ends a failed call to a station. The notice names the cause: a busy target, yielding to
        /// a new caller, no decode, or the attempt limit. The station is paused in the caller queue
        /// and marked failed in the CQ list, contact state is cleared, and the next step is
        /// scheduled at once with clearing of that DX allowed.
        /// </summary>
        private void ContinueAfterRetry(string call, DateTime now, bool busyTarget = false, bool noDecode = false) {
            string next = Monitoring ? "Возвращаюсь на приём." : "Выбираю следующую станцию или CQ.";
            string suffix = string.IsNullOrEmpty(call) ? "" : " " + call;
            string reason = "JTDX завершил вызов" + suffix + ". " + next;
            if (busyTarget) reason = "JTDX прервал вызов " + call + ". Продолжаю мониторинг.";
            else if (yieldingToCaller) reason = "Нет ответа от " + call + ". Отвечаю станции, которая зовёт нас сейчас.";
            else if (noDecode) reason = "JTDX не декодировал станцию " + call + ". " + next;
            else if (attemptCall == call && initialTransmissions >= sessionCallAttempts && !attemptAnswered)
                reason = "Лимит попыток " + call + " исчерпан. " + next;
            Waiting.Pause(call, "Нет ответа", now);
            Cqs.Failed(call, now, Monitoring);
            ResetContact(); ResetCqRound(false, true); loggedCall = null; unexplainedStop = null;
            allowClearDx = true; pendingOwner = call; hunting = false;
            Schedule(now, reason); due = now;
        }

        /// <summary>
        /// Plans the next step 900 ms ahead, with a 45 s limit after which Tick stops the session;
        /// during a 73 wait, the limit extends to 30 s past waitUntil.
        /// </summary>
        private void Schedule(DateTime now, string reason) {
            pending = true; commandOutstanding = replyDuringCq = false;
            due = now.AddMilliseconds(900); expires = now.AddSeconds(45);
            if (Awaiting73 && waitUntil.AddSeconds(30) > expires) expires = waitUntil.AddSeconds(30);
            Notice(reason);
        }

        private static string CleanCall(string call) { return Callsign.Clean(call); }

        /// <summary>
        /// Upper-cased words split on spaces, with empty entries removed.
        /// </summary>
        private static string[] Words(string text) { return text.ToUpperInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); }

        // JTDX writes UTC yyyyMMdd_HHmmss.fff; the seconds-only form is accepted too.
        private static DateTime? RadioTime(string line) {
            // Index 15 holds the dot of the millisecond form, which is 19 characters long. Both
            // forms are read as UTC, and a line without a timestamp yields null.
            var start = line.Length >= 19 && line[15] == '.' ? line.Substring(0, 19) : null;
            if (start != null && DateTime.TryParseExact(start, "yyyyMMdd_HHmmss.fff", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var fine)) return fine;
            if (line.Length < 15 || !DateTime.TryParseExact(line.Substring(0, 15), "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var exact)) return null;
            return exact;
        }

        /// <summary>
        /// Clears everything tied to one exchange: the 73 wait, attempt counting, retry and
        /// reverse-73 flags, and the selected or targeted calls.
        /// </summary>
        private void ResetContact() {
            sessionContact = null;
            waitingCall = null; received73 = false; missing73Recorded = false; terminalRadioTime = null;
                receivedFinalAt = lastTerminalSlot = firstTerminalSlot = null;
            terminalHaltRequested = sentTerminalAcknowledgement = false;
            reverse73 = reverseNeedsReply = repeatSentInSilentWindow = false; allowClearDx = false; pendingOwner = attemptCall = null;
            initialTransmissions = 0; attemptAnswered = false; lastRemoteFinalCall = null; callLimitExceeded = yieldingToCaller = false; stoppingRetry = null;
            lastInitialSlot = lastAttemptReplySlot = -1; resumedAcknowledgementCall = null; replyTarget = selectedQueuedCall = null; replyDuringCq = false;
            expectedPeriod = null; activeSearchCall = null; completedCurrent = false; manualMonitorCall = incomingMonitorCall = null;
        }

        /// <summary>
        /// Starts a new CQ round. keepCount keeps the count of unanswered CQs, and keepPendingHalt
        /// keeps an expected halt, so its log line is still recognised.
        /// </summary>
        private void ResetCqRound(bool keepCount = false, bool keepPendingHalt = false) {
            if (!keepCount) cqCount = 0;
            lastCqSlot = -1; lastCqTime = DateTime.MinValue;
            cqThreshold = cqTxSeen = cqTxEnded = cqListening = false;
            if (!keepPendingHalt) cqHaltExpected = false;
            cqHaltAcknowledged = periodSwitchHalt = false;
        }

        /// <summary>
        /// FT8 slots last 15 s and FT4 slots 7.5 s; any other mode is timed as FT8.
        /// </summary>
        private TimeSpan SlotDuration { get { return TimeSpan.FromSeconds(sessionMode == "FT4" ? 7.5d : 15d); } }

        private long SlotNumber(DateTime time) {
            // Adds 500 ms before dividing, so a time up to half a second early counts as the next
            // slot. Example FT8: 12:00:14.6 falls in the slot that starts at 12:00:15.
            return (time.Ticks + TimeSpan.FromMilliseconds(500).Ticks) / SlotDuration.Ticks;
        }

        /// <summary>
        /// Inverse of SlotNumber, as a UTC time.
        /// </summary>
        private DateTime SlotStart(long slot) { return new DateTime(slot * SlotDuration.Ticks, DateTimeKind.Utc); }

        // Count only actually transmitted CQ slots.
        private void TrackCq(DateTime time, DateTime now) {
            // The same slot reported again is ignored.
            long number = SlotNumber(time);
            if (number == lastCqSlot) return;
            var cqSlotStart = SlotStart(number);
            // Once the search threshold was reached and that CQ was really sent, a new CQ is
            // tolerated only as JTDX restarting CQ in our period: native selection, an even number
            // of slots later, and no expected halt. Anything else stops the session.
            if (Options.SearchEnabled && cqThreshold && cqCount >= Options.CqAttemptsBeforeSearch && cqTxSeen) {
                long progress = number - lastCqSlot;
                bool nativeInterruption = UseNativeSelection && !commandOutstanding && Status != null && Status.TxEnabled
                    && !cqHaltExpected && unexplainedStop == null && progress >= 2 && progress % 2 == 0;
                if (!nativeInterruption) {
                    Stop("JTDX начал CQ вне ожидаемого периода. AutoCQ выключен.", true);
                    return;
                }
                // Enters the CQ listen; the next step is due two slots after the previous CQ
                // started, at the end of its reply period.
                if (!cqListening) { due = lastCqTime.AddTicks(2 * SlotDuration.Ticks); expires = now.AddSeconds(45); }
                cqListening = pending = true; replyDuringCq = false;
                Notice("JTDX начал CQ. Жду его Автовыбор или окончания передачи для продолжения поиска.");
            }
            // Example FT8 with three CQs before search and search on: the third sent slot sets
            // cqThreshold, and Tick then listens out the reply period and starts searching.
            lastCqSlot = number;
            lastCqTime = cqSlotStart;
            cqCount++;
            // The new slot counts as sent only if JTDX is already transmitting; otherwise OnStatus
            // sets it later.
            cqTxSeen = Status != null && Status.Transmitting;
            cqTxEnded = false;
            if (Options.SearchEnabled && (cqCount >= Options.CqAttemptsBeforeSearch || hunting) || manualCq != null || finishing) cqThreshold = true;
        }

        /// <summary>
        /// Records the operator's choice of a heard station to call after the current exchange. It
        /// throws when disarmed, when finishing or past the deadline, when the station is excluded,
        /// or when there is no fresh message from it.
        /// </summary>
        public void SelectCq(string call, DateTime now) {
            if (!Armed) throw new InvalidOperationException("Автомат выключен.");
            if (finishing || now >= SessionDeadline) throw new InvalidOperationException("Время вышло: завершается текущая связь и очередь. Новый поиск не запускается.");
            if (!CanCall(call)) throw new InvalidOperationException("Станция входит в исключения DXCC.");
            CqStation row = Cqs.Find(call);
            if (!Cqs.Fresh(row, now)) throw new InvalidOperationException("В левом окне нет свежего сообщения от этой станции.");
            manualCq = row.Call;
            // With a CQ round running and no exchange, the threshold is raised, so Tick ends CQ
            // and calls the choice.
            if (waitingCall == null && string.IsNullOrEmpty(Status.DxCall) && lastCqTime != DateTime.MinValue) cqThreshold = true;
            Notice(Monitoring ? "Ручной выбор " + row.Call + ". Вызову после текущей связи, затем продолжу мониторинг." : "Выбрана станция " + row.Call + ". Вызов после текущей связи и ответов на ваш позывной.");
        }

        /// <summary>
        /// Adopts a station the operator double-clicked in JTDX while monitoring. The call must
        /// parse, must not be ours, already selected or owning the step, must be allowed, and must
        /// arrive before the deadline; its log time must fall within the session, at most 1 s ahead
        /// and 3 s old.
        /// </summary>
        private void AdoptManualMonitorCall(string call, DateTime? selectedAt, DateTime now) {
            call = Callsign.Parse(call);
            if (!Monitoring || call == null || call == selectedQueuedCall || call == pendingOwner || call == CleanCall(Status.DeCall)
                || !CanCall(call) || finishing || now >= SessionDeadline || selectedAt == null
                || selectedAt.Value < sessionStartedAt || selectedAt.Value > now.AddSeconds(1)
                || now - selectedAt.Value > TimeSpan.FromSeconds(3)) return;
            // An unconfirmed TX pick for another call blocks this one; Tick will stop monitoring
            // at that pick's deadline.
            if (unconfirmedMonitorCall != null && call != unconfirmedMonitorCall) return;
            // The previous exchange is closed first, so its confirmed 73 is not lost.
            CompleteConfirmedContact();
            ResetContact(); ResetCqRound(); pending = false; loggedCall = null; unexplainedStop = null; manualCq = null;
            unconfirmedMonitorCall = null;
            manualMonitorCall = selectedQueuedCall = lastContact = call;
            // The call is marked attempted in the CQ list. The command stays outstanding for 6 s
            // unless the status already shows TX on for it, which confirms it at once.
            Cqs.Retry(call); Cqs.Attempt(call, now); commandOutstanding = true;
            commandDeadline = now.AddSeconds(6); replyTarget = call;
            if (Status.TxEnabled && CleanCall(Status.DxCall) == call) { SetSessionPeriod(Status.TxFirst, now); commandOutstanding = false; replyTarget = null; everEnabled = true; }
            Notice("Ручной вызов " + call + " в JTDX. После связи или лимита вызовов продолжу мониторинг.");
        }

        public void AddQueuedCall(string call, DateTime now) {
            // Our own call is refused before the entry reaches the queue.
            call = Callsign.RequireDirect(call); EnsureOtherCall(call);
            Waiting.Add(call, now); Cqs.Retry(call);
        }

        public void RenameQueuedCall(string oldCall, string newCall) {
            newCall = Callsign.RequireDirect(newCall); EnsureOtherCall(newCall);
            // Renaming to the same cleaned call does nothing.
            if (Callsign.Clean(oldCall) == newCall) return;
            Waiting.Rename(oldCall, newCall); Cqs.Retry(newCall);
        }

        public void RetryQueuedCall(string call) { Waiting.Retry(call); Cqs.Retry(call); }

        private void EnsureOtherCall(string call) {
            if (Status != null && call == CleanCall(Status.DeCall)) throw new InvalidOperationException("Введите позывной другой станции.");
        }

        private WaitingStation FreshCaller(DateTime now, string exceptCall = null) {
            // Eligible callers have a new decode heard within the last two slots, are not the
            // excluded call, and when finishing in monitoring must fall within the session.
            bool eligible(WaitingStation row) { return row.Call != exceptCall && row.Decode.IsNew && row.LastHeardUtc <= now && now - row.LastHeardUtc < SlotDuration + SlotDuration && CallerWithinSession(row); }
            // Monitoring may change the TX period to answer; CQ mode keeps its period for fresh
            // callers.
            return RankedCaller(Monitoring, eligible);
        }

        /// <summary>
        /// Not-yet-worked callers come first; only when none qualifies is a repeat caller from this
        /// band and mode taken.
        /// </summary>
        private WaitingStation RankedCaller(bool allowPeriodChange, Predicate<WaitingStation> eligible = null) {
            var first = PriorityCaller(allowPeriodChange, eligible == null ? (Predicate<WaitingStation>)(row => !workedCallers.Contains(row.Call)) : row => !workedCallers.Contains(row.Call) && eligible(row));
            return first ?? PriorityCaller(allowPeriodChange, eligible);
        }

        /// <summary>
        /// Callers from priority DXCCs come first when configured, then any allowed caller.
        /// </summary>
        private WaitingStation PriorityCaller(bool allowPeriodChange, Predicate<WaitingStation> eligible) {
            if (HasPriorityCountries) {
                var priority = Waiting.Next(Status, allowPeriodChange, CanCallWithPriority, eligible);
                if (priority != null) return priority;
            }
            return Waiting.Next(Status, allowPeriodChange, CanCall, eligible);
        }

        // Fresh callers first, then the rest of the queue.
        private WaitingStation NextCaller(DateTime now) {
            var exact = FreshCaller(now);
            if (exact != null) return exact;
            // The fallback allows a period change; in monitoring it still needs a new decode heard
            // by now and within the session.
            return RankedCaller(true, row => !Monitoring || row.Decode.IsNew && row.LastHeardUtc <= now && CallerWithinSession(row));
        }

        private bool CallerWithinSession(WaitingStation row) {
            // Restricts callers only in monitoring while finishing: a caller queued or heard
            // before the deadline is still answered.
            return !Monitoring || !finishing || row.QueuedUtc < SessionDeadline || row.LastHeardUtc < SessionDeadline;
        }

        /// <summary>
        /// Starts a reply to a queued caller. It clears the search and the CQ round, expects the TX
        /// period that ReplyFirst derives from the decode, and records the call as target and
        /// selection so OnStatus can confirm it.
        /// </summary>
        private void ReplyToQueuedCaller(WaitingStation next) {
            hunting = false; ResetCqRound();
            expectedPeriod = CallerQueue.ReplyFirst(next.Decode, sessionMode);
            replyTarget = selectedQueuedCall = lastContact = next.Call;
            if (Monitoring) incomingMonitorCall = next.Call;
            // When the caller sent an acknowledgement, the double-click line confirming our reply
            // makes our next 73 to it count as answering their final.
            if (CallerQueue.IsAcknowledgement(next.Decode)) resumedAcknowledgementCall = next.Call;
            ReplyCommands++;
            Notice((Monitoring ? "Входящий вызов в мониторинге: "
                : !finishing && HasPriorityCountries && IsPriorityCall(next.Call) ? "Отвечаю из очереди, приоритет DXCC: " : "Отвечаю из очереди: ") + next.Call + ".");
            (RequestCallerReply ?? RequestReply)(next.Decode.Copy());
        }

        private bool CanCallWithPriority(string call) { return CanCall(call) && IsPriorityCall(call); }

        /// <summary>
        /// The next manual queue entry, skipping our own call and excluded ones; null before the
        /// first status.
        /// </summary>
        private WaitingStation NextManual() {
            return Status == null ? null : Waiting.NextManual(Status.DeCall, CanCall);
        }

        /// <summary>
        /// Picks a heard station to call. It returns none while finishing; otherwise it tries the
        /// operator's choice if still fresh and allowed, then a priority station, then, only while
        /// searching and not switching period, the next left-pane station.
        /// </summary>
        private CqStation NextCq(DateTime now, bool switchPeriod) {
            if (finishing) return null;
            if (manualCq != null) {
                var selected = Cqs.Find(manualCq);
                if (Cqs.Fresh(selected, now) && CanCall(selected.Call)) return selected;
                // A stale manual choice is dropped with a notice rather than kept.
                Notice("Выбранное сообщение устарело: " + manualCq + ". Ожидаю свежий приём.");
                manualCq = null;
            }
            if (HasPriorityCountries) { var priority = NextPriorityCq(now); if (priority != null) return priority; }
            if (switchPeriod || !hunting || !Options.SearchEnabled) return null;
            // When search is enabled, cycle available left-pane CQ/73 stations.
            return Cqs.Next(now, CanCall, false, Waiting.CanUseCq, false);
        }

        private CqStation NextPriorityCq(DateTime now) {
            return Cqs.Next(now, CanCallWithPriority, Options.PriorityAfter73, Waiting.CanUseCq, false);
        }

        /// <summary>
        /// Starts the 73 wait for a peer only once; it lasts two slots per wait period. Example FT8
        /// with three periods: 90 s.
        /// </summary>
        private void BeginWaiting(string peer, DateTime now, DateTime? radioTime) {
            if (waitingCall == peer) return;
            waitingCall = peer; received73 = false; missing73Recorded = false; terminalRadioTime = radioTime;
            waitUntil = now.AddSeconds(SlotDuration.TotalSeconds * 2 * sessionWaitPeriods);
            Notice("Жду 73 от " + peer + ": ответных периодов — " + sessionWaitPeriods + ".");
        }

        /// <summary>
        /// Records our RR73, RRR or 73 to a peer. A new peer drops the previous terminal state. The
        /// first terminal re-bases waitUntil on the start of its slot, and later repeats only move
        /// lastTerminalSlot. Example FT4 with two periods and a terminal in the 12:00:07.5 slot:
        /// the wait lasts until 12:00:37.5.
        /// </summary>
        private void TerminalTransmitted(string peer, DateTime now, DateTime? radioTime, bool acknowledgement) {
            if (waitingCall != peer) { lastTerminalSlot = firstTerminalSlot = receivedFinalAt = null; terminalHaltRequested = reverse73 = reverseNeedsReply = repeatSentInSilentWindow = false; }
            BeginWaiting(peer, now, radioTime);
            sentTerminalAcknowledgement = acknowledgement;
            var reception = SlotStart(SlotNumber(radioTime ?? now));
            lastTerminalSlot = reception;
            if (firstTerminalSlot != null) return;
            firstTerminalSlot = reception;
            waitUntil = reception.AddTicks(2 * SlotDuration.Ticks * sessionWaitPeriods);
        }

        /// <summary>
        /// One session row per run of the same call; a different call appends a new row.
        /// </summary>
        private SessionContact SessionRow(string call) {
            if (sessionContact == null || sessionContact.Call != call) { sessionContact = new SessionContact { Call = call }; Session.Contacts.Add(sessionContact); }
            return sessionContact;
        }

        /// <summary>
        /// Counts a confirmation at most once per exchange.
        /// </summary>
        private void Confirm73(string reason, DateTime at) {
            if (received73) return;
            received73 = true;
            ConfirmedCount++;
            SessionRow(waitingCall).ConfirmedUtc = at;
            Notice(reason);
        }

        // Completes a confirmed exchange for which JTDX wrote no log row.
        private void CompleteConfirmedContact() {
            // Needs a waiting peer and a completion time; a finished reverse exchange falls back
            // to our last terminal slot. completedCurrent limits this to once per exchange.
            if (completedCurrent || waitingCall == null) return;
            var finished = receivedFinalAt;
            if (reverse73 && received73 && !reverseNeedsReply) finished = finished ?? lastTerminalSlot;
            if (finished == null) return;
            completedCurrent = true;
            workedCallers.Add(waitingCall);
            Waiting.Complete(waitingCall, finished.Value);
            sentAcknowledgedReports.Remove(waitingCall);
            Cqs.Complete(waitingCall);
            if (Monitoring) monitorTargets.Complete(waitingCall);
            Notice("QSO с " + waitingCall + " подтверждено, но в журнале JTDX нет записи. Продолжаю работу.");
        }

        /// <summary>
        /// Reacts to our own transmission from the log. A CQ is checked and counted by TrackCq. A
        /// message to another station must carry our call as its second word and is classed as a
        /// terminal (RR73, RRR, 73) or as an initial call with a report, a grid or a bare call
        /// pair.
        /// </summary>
        private void Transmitted(string text, DateTime? radioTime, DateTime now) {
            string[] words = Words(text);
            bool callsignPair = CallerQueue.IsCallsignPair(words);
            if (words.Length < 3 && !callsignPair) return;
            if (words[0] == "CQ") {
                if (Monitoring) { Stop("JTDX начал общий вызов во время мониторинга. Мониторинг выключен.", true); return; }
                // A CQ while a 73 exchange is still open ends the session; the Armed check then
                // skips counting it.
                if ((Awaiting73 && now < waitUntil) || ReverseExchangePending) Stop("CQ начался до окончания обмена 73. Автомат выключен.", true);
                if (Armed) TrackCq(radioTime ?? now, now);
                return;
            }
            // Any directed transmission ends the CQ round but keeps an expected halt.
            ResetCqRound(false, cqHaltExpected);
            string call = CleanCall(words[0]);
            string own = CleanCall(words[1]);
            // Transmissions whose second word is not our call are ignored.
            if (Status != null && !string.IsNullOrEmpty(Status.DeCall) && own != CleanCall(Status.DeCall)) return;
            // Monitoring may transmit only to its selected station or to the owner of the
            // scheduled step.
            if (Monitoring && call != selectedQueuedCall && call != pendingOwner) { Stop("JTDX начал передачу вне цели мониторинга. Мониторинг выключен.", true); return; }
            if (call != waitingCall && ((Awaiting73 && now < waitUntil) || ReverseExchangePending)) { Stop("Передача другой станции началась до окончания ожидания 73. Автомат выключен.", true); return; }
            lastContact = call;
            string report = callsignPair ? "" : words[2];
            if (report == "RR73" || report == "RRR") {
                // A final sent to a new station forgets the previous remote final.
                if (waitingCall != call) lastRemoteFinalCall = null;
                TerminalTransmitted(call, now, radioTime, true); return;
            }
            if (report == "73") {
                var previousTerminal = lastTerminalSlot;
                TerminalTransmitted(call, now, radioTime, false);
                // Our 73 within two minutes of the peer's RR73 or RRR makes this a reverse
                // exchange that our 73 completes.
                if (lastRemoteFinalCall == call && now - lastRemoteFinalAt < TimeSpan.FromMinutes(2)) {
                    reverse73 = true;
                    // The first 73 after a received remote terminal may be only repeating the
                    // original final, which the repeating station has not yet reported receiving.
                    if (previousTerminal != lastTerminalSlot && (!received73 || reverseNeedsReply)) { waitUntil = lastTerminalSlot.Value.AddTicks(2 * SlotDuration.Ticks); reverseNeedsReply = repeatSentInSilentWindow = false; }
                    else if (previousTerminal != lastTerminalSlot && !reverseNeedsReply) repeatSentInSilentWindow = true;
                    Confirm73(call + " передал RR73; наше 73 завершает обмен.", radioTime ?? now); return;
                }
                return;
            }
            // An initial call to a station, counted per distinct slot until it answers. Example
            // with three call attempts: the fourth unanswered slot sets callLimitExceeded, and
            // Tick halts the call.
            if (callsignPair || Report.IsMatch(report) || Grid.IsMatch(report)) {
                if (attemptCall != call) { attemptCall = call; initialTransmissions = 0; attemptAnswered = false; lastInitialSlot = -1; callLimitExceeded = false; lastAttemptReplySlot = -1; }
                // A word starting with R means the peer already answered; its send time lets
                // OnDecode spot a late RR73 or RRR.
                if (report.StartsWith("R", StringComparison.Ordinal)) sentAcknowledgedReports[call] = radioTime ?? now;
                if (report.StartsWith("R", StringComparison.Ordinal)) attemptAnswered = true;
                if (!attemptAnswered) {
                    long n = SlotNumber(radioTime ?? now); if (n != lastInitialSlot) { initialTransmissions++; lastInitialSlot = n; } callLimitExceeded = initialTransmissions > sessionCallAttempts;
                }
            }
        }

        /// <summary>
        /// Handles a decoded message addressed to our own call, from the log or from UDP. It
        /// updates the no-response timer, whether the attempted station answered, and the 73
        /// confirmation state.
        /// </summary>
        private void Decoded(string text, DateTime? radioTime, DateTime now) {
            string[] words = Words(text);
            if (words.Length < 2 || Status == null || CleanCall(words[0]) != CleanCall(Status.DeCall)) return;
            bool callsignPair = CallerQueue.IsCallsignPair(words);
            if (words.Length == 2 && !callsignPair) return;
            string peer = CleanCall(words[1]);
            string report = callsignPair ? "" : words[2];
            bool ack = CallerQueue.IsAcknowledgement(report);
            // A message counts as a real answer when the peer is allowed and sent a call pair or a
            // caller report, or, while we wait for that peer, a 73 or an acknowledgement.
            bool fromCaller = CanCall(peer) && (callsignPair || CallerQueue.IsCaller(report) || (waitingCall == peer && (report == "73" || ack)));
            // Only answers at most two slots old reset the period-switch timer.
            if (fromCaller && (radioTime == null || now - radioTime.Value <= SlotDuration + SlotDuration)) lastResponseAt = now;
            if (peer == attemptCall && Report.IsMatch(report)) attemptAnswered = true;
            // Records a reply in a slot after our last initial call, which Tick uses to decide
            // whether to yield to another caller.
            if (peer == attemptCall && radioTime != null && lastInitialSlot >= 0 && SlotNumber(radioTime.Value) > lastInitialSlot && fromCaller) lastAttemptReplySlot = SlotNumber(radioTime.Value);
            // Ignore a terminal decoded from before our own terminal transmission.
            if (report == "73" || ack) {
                if (waitingCall == peer && terminalRadioTime != null && radioTime != null
                    && radioTime.Value < terminalRadioTime.Value) return;
            }
            // A final counts only if decoded in a slot after our last terminal, at most 2 s ahead
            // of now and at most two slots old.
            bool finalAfterTerminal = peer == waitingCall && lastTerminalSlot != null && radioTime != null
                && SlotNumber(radioTime.Value) > SlotNumber(lastTerminalSlot.Value)
                && radioTime.Value <= now.AddSeconds(2) && now - radioTime.Value <= SlotDuration + SlotDuration;
            if (ack) {
                lastRemoteFinalCall = peer; lastRemoteFinalAt = now;
                if (finalAfterTerminal) {
                    if (reverse73) {
                        reverseNeedsReply = true;   // completed only after our 73 is decoded.
                    } else if (sentTerminalAcknowledgement) {
                        // Without a reverse exchange, an RR73 or RRR confirms only if our own
                        // terminal was an acknowledgement.
                        receivedFinalAt = radioTime;
                        Confirm73("Получено заключительное " + report + " от " + peer + ".", radioTime ?? now);
                    }
                }
            }
            // A 73 from the waiting peer confirms even outside finalAfterTerminal, but then no
            // completion time is set.
            if (report != "73" || waitingCall != peer) return;
            if (finalAfterTerminal) { receivedFinalAt = radioTime; if (reverse73) reverseNeedsReply = false; }
            Confirm73("Получено заключительное 73 от " + peer + ".", radioTime ?? now);
        }

        /// <summary>
        /// Decides when the 73 wait ends and the next step may run: a 73 arrived and a slot passed,
        /// or the reply window closed without one, or the first window is nearly over with JTDX
        /// idle. It schedules the step and halts TX when enabled. It returns true only when a halt
        /// was requested, so that Tick stops for this round.
        /// </summary>
        private bool FinishTerminal(DateTime now) {
            if (waitingCall == null || pending || commandOutstanding || Status == null || cqHaltExpected || unexplainedStop != null) return false;
            string current = CleanCall(Status.DxCall);
            if (current.Length > 0 && current != waitingCall) return false;
            // From one slot before waitUntil, a 73 still awaited lets an idle JTDX be halted.
            bool firstWindow = firstTerminalSlot != null && now >= waitUntil.Subtract(SlotDuration);
            bool secondWindow = received73 && (firstTerminalSlot == null || now >= firstTerminalSlot.Value.Add(SlotDuration))
                && (!reverse73 || !reverseNeedsReply && ReplyWindowComplete(waitUntil, now));
            bool repeatWindow = !received73 && ReplyWindowComplete(waitUntil, now);
            bool completedWindow = repeatWindow && lastTerminalSlot != null && lastTerminalSlot.Value >= waitUntil;
            // While JTDX transmits, the step waits unless our last terminal already went past the
            // wait or our repeat 73 fell in the silent window.
            bool sendService = (secondWindow || repeatWindow) && !Status.Decoding && (!Status.Transmitting || completedWindow || repeatSentInSilentWindow);
            bool pendingHalt = Awaiting73 && firstWindow && !Status.Transmitting;
            if (!sendService && !pendingHalt) return false;
            pendingOwner = waitingCall; allowClearDx = true;
            Schedule(now, Awaiting73 ? "Дослушиваю заключительное 73 от " + waitingCall + "." : Monitoring ? "Связь завершена. Возвращаюсь на приём." : "Связь завершена. Выбираю следующую станцию или CQ.");
            due = now;
            // With TX already off there is nothing to halt, and Tick continues.
            if (!Status.TxEnabled) return false;
            terminalHaltRequested = true; cqHaltExpected = true;
            RequestHalt(); return true;
        }

        /// <summary>
        /// Feeds every UDP decode to both lists. For an armed session it then processes new on-air
        /// decodes of the session mode and detects late acknowledgements to reports we sent.
        /// </summary>
        public void OnDecode(DecodedMessage decode, DateTime now) {
            Waiting.Observe(decode, Status, waitingCall ?? selectedQueuedCall, now, !finishing);
            Cqs.Observe(decode, Status, now, !UseNativeSelection || !decode.IsNew);
            if (!Armed || Status == null || decode.OffAir || !decode.IsNew || string.IsNullOrEmpty(decode.Message)) return;
            // Mode markers: FT8 decodes carry a tilde, FT4 decodes a colon or plus; any other
            // decode is ignored.
            if (sessionMode == "FT8" && decode.Mode != "~" || sessionMode == "FT4" && decode.Mode != ":" && decode.Mode != "+") return;
            var received = decode.UtcTime(now);
            Decoded(decode.Message, received, now);
            if (Status.Frequency != sessionFrequency || Status.Mode != sessionMode) return;
            var words = Words(decode.Message);
            // A late RR73 or RRR must arrive after our R report to that station and within five
            // minutes; in CQ mode, the station is then queued to finish the contact.
            if (words.Length != 3 || !CallerQueue.IsAcknowledgement(words[2])) return;
            string peer = CleanCall(words[1]);
            DateTime sent;
            if (!sentAcknowledgedReports.TryGetValue(peer, out sent) || received <= sent || received - sent > TimeSpan.FromMinutes(5)) return;
            if (!Monitoring && Waiting.QueueAcknowledgement(decode, Status, waitingCall ?? selectedQueuedCall, now, !finishing))
                Notice("Получено позднее " + words[2] + " от " + peer + ". Позывной в очереди на завершение связи.");
        }

        private void ExpireWaiting(DateTime now) {
            // The station JTDX is working is protected from expiry only while TX is on or
            // transmitting.
            string live = Status != null && (Status.TxEnabled || Status.Transmitting) ? Status.DxCall : null;
            Waiting.Expire(now, TimeSpan.FromMinutes(Options.QueueMinutes), live, waitingCall ?? selectedQueuedCall);
        }

        // The radio callback means the RX slot is closed; keep the 500 ms message deadline.
        private bool ReplyWindowComplete(DateTime boundary, DateTime now) {
            // Example FT8 with a boundary of 12:01:00: the RX window closed at 12:00:45, so a
            // Decoding finished line at 12:00:45.5 or later completes it early.
            DateTime rxWindowClose = boundary.Subtract(SlotDuration);
            return now >= boundary || lastDecodeFinished >= rxWindowClose.AddMilliseconds(500);
        }

        public bool IsMonitorCandidate(CqStation row, DateTime now) {
            // True for a fresh, suitable message from a monitoring target that may still be tried.
            return Monitoring && IsMonitorMessage(row, now) && monitorTargets.CanTry(row.Call);
        }

        private bool IsMonitorMessage(CqStation row, DateTime now) {
            // Fresh means within two slots plus 500 ms. A sign-off of 73, RRR or RR73 qualifies,
            // as does a message without a sign-off that is not a QRZ call.
            return now - row.HeardUtc <= SlotDuration + SlotDuration + TimeSpan.FromMilliseconds(500)
                && (row.Signoff == "73" || row.Signoff == "RRR" || row.Signoff == "RR73"
                    || (row.Signoff == null && !row.Decode.Message.TrimStart().StartsWith("QRZ ", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Explains to the operator why a heard station would or would not be called. The checks
        /// run in order, the first match wins, and the last checks name the exchange or incoming
        /// caller that would come first.
        /// </summary>
        public string ExplainCq(string call, DateTime now) {
            CqStation row = Cqs.Find(call);
            if (!CanCall(call)) return "Действует исключение DXCC.";
            if (Status != null && CleanCall(Status.DxCall) == call && Status.TxEnabled) return "Эта станция уже выбрана в JTDX.";
            if (row == null) return "В списке ещё нет принятого CQ, 73, RRR или RR73 от этой станции.";
            if (row.Busy) return (string.IsNullOrEmpty(row.Activity) ? "Станция ведёт другой обмен." : row.Activity + ".");
            if (now < row.NextTryUtc) return "Пауза после вызова до " + row.NextTryUtc.ToLocalTime().ToString("HH:mm:ss") + ". Затем нужно свежее сообщение.";
            if (!Cqs.Fresh(row, now)) return "Жду свежее сообщение от этой станции.";
            if (!Armed) return "Автомат выключен. Сообщение можно выбрать для ручного вызова.";
            if (finishing) return "Время сеанса вышло. AutoCQ заканчивает текущую связь и очередь.";
            if (Monitoring) {
                var target = monitorTargets.Eligibility(call);
                if (target == MonitorEligibility.Outside) return "Станция не входит в цели мониторинга.";
                if (target == MonitorEligibility.Worked) return "Цель уже выполнена на этом диапазоне. Включено ограничение «Одна связь на цель на диапазоне».";
                if (!IsMonitorMessage(row, now)) return "Для мониторинга нужно свежее CQ, 73, RRR или RR73.";
            } else if (manualCq != call) {
                // Outside a manual choice, the search rules apply: already worked, already queued,
                // a sign-off without priority, search off, or the CQ threshold not reached.
                if (row.Worked) return "Связь с этой станцией уже завершена в текущем сеансе.";
                if (!Waiting.CanUseCq(row)) return "Эта станция уже обрабатывается в очереди вызовов.";
                bool priority = IsPriorityCall(call) && (row.Signoff == null || Options.PriorityAfter73);
                if (row.Signoff != null && !priority) return "Для вызова после прощания нужен приоритет DXCC.";
                if (!priority && !Options.SearchEnabled)
                    return "Поиск станций из левого окна выключен.";
                if (!priority && !hunting && !cqThreshold) return "Поиск начнётся после заданного числа CQ без ответа.";
            }
            if (Status != null && !string.IsNullOrEmpty(Status.DxCall) && (Status.TxEnabled || Awaiting73)) return "Сейчас идёт обмен с " + Status.DxCall + ". Выбор продолжится после связи.";
            var caller = Status == null ? null : NextCaller(now);
            if (caller != null) return "Сначала AutoCQ ответит на входящий вызов " + caller.Call + ".";
            return "Станция подходит. AutoCQ проверит свежесть сообщения при следующем выборе.";
        }

        // Monitoring: answer an incoming caller first, otherwise call a fresh target from the list.
        private void ListenForTarget(DateTime now) {
            // Acts only while JTDX is idle and not decoding, with no target selected.
            if (selectedQueuedCall != null || Status == null || Status.TxEnabled || Status.Transmitting) return;
            if (Status.Decoding) return;
            var caller = NextCaller(now);
            if (caller != null) {
                loggedCall = null; ResetContact(); commandOutstanding = true;
                commandDeadline = now.AddSeconds(6); ReplyToQueuedCaller(caller); return;
            }
            // Finishing without a caller ends monitoring without a halt, leaving JTDX receiving.
            if (finishing) { Stop("Время вышло. Мониторинг завершён, JTDX на приёме.", false); return; }
            if (now < WaitForVisibleCqsUntil) return;
            bool manual = manualCq != null;
            CqStation candidate = manual ? Cqs.Find(manualCq) : null;
            if (manual && (!Cqs.Fresh(candidate, now) || !CanCall(manualCq))) {
                Notice("Сообщение выбранной вручную станции " + manualCq + " больше недоступно. Продолжаю мониторинг.");
                candidate = null;
                manual = false; manualCq = null;
            }
            // Without a manual choice, the next monitoring candidate from the list is taken.
            if (!manual) candidate = Cqs.Next(now, CanCall, true, station => IsMonitorCandidate(station, now), true);
            if (candidate == null) return;
            loggedCall = null; ResetContact();
            manualCq = null;
            if (manual) manualMonitorCall = candidate.Call;
            // The reply must be confirmed by status within 6 s, in the TX period that ReplyFirst
            // derives from the message.
            commandOutstanding = true; commandDeadline = now.AddSeconds(6);
            expectedPeriod = CallerQueue.ReplyFirst(candidate.Decode, sessionMode);
            replyTarget = selectedQueuedCall = lastContact = candidate.Call;
            Cqs.Attempt(candidate.Call, now); ReplyCommands++;
            Notice((manual ? "Ручной вызов " : "Цель мониторинга ") + candidate.Call + ". Вызываю по " + (candidate.Signoff ?? "CQ") + "." + (manual ? " После связи или лимита вызовов продолжу мониторинг." : ""));
            RequestReply(candidate.Decode.Copy());
        }

        /// <summary>
        /// Periodic driver. The checks below run in order and most of them return, so earlier
        /// watchdogs and waits take precedence over choosing the next station.
        /// </summary>
        public void Tick(DateTime now, bool connectionFresh) {
            ExpireWaiting(now);
            if (!Armed) return;
            // On reaching the deadline, a CQ command still awaiting confirmation, with nothing on
            // air and no CQ sent yet, is dropped along with its expected period.
            if (now >= SessionDeadline && !finishing) { finishing = true; hunting = false; manualCq = null; Notice(Monitoring ? "Время вышло. Завершаю QSO и входящие вызовы, принятые до окончания времени." : "Время вышло. Завершаю текущую связь и очередь; станции «Нет ответа» пропускаю."); if (commandOutstanding && replyTarget == null && Status != null && !Status.Transmitting && string.IsNullOrEmpty(Status.DxCall) && lastCqTime == DateTime.MinValue) { commandOutstanding = false; expectedPeriod = null; pending = false; } }
            // connectionFresh is the host's view of the JTDX link.
            if (!connectionFresh) { Stop("Потеряна связь с JTDX: автомат выключен.", true); return; }
            // An unconfirmed monitoring pick blocks everything until its one-second deadline.
            if (unconfirmedMonitorCall != null) { if (now >= monitorSelectionDeadline) Stop("JTDX включил передачу для " + unconfirmedMonitorCall + " без подтверждения выбора. Мониторинг выключен.", true); return; }
            // A retry halt gets 6 s to appear in the log.
            if (stoppingRetry != null) { if (now >= expires) Stop("JTDX не подтвердил остановку после лимита вызовов. Автомат выключен.", true); return; }
            if (unexplainedStop != null && now >= unexplainedStop.Value) { Stop("JTDX остановлен без подтверждённого автоматического завершения. Автомат выключен.", false); return; }
            // JTDX did not take our command within 6 s; a reply target is paused in the queue
            // before stopping.
            if (commandOutstanding && now >= commandDeadline) { if (replyTarget != null) Waiting.Pause(replyTarget, "Ответ не принят JTDX", now); Stop("JTDX не подтвердил " + (replyTarget == null ? "включение TX" : "ответ станции " + replyTarget) + ". Автомат выключен.", true); return; }
            // The peer repeated its final after our 73, and no newer 73 from either side followed
            // within one slot past the wait.
            if (reverseNeedsReply && now >= waitUntil.Add(SlotDuration) && Status != null && !Status.Decoding) { Stop("JTDX не подтвердил повтор 73 для " + waitingCall + ". Автомат выключен.", true); return; }
            // A pending call-limit flag is dropped once the station answered, JTDX moved to
            // another DX, a 73 wait started, or a step with DX clearing is scheduled.
            if (callLimitExceeded && (attemptAnswered || attemptCall != CleanCall(Status == null ? null : Status.DxCall) || waitingCall != null || (pending && allowClearDx))) callLimitExceeded = false;
            if (FinishTerminal(now)) return;
            // Yield to a new caller: our call went unanswered in the next slot, its decoding has
            // finished, and a fresh caller other than the attempted one waits. The call is halted,
            // and ContinueAfterRetry runs when the halt line arrives.
            if (!pending && !commandOutstanding && !attemptAnswered && waitingCall == null && lastInitialSlot >= 0 && Status != null
                && Status.TxEnabled && !Status.Transmitting && !Status.Decoding && attemptCall == CleanCall(Status.DxCall) && lastAttemptReplySlot != lastInitialSlot + 1
                && lastDecodeFinished >= SlotStart(lastInitialSlot + 1).AddMilliseconds(500)
                && FreshCaller(now, attemptCall) != null) { stoppingRetry = attemptCall; yieldingToCaller = true; expires = now.AddSeconds(6); RequestHalt(); return; }
            // Call limit: either exceeded directly, or reached with the following slot decoded and
            // no answer; the attempt is halted for ContinueAfterRetry.
            if ((callLimitExceeded || (initialTransmissions >= sessionCallAttempts && !attemptAnswered && lastInitialSlot >= 0 && lastDecodeFinished >= SlotStart(lastInitialSlot + 1) && !pending && waitingCall == null)) && Status != null && Status.TxEnabled && !Status.Decoding && !commandOutstanding && attemptCall == CleanCall(Status.DxCall)) { stoppingRetry = attemptCall; callLimitExceeded = false; expires = now.AddSeconds(6); RequestHalt(); return; }
            // Monitoring looks for targets only when nothing is pending or outstanding.
            if (Monitoring && !pending) {
                if (!commandOutstanding && unexplainedStop == null) ListenForTarget(now);
                return;
            }
            // CQ mode past the deadline with nothing in progress: a running CQ round is pushed to
            // its end, an idle TX is halted first, and with TX off the queue is worked down or the
            // session stops.
            if (!Monitoring && finishing && !pending && !commandOutstanding && unexplainedStop == null && Status != null && waitingCall == null && selectedQueuedCall == null && (string.IsNullOrEmpty(Status.DxCall) || !Status.TxEnabled)) {
                if (lastCqTime != DateTime.MinValue) {
                    cqThreshold = true;
                } else if (!Status.Transmitting && !Status.Decoding && Status.TxEnabled) {
                    pending = true; cqHaltExpected = true; replyDuringCq = false;
                    due = now.AddMilliseconds(900); expires = now.AddSeconds(45); unexplainedStop = null; RequestHalt();
                } else if (!Status.Transmitting && !Status.Decoding && !Status.TxEnabled) {
                    if (NextCaller(now) != null || NextManual() != null) { allowClearDx = true; pendingOwner = Status.DxCall; Schedule(now, "Дорабатываю очередь после окончания времени."); }
                    else { Stop("Время вышло. Текущая связь и доступная очередь завершены; автомат выключен.", false); return; }
                }
            }
            // No response for the period-switch minutes moves CQ to the other period, unless
            // finishing, monitoring or a manual choice waits.
            bool switchPeriod = !Monitoring && !finishing && now >= lastResponseAt.AddMinutes(sessionSwitchMinutes) && manualCq == null;
            bool priorityForCq = !Monitoring && !finishing && HasPriorityCountries;
            bool manualForCq = !Monitoring && NextManual() != null;
            // When CQ should end (threshold, period switch, priority or manual work) and the last
            // CQ slot was sent, the engine listens out its reply period.
            if (cqThreshold || switchPeriod || priorityForCq || manualForCq) {
                if (cqTxEnded && !cqListening && !pending && !commandOutstanding && Status != null && Status.TxEnabled && unexplainedStop == null && string.IsNullOrEmpty(Status.DxCall)) {
                    cqListening = pending = true; replyDuringCq = false; due = lastCqTime.AddTicks(2 * SlotDuration.Ticks); expires = due.AddSeconds(45);
                    // Native selection keeps TX on during the listen so JTDX can answer;
                    // finishing, a period switch or priority checks halt instead.
                    cqHaltExpected = !UseNativeSelection || finishing || switchPeriod || priorityForCq;
                    if (cqHaltExpected) {
                        periodSwitchHalt = switchPeriod;
                        if (!priorityForCq || cqThreshold || switchPeriod) Notice("CQ без ответа: " + cqCount + ". Дослушиваю последний ответный период.");
                        RequestHalt();
                    }
                }
            }
            // While JTDX is enabled and idle without DX, a waiting caller or a forced first action
            // schedules an immediate step, unless JTDX is left to answer on its own.
            if (!pending && !commandOutstanding && Status != null && Status.TxEnabled && waitingCall == null && string.IsNullOrEmpty(Status.DxCall)) {
                var caller = NextCaller(now);
                // Before any CQ was sent, a manual choice, a manual queue entry or a visible
                // priority station forces the step.
                bool forcedCq = lastCqTime == DateTime.MinValue && (manualCq != null || manualForCq || (priorityForCq && NextPriorityCq(now) != null));
                if (forcedCq || (caller != null && !LetNativeChoose(now, caller))) { pending = true; replyDuringCq = true; due = now; expires = now.AddSeconds(45); }
            }
            if (!pending || commandOutstanding || Status == null) return;
            // The planned step did not complete within its limit.
            if (now >= expires) { Stop(cqListening ? "Не завершён переход после CQ: автомат выключен." : "Не получено подтверждение завершения QSO: автомат выключен.", false); return; }
            // Halt at the end of the last CQ's reply period before finishing or switching period.
            if (finishing || switchPeriod) {
                // The halt is timed for the end of the last CQ's reply period, two slots after it
                // started.
                if (cqListening && cqTxEnded && Status.TxEnabled && !Status.Transmitting && !cqHaltExpected && !cqHaltAcknowledged && unexplainedStop == null && string.IsNullOrEmpty(Status.DxCall)) {
                    var boundary = lastCqTime.AddTicks(2 * SlotDuration.Ticks); if (boundary > due) due = boundary; expires = due.AddSeconds(45); cqHaltExpected = true; periodSwitchHalt = switchPeriod; RequestHalt(); return;
                }
            }
            // Waits until due, except that a CQ listen may proceed once its reply window is
            // complete; nothing happens while transmitting, decoding or inside an unexplained-stop
            // grace.
            if (now < due && (!cqListening || !ReplyWindowComplete(due, now)) || Status.Transmitting || Status.Decoding || unexplainedStop != null) return;
            // With native selection during a 73 wait or while finishing, JTDX is halted before
            // anything is chosen.
            if (UseNativeSelection && allowClearDx && Status.TxEnabled && string.IsNullOrEmpty(Status.DxCall) && (Awaiting73 || finishing) && !cqHaltExpected && !terminalHaltRequested) { cqHaltExpected = true; RequestHalt(); return; }
            // Waits for requested halts to take effect, for the 73 reply window to close, and for
            // any owed repeat 73.
            if (cqHaltExpected || ((terminalHaltRequested || cqHaltAcknowledged) && Status.TxEnabled) || (Awaiting73 && !ReplyWindowComplete(waitUntil, now)) || reverseNeedsReply) return;
            // A DX set in JTDX may only be replaced when it belongs to the scheduled step.
            if (!string.IsNullOrEmpty(Status.DxCall) && (!allowClearDx || CleanCall(Status.DxCall) != CleanCall(pendingOwner))) return;
            if (Monitoring) {
                // Monitoring ends an exchange with TX off, then closes and records it and looks
                // for the next target.
                if (Status.TxEnabled) { terminalHaltRequested = cqHaltExpected = true; RequestHalt(); return; }
                CompleteConfirmedContact(); RecordMissing73(); ResetContact(); pending = false;
                if (!finishing) Notice("Мониторинг: проверяю входящие вызовы, затем продолжаю поиск целей.");
                ListenForTarget(now); return;
            }
            // After a CQ listen, search starts only if enabled and not finishing, and only if the
            // threshold was reached or the listen was not for priority, manual work or a period
            // switch.
            if (cqListening) {
                bool nativeReply = UseNativeSelection && Status.TxEnabled && !cqHaltExpected;
                if (nativeReply && finishing) { cqHaltExpected = true; RequestHalt(); return; }
                if (nativeReply) replyDuringCq = true;
                hunting = Options.SearchEnabled && !finishing && (cqThreshold || (!priorityForCq && !manualForCq && !periodSwitchHalt));
            }
            CompleteConfirmedContact();
            // A completed contact ends the search and resets the CQ count.
            if (completedCurrent) { hunting = false; ResetCqRound(); }
            var queued = NextCaller(now);
            var manual = queued == null ? NextManual() : null;
            // Give the left pane time to show fresh CQs before choosing from it.
            if (queued == null && manual == null && (priorityForCq || (!switchPeriod && (hunting || manualCq != null))) && now < WaitForVisibleCqsUntil) return;
            // A CQ halted only to check priority stations keeps its count and resumes without a
            // notice.
            bool visibleCqDone = cqListening && priorityForCq && !cqThreshold && !switchPeriod && !finishing; cqListening = false;
            CqStation next = queued == null && manual == null ? NextCq(now, switchPeriod) : null;
            // need marks an empty DX, left by JTDX with TX on, that the engine may fill.
            bool need = UseNativeSelection && allowClearDx && string.IsNullOrEmpty(Status.DxCall);
            // With TX on and no empty DX to fill, the engine acts only for a reply during CQ that
            // has a station to call; a reply during CQ with nothing to call just clears pending.
            if (Status.TxEnabled && !need && (!replyDuringCq || queued == null && manual == null && next == null)) { if (replyDuringCq) { pending = false; if (UseNativeSelection && !visibleCqDone) ResetCqRound(); } return; }
            RecordMissing73();
            // Finishing with no caller or manual entry ends the session without a halt.
            if (finishing && queued == null && manual == null) { Stop("Время вышло. Текущая связь и доступная очередь завершены; автомат выключен.", false); return; }
            // Every command below must be confirmed by status within 6 s.
            commandOutstanding = true; commandDeadline = now.AddSeconds(6); loggedCall = null; lastContact = null; ResetContact();
            if (queued != null) { ReplyToQueuedCaller(queued); return; }
            if (manual != null) {
                // A manual entry is called in the current TX period.
                hunting = false; ResetCqRound(); expectedPeriod = Status.TxFirst;
                activeSearchCall = replyTarget = selectedQueuedCall = lastContact = manual.Call;
                ReplyCommands++; Notice("Вызываю " + manual.Call + " из ручной очереди."); RequestDirectCall(manual.Call); return;
            }
            if (next != null) {
                // A left-pane station is called in the period its message implies, and search
                // stays on for the next one.
                ResetCqRound(); expectedPeriod = CallerQueue.ReplyFirst(next.Decode, sessionMode);
                activeSearchCall = replyTarget = selectedQueuedCall = lastContact = next.Call;
                manualCq = null; hunting = true; Cqs.Attempt(next.Call, now); ReplyCommands++;
                if (next.Signoff != null) Notice("Вызываю " + next.Call + " по " + next.Signoff + " из левого окна.");
                else Notice((priorityForCq && IsPriorityCall(next.Call) ? "Вызываю приоритетную станцию из CQ: " : "Вызываю станцию из CQ: ") + next.Call + ".");
                RequestReply(next.Decode.Copy()); return;
            }
            // Nothing to call, so CQ resumes, in the other period when switching.
            hunting = false; ResetCqRound(visibleCqDone); expectedPeriod = switchPeriod ? !sessionPeriod : sessionPeriod;
            Resumes++;
            if (!visibleCqDone) Notice(switchPeriod ? "Нет ответа " + sessionSwitchMinutes + " мин. CQ в другом периоде TX." : "Нет готовых станций в очереди. Возобновляю CQ…");
            RequestCq();
        }

        /// <summary>
        /// Counts a missing 73 once per exchange and stamps the row with the wait deadline.
        /// </summary>
        private void RecordMissing73() {
            if (!Awaiting73 || missing73Recorded) return;
            missing73Recorded = true; Missing73Count++;
            SessionRow(waitingCall).MissingUtc = waitUntil;
            Notice("73 от " + waitingCall + " не получено за " + sessionWaitPeriods + " ответных периодов.");
        }

        public bool Armed { get; private set; }
        public RadioStatus Status { get; private set; }
        public int Resumes { get; private set; }
        public int LoggedCount { get; private set; }
        public int ConfirmedCount { get; private set; }
        public int Missing73Count { get; private set; }
        public int ReplyCommands { get; private set; }
        public DateTime SessionDeadline { get; private set; }
        public OperatingSession Session { get; private set; }
        /// <summary>
        /// While replying, this is the session period; otherwise it is any expected period, such as
        /// the switched one for a resumed CQ.
        /// </summary>
        public bool CqTxFirst { get { return replyTarget != null ? sessionPeriod : expectedPeriod ?? sessionPeriod; } }
        public int UnansweredCqs { get { return cqCount; } }
        public bool Searching { get { return hunting; } }
        public bool Finishing { get { return finishing; } }
        public bool HasPriorityCountries { get { return Options.PriorityDxcc != null && Options.PriorityDxcc.Length > 0; } }
        public string SelectedCqCall { get { return manualCq ?? ""; } }
        public string WaitingCall { get { return waitingCall ?? ""; } }
        /// <summary>
        /// True from the start of a 73 wait until a 73 is confirmed.
        /// </summary>
        public bool Awaiting73 { get { return waitingCall != null && !received73; } }
        public DateTime ConfirmationDeadline { get { return waitUntil; } }
        /// <summary>
        /// Depends on Armed, so it is false after Stop.
        /// </summary>
        public bool Monitoring { get { return Armed && monitorTargets != null; } }
        public string ManualMonitorCall { get { return manualMonitorCall ?? ""; } }
        public string IncomingMonitorCall { get { return incomingMonitorCall ?? ""; } }

        private ulong sessionFrequency;
        private string sessionMode;
        private string loggedCall;
        private string lastContact;
        private bool sessionPeriod;
        /// <summary>
        /// A next step is planned; Tick carries it out at due and stops the session at expires.
        /// </summary>
        private bool pending;
        /// <summary>
        /// A command was sent to JTDX and awaits a matching status until commandDeadline.
        /// </summary>
        private bool commandOutstanding;
        /// <summary>
        /// TX was on at some point in this session; halt lines count as an end of exchange only
        /// then.
        /// </summary>
        private bool everEnabled;
        private DateTime due;
        private DateTime expires;
        private DateTime loggedAt;
        private DateTime commandDeadline;
        /// <summary>
        /// Peer of the current 73 wait; null when there is none.
        /// </summary>
        private string waitingCall;
        /// <summary>
        /// The DX call that the scheduled step may clear.
        /// </summary>
        private string pendingOwner;
        private string attemptCall;
        private string lastRemoteFinalCall;
        private string resumedAcknowledgementCall;
        /// <summary>
        /// Call whose halt was requested after a call limit or to yield; Tick waits up to expires
        /// for the halt line.
        /// </summary>
        private string stoppingRetry;
        private bool received73;
        private bool missing73Recorded;
        private bool allowClearDx;
        private bool attemptAnswered;
        /// <summary>
        /// Distinct slots with an unanswered initial call to attemptCall.
        /// </summary>
        private int initialTransmissions;
        private DateTime waitUntil;
        private DateTime lastRemoteFinalAt;
        /// <summary>
        /// Radio time of the log or terminal that began the wait; terminals decoded before it are
        /// ignored.
        /// </summary>
        private DateTime? terminalRadioTime;
        /// <summary>
        /// Slot of our first terminal to the peer, which waitUntil is based on.
        /// </summary>
        private DateTime? firstTerminalSlot;
        /// <summary>
        /// Slot of our latest terminal; finals must arrive after it.
        /// </summary>
        private DateTime? lastTerminalSlot;
        private DateTime? receivedFinalAt;
        private bool terminalHaltRequested;
        private bool sentTerminalAcknowledgement;
        private bool reverse73;
        private bool reverseNeedsReply;
        private bool repeatSentInSilentWindow;
        /// <summary>
        /// Deadline for an explaining halt line after TX dropped.
        /// </summary>
        private DateTime? unexplainedStop;
        private string replyTarget;
        private string selectedQueuedCall;
        /// <summary>
        /// A step scheduled to answer a caller while JTDX still runs CQ.
        /// </summary>
        private bool replyDuringCq;
        private int sessionWaitPeriods;
        private int sessionCallAttempts;
        private int sessionSwitchMinutes;
        private DateTime lastResponseAt;
        private DateTime lastDecodeFinished;
        private bool callLimitExceeded;
        private bool yieldingToCaller;
        /// <summary>
        /// Search of left-pane stations is active.
        /// </summary>
        private bool hunting;
        /// <summary>
        /// Enough CQs were sent, so the round ends after its reply period.
        /// </summary>
        private bool cqThreshold;
        private bool cqTxSeen;
        private bool cqTxEnded;
        /// <summary>
        /// A halt requested at the end of CQ or of a 73 wait; its UDP request line is consumed.
        /// </summary>
        private bool cqHaltExpected;
        private bool cqListening;
        private bool completedCurrent;
        private bool cqHaltAcknowledged;
        private bool periodSwitchHalt;
        /// <summary>
        /// TX period the next command must produce; null when any period is accepted.
        /// </summary>
        private bool? expectedPeriod;
        private int cqCount;
        private DateTime lastCqTime;
        private string manualCq;
        private string activeSearchCall;
        private bool finishing;
        private MonitorTargets monitorTargets;
        private SessionContact sessionContact;
        private string manualMonitorCall;
        private string incomingMonitorCall;
        private string unconfirmedMonitorCall;
        private DateTime sessionStartedAt;
        private DateTime monitorSelectionDeadline;
        /// <summary>
        /// -1 means no initial call or reply slot has been recorded.
        /// </summary>
        private long lastInitialSlot = -1, lastAttemptReplySlot = -1;
        /// <summary>
        /// Time we sent an R report to each station, for late-acknowledgement detection in
        /// OnDecode.
        /// </summary>
        private readonly Dictionary<string,DateTime> sentAcknowledgedReports = new Dictionary<string,DateTime>();
        private readonly HashSet<string> workedCallers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private long lastCqSlot = -1;
        /// <summary>
        /// Captures the message text after the FT8 or FT4 tag of a transmit line.
        /// </summary>
        private static readonly Regex TxMessage = new Regex(@"\b(?:Transmitting|Retransmitting)\s+.*?\b(?:FT8|FT4):\s*(.+)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Decode lines: a timestamp, three numeric fields and one token, then the message in group
        /// 1.
        /// </summary>
        private static readonly Regex RxMessage = new Regex(@"^\d{8}_\d{6}\s+[+-]?\d+\s+[+-]?[\d.,]+\s+\d+\s+\S+\s+(.+)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// JTDX's double-click selection line; group 1 is the selected call.
        /// </summary>
        private static readonly Regex ReplySelected = new Regex(@"double click on call processed: (\S+); EnableTx On\b", RegexOptions.CultureInvariant);
        /// <summary>
        /// JTDX halted because the called station was not decoded.
        /// </summary>
        private static readonly Regex NoDecodeHalt = new Regex(@"^Halt Tx triggered at (?:RX|TX):\s*Called station not decoded\b", RegexOptions.CultureInvariant);
        /// <summary>
        /// JTDX halted because the frequency is not ours or the station replied to someone else.
        /// </summary>
        private static readonly Regex BusyTargetHalt = new Regex(@"^Halt Tx triggered at (?:RX|TX):\s*readFromStdout, not owner of the frequency or reply to other(?:\s|$)", RegexOptions.CultureInvariant);

        /// <summary>
        /// A signal report, optionally with an R prefix, such as -10 or R+05.
        /// </summary>
        private static readonly Regex Report = new Regex(@"^R?[+-]\d{2}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// A Maidenhead locator of four or six characters.
        /// </summary>
        private static readonly Regex Grid = new Regex(@"^[A-R]{2}\d{2}(?:[A-X]{2})?$", RegexOptions.CultureInvariant);
    }
}
