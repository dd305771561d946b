/*
 * Converts between byte arrays and typed messages for a big-endian UDP-style protocol. Every
 * packet starts with a magic number, schema, type and id. QtPacket.Parse reads that header through
 * QtReader and then fills in either version text, a RadioStatus or a DecodedMessage, depending on
 * the type. The static builders go the other way: each opens a QtWriter with the right type, which
 * writes the same header, appends its own fields and returns the bytes.
 */
using System;using System.IO;using System.IO.MemoryMappedFiles;using System.Diagnostics;using System.Security.Principal;using System.Security.AccessControl;
using System.Text;using System.Text.RegularExpressions;using System.Collections.Generic;using System.Linq;using System.Timers;using System.Threading;using System.Drawing;using System.Drawing.Text;
using System.Windows.Forms;using System.Xml;using System.Runtime.Serialization.Json;using System.IO.Compression;
namespace JtdxAutoCq{
public sealed class RadioStatus{public ulong Frequency;public string Mode,DxCall,DeCall;public bool TxEnabled,Transmitting,Decoding,Watchdog,TxFirst;}

public sealed class QtPacket{public const uint Magic=0xADBCCBDA;public uint Schema,Type;public string Id,Version;public RadioStatus Status;public DecodedMessage Decode;
/// <summary>
/// The header is read in a fixed order: magic, schema, type, id. Only schemas 2 and 3 are accepted,
/// and types other than 0, 1 and 2 return a packet with just the header filled in.
/// </summary>
public static QtPacket Parse(byte[] data){using(QtReader r=new QtReader(data)){if(r.U32()!=Magic)throw new InvalidDataException("Неверный пакет");var p=new QtPacket{Schema=r.U32(),Type=r.U32(),Id=r.Text()};if(p.Schema<2||p.Schema>3)throw new InvalidDataException("Версия протокола");if(p.Type==0){r.U32();p.Version=r.Text();}
// The reads whose results are discarded still have to run, because they move the stream past
// fields this class does not keep. Dropping one would shift every later field.
if(p.Type==1){var s=new RadioStatus{Frequency=r.U64(),Mode=r.Text(),DxCall=r.Text()};r.Text();r.Text();s.TxEnabled=r.Bool();s.Transmitting=r.Bool();s.Decoding=r.Bool();r.U32();r.U32();s.DeCall=r.Text();r.Text();r.Text();s.Watchdog=r.Bool();r.Text();r.Bool();s.TxFirst=r.Bool();p.Status=s;}
// A time of one full day or more, or a non-finite delta time, is rejected rather than passed on.
if(p.Type==2){var d=new DecodedMessage{IsNew=r.Bool(),Milliseconds=r.U32(),Snr=(int)r.U32(),DeltaTime=r.Double(),DeltaFrequency=r.U32(),Mode=r.Text(),Message=r.Text(),LowConfidence=r.Bool(),OffAir=r.Bool()};if(d.Milliseconds>=86400000||double.IsNaN(d.DeltaTime)||double.IsInfinity(d.DeltaTime))throw new InvalidDataException("Неверное декодирование.");p.Decode=d;}
return p;}}
public static byte[] TriggerCq(string id,uint schema,string direction,bool txFirst,bool send){using(var w=new QtWriter(51,id,schema)){w.Text(direction);w.Bool(txFirst);w.Bool(send);return w.Bytes();}}
public static byte[] Halt(string id,uint schema){using(var w=new QtWriter(8,id,schema)){w.Bool(false);return w.Bytes();}}
public static byte[] Reply(string id,uint schema,DecodedMessage decode){return WriteReply(id,schema,decode,0);} 
public static byte[] ReplyToCaller(string id,uint schema,DecodedMessage decode){return WriteReply(id,schema,decode,168);} 
public static byte[] ReplyToVisibleCq(string id,uint schema,DecodedMessage decode){return WriteReply(id,schema,decode,169);} 
public static byte[] CallStation(string id,uint schema,string call){return WriteReply(id,schema,new DecodedMessage{Message=Callsign.RequireDirect(call)},170);} 
/// <summary>
/// A marker of 0 selects type 4, and every other marker selects type 52. The marker byte is written
/// in both cases.
/// </summary>
static byte[] WriteReply(string id,uint schema,DecodedMessage d,byte marker){using(var w=new QtWriter(marker==0?4u:52u,id,schema)){w.U32(d.Milliseconds);w.U32((uint)d.Snr);w.Double(d.DeltaTime);w.U32(d.DeltaFrequency);w.Text(d.Mode);w.Text(d.Message);w.Bool(d.LowConfidence);w.Byte(marker);return w.Bytes();}}
/// <summary>
/// The flag bits are combined here. For example, hold, managed session and listen-after-73 with no
/// final repeat give 1|2|8 = 11. Bits 8 and 4 are only set when managedSession is true.
/// </summary>
public static byte[] HoldNativeSelection(string id,uint schema,bool hold,bool managedSession=false,bool listenAfter73=false,bool repeatFinal73=false){using(var w=new QtWriter(53,id,schema)){int flags=(hold?1:0)|(managedSession?2:0);if(managedSession&&listenAfter73)flags|=8|(repeatFinal73?4:0);w.Byte((byte)flags);return w.Bytes();}}
/// <summary>
/// Writes only the header, with no payload.
/// </summary>
public static byte[] Replay(string id,uint schema){using(var w=new QtWriter(7,id,schema)){return w.Bytes();}}}

public sealed class QtReader:IDisposable{readonly MemoryStream stream;public QtReader(byte[] data){stream=new MemoryStream(data,false);}
public byte Byte(){int n=stream.ReadByte();if(n<0)throw new EndOfStreamException();return (byte)n;}
/// <summary>
/// Reads four bytes, most significant first. The bytes 00 00 01 02 give 258.
/// </summary>
public uint U32(){return ((uint)Byte()<<24)|((uint)Byte()<<16)|((uint)Byte()<<8)|Byte();}
public ulong U64(){return ((ulong)U32()<<32)|U32();}
public double Double(){return BitConverter.Int64BitsToDouble((long)U64());}
public bool Bool(){byte b=Byte();if(b>1)throw new InvalidDataException("bool");return b!=0;}
/// <summary>
/// A length of 0xffffffff yields an empty string. Lengths above 65507, or longer than the bytes
/// left in the stream, throw before anything is allocated. The strict UTF-8 decoder throws on
/// invalid byte sequences.
/// </summary>
public string Text(){uint n=U32();if(n==0xffffffff)return "";if(n>65507||n>stream.Length-stream.Position)throw new InvalidDataException("Строка");var b=new byte[n];if(stream.Read(b,0,b.Length)!=b.Length)throw new EndOfStreamException();return new UTF8Encoding(false,true).GetString(b);}
public void Dispose(){stream.Dispose();}}

/// <summary>
/// The constructor writes the header, so the caller's fields always follow it.
/// </summary>
public sealed class QtWriter:IDisposable{readonly MemoryStream stream=new MemoryStream();public QtWriter(uint type,string id,uint schema){U32(QtPacket.Magic);U32(schema);U32(type);Text(id);}
public void U32(uint n){stream.WriteByte((byte)(n>>24));stream.WriteByte((byte)(n>>16));stream.WriteByte((byte)(n>>8));stream.WriteByte((byte)n);}
/// <summary>
/// Text writes null as a zero-length string, never as 0xffffffff.
/// </summary>
public void U64(ulong n){U32((uint)(n>>32));U32((uint)n);}public void Double(double n){U64((ulong)BitConverter.DoubleToInt64Bits(n));}public void Byte(byte b){stream.WriteByte(b);}public void Bool(bool b){stream.WriteByte(b?(byte)1:(byte)0);}public void Text(string s){var b=Encoding.UTF8.GetBytes(s??"");U32((uint)b.Length);stream.Write(b,0,b.Length);}public byte[] Bytes(){return stream.ToArray();}public void Dispose(){stream.Dispose();}}
}
