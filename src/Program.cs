using System;
using System.IO;
using System.Windows.Forms;

namespace BootFlasher
{
    static class Program
    {
        /// <summary>
        /// The data root is the current directory. With /update the default and source files are
        /// brought up to date from the website; otherwise Form2 runs and its Flash_Dir is printed.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string Current_Dir = Directory.GetCurrentDirectory();
            string Source_Dir = Current_Dir + @"\Source_Files";
            string User_Dir = Current_Dir + @"\UserData";
            string Default_Dir = User_Dir + @"\Default_Prog_Files";
            Directory.CreateDirectory(Source_Dir);
            Directory.CreateDirectory(Default_Dir);

            if (args.Length > 0 && args[0] == "/update")
            {
                MessageBox.Show(new WebUpdate().update_from_web(User_Dir, Source_Dir, Default_Dir), "Message");
                return;
            }

            Form2 form2 = new Form2(Source_Dir, Default_Dir, User_Dir, Current_Dir);
            Application.Run(form2);
            Console.WriteLine(form2.Flash_Dir);
        }
    }
}
