// Stand-in for the installed PrecastQuote application, which is not part of this repository.
// The setup installs it from the stand-in nupkg and opens it through Update.exe --processStart.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrecastQuote.Stubs.App
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Form window = new Form { Text = "PrecastQuote", ClientSize = new Size(480, 140), StartPosition = FormStartPosition.CenterScreen };
            window.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                Text = "Bu pencere kurulu PrecastQuote uygulamasının yerine duran bir taslaktır." +
                    "\r\n\r\nSürüm: " + Application.ProductVersion +
                    "\r\nKlasör: " + AppDomain.CurrentDomain.BaseDirectory,
            });
            Application.Run(window);
        }
    }
}
