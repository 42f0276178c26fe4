using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Lorlato.Updates;
using Xunit;

public class UpdaterTests
{
    // A folder laid out like the installed bundle: marker line and terminal.exe.
    static string Bundle(string marker)
    {
        string root=Path.Combine(Path.GetTempPath(),"bundle-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        if(marker!=null)File.WriteAllText(Path.Combine(root,"lorlato-bundle.txt"),marker+"\n");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"terminal.exe"),Path.Combine(root,"terminal.exe"));
        return root;
    }

    [Fact]
    public void RunningListsTheTerminalOfTheBundle()
    {
        string root=Bundle(UpdateCore.Marker);
        Assert.Equal(root,UpdateCore.Root(root+Path.DirectorySeparatorChar));
        Assert.Empty(UpdateCore.Running(root));
        // Mono names every managed process after its runtime's image, so the stand-in runs on a
        // copy of the runtime named terminal in the folder, as MT4's terminal runs there on Windows.
        File.Copy(Process.GetCurrentProcess().MainModule.FileName,Path.Combine(root,"terminal"));
        var start=new ProcessStartInfo(Path.Combine(root,"terminal"),"\""+Path.Combine(root,"terminal.exe")+"\" --root \""+Path.Combine(root,"data")+"\""){UseShellExecute=false,RedirectStandardInput=true};
        using(Process terminal=Process.Start(start))
        try
        {
            Assert.True(FenviRaTests.Pump(()=>UpdateCore.Running(root).Length>0,5000));
            Assert.Equal(new[]{"服务器版 MT4"},UpdateCore.Running(root));
            // A sibling folder that only starts with the same name is another install.
            Assert.Empty(UpdateCore.Running(root+"Old"));
            terminal.StandardInput.WriteLine("quit");
            Assert.True(terminal.WaitForExit(5000));
        }
        finally{if(!terminal.HasExited)terminal.Kill();}
        Assert.Empty(UpdateCore.Running(root));
    }

    [Fact]
    public void RootRefusesFoldersThatAreNotTheBundle()
    {
        Assert.Equal("未找到 Cloud C01 安装。",Assert.Throws<InvalidDataException>(()=>UpdateCore.Root(Bundle(null))).Message);
        Assert.Equal("此目录不是 Cloud C01。",Assert.Throws<InvalidDataException>(()=>UpdateCore.Root(Bundle("Other Bundle"))).Message);
        string incomplete=Bundle(UpdateCore.Marker);File.Delete(Path.Combine(incomplete,"terminal.exe"));
        Assert.Equal("安装文件不完整。",Assert.Throws<InvalidDataException>(()=>UpdateCore.Root(incomplete)).Message);
        Assert.Equal("安装位置无效。",Assert.Throws<InvalidDataException>(()=>UpdateCore.Root(Path.GetTempPath()+"a\"b")).Message);
    }

    static Dictionary<string,object> Payload()
    {
        return new Dictionary<string,object>{{"format",1},{"product","welterix-cloud-c01"},{"channel","stable"},{"minUpdater",1},
            {"sequence",2026110101L},{"version","2026.11.01 R3"},{"url","https://updates.vendor.example/downloads/welterix-cloud-c01-setup-20261101-r3.exe"},
            {"bytes",4096},{"sha256",new string('a',64)},{"notes",new[]{"修复提醒","更新行情"}}};
    }
    static byte[] Envelope(RSACryptoServiceProvider key,string algorithm,byte[] signed,byte[] sent)
    {
        return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"algorithm",algorithm},
            {"payload",Convert.ToBase64String(sent)},{"signature",Convert.ToBase64String(key.SignData(signed,SHA256.Create()))}}));
    }
    static byte[] Json(Dictionary<string,object> payload){return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));}

    [Fact]
    public void ParseChecksTheSignatureThenThePayload()
    {
        using(var key=new RSACryptoServiceProvider(2048))
        {
            string pub=key.ToXmlString(false);byte[] good=Json(Payload());
            UpdateInfo info=UpdateCore.Parse(Envelope(key,"RSA-SHA256",good,good),pub);
            Assert.Equal(2026110101L,info.Sequence);Assert.Equal(4096L,info.Bytes);Assert.Equal("2026.11.01 R3",info.Version);
            Assert.Equal(new string('a',64),info.Sha256);Assert.Equal(new[]{"修复提醒","更新行情"},info.Notes);
            Assert.Equal("更新签名无效。",Assert.Throws<InvalidDataException>(()=>UpdateCore.Parse(Envelope(key,"RSA-SHA256",good,Json(new Dictionary<string,object>(Payload()){{"extra",1}})),pub)).Message);
            Assert.Equal("更新包检查失败。",Assert.Throws<InvalidDataException>(()=>UpdateCore.Parse(Envelope(key,"RSA-SHA1",good,good),pub)).Message);
            var refusals=new Dictionary<string,object[]>{
                {"product",new object[]{"other","更新包不适用于此版本。"}},{"channel",new object[]{"beta","更新包不适用于此版本。"}},
                {"sequence",new object[]{2026101900L,"更新信息无效。"}},{"version",new object[]{"2026.11.1 R3","更新信息无效。"}},
                {"sha256",new object[]{new string('A',64),"更新信息无效。"}},
                {"url",new object[]{"https://updates.vendor.example/downloads/welterix-cloud-c01-setup-20261101-r3.exe?x=1","更新地址无效。"}},
                {"notes",new object[]{new[]{"a\nb"},"更新说明无效。"}}};
            foreach(var refusal in refusals)
            {
                var payload=Payload();payload[refusal.Key]=refusal.Value[0];byte[] bad=Json(payload);
                Assert.Equal(refusal.Value[1],Assert.Throws<InvalidDataException>(()=>UpdateCore.Parse(Envelope(key,"RSA-SHA256",bad,bad),pub)).Message);
            }
            var noNotes=Payload();noNotes.Remove("notes");byte[] bare=Json(noNotes);
            Assert.Equal("更新说明无效。",Assert.Throws<InvalidDataException>(()=>UpdateCore.Parse(Envelope(key,"RSA-SHA256",bare,bare),pub)).Message);
        }
    }

    // The manifest of the update server stand-in; its payload names the package it serves.
    static UpdateInfo Served()
    {
        var envelope=(Dictionary<string,object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(UpdateCore.FetchManifest()));
        var d=(Dictionary<string,object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope["payload"])));
        return new UpdateInfo{Sequence=Convert.ToInt64(d["sequence"]),Bytes=Convert.ToInt64(d["bytes"]),Version=(string)d["version"],Url=(string)d["url"],Sha256=(string)d["sha256"],Notes=((object[])d["notes"]).Cast<string>().ToArray()};
    }

    [Fact]
    public void ServedManifestIsRefusedWithoutTheVendorKey()
    {
        Assert.Equal("更新签名无效。",Assert.Throws<InvalidDataException>(()=>UpdateCore.Parse(UpdateCore.FetchManifest(),UpdateKey.Xml)).Message);
    }

    static Button Find(Control parent,string text)
    {
        foreach(Control child in parent.Controls)
        {
            if(child is Button&&child.Text==text)return (Button)child;
            Button inner=Find(child,text);if(inner!=null)return inner;
        }
        return null;
    }

    [Fact]
    public void WindowDownloadsThePackageAndStartsTheInstaller()
    {
        string root=Bundle(UpdateCore.Marker);bool finished=false;DateTime began=DateTime.UtcNow.AddSeconds(-1);
        using(var window=new UpdateWindow(root,()=>finished=true))
        {
            window.Show();window.Available(Served());
            Find(window,"下载更新").PerformClick();
            Assert.True(FenviRaTests.Pump(()=>Find(window,"安装更新")!=null,20000));
            Find(window,"安装更新").PerformClick();
            Assert.True(finished);
        }
        string args=null;
        Assert.True(FenviRaTests.Pump(()=>(args=Directory.GetFiles(UpdateCore.CacheRoot(),"setup-args.txt",SearchOption.AllDirectories).FirstOrDefault(x=>File.GetLastWriteTimeUtc(x)>=began))!=null,10000));
        Assert.True(FenviRaTests.Pump(()=>File.ReadAllLines(args).Length==5,2000));
        Assert.Equal(new[]{"--upgrade",root,"--auto-install","--wait-pid",Process.GetCurrentProcess().Id.ToString()},File.ReadAllLines(args));
    }

    [Fact]
    public void PackageWithAnotherHashIsDeleted()
    {
        UpdateInfo info=Served();info.Sha256=new string('0',64);var progress=new List<int>();
        Assert.Equal("更新包检查失败，请重新下载。",Assert.Throws<InvalidDataException>(()=>UpdateCore.Download(info,progress.Add,System.Threading.CancellationToken.None)).Message);
        Assert.Equal(100,progress.Last());
        Assert.Empty(Directory.GetFiles(UpdateCore.CacheRoot(),"*.part",SearchOption.AllDirectories));
    }
}
