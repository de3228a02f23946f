/*
 * Shows a grid of 32-pixel square buttons, one for each colour in the main window's colour list,
 * and passes the clicked button's brush back to the main window through ReceiveBrush before
 * closing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solrara
{
    public partial class WindowCol : System.Windows.Window
    {
        private MainWindow mainWin;

        public WindowCol(MainWindow owner)
        {
            InitializeComponent();

            mainWin = owner;
            // Making the main window the owner keeps this picker above it.
            this.Owner = owner;
            // WinColF is 0 while the background colour (BU_Col2) is being chosen.
            if (mainWin.WinColF == 0)
            {
                this.Title = "背景色";
            }

            foreach (Color col in mainWin.colLst)
            {
                Button bu = new Button();
                bu.Width = 32;
                bu.Height = 32;
                bu.Margin = new Thickness(1);
                bu.Background = new SolidColorBrush(col);
                mainWin.Button_Background_Change(bu);
                bu.Click += BU_Swatch_Click;
                UG_Col.Children.Add(bu);
            }
        }

        private void BU_Swatch_Click(object sender, RoutedEventArgs e)
        {
            // The swatch's background is the brush built from the list colour, so the main window
            // gets exactly the colour shown.
            mainWin.ReceiveBrush = ((Button)sender).Background;
            this.Close();
        }
    }
}
