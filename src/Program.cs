/*
 * Starts the Windows Forms app. "--self-test <path>" opens the main window with the full path and
 * skips the single-instance check, and any other launch holds a named mutex so only one instance
 * runs per session.
 */
namespace LANRERIA.WorkersComp;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Length == 2 && args[0] == "--self-test")
            Application.Run(new MainWindow(Path.GetFullPath(args[1])));
        else
        {
            // The Local\ prefix scopes the mutex to the current session, and first is false when
            // another instance already holds it.
            using var single = new Mutex(true, @"Local\LANRERIA.CAWorkersCompStudio", out var first);
            if (!first)
                MessageBox.Show("Studio is already running.");
            else
                Application.Run(new MainWindow(null));
        }
    }
}
