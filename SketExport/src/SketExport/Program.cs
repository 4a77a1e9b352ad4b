using System.Windows.Forms;

namespace SketExport;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        // Une exception du fil de l'interface est journalisée et montrée ; l'application continue.
        Application.ThreadException += (_, e) =>
        {
            AppLog.Write("Exception non gérée : " + e.Exception);
            MessageBox.Show("Erreur inattendue : " + e.Exception.Message + "\n\nDétails dans " + AppLog.Dir,
                "SketExport", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        // Any other thread: the process ends, but the exception is logged first.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => AppLog.Write("Exception fatale : " + e.ExceptionObject);
        Application.Run(new MainForm());
    }
}
