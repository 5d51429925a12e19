/*
 * Limits how many game windows may run at once, based on the rights of the first window. Start
 * holds a machine-wide mutex, verifies fresh rights for the requested account and runs Check. It
 * then launches the game and writes a lease file named by process id. Check matches each running
 * game process to its lease by id and start time and re-verifies the stored rights without the
 * freshness limit. It then passes the counts to Policy, which throws IOException when another
 * window is not allowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelteMex
{
    /// <summary>
    /// One lease per game process: Started is the UTC start time in ticks, and Rights is the signed
    /// envelope text.
    /// </summary>
    public sealed class GameLease
    {
        public int Pid; public long Started; public string Rights;
    }

    public static class GameSessions
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly string Store = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "TelteMex", "sessions-v1");

        /// <summary>
        /// total is the number of game processes already running. Example: a Premium first window
        /// and a different account with total 1 gives a maximum of 2, so the launch passes; at
        /// total 2 it throws. At total 0 only the limit check runs, and 0 is below every maximum.
        /// </summary>
        public static void Policy(int total, bool firstKnown, bool firstPremium, bool sameAccount,
            bool firstGM = false)
        {
            int maximum = firstGM ? 3 : (firstPremium ? 2 : 1);
            if (total >= maximum)
                throw new IOException("Достигнут лимит: " + maximum +
                    " окон игры. Первое окно GM разрешает 3, Premium — 2, обычный аккаунт — 1.");
            if (total > 0 && !firstKnown)
                throw new IOException("Первое окно не подтверждено. Закройте игру и запустите её через новый TelteMex.");
            if (total > 0 && !firstPremium && !firstGM)
                throw new IOException("Дополнительные окна доступны, если первым запущен GM или аккаунт с активным Premium.");
            if (total > 0 && sameAccount) throw new IOException("Для нового окна выберите другой аккаунт.");
        }

        /// <summary>
        /// Returns each process named RF_Online or RF_Online.bin, which the caller must dispose.
        /// Processes whose name cannot be read are disposed and skipped.
        /// </summary>
        public static List<Process> Running()
        {
            var result = new List<Process>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    string n = process.ProcessName;
                    if (n.Equals("RF_Online", StringComparison.OrdinalIgnoreCase) ||
                        n.Equals("RF_Online.bin", StringComparison.OrdinalIgnoreCase))
                    { result.Add(process); continue; }
                }
                catch {}
                process.Dispose();
            }
            return result;
        }

        public static void Check(string account)
        {
            var processes = Running();
            try
            {
                if (processes.Count == 0) return;
                var verified = new List<Tuple<Process, AccountRights>>();
                foreach (var process in processes)
                {
                    try
                    {
                        var file = Path.Combine(Store, process.Id + ".json");
                        var lease = Json.Deserialize<GameLease>(File.ReadAllText(file));
                        // The start-time match keeps a lease from matching a later process that
                        // reused the id. Any failure here, such as a missing file, leaves the
                        // process unverified.
                        if (lease.Pid != process.Id ||
                            lease.Started != process.StartTime.ToUniversalTime().Ticks) continue;
                        verified.Add(Tuple.Create(process,
                            Entitlements.Verify(lease.Rights, fresh: false)));
                    }
                    catch {}
                }
                // Rights come from the earliest-started verified window. Premium is judged as of
                // now, so a lapsed premiumUntil blocks further windows.
                var oldest = verified.OrderBy(x => x.Item1.StartTime.ToUniversalTime())
                    .FirstOrDefault();
                Policy(processes.Count, verified.Count == processes.Count,
                    oldest != null && oldest.Item2.ActivePremium,
                    verified.Any(x => string.Equals(x.Item2.account, account,
                        StringComparison.OrdinalIgnoreCase)),
                    oldest != null && oldest.Item2.gm);
            }
            finally { foreach (var process in processes) process.Dispose(); }
        }

        public static Process Start(GameStart request, Func<Process> launch)
        {
            var security = new MutexSecurity();
            security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(
                WellKnownSidType.AuthenticatedUserSid, null), MutexRights.FullControl,
                AccessControlType.Allow));
            bool created;
            // The Global name makes launches from every session wait for each other, so two
            // launchers cannot both pass Check before either writes its lease.
            using (var mutex = new Mutex(false, @"Global\TelteMex-GameLaunch-v1", out created, security))
            {
                bool owned = false;
                try
                {
                    try { owned = mutex.WaitOne(TimeSpan.FromSeconds(20)); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("Другой клиент запускается. Повторите попытку.");
                    // Uses the default freshness rules, so these rights must have been issued
                    // within the last 120 seconds.
                    Entitlements.Verify(request.Rights, request.Account);
                    Check(request.Account);
                    Directory.CreateDirectory(Store);
                    var acl = new DirectorySecurity();
                    // Drops inherited rules. Administrators and SYSTEM get full control and
                    // authenticated users only read, so only those two groups can write leases.
                    acl.SetAccessRuleProtection(true, false);
                    foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid,
                        WellKnownSidType.LocalSystemSid })
                        acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                            FileSystemRights.FullControl,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                            PropagationFlags.None, AccessControlType.Allow));
                    acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(
                        WellKnownSidType.AuthenticatedUserSid, null),
                        FileSystemRights.ReadAndExecute,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                    Directory.SetAccessControl(Store, acl);
                    var process = launch();
                    try
                    {
                        var lease = new GameLease { Pid = process.Id,
                            Started = process.StartTime.ToUniversalTime().Ticks,
                            Rights = request.Rights };
                        File.WriteAllText(Path.Combine(Store, process.Id + ".json"),
                            Json.Serialize(lease));
                        return process;
                    }
                    catch
                    {
                        // A window left without a lease would make Check reject every later
                        // launch, so the new process is killed.
                        try { process.Kill(); } catch {}
                        process.Dispose();
                        throw;
                    }
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }

        public static void Remove(int pid)
        {
            // Errors, including a missing file, are ignored.
            try { File.Delete(Path.Combine(Store, pid + ".json")); } catch {}
        }
    }
}
