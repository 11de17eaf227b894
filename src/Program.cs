using System;
using System.Windows.Forms;

namespace JsdEditor
{
    internal static class Program
    {
        /// <summary>
        /// Точка входа: проверки командной строки или главное окно. Код возврата проверки —
        /// код выхода программы.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Theme colours stay empty until Load runs, so it goes before any form is built.
            Theme.Load();
            switch (args.Length > 0 ? args[0] : null)
            {
                case "--selftest": return SelfTest.Run(Arg(args, 1), Arg(args, 2));
                case "--ui-test": return SelfTest.RunUi(Arg(args, 1), Arg(args, 2));
                case "--theme-shots": return SelfTest.ThemeShots(Arg(args, 1), Arg(args, 2), Arg(args, 3));
                case "--about-shot": return SelfTest.AboutShot(Arg(args, 1), Arg(args, 2));
            }
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
            return 0;
        }

        /// <summary>A missing argument comes through as null.</summary>
        static string Arg(string[] args, int index) { return index < args.Length ? args[index] : null; }
    }
}
