using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// <summary>
/// Reads and merges the client's settings files. The cfg holds "KEY value" lines, and the ini holds
/// "Key=Value" lines under "[Section]" lines. Both are read flat, by key, ignoring case.
/// </summary>
internal static class Store {
    /// <summary>
    /// The cfg and syserr.txt are written by the client in the code page of the tool's default
    /// language, Hungarian.
    /// </summary>
    public static readonly Encoding Legacy=Encoding.GetEncoding(1250);
    public const string BackupName="settings-backup.zip";

    /// <summary>
    /// A missing file reads empty. Section lines of the ini are skipped, so a key that stands in
    /// two sections keeps its later value.
    /// </summary>
    public static Dictionary<string,string> Read(string path,bool ini){
        var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);if(!File.Exists(path))return values;
        foreach(var raw in File.ReadAllLines(path,ini?Encoding.UTF8:Legacy)){string key,value;if(Split(raw,ini,out key,out value))values[key]=value;}
        return values;
    }
    /// <summary>
    /// The cfg separates key and value by the first tab or space; the ini by the first '='.
    /// Blank, comment and section lines have no key.
    /// </summary>
    private static bool Split(string raw,bool ini,out string key,out string value){
        var line=raw.Trim();key=value=null;if(line.Length==0||line.StartsWith(";")||line.StartsWith("#")||(ini&&line.StartsWith("[")))return false;
        int split=ini?line.IndexOf('='):line.IndexOfAny(new[]{' ','\t'});
        key=(split<0?line:line.Substring(0,split)).Trim();value=split<0?"":line.Substring(split+1).Trim();return key.Length>0;
    }
    public static string Value(Dictionary<string,string> values,string key,string fallback){string value;return values.TryGetValue(key,out value)?value:fallback;}
    public static int Int(Dictionary<string,string> values,string key,int fallback){int value;return int.TryParse(Value(values,key,""),NumberStyles.Integer,CultureInfo.InvariantCulture,out value)?value:fallback;}

    /// <summary>
    /// Each changed key takes the place of its first line, and its later duplicates are dropped.
    /// Unrelated lines stay as they were, in their order, and keys not yet present are appended.
    /// </summary>
    public static string Merge(string text,Dictionary<string,string> changes){
        var output=new List<string>();var written=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var wanted=new Dictionary<string,string>(changes,StringComparer.OrdinalIgnoreCase);
        foreach(var line in Lines(text)){string key,value;if(!Split(line,false,out key,out value)||!wanted.ContainsKey(key)){output.Add(line);continue;}if(written.Add(key))output.Add(key+"\t"+wanted[key]);}
        foreach(var pair in wanted)if(!written.Contains(pair.Key))output.Add(pair.Key+"\t"+pair.Value);
        return string.Join("\r\n",output)+"\r\n";
    }
    /// <summary>
    /// Each key is set inside its own section. Unknown keys and sections are kept; a missing key
    /// is added at the end of its section, and a missing section at the end of the file.
    /// </summary>
    public static string MergeIni(string text,Dictionary<string,Dictionary<string,string>> sections){
        var wanted=sections.ToDictionary(s=>s.Key,s=>new Dictionary<string,string>(s.Value,StringComparer.OrdinalIgnoreCase),StringComparer.OrdinalIgnoreCase);
        var output=new List<string>();var written=new HashSet<string>(StringComparer.OrdinalIgnoreCase);string section="";
        foreach(var line in Lines(text)){
            var trimmed=line.Trim();
            if(trimmed.StartsWith("[")&&trimmed.EndsWith("]")){AddMissing(output,wanted,section,written);section=trimmed.Substring(1,trimmed.Length-2).Trim();written.Add(section);output.Add(line);continue;}
            string key,value;Dictionary<string,string> values;
            if(Split(line,true,out key,out value)&&wanted.TryGetValue(section,out values)&&values.ContainsKey(key)){output.Add(key+"="+values[key]);values.Remove(key);}else output.Add(line);
        }
        AddMissing(output,wanted,section,written);
        foreach(var pair in wanted)if(!written.Contains(pair.Key)){output.Add("["+pair.Key+"]");written.Add(pair.Key);AddMissing(output,wanted,pair.Key,written);}
        return string.Join("\r\n",output)+"\r\n";
    }
    /// <summary>
    /// Inserts the keys of the section that were not met after its last non-blank line.
    /// </summary>
    private static void AddMissing(List<string> output,Dictionary<string,Dictionary<string,string>> wanted,string section,HashSet<string> written){
        Dictionary<string,string> values;if(!written.Contains(section)||!wanted.TryGetValue(section,out values))return;
        int at=output.Count;while(at>0&&output[at-1].Trim().Length==0)at--;
        output.InsertRange(at,values.Select(v=>v.Key+"="+v.Value));values.Clear();
    }
    private static IEnumerable<string> Lines(string text){var lines=(text??"").Replace("\r\n","\n").Split('\n').ToList();if(lines.Count>0&&lines[lines.Count-1].Length==0)lines.RemoveAt(lines.Count-1);return lines;}

    /// <summary>
    /// Backs the previous versions of the files up into one zip in root, then writes each file
    /// through a temporary file that is swapped in. When a write fails, the files already written
    /// get their previous content back, or are removed if they did not exist, and the failure is
    /// rethrown.
    /// </summary>
    public static void Transaction(string root,Dictionary<string,byte[]> files){
        var previous=files.Keys.ToDictionary(name=>name,name=>File.Exists(Path.Combine(root,name))?File.ReadAllBytes(Path.Combine(root,name)):null);
        string backup=Path.Combine(root,BackupName),backupTemp=backup+".tmp";
        using(var zip=new ZipArchive(new FileStream(backupTemp,FileMode.Create),ZipArchiveMode.Create))
            foreach(var pair in previous.Where(p=>p.Value!=null))using(var entry=zip.CreateEntry(pair.Key).Open())entry.Write(pair.Value,0,pair.Value.Length);
        Swap(backupTemp,backup);
        var done=new List<string>();
        try{foreach(var pair in files){string path=Path.Combine(root,pair.Key);File.WriteAllBytes(path+".tmp",pair.Value);Swap(path+".tmp",path);done.Add(pair.Key);}}
        catch{
            foreach(var name in done){string path=Path.Combine(root,name);try{if(previous[name]==null)File.Delete(path);else File.WriteAllBytes(path,previous[name]);}catch{}}
            throw;
        }
    }
    private static void Swap(string source,string destination){if(File.Exists(destination))File.Replace(source,destination,null);else File.Move(source,destination);}
}
