/*
 * Opens the user guide PDF in the system's default viewer when the window loads, keeping a copy
 * under the user's Documents folder.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;

namespace Melissa
{
    /// <summary>
    /// Логика взаимодействия для PdfViewer.xaml
    /// </summary>
    public partial class PdfViewer : Window
    {
        public string UriToNavigate;
        
        public PdfViewer()
        {
            InitializeComponent();
        }

        public void ShowDocumentation()
        {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The bundled guide is looked up in the current working directory. It is copied to
            // Documents\Melissa\docs only when no copy exists there, so an existing copy is never
            // overwritten. UseShellExecute lets the shell pick the application registered for PDF
            // files.
            string uriToPDFInProjDir = Directory.GetCurrentDirectory() + "\\guide.pdf";
            string uriToPDFInUserDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Melissa\\";
            if (!Directory.Exists(uriToPDFInUserDir))
            {
                Directory.CreateDirectory(uriToPDFInUserDir);
            }
            uriToPDFInUserDir += "docs\\";
            if (!Directory.Exists(uriToPDFInUserDir))
            {
                Directory.CreateDirectory(uriToPDFInUserDir);
            }
            uriToPDFInUserDir += "guide.pdf";
            if (!File.Exists(uriToPDFInUserDir))
            {
                if (File.Exists(uriToPDFInProjDir))
                {
                    File.Copy(uriToPDFInProjDir, uriToPDFInUserDir);
                }
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uriToPDFInUserDir) { UseShellExecute = true });
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // On close, the embedded WebBrowser is pointed at a fixed local address.
            WebBrowser.Navigate("http://localhost/");
        }
    }
}
