namespace ColoriageFacile;

/// <summary>Réglages de Windows Forms avant la première fenêtre.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
