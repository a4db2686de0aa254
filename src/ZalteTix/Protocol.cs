/*
 * Checks a release before it is installed. Verify reads a JSON envelope and checks the RSA
 * signature over the decoded payload bytes. Only then does it parse the payload and apply the
 * version, host, expiry and size rules, returning a Package that keeps the envelope text. Matches
 * then compares a downloaded file with that Package's byte count and SHA-256, so it relies on
 * Verify having produced the Package.
 */
using GardaLix;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ZalteTix {
// A release as the signed manifest declares it.
class Package {
    public Version Version; public Uri Url; public long Bytes; public string Sha256; public string Envelope;
}

// The signed release manifest, the package hash and the release key.
static class Protocol {
    /// <summary>
    /// This sets the process-wide ServicePointManager value, so every later web request in the
    /// process is limited to TLS 1.2.
    /// </summary>
    public static void ConfigureTls() { ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; }
    // Public half of the release signing key; its private half is not kept in this repository.
    public static RSA PublicKey() {
        return ImageProfile.OpenKey(new Dictionary<string,object>{{"kty","RSA"},{"n","u34he98sBQwn4vd9AV7pnfkdCKL1j8fWmhfKBxd56LUZs06qo4tcnbjykY2xNaJlETbwID-Q7v7nw0SyPgT_H-eOO8bwouwe0cu7oSi47FfAs94q5OOnHfCgtscuP-knv_QKMlXBWck3NUfXTAZlDiVvIBWVCUJRh3-unza2Gv890fqg0UzJs6LAyvrLdgx6ieX75EEZRo8B_yZwQVEGlonXRvYIEsN_lY5i44707kbAp4tlqTgBLE_2QlDe6NfOEQ2cPKQ94beFJl-OKT-EAhsN76WkwryzMjcgh80i8B21bEfe6PkmBVos2sc33_97u53BIaDRn5emd-8hdrKIkw"},{"e","AQAB"}});
    }
    public static Package Verify(string envelope,Version current,RSA key,DateTime now) {
        var json=new JavaScriptSerializer(); var e=json.Deserialize<Dictionary<string,object>>(envelope);
        byte[] payload=Convert.FromBase64String(ImageProfile.Text(e,"payload"));
        // The signature covers the raw payload bytes and is checked before they are parsed, so no
        // field of an unsigned payload is read.
        if(!key.VerifyData(payload,Convert.FromBase64String(ImageProfile.Text(e,"signature")),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)) throw new Exception("Manifest signature is invalid");
        var d=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));
        Package package=new Package{Version=Version.Parse(ImageProfile.Text(d,"version")),Url=new Uri(ImageProfile.Text(d,"url")),Bytes=long.Parse(ImageProfile.Text(d,"bytes"),CultureInfo.InvariantCulture),Sha256=ImageProfile.Text(d,"sha256"),Envelope=envelope};
        if(package.Version<=current) throw new Exception("Release is not newer than the installed version");
        // With current 1.4 and minimumVersion 2.0, this throws even when the release itself is
        // newer than 1.4.
        if(Version.Parse(ImageProfile.Text(d,"minimumVersion"))>current) throw new Exception("Release needs a newer installed version");
        if(package.Url.Scheme!=Uri.UriSchemeHttps||package.Url.Host!="club-updates.example") throw new Exception("Release URL is not on the update host");
        // A validUntil without a zone is taken as UTC, and DateTime comparison ignores Kind, so
        // now should be passed in UTC.
        if(DateTime.Parse(ImageProfile.Text(d,"validUntil"),CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal)<=now) throw new Exception("Manifest expired");
        if(package.Bytes>104857600L) throw new Exception("Release package too large");
        return package;
    }
    public static bool Matches(string file,Package package) {
        if(!File.Exists(file)) return false;
        // Because of the && short-circuit, a length mismatch returns false without hashing the
        // file. The hash is lowercase hex without dashes, so a manifest digest written in
        // uppercase fails.
        using(FileStream s=File.OpenRead(file)) using(SHA256 sha=SHA256.Create())
            return s.Length==package.Bytes&&BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant()==package.Sha256;
    }
}
}
