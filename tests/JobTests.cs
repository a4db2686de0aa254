/*
 * Tests the built program by running its assembly under mono in a child process, checking only
 * exit codes and the JSON file that the self-test writes. The club-package rules are tested by
 * calling ImageProfile directly. Profile builds one valid package, and each refusal case changes a
 * single field of a fresh copy, so each expected message belongs to that field.
 */
using GardaLix;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

public class JobTests {
    /// <summary>
    /// Run starts this assembly file and uses its directory as the working directory.
    /// </summary>
    static readonly string Exe=typeof(ZalteTix.Fixture).Assembly.Location;
    /// <summary>
    /// Created once when the class is first used and shared by Profile and the key cases; only the
    /// public modulus and exponent are exported.
    /// </summary>
    static readonly Dictionary<string,object> Key=Jwk(2048);

    static int Run(params string[] args) {
        // Arguments are joined with plain spaces, so a caller passing a path must quote it, as the
        // self-test does.
        var start=new ProcessStartInfo("mono","\""+Exe+"\" "+string.Join(" ",args)){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(Exe)};
        using(Process p=Process.Start(start)) { p.WaitForExit(); return p.ExitCode; }
    }
    static string Base64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+','-').Replace('/','_'); }
    static Dictionary<string,object> Jwk(int bits) {
        using(var rsa=new RSACryptoServiceProvider(bits)) { rsa.PersistKeyInCsp=false; RSAParameters p=rsa.ExportParameters(false);
            return new Dictionary<string,object>{{"kty","RSA"},{"n",Base64Url(p.Modulus)},{"e",Base64Url(p.Exponent)}}; }
    }
    static Dictionary<string,object> Profile() {
        return new Dictionary<string,object>{{"format","GARDALIX/1"},{"clubId",42},{"clubName","Клуб 42"},{"seats",20},{"managerId",Guid.NewGuid().ToString()},
            {"managerAddress","192.168.1.10"},{"managerPublicKey",Key},{"referralUrl","https://club-portal.example/games?ref=club42"}};
    }
    static string Json(object o) { return new JavaScriptSerializer().Serialize(o); }

    [Fact] public void SelfTestWritesAllChecksTrue() {
        string file=Path.GetTempFileName();
        try {
            Assert.Equal(0,Run("--self-test","\""+file+"\""));
            var checks=new JavaScriptSerializer().Deserialize<Dictionary<string,bool>>(File.ReadAllText(file));
            // Assert.Equal compares the keys in enumeration order, so the self-test must write its
            // checks in this order.
            Assert.Equal(new[]{"signed_new_release","tampered_payload","wrong_signing_key","same_version","downgrade","other_host","expired_manifest","oversize_package",
                "unsupported_bootstrap","signed_in_user_defers","running_game_defers","logged_off_idle_allows","exact_package_hash","corrupt_package_rejected","truncated_package_rejected"},checks.Keys);
            Assert.All(checks.Values,Assert.True);
        } finally { File.Delete(file); }
    }

    [Fact] public void WrongCommandExitsOne() {
        Assert.Equal(1,Run());
        Assert.Equal(1,Run("--update"));
    }

    [Fact] public void BackgroundOutsideInstalledDirectoryExitsOne() { Assert.Equal(1,Run("--background")); }

    [Fact] public void LoadReadsClubPackageAndMissingFileGivesNull() {
        string file=Path.GetTempFileName();
        try {
            File.WriteAllText(file,Json(Profile()));
            Dictionary<string,object> d=ImageProfile.Load(file);
            Assert.Equal("Клуб 42",ImageProfile.Text(d,"clubName"));
            Assert.Equal("192.168.1.10",ImageProfile.Text(d,"managerAddress"));
            // Deleting the file before the second Load tests the missing-file case; the later
            // Delete in finally does not throw, because File.Delete accepts a path that no longer
            // exists.
            File.Delete(file);
            Assert.Null(ImageProfile.Load(file));
        } finally { File.Delete(file); }
    }

    [Fact] public void ClubPackageRulesRefuseBrokenPackages() {
        const string settings="Неверные настройки клуба или локальный адрес администратора", key="Неверный открытый ключ администратора";
        var cases=new(string field,object value,string message)[]{
            ("extra","x","Неверный формат пакета клуба"),
            ("format","GARDALIX/2","Неверный формат пакета клуба"),
            ("managerAddress","203.0.113.7",settings),
            ("managerAddress","127.0.0.1",settings),
            ("seats",0,settings),
            ("seats",501,settings),
            ("referralUrl","https://club-portal.example/games","Для пакета нужна реферальная ссылка клуба с ?ref=. Проверьте источник клуба в кабинете."),
            ("managerPublicKey",new Dictionary<string,object>(Key){{"d","AQAB"}},key),
            ("managerPublicKey",Jwk(1024),"Нужен RSA 2048–4096")};
        foreach(var c in cases) {
            // Each case overwrites one field of a fresh valid profile, including a key given a
            // private "d" member and a 1024-bit key, so the message can only come from that field.
            Dictionary<string,object> profile=Profile(); profile[c.field]=c.value;
            Assert.Equal(c.message,Assert.ThrowsAny<Exception>(()=>ImageProfile.Parse(Json(profile))).Message);
        }
        string file=Path.GetTempFileName();
        try {
            // Trailing spaces leave the JSON valid but bring it to 16*1024+1 characters, so Load
            // has to refuse it for its size alone.
            File.WriteAllText(file,Json(Profile()).PadRight(16*1024+1));
            Assert.Equal("Слишком большой файл клуба",Assert.ThrowsAny<Exception>(()=>ImageProfile.Load(file)).Message);
        } finally { File.Delete(file); }
    }
}
