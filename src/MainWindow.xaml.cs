/*
 * Code-behind for the launcher's main window: the constructor wires the window into the static
 * SelfRef, runs the update, timer, UI and tray helpers, optionally fills the news feed, and opens
 * on the news tab. GetRSS turns each item parsed by iText into a date label, a title label and a
 * read-only RichTextBox whose FlowDocument is built run by run with bold, italic, hyperlinks and
 * downloaded images. The tab buttons and list items switch which of the four panels is visible.
 * The app buttons use their own caption to choose between downloading an app and starting it from
 * the Apps folder under the working directory, and CheckApps sets those captions at startup from
 * the files already on disk.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Diagnostics;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.IO;

namespace LAUNjER.WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static handle to the window, assigned in the constructor; the constructor itself reaches
        /// its named controls through it.
        /// </summary>
        public static MainWindow SelfRef { get; set; }

        public MainWindow()
        {
            // InitializeComponent must run first, because it creates the named controls that the
            // later steps read and change.
            InitializeComponent();
            App.Digest.Url = "https://feed.example/rss";

            // SelfRef is assigned before the i* helpers run, so any helper that reads
            // MainWindow.SelfRef during startup gets this instance rather than null.
            MainWindow.SelfRef = this;
            App.DpiScale = iScreen.GetDpiScale();

            iUpdate.CheckUpdate();
            iThread.LoadUpdateTimer();
            iThread.LoadNewsTimer();

            iUI.LoadMainWindow();
            iUI.LoadContextMenuStrip();

            // The feed is only built when iText.CheckNews() returns true; otherwise the news panel
            // keeps whatever its markup holds.
            if (iText.CheckNews()) GetRSS();

            CheckApps();

            iUI.LoadNotifyIcon();

            // Startup always lands on the news tab, with the other three panels collapsed.
            MainWindow.SelfRef.ListViewItem1.IsSelected = true;
            MainWindow.SelfRef.dNewsScrollPanel.Visibility = Visibility.Visible;
            MainWindow.SelfRef.dLinksScrollPanel.Visibility = Visibility.Collapsed;
            MainWindow.SelfRef.AppsListPanel.Visibility = Visibility.Collapsed;
            MainWindow.SelfRef.gSettings.Visibility = Visibility.Collapsed;

            // Called last, after the UI is loaded, with the version held in App.LocalVersion.
            iUpdate.CreateINI(App.LocalVersion);
        }

        private void Window_Loaded(Object sender, RoutedEventArgs e)
        {
            // When App.Hidden is true, as BClose_Click leaves it, the window hides itself as soon
            // as it is loaded.
            if (App.Hidden == true)
            {
                this.Hide();
            }
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // 'this' window is deactivated
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Makes App.nIcon invisible as the window closes, so it does not stay shown once the
            // window is gone.
            App.nIcon.Visible = false;
        }

        /// <summary>
        /// Rebuilds the whole feed: iText.GetItems refreshes App.Digest, the container is cleared,
        /// and each of the App.Digest.NewsCount items gets its own StackPanel holding a date, a
        /// title and a description.
        /// </summary>
        public void GetRSS()
        {
            iText.GetItems();
            dStackPanel.Children.Clear();

            for (int x = 0; x < App.Digest.NewsCount; x++)
            {
                StackPanel pStackPanel = new StackPanel();
                dStackPanel.Children.Add(pStackPanel);

                Label label = new Label
                {
                    Content = App.Digest.News[x].Date,
                    VerticalAlignment = VerticalAlignment.Top,
                    Foreground = Brushes.White,
                    HorizontalContentAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 0, 0)
                };
                // Only items after the first get a 50 px top margin; this spaces the entries apart
                // without leaving a gap above the first one.
                if (x > 0) label.Margin = new Thickness(0, 50, 0, 0);
                pStackPanel.Children.Add(label);

                // The -10 top margin pulls the larger 20 pt title up under the right-aligned date.
                Label tLabel = new Label
                {
                    Content = App.Digest.News[x].Title,
                    VerticalAlignment = VerticalAlignment.Top,
                    Foreground = Brushes.White,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, -10, 0, 0),
                    FontSize = 20
                };
                pStackPanel.Children.Add(tLabel);

                // A read-only RichTextBox with IsDocumentEnabled set, so hyperlinks inside it stay
                // clickable; both scroll bars are disabled so the box grows with its content
                // inside the outer scroll panel.
                RichTextBox desc = new RichTextBox
                {
                    IsDocumentEnabled = true,
                    IsReadOnly = true,
                    IsUndoEnabled = false,
                    Background = null,
                    Foreground = Brushes.White,
                    BorderBrush = null,
                    SelectionBrush = Brushes.DarkOrange,
                    BorderThickness = new Thickness(0, 0, 0, 0),
                    AcceptsReturn = false,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, 0, 0),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
                };
                pStackPanel.Children.Add(desc);

                System.Windows.Documents.FlowDocument flowDoc = new System.Windows.Documents.FlowDocument();
                desc.Document = flowDoc;

                // ParseHtml returns the description of item x as paragraphs of text pieces, each
                // piece flagged as plain, bold, italic, image or link.
                App.tParag[] mParag = iText.ParseHtml(x);
                // Starts with room for one paragraph only; it grows by one at the end of each
                // paragraph pass, so index m is always in range.
                System.Windows.Documents.Paragraph[] pParag = new System.Windows.Documents.Paragraph[1];

                desc.Document.Blocks.Clear();

                // Any exception while building a description ends the work on that item only:
                // paragraphs already added stay, the rest are skipped, and the outer loop moves on
                // to the next item.
                try
                {
                    // Main parsing logic ⚙
                    for (var m = 0; m < mParag.Length; m++)
                    {
                        Boolean imgInData = false;
                        pParag[m] = new System.Windows.Documents.Paragraph();

                        for (var t = 0; t < mParag[m].Text.Length; t++)
                        {
                            if (!mParag[m].Text[t].Img && !mParag[m].Text[t].Link)
                            {
                                // Runs set the paragraph's LineHeight to 1; a paragraph made only
                                // of links keeps the default line height.
                                pParag[m].LineHeight = 1;
                                var run = new System.Windows.Documents.Run(mParag[m].Text[t].Text);

                                // Bold and italic together are nested, Bold around Italic around
                                // the Run.
                                if (mParag[m].Text[t].Italic && mParag[m].Text[t].Bold)
                                {
                                    var oBold = new System.Windows.Documents.Bold(new System.Windows.Documents.Italic(run));
                                    pParag[m].Inlines.Add(oBold);
                                }
                                else if (mParag[m].Text[t].Bold)
                                {
                                    var oBold = new System.Windows.Documents.Bold(run);
                                    pParag[m].Inlines.Add(oBold);
                                }
                                else if (mParag[m].Text[t].Italic)
                                {
                                    var oItalic = new System.Windows.Documents.Italic(run);
                                    pParag[m].Inlines.Add(oItalic);
                                }
                                else pParag[m].Inlines.Add(run);
                            }
                            else if (mParag[m].Text[t].Img)
                            {
                                // Marks this paragraph as holding an image, so its Paragraph
                                // object is not added as a block later; the image goes into the
                                // document directly instead.
                                imgInData = true;
                                System.Windows.Media.Imaging.BitmapImage bitmap;
                                // If the download or the conversion throws, the bundled error_64
                                // bitmap is shown in place of the picture.
                                try
                                {
                                    bitmap = iImage.BitmapToBitmapImage(iNet.DownloadImage(mParag[m].Text[t].Text));
                                }
                                catch
                                {
                                    bitmap = iImage.BitmapToBitmapImage(Properties.Resources.error_64);
                                }

                                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                                image.Stretch = Stretch.Uniform;
                                image.Source = bitmap;
                                image.Tag = "<:img:>";

                                // BeginChange and EndChange group the break, image, break
                                // insertion into one change.
                                desc.BeginChange();
                                // The pointer is moved to the end of the document before the first
                                // line break is appended, and the image container is created at
                                // that pointer.
                                TextPointer p = desc.CaretPosition.GetPositionAtOffset(0, LogicalDirection.Forward);
                                p = p.DocumentEnd;
                                desc.AppendText("\n ");

                                InlineUIContainer ic = new InlineUIContainer(image, p);
                                // The caret is moved past the image so that the second appended
                                // break follows it.
                                desc.CaretPosition = ic.ElementEnd;

                                desc.AppendText("\n ");
                                desc.EndChange();
                            }
                            else if (mParag[m].Text[t].Link)
                            {
                                System.Windows.Documents.Hyperlink link = new System.Windows.Documents.Hyperlink();
                                link.Foreground = Brushes.DarkOrange;
                                link.TextDecorations = null;
                                link.IsEnabled = true;
                                link.Inlines.Add(mParag[m].Text[t].Text);
                                // RelativeOrAbsolute lets a relative href build a Uri without
                                // throwing, but the handler below does nothing for it, because it
                                // only starts absolute http or https addresses.
                                link.NavigateUri = new Uri(mParag[m].Text[t].Url, UriKind.RelativeOrAbsolute);
                                link.RequestNavigate += (sender, args) =>
                                {
                                    if (args.Uri.IsAbsoluteUri &&
                                        (args.Uri.Scheme == Uri.UriSchemeHttp || args.Uri.Scheme == Uri.UriSchemeHttps))
                                    {
                                        Process.Start(args.Uri.ToString());
                                    }
                                };
                                pParag[m].Inlines.Add(link);
                            }
                        }

                        // Paragraphs without images are added as blocks in parse order.
                        if (!imgInData)
                        {
                            desc.Document.Blocks.Add(pParag[m]);
                        }

                        // Grows the array for the next paragraph; for example, after m = 0 the
                        // length becomes 2, so pParag[1] exists when m = 1.
                        Array.Resize(ref pParag, pParag.Length + 1);
                    }
                }
                catch { } // Parse error

                pStackPanel.CanVerticallyScroll = true;
            }
        }

        private void BClose_Click(object sender, RoutedEventArgs e)
        {
            // The close button hides the window and removes it from the taskbar instead of closing
            // it; App.Hidden records the state that Window_Loaded checks.
            MainWindow.SelfRef.ShowInTaskbar = false;
            this.Hide();
            App.Hidden = true;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // allows to drag window
            DragMove();
        }

        private void ListViewItem1_Selected(object sender, RoutedEventArgs e)
        {
            dNewsScrollPanel.Visibility = Visibility.Visible;
            dLinksScrollPanel.Visibility = Visibility.Collapsed;
            AppsListPanel.Visibility = Visibility.Collapsed;
            gSettings.Visibility = Visibility.Collapsed;

            // Leaving settings resets the settings button to the dark gray background (75, 75, 75)
            // that BSettings_Click replaces with white.
            bSettings.Background = new SolidColorBrush(Color.FromRgb(75, 75, 75));
        }

        private void ListViewItem2_Selected(object sender, RoutedEventArgs e)
        {
            dNewsScrollPanel.Visibility = Visibility.Collapsed;
            dLinksScrollPanel.Visibility = Visibility.Visible;
            AppsListPanel.Visibility = Visibility.Collapsed;
            gSettings.Visibility = Visibility.Collapsed;

            bSettings.Background = new SolidColorBrush(Color.FromRgb(75,75,75));
        }

        private void ListViewItem3_Selected(object sender, RoutedEventArgs e)
        {
            dNewsScrollPanel.Visibility = Visibility.Collapsed;
            dLinksScrollPanel.Visibility = Visibility.Collapsed;
            AppsListPanel.Visibility = Visibility.Visible;
            gSettings.Visibility = Visibility.Collapsed;

            bSettings.Background = new SolidColorBrush(Color.FromRgb(75, 75, 75));
        }

        /// <summary>
        /// The tab buttons only select a list item; the matching Selected handler then switches the
        /// panels.
        /// </summary>
        private void BNews_Click(object sender, RoutedEventArgs e)
        {
            ListViewItem1.IsSelected = true;
        }

        private void BLinks_Click(object sender, RoutedEventArgs e)
        {
            ListViewItem2.IsSelected = true;
        }

        private void BApps_Click(object sender, RoutedEventArgs e)
        {
            ListViewItem3.IsSelected = true;
        }

        /// <summary>
        /// Settings has no list item of its own, so it switches the panels itself, highlights its
        /// button in white and deselects all three list items.
        /// </summary>
        private void BSettings_Click(object sender, RoutedEventArgs e)
        {
            dNewsScrollPanel.Visibility = Visibility.Collapsed;
            dLinksScrollPanel.Visibility = Visibility.Collapsed;
            AppsListPanel.Visibility = Visibility.Collapsed;
            gSettings.Visibility = Visibility.Visible;

            bSettings.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));

            ListViewItem1.IsSelected = false;
            ListViewItem2.IsSelected = false;
            ListViewItem3.IsSelected = false;
        }

        /// <summary>
        /// Opens the link's absolute URI in an external process and marks the event handled.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The caption decides the action: "Download" starts iNet.DownloadApp, and any other
            // caption, such as the "Execute" that CheckApps sets, runs the program if the file
            // exists.
            if (btDrevoDownload.Content.ToString() == "Download")
            {
                iNet.DownloadApp("DREVO");
                // The button is hidden after the download starts, so it cannot be clicked again
                // during this session.
                btDrevoDownload.Visibility = Visibility.Hidden;
            }
            else
            {
                // The path is built from Environment.CurrentDirectory, so it depends on the
                // process's working directory, not on where the executable sits.
                string appFile = Environment.CurrentDirectory + "/Apps/DREVO/DREVO.exe";
                if (File.Exists(appFile))
                {
                    Process proc = new Process();
                    proc.StartInfo.FileName = Environment.CurrentDirectory + "/Apps/DREVO/DREVO.exe";
                    proc.StartInfo.Arguments = "";
                    proc.Start();
                }
            }
        }

        private void Button_Click2(object sender, RoutedEventArgs e)
        {
            if (btUfaCamsDownload.Content.ToString() == "Download")
            {
                iNet.DownloadApp("UfaCams");
                btUfaCamsDownload.Visibility = Visibility.Hidden;
            }
            else
            {
                // open app folder
                string appFile = Environment.CurrentDirectory + "/Apps/UfaCams/UfaCams.zip";
                // Presence of the zip file shows that the app was downloaded; the process is then
                // started with the folder path as its FileName.
                if (File.Exists(appFile))
                {
                    Process proc = new Process();
                    proc.StartInfo.FileName = Environment.CurrentDirectory + "/Apps/UfaCams";
                    proc.StartInfo.Arguments = "";
                    proc.Start();
                }
            }
        }

        private void Button_Click3(object sender, RoutedEventArgs e)
        {
            if (btMinersDownload.Content.ToString() == "Download")
            {
                iNet.DownloadApp("Miners");
                btMinersDownload.Visibility = Visibility.Hidden;
            }
            else
            {
                // open app folder
                string appFile = Environment.CurrentDirectory + "/Apps/Miners/Miners.zip";
                // Same pattern as Button_Click2: the zip file must exist, then the Miners folder
                // is passed to Process.Start.
                if (File.Exists(appFile))
                {
                    Process proc = new Process();
                    proc.StartInfo.FileName = Environment.CurrentDirectory + "/Apps/Miners";
                    proc.StartInfo.Arguments = "";
                    proc.Start();
                }
            }
        }

        /// <summary>
        /// Run once from the constructor; for each app found on disk, the button caption becomes
        /// "Execute" and its size label is hidden; otherwise the markup's caption stays.
        /// </summary>
        private void CheckApps()
        {
            // DREVO is detected by its executable, while UfaCams and Miners are detected by their
            // zip files.
            string appFile = Environment.CurrentDirectory + "/Apps/DREVO/DREVO.exe";
            if (File.Exists(appFile))
            {
                btDrevoDownload.Content = "Execute";
                sDrevoSize.Visibility = Visibility.Hidden;
            }
            appFile = Environment.CurrentDirectory + "/Apps/UfaCams/UfaCams.zip";
            if (File.Exists(appFile))
            {
                btUfaCamsDownload.Content = "Execute";
                sUfaCamsSize.Visibility = Visibility.Hidden;
            }
            appFile = Environment.CurrentDirectory + "/Apps/Miners/Miners.zip";
            if (File.Exists(appFile))
            {
                btMinersDownload.Content = "Execute";
                sMinersSize.Visibility = Visibility.Hidden;
            }
        }

        private void CreateApps()
        {
            // Allocates three app slots, but only slot 0 is filled below.
            App.Apps = new App.sApps[3];

            Grid Entry = new Grid()
            {
                Width = 858,
                Height = 100,
                MinHeight = 48,
                MinWidth = 48,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10, 10, 10, 5),
            };
            // The opacity is set on the brush after it is assigned, so only the background is
            // translucent (25 % black) and the child elements are not.
            Entry.Background = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            Entry.Background.Opacity = 0.25;
            this.AppsListPanel.Children.Add(Entry);

            // App.Apps[0].Image is created from the appDrevo_64 resource and then sized, aligned
            // and added to the grid.
            App.Apps[0].Image = iImage.BitmapToImage(Properties.Resources.appDrevo_64);
            App.Apps[0].Image.Stretch = Stretch.Fill;
            App.Apps[0].Image.Width = 64;
            App.Apps[0].Image.Height = 64;
            App.Apps[0].Image.Margin = new Thickness(10, 0, 0, 0);
            App.Apps[0].Image.HorizontalAlignment = HorizontalAlignment.Left;
            App.Apps[0].Image.VerticalAlignment = VerticalAlignment.Center;
            Entry.Children.Add(App.Apps[0].Image);

            // The left margin of 85 clears the icon: 10 px icon margin plus 64 px icon width
            // leaves an 11 px gap.
            StackPanel Description = new StackPanel()
            {
                Margin = new Thickness(85, 0, 0, 0),
                Width = 630,
                Height = 100,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            };
            Entry.Children.Add(Description);
        }
    }
}
