/*
 * Previews the main window's rtbE image and prints it on an installed printer. The printer list is
 * filled from the system when the window is built, with the default printer preselected. Pressing
 * Print creates a PrintDocument for the named printer, and its PrintPage handler converts rtbE to
 * a System.Drawing bitmap and draws it.
 */
using System.Drawing.Printing;
using System.Windows;

namespace solrara
{
    public partial class WindowPrint : System.Windows.Window
    {
        private MainWindow mainWin;

        public WindowPrint(MainWindow owner)
        {
            InitializeComponent();

            mainWin = owner;
            this.Owner = owner;
            IMG_Print.Source = mainWin.rtbE;

            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                CB_Printer.Items.Add(printer);
            }
            // A new PrinterSettings names the default printer.
            CB_Printer.SelectedItem = new PrinterSettings().PrinterName;
        }

        private void BU_Print_Click(object sender, RoutedEventArgs e)
        {
            using (PrintDocument pd = new PrintDocument())
            {
                // CB_Printer.Text gives the selected printer name, and the page handler runs
                // during Print, before the using block disposes the document.
                pd.PrinterSettings.PrinterName = CB_Printer.Text;
                pd.PrintPage += new PrintPageEventHandler(PrintDocument_PrintPage);
                pd.Print();
            }
            this.Close();
        }

        private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            // The picture is drawn once, at its own size, from the corner of the page's margins.
            using (System.Drawing.Bitmap bmp = MainWindow.ToBitmap(mainWin.rtbE))
            {
                e.Graphics.DrawImage(bmp, e.MarginBounds.Left, e.MarginBounds.Top);
            }
            // Setting HasMorePages to false ends the job after this one page.
            e.HasMorePages = false;
        }

        private void BU_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
