/*
 * Decides when an update may install and carries it out as the SYSTEM service. EnvironmentGate
 * reads terminal sessions to see whether anyone is signed in, and locks update directories to
 * SYSTEM and Administrators. Updater.Run checks identity and location, skips shared-image
 * deployments, then fetches and verifies the signed manifest. It downloads the package into a
 * secured cache through a .partial file checked against the manifest's size and hash. Only when no
 * user is signed in and no cs2 process runs does it verify manifest and file again and start the
 * installer hidden.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Policy;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

[assembly: AssemblyVersion("1.0.0.0")]

namespace ZalteTix {
// Session 0 holds no signed-in user. The machine must have no signed-in users
// and no running game before an update is installed.
static class EnvironmentGate {
    /// <summary>
    /// Sequential layout mirrors WTS_SESSION_INFO (id, station name pointer, state), so
    /// PtrToStructure can read each array entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Session { public int Id; public IntPtr Name; public int State; }
    [DllImport("wtsapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);
    [DllImport("wtsapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern bool WTSQuerySessionInformation(IntPtr server, int session, int type, out IntPtr value, out int bytes);
    [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr value);
    public static bool NoSignedInUsers() {
        IntPtr sessions;
        int count;
        // If sessions can't be enumerated the answer is false, which MayInstall turns into a
        // deferral.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out sessions, out count)) return false;
        try {
            int size = Marshal.SizeOf(typeof(Session));
            for (int offset = 0; offset < count; offset++) {
                // Entry i lies at base + i*size, computed in long so the address math can't
                // overflow with 64-bit pointers.
                Session session = (Session)Marshal.PtrToStructure(new IntPtr(sessions.ToInt64()+offset*(long)size), typeof(Session));
                if (session.Id <= 0) continue;
                IntPtr user; int bytes;
                // Info class 5 is WTSUserName; a failed query is treated like a signed-in user and
                // returns false.
                if (!WTSQuerySessionInformation(IntPtr.Zero, session.Id, 5, out user, out bytes)) return false;
                // Any non-empty user name ends the scan; finally frees the buffer even on that
                // early return.
                try { if (!String.IsNullOrEmpty(Marshal.PtrToStringUni(user))) return false; }
                finally { WTSFreeMemory(user); }
            }
            // Reached when every session other than 0 has an empty user name, including when no
            // other session exists.
            return true;
        } finally { WTSFreeMemory(sessions); }
    }
    /// <summary>
    /// True only for (true, false): a signed-in user or a running game each defers the install.
    /// </summary>
    public static bool MayInstall(bool noUsers, bool playing) { return noUsers && !playing; }
    public static void Secure(string path) {
        // Creates the directory or leaves an existing one, so the checks below cover both cases.
        Directory.CreateDirectory(path);
        // A reparse point would let SYSTEM follow the path outside this
        // private updater tree before the package hash is even checked.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new Exception("Unsafe update directory");
        DirectorySecurity security = new DirectorySecurity();
        // Re-apply owner and ACL, also on an existing directory.
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
        // Full control for SYSTEM and Administrators is inherited by subfolders and files such as
        // the downloaded installer.
        foreach (WellKnownSidType type in new[]{WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid})
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(type,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        Directory.SetAccessControl(path, security);
    }
}

// Runs only from the installed service executable directory. The downloaded
// package is used only after the signed manifest and its hash verify.
static class Updater {
    /// <summary>
    /// Run requires the process to start from this directory and reads the current version from
    /// ValteRelClub.exe here.
    /// </summary>
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"ValteRel","ClubClient");
    /// <summary>
    /// Holds one folder per package version.
    /// </summary>
    static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ValteRel","ClubClient","Updates");
    static HttpWebRequest Request(Uri url) {
        // Redirects are not followed, so each request stays on the given URL; the 15-second limits
        // cover the response and each read or write.
        HttpWebRequest r=(HttpWebRequest)WebRequest.Create(url); r.AllowAutoRedirect=false; r.Timeout=15000; r.ReadWriteTimeout=15000; r.Proxy=WebRequest.DefaultWebProxy; return r;
    }
    static string Manifest() {
        using(HttpWebResponse response=(HttpWebResponse)Request(new Uri("https://club-updates.example/downloads/valterel-club/updates/stable.json")).GetResponse())
        using(Stream input=response.GetResponseStream()) using(MemoryStream output=new MemoryStream()) {
            byte[] buf=new byte[8192]; int n;
            // Checked before each write, so the body stops once it would pass 131072 bytes (128
            // KiB) and is never fully buffered.
            while((n=input.Read(buf,0,buf.Length))>0) { if(output.Length+n>131072L) throw new Exception("Manifest too large"); output.Write(buf,0,n); }
            return Encoding.UTF8.GetString(output.ToArray());
        }
    }
    static void Download(Package package,string file) {
        // Data goes to the .partial file first; finally deletes it after any failure, and after a
        // successful move it no longer exists.
        string partial=file+".partial"; try {
        using(HttpWebResponse response=(HttpWebResponse)Request(package.Url).GetResponse())
        using(Stream input=response.GetResponseStream()) using(FileStream output=new FileStream(partial,FileMode.Create,FileAccess.Write,FileShare.None)) {
            byte[] buf=new byte[65536]; long total=0; int n;
            // More bytes than the manifest states aborts at once; a short body is left to Matches,
            // which the self-test expects to reject truncated files.
            while((n=input.Read(buf,0,buf.Length))>0) { total+=n; if(total>package.Bytes) throw new Exception("Update size exceeded"); output.Write(buf,0,n); }
        }
        if(!Protocol.Matches(partial,package)) throw new Exception("Update package hash mismatch");
        // File.Move won't overwrite, so a file from an earlier attempt is removed first.
        if(File.Exists(file)) File.Delete(file);
        File.Move(partial,file); } finally { if(File.Exists(partial)) File.Delete(partial); }
    }
    public static void Run() {
        // Only the LocalSystem account may run updates.
        if(!WindowsIdentity.GetCurrent().IsSystem) throw new Exception("Background update requires the installed service");
        // BaseDirectory ends with a backslash, so it is trimmed before the case-insensitive
        // comparison with Root.
        if(!String.Equals(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\'),Path.GetFullPath(Root),StringComparison.OrdinalIgnoreCase)) throw new Exception("Updater must run from its installed directory");
        string deployment=Path.Combine(Root,"deployment.json");
        if(File.Exists(deployment)) {
            var d=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(deployment));
            // A deployment marked shared-image never updates itself; a malformed file makes
            // Deserialize throw and Main report failure.
            if(d.ContainsKey("mode") && Convert.ToString(d["mode"])=="shared-image") return;
        }
        Protocol.ConfigureTls();
        // Version.Parse throws if ValteRelClub.exe has no parsable file version, ending the run.
        Version current=Version.Parse(FileVersionInfo.GetVersionInfo(Path.Combine(Root,"ValteRelClub.exe")).FileVersion);
        using(RSA key=Protocol.PublicKey()) {
            // Verify throws on a rejected manifest, as the self-test cases show, so nothing is
            // downloaded.
            Package package=Protocol.Verify(Manifest(),current,key,DateTime.UtcNow);
            string programData=Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Secures ValteRel, ClubClient and Updates one level at a time from the top, building
            // the same path as Cache.
            foreach(string part in new[]{"ValteRel","ClubClient","Updates"}) {programData=Path.Combine(programData,part); EnvironmentGate.Secure(programData);}
            string version=Path.Combine(Cache,package.Version.ToString());
            EnvironmentGate.Secure(version);
            string file=Path.Combine(version,"QuaneNix.exe");
            // An installer already in the cache that matches the package is reused, so a deferred
            // update isn't downloaded again.
            if(!Protocol.Matches(file,package)) Download(package,file);
            // The envelope is stored next to the installer as UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(version,"manifest.json"),package.Envelope,new UTF8Encoding(false));
            // Only the count of cs2 processes matters, so their handles are disposed at once.
            Process[] games=Process.GetProcessesByName("cs2");
            bool playing=games.Length>0;
            foreach(Process game in games) game.Dispose();
            // Deferral returns without error and keeps the cached installer for a later run.
            if(!EnvironmentGate.MayInstall(EnvironmentGate.NoSignedInUsers(),playing)) return;
            package=Protocol.Verify(package.Envelope,current,key,DateTime.UtcNow);
            // The manifest is re-verified at the current time and the file re-hashed right before
            // launch, since time has passed and the file sat on disk since the first check.
            if(!Protocol.Matches(file,package)) throw new Exception("Update changed before install");
            // The verified installer is started hidden and told this process id.
            using(Process self=Process.GetCurrentProcess())
                using(Process installer=Process.Start(new ProcessStartInfo(file,"--automatic --updater-pid "+self.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden}))
                    {}
        }
    }
}
}
