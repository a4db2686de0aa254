/*
 * Checks a club settings package given as JSON and runs the updater's command-line entry point.
 * Parse throws on the first failed rule: a size cap, a fixed field set, value ranges, a private
 * IPv4 manager address, a referral link pattern and an RSA public key in JWK form. Load applies
 * Parse to a file on disk. Fixture exercises Protocol.Verify, EnvironmentGate.MayInstall and
 * Protocol.Matches and returns named pass flags. Main writes those flags for --self-test, or runs
 * Updater under a machine-wide mutex for --background.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GardaLix {
    static class ImageProfile {
        public const int Port = 17863;
        public const string Route = "/ccboot/v1/recover";
        public static string InstalledPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ValteRel", "ClubClient", "club-image.json"); } }
        /// <summary>
        /// Returns the invariant-culture string of d[k], or an empty string when the dictionary,
        /// key or value is null, so a missing field is validated as empty text.
        /// </summary>
        public static string Text(IDictionary<string,object> d,string k) { return d!=null&&d.ContainsKey(k)&&d[k]!=null?Convert.ToString(d[k],CultureInfo.InvariantCulture):""; }
        public static bool PrivateIp(string value) {
            IPAddress ip; if(!IPAddress.TryParse(value,out ip)||ip.AddressFamily!=AddressFamily.InterNetwork||ip.ToString()!=value) return false;
            byte[] b=ip.GetAddressBytes(); return b[0]==10||(b[0]==172&&b[1]>=16&&b[1]<=31)||(b[0]==192&&b[1]==168);
        }
        public static byte[] Unbase(string value) {
            // Unpadded base64url only: the pattern rejects empty or null input, '=' and the
            // standard '+' and '/' characters.
            if(!Regex.IsMatch(value??"","\\A[A-Za-z0-9_-]+\\z")) throw new Exception("Неверный открытый ключ");
            // Maps back to standard base64 and pads to a multiple of four; a 43-character value
            // becomes (43+3)/4*4 = 44 characters with one '='.
            string s=value.Replace('-','+').Replace('_','/'); return Convert.FromBase64String(s.PadRight((s.Length+3)/4*4,'='));
        }
        public static RSA OpenKey(IDictionary<string,object> jwk) {
            // kty must be exactly "RSA" and no member besides kty, n and e is allowed, so a JWK
            // carrying private parts is refused.
            if(jwk==null||Text(jwk,"kty")!="RSA"||jwk.Keys.Any(k=>k!="kty"&&k!="n"&&k!="e")) throw new Exception("Неверный открытый ключ администратора");
            // Modulus of 256 to 512 bytes means 2048 to 4096 bits; the exponent must be 1 to 4
            // bytes.
            byte[] n=Unbase(Text(jwk,"n")),e=Unbase(Text(jwk,"e")); if(n.Length<256||n.Length>512||e.Length<1||e.Length>4) throw new Exception("Нужен RSA 2048–4096");
            // On import failure the provider is disposed before rethrowing; on success the caller
            // owns the key and must dispose it.
            RSACryptoServiceProvider key=new RSACryptoServiceProvider(); key.PersistKeyInCsp=false; try { key.ImportParameters(new RSAParameters{Modulus=n,Exponent=e}); return key; } catch { key.Dispose(); throw; }
        }
        public static Dictionary<string,object> Parse(string json) {
            // The 16*1024 limit counts UTF-16 characters and is checked before deserializing.
            if(json==null||json.Length>16*1024) throw new Exception("Слишком большой пакет настроек клуба");
            var d=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(json);
            string[] fields=new[]{"format","clubId","clubName","seats","managerId","managerAddress","managerPublicKey","referralUrl"};
            // Unknown keys are refused; a missing key reads as empty text, and since all eight
            // fields are checked below, each one is in effect required.
            if(d==null||d.Keys.Any(k=>!fields.Contains(k))||Text(d,"format")!="GARDALIX/1") throw new Exception("Неверный формат пакета клуба");
            long clubId; int seats; Guid managerId;
            // clubId runs from 1 to 2^53−1, the largest integer a JSON double holds exactly; seats
            // 1 to 500; clubName 1 to 160 characters.
            if(!long.TryParse(Text(d,"clubId"),out clubId)||clubId<1||clubId>9007199254740991L||!int.TryParse(Text(d,"seats"),out seats)||seats<1||seats>500||!Guid.TryParse(Text(d,"managerId"),out managerId)||Text(d,"clubName").Length<1||Text(d,"clubName").Length>160||!PrivateIp(Text(d,"managerAddress"))) throw new Exception("Неверные настройки клуба или локальный адрес администратора");
            if(!Regex.IsMatch(Text(d,"referralUrl"),"\\Ahttps://club-portal\\.example/games\\?ref=[A-Za-z0-9_-]{1,32}\\z")) throw new Exception("Для пакета нужна реферальная ссылка клуба с ?ref=. Проверьте источник клуба в кабинете.");
            // The key is built only to validate it and is disposed at once; a missing or
            // non-object managerPublicKey passes null, which OpenKey rejects.
            using(RSA key=OpenKey(d.ContainsKey("managerPublicKey")?d["managerPublicKey"] as Dictionary<string,object>:null)) {}
            return d;
        }
        /// <summary>
        /// Returns null when the file is absent; the on-disk byte size is checked before the text
        /// is read.
        /// </summary>
        public static Dictionary<string,object> Load(string path) { if(!File.Exists(path)) return null; if(new FileInfo(path).Length>16*1024) throw new Exception("Слишком большой файл клуба"); return Parse(File.ReadAllText(path)); }
    }
}

// Self-test of the manifest checks, the install gate and the package hash.
namespace ZalteTix {
    static class Fixture {
        /// <summary>
        /// Each check name maps to true when behavior matched expectation; a throwaway 2048-bit key
        /// signs every manifest.
        /// </summary>
        public static Dictionary<string,bool> Run() {
            var checks=new Dictionary<string,bool>();
            using(RSACryptoServiceProvider key=new RSACryptoServiceProvider(2048)) { key.PersistKeyInCsp=false; DateTime now=DateTime.UtcNow;
                var json=new JavaScriptSerializer();
                var payload=new Dictionary<string,object>{{"version","1.0.0.6"},{"minimumVersion","1.0.0.5"},{"url","https://club-updates.example/downloads/valterel-club/releases/1.0.0.6/QuaneNix.exe"},{"sha256",new string('a',64)},{"bytes",123},{"validUntil",now.AddDays(1).ToString("o")}};
                // Serializes and signs the payload as it is now, so every step that changes
                // payload must call this again.
                Func<string> signed=()=>{byte[] p=Encoding.UTF8.GetBytes(json.Serialize(payload));return json.Serialize(new{payload=Convert.ToBase64String(p),signature=Convert.ToBase64String(key.SignData(p,CryptoConfig.MapNameToOID("SHA256")))});};
                // Records true only when the action throws, meaning the input was rejected.
                Action<string,Action> bad=(name,action)=>{bool f=false;try{action();}catch{f=true;}checks[name]=f;};
                Version current=new Version("1.0.0.5"); string envelope=signed();
                checks["signed_new_release"]=Protocol.Verify(envelope,current,key,now).Version==new Version("1.0.0.6");
                // Alters the payload text after signing, so Verify must throw.
                bad("tampered_payload",()=>Protocol.Verify(envelope.Replace("payload\":\"","payload\":\"AA"),current,key,now));
                using(RSACryptoServiceProvider other=new RSACryptoServiceProvider(2048)) { other.PersistKeyInCsp=false; bad("wrong_signing_key",()=>Protocol.Verify(envelope,current,other,now)); }
                bad("same_version",()=>Protocol.Verify(envelope,new Version("1.0.0.6"),key,now));
                bad("downgrade",()=>Protocol.Verify(envelope,new Version("1.0.0.7"),key,now));
                payload["url"]="https://other.example/installer.exe"; bad("other_host",()=>Protocol.Verify(signed(),current,key,now));
                payload["url"]="https://club-updates.example/downloads/valterel-club/releases/1.0.0.6/QuaneNix.exe"; payload["validUntil"]=now.AddSeconds(-1).ToString("o"); bad("expired_manifest",()=>Protocol.Verify(signed(),current,key,now));
                payload["validUntil"]=now.AddDays(1).ToString("o");
                // 104857601 is 100 MiB plus one byte; this manifest is expected to be rejected.
                payload["bytes"]=104857601;
                bad("oversize_package",()=>Protocol.Verify(signed(),current,key,now));
                payload["bytes"]=123; payload["minimumVersion"]="1.0.0.6"; bad("unsupported_bootstrap",()=>Protocol.Verify(signed(),current,key,now));
                checks["signed_in_user_defers"]=!EnvironmentGate.MayInstall(false,false);
                checks["running_game_defers"]=!EnvironmentGate.MayInstall(true,true);
                checks["logged_off_idle_allows"]=EnvironmentGate.MayInstall(true,false);
                // Hashes three known bytes to lowercase hex SHA-256; the temporary file is deleted
                // in finally even if a check throws.
                string file=Path.GetTempFileName(); try { File.WriteAllBytes(file,new byte[]{1,2,3}); string digest; using(FileStream s=File.OpenRead(file)) using(SHA256 sha=SHA256.Create()) digest=BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();
                    // One changed byte at the same length, then one byte fewer, must both fail
                    // against the original size and digest.
                    Package p=new Package(); p.Bytes=3; p.Sha256=digest; checks["exact_package_hash"]=Protocol.Matches(file,p); File.WriteAllBytes(file,new byte[]{1,2,4}); checks["corrupt_package_rejected"]=!Protocol.Matches(file,p); File.WriteAllBytes(file,new byte[]{1,2}); checks["truncated_package_rejected"]=!Protocol.Matches(file,p);
                } finally { File.Delete(file); }
            }
            return checks;
        }
    }

    static class Program {
        static void Main(string[] args) {
            try {
                // Sets exit code 1 when any check is false.
                if(args.Length==2&&args[0]=="--self-test") { Dictionary<string,bool> result=Fixture.Run(); File.WriteAllText(args[1],new JavaScriptSerializer().Serialize(result)); if(result.Values.Any(ok=>!ok)) Environment.ExitCode=1; return; }
                // Any other argument set throws into the catch below, which sets exit code 1.
                if(args.Length!=1||args[0]!="--background") throw new Exception("Unsupported updater command");
                // WaitOne(0) returns at once, so a second instance in any session exits quietly,
                // and only the instance that acquired the mutex releases it.
                using(Mutex m=new Mutex(false,"Global\\ValteRelClubUpdate")) { if(!m.WaitOne(0)) return; try { Updater.Run(); } finally { m.ReleaseMutex(); } }
            } catch { Environment.ExitCode=1; }
        }
    }
}
