using System.Threading;

namespace ColoriageFacile;

/// <summary>Point d'entrée : une seule copie du programme tourne à la fois.</summary>
internal static class Program
{
    const string NomMutex = "ColoriageFacile-unique";
    const string NomSignal = "ColoriageFacile-montrer";

    [STAThread]
    static void Main(string[] args)
    {
        // Taking initial ownership tells at once whether this is the first copy running.
        using var unique = new Mutex(true, NomMutex, out bool premier);
        if (!premier)
        {   // une copie tourne déjà : on lui demande de se montrer et on s'arrête
            // If the first copy has not created its signal yet, opening it fails and this copy
            // just quits.
            try { using var ev = EventWaitHandle.OpenExisting(NomSignal); ev.Set(); }
            catch { }
            return;
        }
        using var signal = new EventWaitHandle(false, EventResetMode.AutoReset, NomSignal);
        ApplicationConfiguration.Initialize();
        Donnees.NettoyerVieuxCache();
        var fenetre = new FenetrePrincipale(args);
        new Thread(() =>
        {
            // Auto-reset means one Set brings up the window once, and the thread stops once the
            // window is disposed. A call made before its handle exists is dropped: the window is
            // still starting and shows itself.
            while (signal.WaitOne())
                try { fenetre.BeginInvoke(new Action(fenetre.Montrer)); } catch { if (fenetre.IsDisposed) break; }
        }) { IsBackground = true }.Start();
        Application.Run(fenetre);
    }
}
