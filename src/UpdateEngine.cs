/*
 * Checks a game client folder against a server manifest and, when installing, downloads and swaps
 * in every file that differs. Run reads the manifest, then either trusts a cached file stamp or
 * hashes each listed file, collecting the mismatches. It downloads those two at a time into a
 * downloads folder under the state root and installs each one through a copy, hash and replace
 * sequence. A verify cache, a version file and a pending journal for each client root live under
 * the state root, named by Identity. Progress counters are shared between the concurrent downloads
 * and Report, and Guard stops work whenever the game is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
namespace TelteMex {
    public sealed class UpdateEngine {
        /// <summary>
        /// bytes counts finished files and active holds the bytes written so far by files still
        /// downloading, so progress is bytes plus the sum of active. networkBytes counts only bytes
        /// actually received and drives the speed figure. When no check is passed in, running falls
        /// back to GameRunning.
        /// </summary>
        private readonly string state; private readonly Action<UpdateProgress> progress; private readonly Func<bool> running; private long bytes, total, networkBytes; private Stopwatch watch; private int verified; public int CacheHits { get; private set; } public int HashChecks { get; private set; }
        /// <summary>
        /// Fingerprint of a file on disk: its size and UTC write and creation ticks, plus when it
        /// was hashed and the hash found then.
        /// </summary>
        private sealed class CachedFile { public long Size,Written,Created,Checked; public string Hash; }
        private static CachedFile Stamp(string path, string hash) { var f=new FileInfo(path); return new CachedFile{Size=f.Length,Written=f.LastWriteTimeUtc.Ticks,Created=f.CreationTimeUtc.Ticks,Checked=DateTime.UtcNow.Ticks,Hash=hash}; }
        /// <summary>
        /// Compares only size and the two timestamps, so a stamp taken with an empty hash can be
        /// matched against a cached one.
        /// </summary>
        private static bool SameStamp(CachedFile a, CachedFile b) { return a.Size==b.Size && a.Written==b.Written && a.Created==b.Created; }
        /// <summary>
        /// Layout: int32 version 1, the scope string, an entry count, then for each entry a path,
        /// four int64 values and a hash. A wrong version or scope, a count outside 0..100000 or a
        /// file over 32 MiB yields an empty cache. A read error or a duplicate path (Add throws
        /// ArgumentException) clears partial results, so a bad cache just means every file is
        /// hashed again.
        /// </summary>
        private Dictionary<string,CachedFile> LoadCache(string file, string scope) { var result=new Dictionary<string,CachedFile>(StringComparer.OrdinalIgnoreCase); try { NoLinks(file); if(!File.Exists(file) || new FileInfo(file).Length>32L<<20) return result; using(var r=new BinaryReader(File.OpenRead(file),Encoding.UTF8)) { if(r.ReadInt32()!=1 || r.ReadString()!=scope) return result; int c=r.ReadInt32(); if(c<0 || c>100000) return result; for(int i=0;i<c;i++){ string p=ClientManifest.SafePath(r.ReadString()); var f=new CachedFile{Size=r.ReadInt64(),Written=r.ReadInt64(),Created=r.ReadInt64(),Checked=r.ReadInt64(),Hash=r.ReadString()}; result.Add(p,f); } } } catch(IOException){result.Clear();} catch(ArgumentException){result.Clear();} catch(UnauthorizedAccessException){result.Clear();} return result; }
        /// <summary>
        /// Writes to a .new file and then replaces or moves it over the cache, so an interrupted
        /// write leaves the previous cache intact. IO and access errors are ignored, because a lost
        /// cache only costs rehashing.
        /// </summary>
        private void SaveCache(string file, string scope, Dictionary<string,CachedFile> entries) { try { NoLinks(file); NoLinks(file+".new"); Directory.CreateDirectory(state); using(var w=new BinaryWriter(File.Create(file+".new"),Encoding.UTF8)) { w.Write(1); w.Write(scope); w.Write(entries.Count); foreach(var e in entries){w.Write(e.Key);var f=e.Value;w.Write(f.Size);w.Write(f.Written);w.Write(f.Created);w.Write(f.Checked);w.Write(f.Hash);} } if(File.Exists(file)) File.Replace(file+".new",file,null); else File.Move(file+".new",file); } catch(IOException){} catch(UnauthorizedAccessException){} }
        /// <summary>
        /// Run skips these two paths when the instance was built with embeddedConnection.
        /// </summary>
        public static bool IsLauncherConnectionFile(string path) { return path.Equals("RFBC.ini",StringComparison.OrdinalIgnoreCase)||path.Equals("RFBC_dev.ini",StringComparison.OrdinalIgnoreCase); }
        private readonly bool embeddedConnection;
        private readonly object reportLock=new object();
        private readonly Dictionary<string,long> active=new Dictionary<string,long>();
        public UpdateEngine(string stateRoot,Action<UpdateProgress> onProgress,Func<bool> gameRunning=null,bool embeddedConnection=false){state=stateRoot;progress=onProgress;running=gameRunning??new Func<bool>(GameRunning);this.embeddedConnection=embeddedConnection;}
        /// <summary>
        /// Processes whose name cannot be read are skipped, and every Process object is disposed
        /// either way.
        /// </summary>
        public static bool GameRunning() {
            bool found = false;
            foreach (Process p in Process.GetProcesses()) {
                try {
                    string n = p.ProcessName;
                    if (n.Equals("RF_Online", StringComparison.OrdinalIgnoreCase) || n.Equals("RF_Online.bin", StringComparison.OrdinalIgnoreCase)) found = true;
                }
                catch {}
                finally { p.Dispose(); }
            }
            return found;
        }
        private void Guard() { if(running()) throw new InvalidOperationException("Закройте игру перед проверкой или обновлением файлов."); }
        /// <summary>
        /// Feeds 256 KiB blocks into SHA-256, checking cancellation between blocks, and returns 64
        /// lowercase hex characters.
        /// </summary>
        public static string Hash(string file, CancellationToken token) { using(var hash=SHA256.Create()) using(var source=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read)) { var buffer=new byte[1<<18]; int n; while((n=source.Read(buffer,0,buffer.Length))>0) { token.ThrowIfCancellationRequested(); hash.TransformBlock(buffer,0,n,buffer,0); } hash.TransformFinalBlock(new byte[0],0,0); return BitConverter.ToString(hash.Hash).Replace("-","").ToLowerInvariant(); } }
        /// <summary>
        /// Walks from the full path up to the drive root and throws if any existing component is a
        /// reparse point. Components that do not exist yet are skipped, so it can run before a file
        /// is created.
        /// </summary>
        public static void NoLinks(string path) { string p=Path.GetFullPath(path); while(!string.IsNullOrEmpty(p)) { if((File.Exists(p)||Directory.Exists(p)) && (File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new IOException("Папка содержит ссылку или junction: "+p); p=Path.GetDirectoryName(p); } }
        /// <summary>
        /// The trailing separator stops a root such as C:\Game from matching C:\GameX\file. Any
        /// path that still resolves outside the root after normalising is rejected.
        /// </summary>
        public static string Target(string root, string relative) { string full=Path.GetFullPath(root).TrimEnd('\\','/')+Path.DirectorySeparatorChar; string file=Path.GetFullPath(Path.Combine(full,ClientManifest.SafePath(relative).Replace('/','\\'))); if(!file.StartsWith(full,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Путь вне клиента."); NoLinks(file); return file; }
        public static bool LauncherPathProtected(string root, string path, string appRoot, string stateRoot) {
            string app = Path.GetFullPath(appRoot).TrimEnd('\\') + "\\";
            string clientRoot = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            string state = Path.GetFullPath(stateRoot).TrimEnd('\\') + "\\";
            path = Path.GetFullPath(path);
            // Anything under the state root is protected, whatever the layout.
            if (path.StartsWith(state, StringComparison.OrdinalIgnoreCase)) return true;
            // If the launcher folder lies strictly inside the client root, for example client
            // C:\Game\ and app C:\Game\Launcher\, the whole app folder is protected. Otherwise
            // only the entries listed below are.
            if (!(clientRoot.Equals(app, StringComparison.OrdinalIgnoreCase)) && app.StartsWith(clientRoot, StringComparison.OrdinalIgnoreCase)) return path.StartsWith(app, StringComparison.OrdinalIgnoreCase);
            return path.Equals(Path.Combine(app, "TelteMex.exe"), StringComparison.OrdinalIgnoreCase) ||
                path.Equals(Path.Combine(app, "TelteMex_dev.exe"), StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(Path.Combine(app, "state-dev\\"), StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(Path.Combine(app, "assets\\"), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Speed is networkBytes divided by elapsed seconds. It reads 0 before the stopwatch starts
        /// and during its first 0.1 s. The callback runs under reportLock, so calls from the two
        /// download tasks never overlap.
        /// </summary>
        private void Report(string phase,string file,int count){if(progress==null)return;lock(reportLock)progress(new UpdateProgress{Phase=phase,File=file,Checked=verified,Count=count,Done=bytes+active.Values.Sum(),Total=total,Speed=watch==null||watch.Elapsed.TotalSeconds<0.1?0:Interlocked.Read(ref networkBytes)/watch.Elapsed.TotalSeconds});}
        /// <summary>
        /// Redirects and automatic decompression are off, so the body bytes are exactly the file
        /// bytes.
        /// </summary>
        private static HttpWebRequest Request(Uri uri) { if(uri.Scheme!="http"&&uri.Scheme!="https") throw new InvalidDataException("Нужен HTTP(S)-адрес."); var request=(HttpWebRequest)WebRequest.Create(uri); request.Timeout=20000; request.ReadWriteTimeout=20000; request.UserAgent="TelteMexLauncher/0.1"; request.AllowAutoRedirect=false; request.AutomaticDecompression=DecompressionMethods.None; return request; }
        /// <summary>
        /// Races the response against a 20 s delay. On timeout it aborts the request and awaits the
        /// pending task to observe its WebException. If the token was cancelled, the delay finishes
        /// first and an OperationCanceledException is thrown instead of the timeout error.
        /// </summary>
        private static async Task<HttpWebResponse> Response(HttpWebRequest request, CancellationToken token) { var pending=request.GetResponseAsync(); if(await Task.WhenAny(pending,Task.Delay(20000,token))!=pending) { request.Abort(); try{await pending;}catch(WebException){} token.ThrowIfCancellationRequested(); throw new IOException("Сервер не ответил за 20 секунд."); } return (HttpWebResponse)await pending; }
        /// <summary>
        /// The body is capped at 16 MiB while reading, then decoded as UTF-8 and parsed. Cancelling
        /// the token aborts the request, and the resulting WebException is turned into an
        /// OperationCanceledException.
        /// </summary>
        public async Task<ClientManifest> ReadManifest(Uri uri,CancellationToken token) { var request=Request(uri); request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore); using(token.Register(request.Abort)) try { using(var response=await Response(request,token)) { if(response.StatusCode!=HttpStatusCode.OK) throw new IOException("Сервер обновлений: HTTP "+(int)response.StatusCode); using(var input=response.GetResponseStream()) using(var memory=new MemoryStream()) { var buffer=new byte[32768]; int n; while((n=await Read(input,buffer,token))>0) { if(memory.Length+n>16L<<20) throw new InvalidDataException("Манифест слишком большой."); memory.Write(buffer,0,n); } return ClientManifest.Parse(Encoding.UTF8.GetString(memory.ToArray())); } } } catch(WebException) { token.ThrowIfCancellationRequested(); throw; } }
        /// <summary>
        /// Each read gets 20 s. On a stall the stream is disposed before throwing.
        /// </summary>
        private static async Task<int> Read(Stream input,byte[] buffer,CancellationToken token) { var pending=input.ReadAsync(buffer,0,buffer.Length,token); if(await Task.WhenAny(pending,Task.Delay(20000,token))!=pending) { token.ThrowIfCancellationRequested(); input.Dispose(); throw new IOException("Истекло время ожидания данных."); } return await pending; }
        /// <summary>
        /// Returns 0 when all files are current or were installed. In check-only mode it returns
        /// how many files need updating. With forceFull the cache is ignored and every file of the
        /// right size is hashed.
        /// </summary>
        public async Task<int> Run(string root,Uri manifestUrl,bool install,CancellationToken token,bool forceFull=true) {
            // A drive root such as D:\ is refused. The cache scope joins the upper-cased root and
            // the manifest URL, so changing server invalidates the cache. An existing R3Engine.ini
            // is counted as verified without any check. A file of the right size is trusted from
            // the cache only if its stamp matches, the cached hash equals the manifest, and the
            // check is under 24 hours old and not in the future. RF_Online.bin is always hashed. A
            // rehashed file is stamped before and after hashing, and a change between the two
            // marks it outdated.
            root=Path.GetFullPath(root); string volume=root.TrimEnd('\\'); if(volume.Equals(Path.GetPathRoot(root).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)) throw new IOException("Нужна отдельная папка клиента."); if(install)Guard(); NoLinks(root); Directory.CreateDirectory(root); verified=0; bytes=0; total=0; networkBytes=0; watch=null; lock(reportLock)active.Clear(); Report("Подключение к серверу обновлений","",0); CacheHits=0; HashChecks=0; var manifest=await ReadManifest(manifestUrl,token); var pending=new List<UpdateFile>(); string exe=AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'); string profile=root.TrimEnd('\\').ToUpperInvariant()+"|"+manifestUrl.AbsoluteUri; string cacheFile=Path.Combine(state,"verify-cache-"+Identity(root)+".bin"); var oldCache=forceFull?new Dictionary<string,CachedFile>(StringComparer.OrdinalIgnoreCase):LoadCache(cacheFile,profile); var newCache=new Dictionary<string,CachedFile>(StringComparer.OrdinalIgnoreCase); foreach(var f in manifest.Files) { if(embeddedConnection && IsLauncherConnectionFile(f.Path)) continue; token.ThrowIfCancellationRequested(); string p=Target(root,f.Path); if(LauncherPathProtected(root,p,exe,state)) throw new IOException("Манифест пытается изменить работающий лаунчер или его служебные файлы: "+f.Path); if(f.Path.Equals("R3Engine.ini",StringComparison.OrdinalIgnoreCase)&&File.Exists(p)){verified++;Report("Проверка файлов",f.Path,manifest.Files.Count);continue;} bool current=false; if(File.Exists(p)&&new FileInfo(p).Length==f.Size) { var info=Stamp(p,""); long now=DateTime.UtcNow.Ticks; if(!forceFull && !f.Path.Equals("RF_Online.bin",StringComparison.OrdinalIgnoreCase) && oldCache.TryGetValue(f.Path,out var old) && old.Hash==f.Hash && SameStamp(info,old) && old.Checked<=now && now-old.Checked<TimeSpan.FromHours(24).Ticks){current=true;CacheHits++;newCache[f.Path]=old;} else { HashChecks++; string hash=Hash(p,token); var checkedInfo=Stamp(p,hash); current=hash==f.Hash && SameStamp(info,checkedInfo); if(current) newCache[f.Path]=checkedInfo; } } if(!current) pending.Add(f); verified++;Report("Проверка файлов",f.Path,manifest.Files.Count); }
            // The journal holds the version and root while an install is in progress. Only a
            // completed install or a run that finds nothing to do deletes it.
            string journal=Path.Combine(state,"pending-"+Identity(root)+".txt");
            if(pending.Count==0){ if(install)Guard(); SaveCache(cacheFile,profile,newCache); SaveVersion(root,manifest.Version); if(install&&File.Exists(journal))File.Delete(journal); Report("Файлы актуальны · кеш: "+CacheHits+", SHA-256: "+HashChecks,"",manifest.Files.Count); return 0;}
            // Check-only mode saves the refreshed cache but never touches client files.
            if(!install) { SaveCache(cacheFile,profile,newCache); Report("Нужно обновить файлов: "+pending.Count,"",manifest.Files.Count); return pending.Count; }
            // The total is summed with overflow checks. On one drive, twice the total is needed
            // for the download parts plus the .teltemex-new copies. On separate drives each needs
            // the total, and CheckSpace adds 64 MiB.
            total=pending.Aggregate(0L,(n,f)=>checked(n+f.Size)); if(Path.GetPathRoot(Path.GetFullPath(root)).Equals(Path.GetPathRoot(Path.GetFullPath(state)),StringComparison.OrdinalIgnoreCase)) CheckSpace(root,checked(total*2)); else { CheckSpace(root,total); CheckSpace(state,total); } Guard(); Directory.CreateDirectory(state); File.WriteAllText(journal,manifest.Version+"\n"+root,new UTF8Encoding(false)); string downloads=Path.Combine(state,"downloads"); NoLinks(downloads); Directory.CreateDirectory(downloads); watch=Stopwatch.StartNew();
            // At most two downloads run at once. The first failure cancels the linked token so the
            // others stop. Afterwards the caller's own cancellation wins; otherwise the first real
            // error is rethrown instead of an AggregateException.
            using(var limiter=new SemaphoreSlim(2)) using(var linked=CancellationTokenSource.CreateLinkedTokenSource(token)) { var all=new List<Task>(); foreach(var f in pending) all.Add(Task.Run(async()=>{ await limiter.WaitAsync(linked.Token); try{ await Download(f,manifestUrl,downloads,pending.Count,linked.Token); }catch{ linked.Cancel(); throw; }finally{ limiter.Release(); } })); try{ await Task.WhenAll(all); } catch { token.ThrowIfCancellationRequested(); var failed=all.FirstOrDefault(t=>t.IsFaulted && t.Exception.InnerExceptions.Any(e=>!(e is OperationCanceledException))); if(failed!=null) throw failed.Exception.InnerExceptions.First(e=>!(e is OperationCanceledException)); throw; }}
            // Each part is checked again before install. It is copied to .teltemex-new, hashed
            // once more, and only then swapped in with File.Replace, which keeps the previous file
            // as .teltemex-old. Guard runs just before the swap because the game may have started
            // since the downloads.
            foreach(var f in pending) { token.ThrowIfCancellationRequested(); Guard(); string src=Part(downloads,f); string dst=Target(root,f.Path); if(new FileInfo(src).Length!=f.Size || Hash(src,token)!=f.Hash) throw new IOException("Повреждён временный файл: "+f.Path); Directory.CreateDirectory(Path.GetDirectoryName(dst)); NoLinks(dst); string next=dst+".teltemex-new",old=dst+".teltemex-old"; NoLinks(next);NoLinks(old); File.Copy(src,next,true); if(Hash(next,token)!=f.Hash) throw new IOException("Ошибка копирования: "+f.Path); Guard(); if(File.Exists(dst)) File.Replace(next,dst,old,true); else File.Move(next,dst); newCache[f.Path]=Stamp(dst,f.Hash); Report("Установка файлов",f.Path,pending.Count); }
            // The final Guard comes before the cache and version are saved, and both are saved
            // before the journal is deleted. Cleaning up .teltemex-old files and parts is best
            // effort.
            token.ThrowIfCancellationRequested(); Guard(); SaveCache(cacheFile,profile,newCache); SaveVersion(root,manifest.Version); File.Delete(journal); foreach(var f in pending) { try{string target=Target(root,f.Path); if(File.Exists(target+".teltemex-old"))File.Delete(target+".teltemex-old"); File.Delete(Part(downloads,f));}catch(IOException){} } Report("Обновление завершено · "+manifest.Version,"",pending.Count); return 0;
        }
        /// <summary>
        /// First 16 hex characters of SHA-256 over the upper-cased full path, so differently cased
        /// or relative forms of one root share the same state files.
        /// </summary>
        public static string Identity(string root) { using(var hash=SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant()))).Replace("-","").Substring(0,16); }
        /// <summary>
        /// The name joins a hash of the path with the expected file hash, so a new hash for the
        /// same path starts a fresh part instead of resuming stale bytes.
        /// </summary>
        private static string Part(string dir,UpdateFile f) { using(var hash=SHA256.Create()) return Path.Combine(dir,BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(f.Path.ToUpperInvariant()))).Replace("-","").Substring(0,16)+"-"+f.Hash+".part"); }
        /// <summary>
        /// Uses the same write-then-replace step as SaveCache.
        /// </summary>
        private void SaveVersion(string root,string version) { string file=Path.Combine(state,"version-"+Identity(root)+".txt"); Directory.CreateDirectory(state); File.WriteAllText(file+".new",version,new UTF8Encoding(false)); if(File.Exists(file)) File.Replace(file+".new",file,null); else File.Move(file+".new",file); }
        /// <summary>
        /// Tries up to three times, waiting 700 ms and then 1400 ms, and retries only IOException
        /// and WebException. A part larger than the file is deleted; one of full size is hashed and
        /// reused or deleted. A smaller part is resumed with a Range header, e.g. a 4194304-byte
        /// part of a 10 MiB file asks for bytes from 4194304 and appends them. A 206 reply counts
        /// only if Content-Range starts with "bytes 4194304-". A 200 reply restarts from zero
        /// because FileMode.Create truncates the part. A finished part with the wrong size or hash
        /// is deleted and the attempt fails.
        /// </summary>
        private async Task Download(UpdateFile f,Uri manifestUrl,string dir,int count,CancellationToken token) { string part=Part(dir,f); NoLinks(part); for(int attempt=0;attempt<3;attempt++) { try { token.ThrowIfCancellationRequested(); long start=File.Exists(part)?new FileInfo(part).Length:0; if(start>f.Size){File.Delete(part);start=0;} if(start==f.Size&&File.Exists(part)){if(Hash(part,token)==f.Hash){lock(reportLock){bytes+=start;active.Remove(f.Path);}Report("Загрузка файлов",f.Path,count);return;}File.Delete(part);start=0;} string suffix="/"+string.Join("/",f.Path.Split('/').Select(Uri.EscapeDataString)); var request=Request(new Uri(manifestUrl,suffix)); if(start>0)request.AddRange(start); using(token.Register(request.Abort)) { using(var response=await Response(request,token)) { bool partial=start>0&&response.StatusCode==HttpStatusCode.PartialContent; if(response.StatusCode!=HttpStatusCode.OK&&!partial) throw new IOException("HTTP "+(int)response.StatusCode); if(partial&&!(response.Headers["Content-Range"]??"").StartsWith("bytes "+start+"-",StringComparison.Ordinal))throw new IOException("Неверный диапазон ответа."); if(!partial)start=0; using(var input=response.GetResponseStream()) using(var output=new FileStream(part,partial?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None)) { var buffer=new byte[131072]; long done=start;lock(reportLock){active[f.Path]=done;} int n; while((n=await Read(input,buffer,token))>0){token.ThrowIfCancellationRequested();done+=n; if(done>f.Size) throw new InvalidDataException("Лишние данные: "+f.Path); await output.WriteAsync(buffer,0,n,token); Interlocked.Add(ref networkBytes,n); lock(reportLock){active[f.Path]=done;} Report("Загрузка файлов",f.Path,count);}}}} if(new FileInfo(part).Length!=f.Size || Hash(part,token)!=f.Hash) { File.Delete(part); throw new IOException("Размер или SHA-256 не совпадает: "+f.Path); } lock(reportLock){bytes+=f.Size;active.Remove(f.Path);} Report("Загрузка файлов",f.Path,count); return; } catch(Exception e) { token.ThrowIfCancellationRequested(); if(!(e is IOException||e is WebException)) throw; if(attempt==2)throw; } await Task.Delay(700*(attempt+1),token); }
        }
        /// <summary>
        /// Requires the requested size plus 64 MiB free on the drive holding the path.
        /// </summary>
        private static void CheckSpace(string root,long size) { var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))); if(drive.AvailableFreeSpace<size+(64L<<20)) throw new IOException("Недостаточно места на "+drive.Name); }
        /// <summary>
        /// Downloads a single archive file into the downloads folder and returns the path of its
        /// verified part file. The counters are reset so that progress covers only this archive.
        /// </summary>
        public async Task<string> FetchArchive(ClientArchive archive,Uri manifestUrl,CancellationToken token) {
            Guard(); Directory.CreateDirectory(state); string downloads=Path.Combine(state,"downloads"); NoLinks(downloads); Directory.CreateDirectory(downloads); CheckSpace(state,archive.File.Size); verified=0;bytes=0;networkBytes=0;total=archive.File.Size;watch=Stopwatch.StartNew();lock(reportLock)active.Clear();
            await Download(archive.File,manifestUrl,downloads,1,token); return Part(downloads,archive.File);
        }
    }
}
