/*
 * Saves and restores the options and queued stations as operator.xml through XmlSerializer. A
 * missing file yields defaults, and options are validated on both load and save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace JtdxAutoCq {
 public sealed class OperatorState {
  public AutoCqOptions Options=new AutoCqOptions();
  public List<WaitingStation> Stations=new List<WaitingStation>();
 }
 public sealed class OperatorStateStore {
  readonly string file;
  public OperatorStateStore(string directory) {file=Path.Combine(directory,"operator.xml");}
  public OperatorState Load() {
   if(!File.Exists(file))return new OperatorState();
   OperatorState state;
   using(FileStream input=File.OpenRead(file))
    state=(OperatorState)new System.Xml.Serialization.XmlSerializer(typeof(OperatorState)).Deserialize(input);
   if(state.Options==null)state.Options=new AutoCqOptions();
   state.Options.Validate(); return state;
  }
  public void Save(AutoCqOptions options,IEnumerable<WaitingStation> stations) {
   options.Validate(); Directory.CreateDirectory(Path.GetDirectoryName(file));
   string temp=file+".tmp";
   using(StreamWriter output=new StreamWriter(temp,false,new UTF8Encoding(false)))
    new System.Xml.Serialization.XmlSerializer(typeof(OperatorState))
     .Serialize(output,new OperatorState{Options=options,Stations=stations.ToList()});
   // Writing to a temporary file and then replacing leaves the existing file whole if
   // serialization fails.
   if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);
  }
 }
}
