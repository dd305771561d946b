/*
 * Keeps the ordered list of stations waiting for a reply, built from FT8/FT4 decodes addressed to
 * the own call and from operator entries, and picks which row to answer next. Observe filters each
 * decode and either refreshes an existing row in place or appends a new one. A separate heard map
 * keeps the latest accepted decode per call even when no row is added, so Add can seed a manual
 * row from it. The completed and removedThrough maps stop worked or removed calls from being
 * re-added by older decodes. All three maps reset when SetContext sees a new frequency, mode or
 * own call, and each mutation raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace JtdxAutoCq {
 public sealed class CallerQueue {
  /// <summary>
  /// These texts are shown to the operator and also compared as pause reasons: a NoAnswer pause is
  /// lifted by a later decode, while ReplyRejected blocks CanUseCq and is dropped on Load.
  /// </summary>
  public const string NoAnswer="Нет ответа", ReplyRejected="Ответ не принят JTDX";
  readonly List<WaitingStation> rows=new List<WaitingStation>();
  /// <summary>
  /// Latest accepted decode per call in the current context, including calls that were not queued.
  /// </summary>
  readonly Dictionary<string,WaitingStation> heard=new Dictionary<string,WaitingStation>();
  /// <summary>
  /// Completion time per call; Observe refuses to queue these calls unless AnswerWorkedB4 allows a
  /// later decode.
  /// </summary>
  readonly Dictionary<string,DateTime> completed=new Dictionary<string,DateTime>();
  /// <summary>
  /// Last heard time of a removed, expired or renamed call; decodes heard at or before it cannot
  /// re-add the call.
  /// </summary>
  readonly Dictionary<string,DateTime> removedThrough=new Dictionary<string,DateTime>();
  string context;
  public bool AnswerWorkedB4 {get;set;}
  public ReadOnlyCollection<WaitingStation> Rows {get {return rows.AsReadOnly();}}
  public Action Changed=delegate {};
  /// <summary>
  /// Duplicate calls keep only their first entry, and every restored row stays unavailable until it
  /// is heard again. A row with no decode and zero frequency counts as operator-added. A missing
  /// QueuedUtc is set to now, because MinValue would make Expire drop the row at once.
  /// </summary>
  public void Load(IEnumerable<WaitingStation> saved) {
   rows.Clear(); heard.Clear(); completed.Clear(); removedThrough.Clear();
   foreach(WaitingStation item in saved??new WaitingStation[0]) {
    item.Call=Callsign.Require(item.Call);
    if(rows.Any(r=>r.Call==item.Call))continue;
    if(item.Decode==null&&item.Frequency==0)item.AddedByOperator=true;
    item.Available=false; rows.Add(item);
    if(item.QueuedUtc==DateTime.MinValue)item.QueuedUtc=DateTime.UtcNow;
    if(item.PauseReason==ReplyRejected)item.PauseReason=null;
   }
   Changed();
  }
  public void SetContext(RadioStatus status) {
   // Joins frequency, mode and cleaned own call with slashes. The first call, while context is
   // null, leaves availability alone.
   string next=status.Frequency+"/"+status.Mode+"/"+Callsign.Clean(status.DeCall);
   if(next==context)return;
   if(context!=null)foreach(WaitingStation row in rows)row.Available=false;
   context=next; heard.Clear(); completed.Clear(); removedThrough.Clear(); Changed();
  }
  public void Invalidate() {
   // Forgets current decodes but keeps completed and removed history, unlike SetContext.
   foreach(WaitingStation row in rows)row.Available=false;
   heard.Clear(); Changed();
  }
  public void InvalidateCall(string call) {
   WaitingStation row=rows.FirstOrDefault(r=>r.Call==Callsign.Clean(call));
   if(row==null)return;
   // Clearing the pause and the heard entry lets the call's next decode re-arm it from scratch.
   row.Available=false; row.PauseReason=null; heard.Remove(row.Call); Changed();
  }
  /// <summary>
  /// Drops rows queued for at least lifetime, except the current and selected calls; selectedCall
  /// is compared as given. For example, with a 10-minute lifetime, a row queued at 12:00 is removed
  /// at 12:11.
  /// </summary>
  public void Expire(DateTime now,TimeSpan lifetime,string currentCall,string selectedCall) {
   currentCall=Callsign.Clean(currentCall);
   int removed=rows.RemoveAll(row=>{
    if(row.Call==currentCall||row.Call==selectedCall||now-row.QueuedUtc<lifetime)return false;
    removedThrough[row.Call]=row.LastHeardUtc; heard.Remove(row.Call); return true;
   });
   if(removed>0)Changed();
  }
  /// <summary>
  /// Accepts only a report such as -12 or R+05, or a grid such as KO85 or KO85AB. An empty payload
  /// fails the pattern.
  /// </summary>
  internal static bool IsCaller(string payload) {
   if(payload=="RR73"||payload=="RRR"||payload=="73")return false;
   return Regex.IsMatch(payload,@"^(?:R?[+-]\d{2}|[A-R]{2}\d{2}(?:[A-X]{2})?)$",RegexOptions.CultureInvariant);
  }
  /// <summary>
  /// Accepts a bare "own their" pair of two different direct calls. The second word may look like a
  /// report or grid only when the first word is in angle brackets.
  /// </summary>
  internal static bool IsCallsignPair(string[] words) {
   if(words.Length!=2)return false;
   string first=Callsign.Parse(words[0]),second=Callsign.Parse(words[1]);
   if(!Callsign.IsDirect(first)||!Callsign.IsDirect(second)||first==second||IsAcknowledgement(second))return false;
   return !IsCaller(words[1])||(words[0].StartsWith("<",StringComparison.Ordinal)&&words[0].EndsWith(">",StringComparison.Ordinal));
  }
  public void Observe(DecodedMessage decode,RadioStatus status,string activeCall,DateTime now) {
   Observe(decode,status,activeCall,now,true);
  }
  public void Observe(DecodedMessage decode,RadioStatus status,string activeCall,DateTime now,bool reactivateFailed) {
   Observe(decode,status,activeCall,now,reactivateFailed,false);
  }
  public bool QueueAcknowledgement(DecodedMessage decode,RadioStatus status,string activeCall,DateTime now,bool reactivateFailed) {
   return Observe(decode,status,activeCall,now,reactivateFailed,true);
  }
  public static bool IsAcknowledgement(string payload) {return payload=="RR73"||payload=="RRR";}
  public static bool IsAcknowledgement(DecodedMessage decode) {
   // A null decode or message gives no words and therefore false.
   string[] words=(decode==null?"":decode.Message??"").Trim().Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);
   return words.Length==3&&IsAcknowledgement(words[2].ToUpperInvariant());
  }
  bool Observe(DecodedMessage decode,RadioStatus status,string activeCall,DateTime now,bool reactivateFailed,bool acknowledgement) {
   // The decode marker must match the radio mode: "~" for FT8, ":" or "+" for FT4.
   if(status==null||decode==null||decode.OffAir||(status.Mode!="FT8"&&status.Mode!="FT4")||
      status.Mode=="FT8"&&decode.Mode!="~"||status.Mode=="FT4"&&decode.Mode!=":"&&decode.Mode!="+")return false;
   string[] words=(decode.Message??"").ToUpperInvariant().Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);
   if(words.Length<2||words.Length>3||Callsign.Clean(words[0])!=Callsign.Clean(status.DeCall))return false;
   string payload=words.Length==3?words[2]:"";
   // Normal mode takes a report or grid payload or a bare call pair; acknowledgement mode takes
   // only a new RR73 or RRR.
   if(acknowledgement?!decode.IsNew||!IsAcknowledgement(payload):(!IsCaller(payload)&&!IsCallsignPair(words)))return false;
   string call; try {call=Callsign.Require(words[1]);} catch(InvalidOperationException){return false;}
   if(call==Callsign.Clean(status.DeCall))return false;
   DateTime heardAt=decode.UtcTime(now);
   // Rejects decodes timed more than 2 s ahead, and new decodes older than 120 s; replayed decodes
   // pass at any age.
   if(heardAt>now.AddSeconds(2)||(decode.IsNew&&(now-heardAt).TotalSeconds>120))return false;
   WaitingStation row=rows.FirstOrDefault(r=>r.Call==call);
   DateTime workedAt; bool worked=completed.TryGetValue(call,out workedAt);
   bool activeStation=call==Callsign.Clean(status.DxCall)&&(status.TxEnabled||status.Transmitting);
   // Acknowledgements are refused for worked or active calls. When reactivateFailed is false, only
   // existing rows not paused for NoAnswer are refreshed.
   if(acknowledgement&&(worked||call==Callsign.Clean(activeCall)||activeStation||
      (!reactivateFailed&&(row==null||row.PauseReason==NoAnswer))))return false;
   // A live row holding an RR73 or RRR is not overwritten by an ordinary call.
   if(!acknowledgement&&row!=null&&row.Available&&IsAcknowledgement(row.Decode))return false;
   WaitingStation old;
   // An older decode never replaces a newer one. At equal times a new decode beats a replay, and a
   // repeated identical acknowledgement is ignored.
   if(heard.TryGetValue(call,out old)&&(old.LastHeardUtc>heardAt||(old.LastHeardUtc==heardAt&&
      (old.Decode.IsNew&&!decode.IsNew||(acknowledgement&&old.Decode.Message==decode.Message)))))return false;
   WaitingStation info=new WaitingStation{Call=call,OwnCall=Callsign.Clean(status.DeCall),Mode=status.Mode,
    Frequency=status.Frequency,QueuedUtc=now,LastHeardUtc=heardAt,Decode=decode.Copy(),Available=true};
   // Stored before the queueing checks, so Add can use it even when the call is refused below.
   heard[call]=info;
   if(row==null) {
    if(!decode.IsNew||call==Callsign.Clean(activeCall)||activeStation)return false;
    // A worked call returns only with AnswerWorkedB4, when heard after completion, and when the
    // payload is not an R+ or R- report.
    if(worked&&(!AnswerWorkedB4||heardAt<=workedAt||payload.StartsWith("R+",StringComparison.Ordinal)||payload.StartsWith("R-",StringComparison.Ordinal)))return false;
    DateTime removedAt; if(removedThrough.TryGetValue(call,out removedAt)&&heardAt<=removedAt)return false;
    rows.Add(info); Changed(); return true;
   }
   // An existing row keeps its position, QueuedUtc, operator flag and pause; only the radio
   // details and the decode change.
   row.OwnCall=info.OwnCall; row.Mode=info.Mode; row.Frequency=info.Frequency;
   row.LastHeardUtc=heardAt; row.Decode=info.Decode; row.Available=true;
   // For example, a row paused at 12:00:30 stays paused for a new call heard at 12:00:15 but is
   // resumed by a new acknowledgement.
   if(reactivateFailed&&decode.IsNew&&(acknowledgement||heardAt>row.PausedUtc)) {
    row.PauseReason=null;
   }
   Changed(); return true;
  }
  public void Add(string call,DateTime? now=null) {
   call=Callsign.Require(call);
   WaitingStation existing=rows.FirstOrDefault(r=>r.Call==call);
   // An automatic row is promoted to manual in place, and Retry clears its pause and completion.
   if(existing!=null) {
    if(existing.AddedByOperator)throw new InvalidOperationException("Этот позывной уже добавлен вручную.");
    existing.AddedByOperator=true; Retry(call); return;
   }
   // Clearing history first keeps a manual entry from being blocked by an earlier completion or
   // removal.
   completed.Remove(call); removedThrough.Remove(call); WaitingStation heardRow;
   if(heard.TryGetValue(call,out heardRow)) {
    rows.Add(new WaitingStation{Call=call,AddedByOperator=true,OwnCall=heardRow.OwnCall,Mode=heardRow.Mode,Frequency=heardRow.Frequency,
     QueuedUtc=now??DateTime.UtcNow,LastHeardUtc=heardRow.LastHeardUtc,Decode=heardRow.Decode.Copy(),Available=heardRow.Available});
   } else rows.Add(new WaitingStation{Call=call,AddedByOperator=true,QueuedUtc=now??DateTime.UtcNow});
   Changed();
  }
  public void Rename(string oldCall,string newCall) {
   newCall=Callsign.Require(newCall); oldCall=Callsign.Clean(oldCall);
   if(oldCall==newCall)return;
   int index=rows.FindIndex(r=>r.Call==oldCall); if(index<0)return;
   if(rows.Any(r=>r.Call==newCall))throw new InvalidOperationException("Этот позывной уже есть в очереди.");
   // Add builds the replacement, using heard data for the new call, and appends it. The row is
   // then moved to the old index and inherits its QueuedUtc, and the old call is recorded as
   // removed.
   Add(newCall);
   WaitingStation result=rows[rows.Count-1]; rows.RemoveAt(rows.Count-1);
   result.QueuedUtc=rows[index].QueuedUtc; DateTime lastHeard=rows[index].LastHeardUtc; rows[index]=result;
   removedThrough[oldCall]=lastHeard; Changed();
  }
  public void Remove(string call) {
   call=Callsign.Clean(call);
   WaitingStation row=rows.FirstOrDefault(r=>r.Call==call);
   if(row!=null)removedThrough[call]=row.LastHeardUtc;
   // Changed fires even when no row matched.
   rows.RemoveAll(r=>r.Call==call); Changed();
  }
  public void Complete(string call,DateTime at) {call=Callsign.Clean(call);completed[call]=at;Remove(call);}
  public void Move(string call,int direction) {
   // Direction is a signed offset, for example -1 moves one place up; a move off either end is
   // ignored.
   int i=rows.FindIndex(r=>r.Call==Callsign.Clean(call)),target=i+direction;
   if(i<0||target<0||target>=rows.Count)return;
   WaitingStation item=rows[i]; rows.RemoveAt(i); rows.Insert(target,item); Changed();
  }
  public void Pause(string call,string reason,DateTime now) {
   WaitingStation row=rows.FirstOrDefault(r=>r.Call==Callsign.Clean(call)); if(row==null)return;
   row.PauseReason=reason; row.PausedUtc=now; Changed();
  }
  public void Retry(string call) {
   WaitingStation row=Find(call); if(row==null)return;
   row.PauseReason=null; row.PausedUtc=DateTime.MinValue; completed.Remove(row.Call); Changed();
  }
  public WaitingStation Find(string call) {
   string key=Callsign.Clean(call);
   return rows.FirstOrDefault(row=>row.Call==key);
  }
  public bool CanUseCq(CqStation candidate) {
   WaitingStation row=Find(candidate.Call);
   // A call absent from the queue is always usable; a NoAnswer pause only blocks CQs heard at or
   // before the pause.
   return row==null||(row.PauseReason!=ReplyRejected&&(row.PauseReason!=NoAnswer||candidate.HeardUtc>row.PausedUtc));
  }
  public static bool SamePeriod(WaitingStation row,RadioStatus status) {
   return row.Decode!=null&&ReplyFirst(row.Decode,status.Mode)==status.TxFirst;
  }
  public static bool ReplyFirst(DecodedMessage decode,string mode) {
   double period=mode=="FT4"?7500:15000;
   // Milliseconds+500 rounds to the nearest period. For FT8, 14800 gives floor(15300/15000)=1,
   // which is odd, so true; 29900 gives 2, so false.
   return Math.Floor((decode.Milliseconds+500)/period)%2!=0;
  }
  public string State(WaitingStation row,RadioStatus status) {
   // Checks run in priority order. Next compares the exact texts returned here, so changing a text
   // changes selection.
   if(!String.IsNullOrEmpty(row.PauseReason))return row.PauseReason;
   if(row.AddedByOperator&&!CanReply(row,status))return "Готов к прямому вызову";
   if(!row.Available||row.Decode==null)return "Ждёт принятого вызова";
   if(status==null||row.Frequency!=status.Frequency||row.Mode!=status.Mode||row.OwnCall!=Callsign.Clean(status.DeCall))return "Другой диапазон/режим";
   if(!SamePeriod(row,status))return "Другой период TX";
   if(Callsign.Clean(status.DxCall)==row.Call&&(status.TxEnabled||status.Transmitting))return "Идёт QSO";
   return IsAcknowledgement(row.Decode)?"Завершение QSO":"Ожидает";
  }
  static bool CanReply(WaitingStation row,RadioStatus status) {
   return status!=null&&row.Available&&row.Decode!=null&&row.Frequency==status.Frequency&&row.Mode==status.Mode&&row.OwnCall==Callsign.Clean(status.DeCall);
  }
  public WaitingStation NextManual(string ownCall,Predicate<string> canCall) {
   string own=Callsign.Clean(ownCall);
   // Takes the first unpaused operator row with a direct call other than the own call that canCall
   // permits.
   return rows.FirstOrDefault(row=>row.AddedByOperator&&String.IsNullOrEmpty(row.PauseReason)&&row.Call!=own&&Callsign.IsDirect(row.Call)&&canCall(row.Call));
  }
  public WaitingStation Next(RadioStatus status) {return Next(status,false,null,null);}
  public WaitingStation Next(RadioStatus status,bool allowPeriodChange,Predicate<string> canCall=null,Predicate<WaitingStation> eligible=null) {
   // Takes the first row in queue order; a row in the other TX period qualifies only with
   // allowPeriodChange.
   return rows.FirstOrDefault(row=>CanReply(row,status)&&(canCall==null||canCall(row.Call))&&(eligible==null||eligible(row))&&
    (State(row,status)=="Ожидает"||State(row,status)=="Завершение QSO"||(allowPeriodChange&&State(row,status)=="Другой период TX")));
  }
 }
}
