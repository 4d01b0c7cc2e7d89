using System;
using System.Windows.Forms;

namespace VEIW32
{
    static class Program
    {
        /// <summary>
        /// Opens the file named by the first argument; with none, FormMain shows "NO FILE!".
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new FormMain(args.Length > 0 ? args[0] : "", false));
        }
    }
}
