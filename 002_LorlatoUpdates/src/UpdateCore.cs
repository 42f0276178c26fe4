/*
 * Checks for, downloads and launches updates for a Cloud C01 install. FetchManifest reads a
 * size-capped JSON envelope from the fixed endpoint. Parse checks its RSA-SHA256 signature against
 * a supplied XML public key and turns the signed payload into a validated UpdateInfo. Download
 * streams the package into a fresh cache folder, and VerifyPackage checks its size and SHA-256
 * before the file is renamed. LaunchInstaller validates the install root again with Root, verifies
 * the package again, and refuses to start while matching programs run from that root. Plain is
 * applied to paths throughout to reject reparse-point components.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Lorlato.Updates {
public sealed class UpdateInfo{
 /// <summary>
 /// Filled only by Parse. Sequence lies in 2026101901..9999999999 and Bytes in 1024..200 MiB.
 /// Sha256 is 64 lowercase hex digits, the same form Hex produces, so the two compare directly.
 /// </summary>
 public long Sequence,Bytes; public string Version,Url,Sha256; public string[] Notes;
}

public static class UpdateCore{
 /// <summary>
 /// Product must equal the signed payload's product field. Marker must equal the first line of
 /// lorlato-bundle.txt in the install folder.
 /// </summary>
 public const long Build=2026102002; public const string Version="2026.10.20 R9"; public const string Product="welterix-cloud-c01", Endpoint="https://updates.vendor.example/updates/cloud-c01/stable.json", Marker="Welterix Cloud C01 MT4 Bundle Cloud_C01";
 /// <summary>
 /// Used by Running to read a process's full image path; the handle is closed in a finally block.
 /// </summary>
 [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,int pid); [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool QueryFullProcessImageName(IntPtr p,int flags,StringBuilder path,ref int length); [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
 /// <summary>
 /// Accepts only a rooted, non-UNC path without quotes and normalises it with no trailing
 /// separator. It returns the path only if no component is a reparse point, lorlato-bundle.txt is
 /// at most 1024 bytes with a first line exactly equal to Marker, and terminal.exe exists.
 /// </summary>
 public static string Root(string path){if(string.IsNullOrWhiteSpace(path)||!Path.IsPathRooted(path)||path.StartsWith(@"\\")||path.IndexOf('"')>=0)throw new InvalidDataException("安装位置无效。");string full=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);Plain(full);string marker=Path.Combine(full,"lorlato-bundle.txt");Plain(marker);if(!File.Exists(marker)|| new FileInfo(marker).Length>1024)throw new InvalidDataException("未找到 Cloud C01 安装。");using(StreamReader r=new StreamReader(marker))if(r.ReadLine()!=Marker)throw new InvalidDataException("此目录不是 Cloud C01。");if(!File.Exists(Path.Combine(full,"terminal.exe")))throw new InvalidDataException("安装文件不完整。");return full;}
 /// <summary>
 /// Walks the path one component at a time, so for C:\A\B it checks C:\A, then C:\A\B. Components
 /// that do not exist yet are skipped, which lets callers check a folder before creating it.
 /// </summary>
 public static void Plain(string path){string full=Path.GetFullPath(path),root=Path.GetPathRoot(full),rest=full.Substring(root.Length);foreach(string part in rest.Split(new char[]{Path.DirectorySeparatorChar})){if(part.Length==0)continue;root=Path.Combine(root,part);try{if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("不支持链接目录。");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}}}
 /// <summary>
 /// Hex gives lowercase hex with no dashes; for example, bytes {0xAB,0x01} become "ab01".
 /// </summary>
 public static string Hash(byte[] bytes){using(SHA256 sha=SHA256.Create())return Hex(sha.ComputeHash(bytes));} public static string FileHash(string path){using(FileStream s=File.OpenRead(path))using(SHA256 sha=SHA256.Create())return Hex(sha.ComputeHash(s));} static string Hex(byte[] a){return BitConverter.ToString(a).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Json rejects input over 65536 bytes, invalid UTF-8 (the strict encoding throws) and any
 /// top-level value that is not an object. Number accepts only values the serializer returns as int
 /// or long, so strings and values with a fraction are rejected.
 /// </summary>
 static Dictionary<string,object> Json(byte[] bytes){if(bytes.Length>65536)throw new InvalidDataException("更新信息过大。");Dictionary<string,object> d=new JavaScriptSerializer(){MaxJsonLength=65536,RecursionLimit=12}.DeserializeObject(new UTF8Encoding(false,true).GetString(bytes)) as Dictionary<string,object>;if(d==null)throw new InvalidDataException("更新信息无效。");return d;} static string Text(Dictionary<string,object> d,string key){object v;if(!d.TryGetValue(key,out v)||!(v is string))throw new InvalidDataException("更新信息缺失。");return (string)v;} static long Number(Dictionary<string,object> d,string key){object v;if(!d.TryGetValue(key,out v)||v is string||(!(v is int)&&!(v is long)))throw new InvalidDataException("更新版本无效。");return Convert.ToInt64(v,CultureInfo.InvariantCulture);}
 public static Uri PackageUrl(string url){Uri u;if(!Uri.TryCreate(url,UriKind.Absolute,out u)||u.Scheme!="https"||u.Host!="updates.vendor.example"||u.Port!=443||u.UserInfo.Length!=0||u.Query.Length!=0||u.Fragment.Length!=0||!Regex.IsMatch(u.AbsolutePath,@"^/downloads/welterix-cloud-c01-setup-[0-9]{8}-r[0-9]+\.exe$")||url!=u.AbsoluteUri)throw new InvalidDataException("更新地址无效。");return u;}
 /// <summary>
 /// The envelope must hold exactly three keys. The signature must be 256 bytes and is verified over
 /// the raw payload bytes before they are parsed. Only then are format, product, channel and
 /// minUpdater matched and the fields range-checked. The URL goes through PackageUrl. The notes
 /// field is required and may hold at most six strings of up to 80 characters with no control
 /// characters.
 /// </summary>
 public static UpdateInfo Parse(byte[] envelope,string publicKey){Dictionary<string,object> e=Json(envelope); if(e.Count!=3||Text(e,"algorithm")!="RSA-SHA256")throw new InvalidDataException("更新包检查失败。");byte[] payload=Convert.FromBase64String(Text(e,"payload")),sig=Convert.FromBase64String(Text(e,"signature"));if(payload.Length>32768||sig.Length!=256)throw new InvalidDataException("更新签名无效。");using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicKey);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),sig))throw new InvalidDataException("更新签名无效。");}Dictionary<string,object> d=Json(payload); if(Number(d,"format")!=1||Text(d,"product")!=Product||Text(d,"channel")!="stable"||Number(d,"minUpdater")!=1)throw new InvalidDataException("更新包不适用于此版本。"); UpdateInfo r=new UpdateInfo(); r.Sequence=Number(d,"sequence");r.Bytes=Number(d,"bytes");r.Version=Text(d,"version");r.Url=Text(d,"url");r.Sha256=Text(d,"sha256"); if(r.Sequence<2026101901||r.Sequence>9999999999||r.Bytes<1024||r.Bytes>200*1024*1024||!Regex.IsMatch(r.Sha256,"^[a-f0-9]{64}$")||!Regex.IsMatch(r.Version,@"^[0-9]{4}\.[0-9]{2}\.[0-9]{2} R[0-9]{1,4}$"))throw new InvalidDataException("更新信息无效。");PackageUrl(r.Url); object v; object[] items=d.TryGetValue("notes",out v)?v as object[]:null; if(items==null||items.Length>6)throw new InvalidDataException("更新说明无效。");List<string> notes=new List<string>();foreach(object item in items){string n=item as string;if(n==null||n.Length>80)throw new InvalidDataException("更新说明无效。");foreach(char ch in n)if(Char.IsControl(ch))throw new InvalidDataException("更新说明无效。");notes.Add(n);}r.Notes=notes.ToArray();return r;}
 /// <summary>
 /// Redirects are not followed, so a 3xx response reaches the callers' status check and fails
 /// there. Caching and automatic decompression are off, so the bytes read are exactly those sent.
 /// </summary>
 static HttpWebRequest Request(Uri u){HttpWebRequest r=(HttpWebRequest)WebRequest.Create(u);r.AllowAutoRedirect=false;r.Timeout=15000;r.ReadWriteTimeout=15000;r.UserAgent="LORLATO-CloudC01-Updater/1";r.AutomaticDecompression=DecompressionMethods.None;r.CachePolicy=new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);return r;}
 /// <summary>
 /// Rejects a declared Content-Length over 65536 and also counts bytes while reading. This applies
 /// the same cap Json enforces even when no length is sent.
 /// </summary>
 public static byte[] FetchManifest(){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;HttpWebRequest r=Request(new Uri(Endpoint));using(HttpWebResponse resp=(HttpWebResponse)r.GetResponse()){if(resp.StatusCode!=HttpStatusCode.OK||resp.ContentLength>65536)throw new InvalidDataException("更新服务暂时不可用。");using(Stream s=resp.GetResponseStream())using(MemoryStream m=new MemoryStream()){byte[] b=new byte[4096];int n;while((n=s.Read(b,0,b.Length))>0){if(m.Length+n>65536)throw new InvalidDataException("更新信息过大。");m.Write(b,0,n);}return m.ToArray();}}}
 /// <summary>
 /// CacheRoot checks for reparse points both before and after creating the folder. Download writes
 /// into a new GUID-named folder with CreateNew, and enforces info.Bytes against both
 /// Content-Length (when sent) and the counted total. Progress is total*100/Bytes; for example, 512
 /// KiB of 2 MiB reports 25. Cancellation aborts the request through the token registration. The
 /// file is verified before being renamed to the setup name. On any failure only the partial file
 /// is deleted; the folder remains.
 /// </summary>
 public static string CacheRoot(){string d=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LORLATO","CloudC01Updates");Plain(d);Directory.CreateDirectory(d);Plain(d);return d;} public static string Download(UpdateInfo info,Action<int> progress,CancellationToken token){Uri u=PackageUrl(info.Url);string folder=Path.Combine(CacheRoot(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);Plain(folder);string part=Path.Combine(folder,"download.part"),final=Path.Combine(folder,"LORLATO-Cloud-C01-Setup.exe");try{ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;HttpWebRequest r=Request(u);using(token.Register(r.Abort))using(HttpWebResponse resp=(HttpWebResponse)r.GetResponse()){if(resp.StatusCode!=HttpStatusCode.OK||(resp.ContentLength>=0&&resp.ContentLength!=info.Bytes))throw new InvalidDataException("更新包大小不符，请重新下载。");using(Stream s=resp.GetResponseStream()) using(FileStream f=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] b=new byte[65536];long total=0;int n;while((n=s.Read(b,0,b.Length))>0){token.ThrowIfCancellationRequested();total+=n;if(total>info.Bytes)throw new InvalidDataException("更新包过大。");f.Write(b,0,n);progress((int)(total*100/info.Bytes));}f.Flush(true);if(total!=info.Bytes)throw new InvalidDataException("下载不完整，请重试。");}}token.ThrowIfCancellationRequested();VerifyPackage(part,info);File.Move(part,final);return final;}catch{if(File.Exists(part))File.Delete(part);throw;}}
 /// <summary>
 /// Length is compared first, so a wrong-size file fails without hashing. The hash comparison is
 /// ordinal, which relies on both sides being lowercase.
 /// </summary>
 public static void VerifyPackage(string file,UpdateInfo info){Plain(file);if(!File.Exists(file)||new FileInfo(file).Length!=info.Bytes||FileHash(file)!=info.Sha256)throw new InvalidDataException("更新包检查失败，请重新下载。");}
 /// <summary>
 /// Appending the directory separator stops "C:\App" from matching "C:\AppOld". Error 87 skips that process;
 /// any other failure to open it, or to read its path while it is still running, throws instead of
 /// reporting nothing running.
 /// </summary>
 public static string[] Running(string root){List<string> result=new List<string>();root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;foreach(Process process in Process.GetProcesses())using(process){if(process.Id==Process.GetCurrentProcess().Id)continue;string n;try{n=process.ProcessName.ToLowerInvariant();}catch(InvalidOperationException){continue;}if(n!="terminal"&&n!="activate"&&n!="launchwelterix"&&n!="launchassistant"&&n!="fenvira"&&n!="elravio")continue;IntPtr h=OpenProcess(0x1000,false,process.Id);if(h==IntPtr.Zero){if(Marshal.GetLastWin32Error()==87)continue;throw new IOException("无法检查程序状态，请退出相关程序后重试。");}string path;try{int len=32768;StringBuilder p=new StringBuilder(len);if(!QueryFullProcessImageName(h,0,p,ref len)){if(process.HasExited)continue;throw new IOException("无法检查程序状态。");}path=p.ToString();}finally{CloseHandle(h);}if(path.StartsWith(root,StringComparison.OrdinalIgnoreCase))result.Add(n=="terminal"?"服务器版 MT4":(n=="fenvira"?"提醒助手":(n=="activate"?"授权窗口":(n=="elravio"?"更新中心":"启动程序"))));}return result.ToArray();}
 /// <summary>
 /// MutexName lowercases the full path and keeps the first 24 hex digits of its SHA-256, so roots
 /// differing only in letter case share one name. Arguments yields, for example, --upgrade "C:\MT4"
 /// --auto-install --wait-pid 1234 when move is false; when move is true, --auto-install is left
 /// out.
 /// </summary>
 public static string MutexName(string root){return @"Local\LORLATO-CloudC01-Update-"+Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToLowerInvariant())).Substring(0,24);} public static string Arguments(string root,bool move,int pid){if(root.IndexOf('"')>=0||!Path.IsPathRooted(root))throw new InvalidDataException("安装位置无效。");return "--upgrade \""+root.TrimEnd('\\')+"\"" + (move?"":" --auto-install") + " --wait-pid " + pid.ToString(CultureInfo.InvariantCulture);}
 /// <summary>
 /// Repeats the root, package and running-program checks immediately before starting, so changes
 /// made after Download are caught. The installer runs from its own folder and is given this
 /// process's id to wait on.
 /// </summary>
 public static void LaunchInstaller(string installer,string root,UpdateInfo info,bool move){Root(root);VerifyPackage(installer,info);if(Running(root).Length>0)throw new IOException("请先关闭服务器版 MT4 和提醒助手。");if(Process.Start(new ProcessStartInfo(installer,Arguments(root,move,Process.GetCurrentProcess().Id)){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(installer)})==null)throw new IOException("无法打开安装程序。");}
}}
