/*
 * Parses update manifest text into a version, a list of files with sizes and lowercase SHA-256
 * hashes, an optional client archive and launcher entries. Any malformed, duplicate or unknown
 * line throws InvalidDataException rather than being skipped. Every listed file path passes
 * through SafePath, which normalizes separators to '/' and refuses empty, absolute, dot,
 * device-name and reserved paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
namespace TelteMex {
public sealed class ClientManifest {
/// <summary>
/// Set by the single VERSION line, trimmed and 1 to 100 characters long.
/// </summary>
public string Version;
/// <summary>
/// Kept in manifest order; paths are unique ignoring case, and at most 100000 entries are allowed.
/// </summary>
public List<UpdateFile> Files=new List<UpdateFile>();
/// <summary>
/// Stays null without an #ARCHIVE line. Its name must already be normalized, have no '/', and end
/// in .zip.
/// </summary>
public ClientArchive Archive;
/// <summary>
/// Only TelteMex.exe and TelteMex_dev.exe are accepted, each at most once, with size 1024 bytes to
/// 64 MiB.
/// </summary>
public Dictionary<string,UpdateFile> Launchers=new Dictionary<string,UpdateFile>(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// Blank lines and other lines starting with '#' are skipped. NumberStyles.None rejects signs and
/// spaces, and a file size of zero is allowed. A FILE line without '|' is split on its last two
/// commas, so the path keeps its own commas: "a,b.txt,12,&lt;hash&gt;" gives path "a,b.txt", size
/// 12. The count check runs after the add, so the 100001st file throws.
/// </summary>
public static ClientManifest Parse(string text){if(text.Length>16777216)throw new InvalidDataException("Манифест слишком большой.");ClientManifest m=new ClientManifest();var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(string raw in text.TrimStart('\uFEFF').Replace("\r","").Split('\n')){string line=raw.Trim();if(line.StartsWith("#ARCHIVE|",StringComparison.Ordinal)){string[] p=line.Split('|');long n,s;if(m.Archive!=null||p.Length!=5||p[1]!=SafePath(p[1])||p[1].Contains('/')||!p[1].EndsWith(".zip",StringComparison.OrdinalIgnoreCase)||!long.TryParse(p[2],NumberStyles.None,CultureInfo.InvariantCulture,out n)||n<1||n>68719476736L||p[3].Length!=64||p[3].Any(c=>!Uri.IsHexDigit(c))||!long.TryParse(p[4],NumberStyles.None,CultureInfo.InvariantCulture,out s)||s<1||s>274877906944L)throw new InvalidDataException("Неверные метаданные архива клиента.");m.Archive=new ClientArchive{File=new UpdateFile{Path=p[1],Size=n,Hash=p[3].ToLowerInvariant()},Unpacked=s};}else if(line.StartsWith("#LAUNCHER|",StringComparison.Ordinal)){string[] p=line.Split('|');long s;if(p.Length!=4||(p[1]!="TelteMex.exe"&&p[1]!="TelteMex_dev.exe")||!long.TryParse(p[2],NumberStyles.None,CultureInfo.InvariantCulture,out s)||s<1024||s>67108864L||p[3].Length!=64||p[3].Any(c=>!Uri.IsHexDigit(c))||m.Launchers.ContainsKey(p[1]))throw new InvalidDataException("Неверные метаданные лаунчера.");m.Launchers.Add(p[1],new UpdateFile{Path=p[1],Size=s,Hash=p[3].ToLowerInvariant()});}else if(line.Length>0&&!line.StartsWith("#")){if(line.StartsWith("VERSION|",StringComparison.Ordinal)){if(m.Version!=null)throw new InvalidDataException("Повторная версия.");m.Version=line.Substring(8).Trim();if(m.Version.Length==0||m.Version.Length>100)throw new InvalidDataException("Неверная версия.");}else if(line.StartsWith("FILE|",StringComparison.Ordinal)){string rest=line.Substring(5);string[] p=rest.Split('|');if(p.Length==1){int last=rest.LastIndexOf(',');int mid=last<0?-1:rest.LastIndexOf(',',last-1);if(mid<0)throw new InvalidDataException("Неверная запись файла.");p=new[]{rest.Substring(0,mid),rest.Substring(mid+1,last-mid-1),rest.Substring(last+1)};}long size;if(p.Length!=3||!long.TryParse(p[1],NumberStyles.None,CultureInfo.InvariantCulture,out size)||size<0)throw new InvalidDataException("Неверный размер.");string path=SafePath(p[0]);string hash=p[2].Trim().ToLowerInvariant();if(hash.Length!=64||hash.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("Неверный SHA-256: "+path);if(!paths.Add(path))throw new InvalidDataException("Повторный путь: "+path);m.Files.Add(new UpdateFile{Path=path,Size=size,Hash=hash});if(m.Files.Count>100000)throw new InvalidDataException("Слишком много файлов.");}else throw new InvalidDataException("Неизвестная строка манифеста.");}}if(m.Version==null||m.Files.Count==0)throw new InvalidDataException("Нет файлов или версии в манифесте.");return m;}
/// <summary>
/// Backslashes become '/' first, so both separators are checked alike. Device names are matched on
/// the part before the first dot, so "con.txt" and "COM1.log" are refused. Paths ending in either
/// .teltemex suffix are also refused.
/// </summary>
public static string SafePath(string value){string p=value.Replace('\\','/');if(p.Length==0||p.Length>220||p.StartsWith("/")||p.Any(c=>c<32||"<>:\"|?*".Contains(c)))throw new InvalidDataException("Небезопасный путь.");foreach(string part in p.Split('/')){string stem=part.Split('.')[0].ToUpperInvariant();if(part==""||part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" ")||part!=part.Trim()||new[]{"CON","PRN","AUX","NUL","CLOCK$"}.Contains(stem)||stem.Length==4&&(stem.StartsWith("COM")||stem.StartsWith("LPT"))&&stem[3]>='0'&&stem[3]<='9')throw new InvalidDataException("Небезопасный путь: "+p);}if(p.EndsWith(".teltemex-new",StringComparison.OrdinalIgnoreCase)||p.EndsWith(".teltemex-old",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Зарезервированный путь.");return p;}
}
/// <summary>
/// Holds the figures for a progress report: phase, current file, bytes done out of the total, files
/// checked out of the count, and speed.
/// </summary>
public sealed class UpdateProgress { public string Phase,File;public long Done,Total;public int Checked,Count;public double Speed; }
}
