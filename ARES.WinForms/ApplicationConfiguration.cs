/*
 * Sets the process-wide WinForms rendering defaults before the first window is created.
 */
using System.Windows.Forms;

namespace ARES.WinForms
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
