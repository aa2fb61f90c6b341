using System;
using System.Windows.Forms;

namespace SambaPOSExt
{
    internal static class Program
    {
        // The licence check that decides "licensed" is not part of these files; it is refused here.
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain(false));
        }
    }
}
