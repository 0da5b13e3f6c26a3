/*
 * Registers and removes a Windows service through direct Service Control Manager calls, and runs
 * as that service a VPN connection chosen from its start arguments: either a Tunnel or an OpenVPN
 * process, with optional direct routes for listed sites. Services.Inscrire creates or reconfigures
 * the service and sets its access rights, Desinscrire deletes it, and Ouvrir returns a controller
 * only for an existing service. ServiceVpn.OnStart brings the connection up, releases everything
 * and rethrows on failure, then refreshes a JSON state file on a timer. OnStop disposes that timer
 * before tearing down and writing a final inactive state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Threading;
using System.Web.Script.Serialization;

namespace ValnoMex {
    // gere le service windows ValnoMex : il demarre ou arrete la connexion choisie
    // (yannick par defaut, openvpn en option) quand l'interface le demande, et l'arrete
    // proprement s'il faut
    internal static class Services
    {
        /// <summary>
        /// Win32 service API values: full access to the manager and the service, a service running
        /// in its own process, started on demand, with normal error handling.
        /// </summary>
        const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        const uint SERVICE_ALL_ACCESS = 0xF01FF;
        const uint SERVICE_WIN32_OWN_PROCESS = 0x10;
        const uint SERVICE_DEMAND_START = 3;
        const uint SERVICE_ERROR_NORMAL = 1;
        const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
        const uint DACL_SECURITY_INFORMATION = 0x4;

        // qui peut piloter le service : systeme, administrateurs, utilisateurs interactifs et comptes de service
        const string Droits = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)"
                            + "(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)"
                            + "(A;;CCLCSWRPWPLOCRRC;;;IU)"
                            + "(A;;CCLCSWLOCRRC;;;SU)";

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr OpenSCManager(string machine, string db, uint acces);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr OpenService(IntPtr scm, string nom, uint acces);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateService(IntPtr scm, string nom, string affiche, uint acces,
            uint type, uint demarrage, uint erreur, string chemin, string groupe, IntPtr tag,
            string dependances, string compte, string motDePasse);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ChangeServiceConfig(IntPtr service, uint type, uint demarrage, uint erreur,
            string chemin, string groupe, IntPtr tag, string dependances, string compte,
            string motDePasse, string affiche);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DeleteService(IntPtr service);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CloseServiceHandle(IntPtr h);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool SetServiceObjectSecurity(IntPtr service, uint info, byte[] descripteur);

        /// <summary>
        /// Constructing a ServiceController does not check that the service exists. Reading Status
        /// asks the manager and throws InvalidOperationException for a missing service, so that
        /// controller is disposed and null returned. The caller disposes a non-null result.
        /// </summary>
        public static ServiceController Ouvrir(string nom)
        {
            var s = new ServiceController(nom);
            try { var _ = s.Status; return s; }
            catch (System.InvalidOperationException) { s.Dispose(); return null; }
        }

        /// <summary>
        /// Works whether or not the service exists. An existing service has its type, start mode,
        /// path, dependencies and display name rewritten, otherwise it is created. Either way the
        /// access descriptor is applied afterwards.
        /// </summary>
        public static void Inscrire(string nom, string affiche, string chemin)
        {
            var scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scm == IntPtr.Zero) throw new Win32Exception();
            try
            {
                var service = OpenService(scm, nom, SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                {
                    // The dependency list is double-null terminated, so the manager starts Nsi and
                    // TcpIp before this service.
                    service = CreateService(scm, nom, affiche, SERVICE_ALL_ACCESS,
                        SERVICE_WIN32_OWN_PROCESS, SERVICE_DEMAND_START, SERVICE_ERROR_NORMAL, chemin,
                        null, IntPtr.Zero, "Nsi\0TcpIp\0\0", null, null);
                    if (service == IntPtr.Zero) throw new Win32Exception();
                }
                else if (!ChangeServiceConfig(service, SERVICE_WIN32_OWN_PROCESS, SERVICE_DEMAND_START,
                    SERVICE_ERROR_NORMAL, chemin, null, IntPtr.Zero, "Nsi\0TcpIp\0\0", null, null, affiche))
                {
                    // Closed here because this throw happens before the inner try/finally that
                    // would otherwise close the handle.
                    CloseServiceHandle(service);
                    throw new Win32Exception();
                }
                try
                {
                    // SetServiceObjectSecurity takes a binary descriptor, so the SDDL text is
                    // converted first. Only the DACL is replaced.
                    var descripteur = new RawSecurityDescriptor(Droits);
                    var octets = new byte[descripteur.BinaryLength];
                    descripteur.GetBinaryForm(octets, 0);
                    if (!SetServiceObjectSecurity(service, DACL_SECURITY_INFORMATION, octets))
                        throw new Win32Exception();
                }
                finally { CloseServiceHandle(service); }
            }
            finally { CloseServiceHandle(scm); }
        }

        /// <summary>
        /// A missing service counts as already removed. DeleteService's return value is not
        /// checked. The service is removed once every handle to it, including the one closed in the
        /// finally, is released.
        /// </summary>
        public static void Desinscrire(string nom)
        {
            var scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scm == IntPtr.Zero) throw new Win32Exception();
            try
            {
                var service = OpenService(scm, nom, SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero) return;
                try { DeleteService(service); }
                finally { CloseServiceHandle(service); }
            }
            finally { CloseServiceHandle(scm); }
        }
    }

    /// <summary>
    /// Service body. OnStart reads the connection choice and sites from the start arguments, and
    /// OnStop or OnShutdown undo it. The interface learns the outcome only through EcrireEtat's
    /// file.
    /// </summary>
    internal sealed class ServiceVpn : ServiceBase
    {
        Tunnel tunnel;
        ProcessusOpenVpn openvpn;
        /// <summary>
        /// Set by OnStop before the OpenVPN process is stopped, so the Fini handler can tell a
        /// requested stop from an unexpected exit. Volatile so the handler reads the latest value
        /// without a lock.
        /// </summary>
        volatile bool arretDemande;
        Timer minuterie;
        Contournement contournement;        // routes directes pour les sites a contourner, tant que le tunnel tourne
        /// <summary>
        /// Empty means no error. Otherwise it holds a short code or an exception message, published
        /// in each state write.
        /// </summary>
        string erreur = "";
        string choix = "yannick";            // la connexion (yannick ou openvpn) demandee par l'utilisateur
        string[] sites = new string[0];      // les sites a contourner, demandes avec la connexion

        public ServiceVpn()
        {
            ServiceName = "ValnoMex";
            CanStop = true;
            // With CanShutdown set, system shutdown calls OnShutdown, which reuses OnStop.
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            // Asks the manager for up to 60 seconds more before it treats the start as hung,
            // covering the startup work below.
            RequestAdditionalTime(60000);
            try
            {
                // Null or empty args give yannick, and so does a first argument not found in
                // Programme.Choix.
                choix = args != null && args.Length >= 1 && Programme.Choix.Contains(args[0])
                    ? args[0] : "yannick";
                // Arguments from index 1 on are the sites. If parsing them throws FichierRefuse,
                // all sites are dropped and the start goes on.
                try { sites = args != null && args.Length > 1 ? Programme.Sites(args, 1) : new string[0]; }
                catch (FichierRefuse) { sites = new string[0]; }
                if (sites.Length > 0) contournement = new Contournement(sites);
                if (choix == "openvpn")
                {
                    if (!File.Exists(Programme.FichierOpenVpn)) throw new FichierRefuse("openvpn");
                    openvpn = new ProcessusOpenVpn(Programme.DossierPrive);
                    // Runs when the OpenVPN process ends. If no stop was requested, it records
                    // identifiants when the process reports refused credentials, otherwise
                    // openvpn, and stops the service.
                    openvpn.Fini += delegate
                    {
                        if (!arretDemande)
                        {
                            erreur = openvpn != null && openvpn.IdentifiantsRefuses
                                ? "identifiants" : "openvpn";
                            Stop();
                        }
                    };
                    openvpn.Demarrer(Programme.DossierOpenVpn, Programme.FichierOpenVpn);
                }
                else
                {
                    var reglages = Reglages.Lire(File.ReadAllText(Programme.FichierReglages(choix), System.Text.Encoding.UTF8));
                    // The tunnel gets the folder of the running executable.
                    tunnel = new Tunnel(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
                    tunnel.Ouvrir(reglages);
                }
            }
            catch (Exception e)
            {
                // Any failure writes an inactive state with the error. Everything partly started
                // is released, and ExitCode is set before rethrowing, so the manager sees the
                // start fail. FichierRefuse is reported as reglages.
                erreur = e is FichierRefuse ? "reglages" : e.Message;
                EcrireEtat(false);
                if (tunnel != null) tunnel.Fermer();
                tunnel = null;
                if (openvpn != null) openvpn.Arreter();
                openvpn = null;
                if (contournement != null) contournement.Fermer();
                contournement = null;
                ExitCode = 1064;
                throw;
            }
            // Bypass routes and the first active state come only after the connection is up.
            if (contournement != null) contournement.Demarrer();
            EcrireEtat(true);
            // First refresh after 2 s, then every 3 s, so maj keeps advancing while the service
            // runs.
            minuterie = new Timer(delegate { EcrireEtat(true); }, null, 2000, 3000);
        }

        protected override void OnStop()
        {
            // The timer is disposed before teardown, and a tick already running is waited for, so
            // no tick writes actif=true after the tunnel is closed or races with the final write.
            if (minuterie != null)
                using (var fin = new ManualResetEvent(false))
                    if (minuterie.Dispose(fin)) fin.WaitOne();
            // Set only after the timer is gone and before OpenVPN is stopped, so its Fini handler
            // neither overwrites erreur nor calls Stop again.
            arretDemande = true;
            if (tunnel != null) tunnel.Fermer();
            tunnel = null;
            if (openvpn != null) openvpn.Arreter();
            openvpn = null;
            if (contournement != null) contournement.Fermer();
            contournement = null;
            // Final write: actif false, statistics zeroed, erreur kept.
            EcrireEtat(false);
        }

        protected override void OnShutdown()
        {
            OnStop();
        }

        // l'etat que l'interface lit : la connexion active, l'heure de mise a jour, la poignee
        // de main, les octets recus et envoyes, l'erreur, le choix et les sites.
        void EcrireEtat(bool actif)
        {
            // Exceptions are swallowed, so a failed write cannot end the timer callback or
            // interrupt start and stop.
            try
            {
                // Fields are copied once so a concurrent OnStop that nulls them cannot make the
                // checks and calls below disagree.
                var t = tunnel;
                var o = openvpn;
                // Statistics are ordered handshake, received, sent, matching the keys below, and
                // are all zero when inactive.
                var s = actif && t != null ? t.Statistiques()
                      : actif && o != null ? o.Statistiques()
                      : new long[] { 0, 0, 0 };
                var etat = new Dictionary<string, object>
                {
                    { "actif", actif && (t != null || (o != null && o.EnMarche)) },
                    { "maj", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                    { "poignee", s[0] },
                    { "recu", s[1] },
                    { "envoye", s[2] },
                    { "erreur", erreur },
                    { "choix", choix },
                    { "sites", sites }
                };
                // Written to a temporary file and then swapped in, so a reader never sees a
                // partial file. File.Replace needs an existing target, so the first write uses
                // Move.
                var tmp = Programme.FichierEtat + ".tmp";
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(etat),
                    new System.Text.UTF8Encoding(false));
                if (File.Exists(Programme.FichierEtat))
                    File.Replace(tmp, Programme.FichierEtat, null);
                else
                    File.Move(tmp, Programme.FichierEtat);
            }
            catch (Exception) { }
        }
    }
}
