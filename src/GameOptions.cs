/*
 * Edits R3Engine.ini in memory while keeping its encoding, byte-order mark, line endings and
 * comments. The constructor decodes the file into a list of lines, and Has, Get, Set and SetScreen
 * all locate keys through Find. Nothing reaches disk until Save. Save refuses to write while the
 * game runs or if the file's bytes differ from those first read, then swaps in a temporary copy
 * and keeps a backup.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TelteMex
{
    public sealed class GameOptions
    {
        private readonly string path;
        /// <summary>
        /// These are the raw bytes as first read; Save compares the file on disk against them twice
        /// to detect outside edits.
        /// </summary>
        private readonly byte[] original;
        private readonly Encoding encoding;
        private readonly byte[] preamble;
        private readonly string newline;
        private readonly System.Collections.Generic.List<string> lines;

        public GameOptions(string root)
        {
            path=Path.Combine(Path.GetFullPath(root),"R3Engine.ini");
            UpdateEngine.NoLinks(path);
            if(!File.Exists(path)) throw new FileNotFoundException("R3Engine.ini не найден. Сначала загрузите клиент.");
            original=File.ReadAllBytes(path);
            if(original.Length>1048576) throw new InvalidDataException("Слишком большой R3Engine.ini.");
            int pre=0;
            preamble=new byte[0];
            // Without a byte-order mark, code page 1251 is the default; a UTF-8 or UTF-16 LE/BE
            // mark selects that encoding instead, and its bytes are kept for rewriting.
            encoding=Encoding.GetEncoding(1251);
            if(original.Length>=3&&original[0]==0xEF&&original[1]==0xBB&&original[2]==0xBF) { encoding=new UTF8Encoding(false,true); pre=3; }
            else if(original.Length>=2&&original[0]==0xFF&&original[1]==0xFE) { encoding=new UnicodeEncoding(false,false,true); pre=2; }
            else if(original.Length>=2&&original[0]==0xFE&&original[1]==0xFF) { encoding=new UnicodeEncoding(true,false,true); pre=2; }
            if(pre==0) {
                // A file without a byte-order mark that decodes as strict UTF-8 is read as UTF-8;
                // invalid sequences throw, which leaves 1251 in place.
                try { new UTF8Encoding(false,true).GetString(original); encoding=new UTF8Encoding(false,true); }
                catch(DecoderFallbackException) { }
            }
            preamble=original.Take(pre).ToArray();
            string text=encoding.GetString(original,pre,original.Length-pre);
            // If any CRLF appears, the whole file is saved with CRLF, so lone LF lines in a mixed
            // file become CRLF.
            newline=text.Contains("\r\n")?"\r\n":"\n";
            lines=text.Replace("\r\n","\n").Split('\n').ToList();
        }
        /// <summary>
        /// Returns the index of the one line holding key in section, or -1 if there is none.
        /// Section names are taken verbatim between the brackets, and lines starting with ; or #
        /// are skipped. A second match throws, so Has, Get and Set all fail on duplicate keys
        /// rather than pick one.
        /// </summary>
        private int Find(string section,string key)
        {
            string current="";
            int found=-1;
            for(int i=0;i<lines.Count;i++) {
                string line=lines[i].Trim();
                if(line.StartsWith(";")||line.StartsWith("#")) continue;
                if(line.StartsWith("[")&&line.EndsWith("]")) { current=line.Substring(1,line.Length-2); continue; }
                int separator=line.IndexOf('=');
                if(separator<0||!current.Equals(section,StringComparison.OrdinalIgnoreCase)||!line.Substring(0,separator).Trim().Equals(key,StringComparison.OrdinalIgnoreCase)) continue;
                if(found>=0) throw new InvalidDataException("Повторный параметр "+section+"/"+key);
                found=i;
            }
            return found;
        }
        public bool Has(string section,string key) { return Find(section,key)>=0; }
        public string Get(string section,string key,string fallback)
        {
            int index=Find(section,key);
            if(index<0) return fallback;
            // The value is the text after the first =, cut at the first ; or # and trimmed, so
            // "Gamma = 1.0 ; note" gives "1.0".
            return lines[index].Substring(lines[index].IndexOf('=')+1).Split(new[]{';','#'})[0].Trim();
        }
        public void Set(string section,string key,string value)
        {
            int index=Find(section,key);
            if(index<0) throw new InvalidDataException("Отсутствует параметр "+key);
            string line=lines[index];
            int separator=line.IndexOf('=');
            string remainder=line.Substring(separator+1);
            int comment=remainder.IndexOfAny(new[]{';','#'});
            // Keeps the key and its spacing, replaces the value and reattaches any inline comment
            // after one space: "SeeDistance= 5 ;far" set to 7 becomes "SeeDistance=7 ;far".
            lines[index]=line.Substring(0,separator+1)+value+(comment>=0?" "+remainder.Substring(comment):"");
        }
        public static readonly string[] Resolutions={"1280x720","1366x768","1600x900","1920x1080","1920x1200","2048x1080","2560x1080","2560x1440","2560x1600","3440x1440","3840x1600","3840x2160","5120x1440","5120x2160","5120x2880","7680x2160"};
        public void SetScreen(string resolution,bool fullscreen,bool borderless=false)
        {
            Match m=Regex.Match(resolution??"","^([0-9]{3,5})x([0-9]{3,5})$");
            int width,height;
            // The regex allows 3 to 5 digits per side, so parsing cannot overflow; the range check
            // then limits width to 640–16384 and height to 480–8640.
            if(!m.Success||!int.TryParse(m.Groups[1].Value,out width)||!int.TryParse(m.Groups[2].Value,out height)||width<640||width>16384||height<480||height>8640) throw new InvalidDataException("Некорректное разрешение экрана.");
            Set("RenderState","ScreenXSize",width.ToString(CultureInfo.InvariantCulture));
            Set("RenderState","ScreenYSize",height.ToString(CultureInfo.InvariantCulture));
            // Borderless forces bFullScreen to FALSE, so the two flags are never written both
            // TRUE.
            Set("RenderState","bFullScreen",fullscreen&&!borderless?"TRUE":"FALSE");
            if(Has("RenderState","bBorderless")) {
                Set("RenderState","bBorderless",borderless?"TRUE":"FALSE");
                int borderlessIndex=Find("RenderState","bBorderless");
                int comment=lines[borderlessIndex].IndexOfAny(new[]{';','#'});
                // Moves an inline comment onto its own line above the key: "bBorderless=FALSE
                // ;note" becomes ";note" followed by "bBorderless=TRUE". Find skips the new
                // comment line, so later lookups still work.
                if(comment>=0) { string remark=lines[borderlessIndex].Substring(comment); lines[borderlessIndex]=lines[borderlessIndex].Substring(0,comment).TrimEnd(); lines.Insert(borderlessIndex,remark); }
            } else if(borderless) lines.Insert(Find("RenderState","bFullScreen")+1,"bBorderless=TRUE");
        }
        public string Save(Func<bool> running)
        {
            if(running()) throw new IOException("Закройте игру перед сохранением настроек.");
            UpdateEngine.NoLinks(path);
            if(!original.SequenceEqual(File.ReadAllBytes(path))) throw new IOException("R3Engine.ini изменён другой программой. Откройте настройки заново.");
            string temp=path+".settings-"+Guid.NewGuid().ToString("N")+".tmp";
            string backup=path+".teltemex-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8)+".bak";
            try {
                File.WriteAllBytes(temp,preamble.Concat(encoding.GetBytes(string.Join(newline,lines.ToArray()))).ToArray());
                // Both checks are repeated after the temporary file is written, just before the
                // swap.
                if(running()) throw new IOException("Игра запущена. Настройки не сохранены.");
                if(!original.SequenceEqual(File.ReadAllBytes(path))) throw new IOException("R3Engine.ini изменён другой программой.");
                UpdateEngine.NoLinks(path);
                // File.Replace puts the new content at path and moves the previous file to backup;
                // Save returns that backup path.
                File.Replace(temp,path,backup,true);
                return backup;
            } finally { if(File.Exists(temp)) File.Delete(temp); }
        }
    }
}
