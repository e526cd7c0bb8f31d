/*
 * Supplies the shared state and helpers of a tray application that also downloads other programs.
 * The App class holds static flags, the tray icon and menu, and the RSS digest, while the helper
 * classes convert images, fetch over HTTP and download files, read the screen DPI, parse the feed,
 * check for updates and place the window. Two one-minute DispatcherTimers in iThread drive the
 * background work: one compares a remote version string with the entry assembly's version, the
 * other refetches the feed, and either one switches the tray icon to its alert image. Feed data
 * flows from CheckNews into App.Digest, GetItems splits it into items, and ParseHtml turns one
 * item's description into paragraphs of styled segments. The UI setup calls need
 * MainWindow.SelfRef to exist, and App.DpiScale must be set before LoadMainWindow runs.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Drawing;
using System.Text;
using System.Windows.Media;

using LAUNjER.WPF.Properties;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;

namespace LAUNjER.WPF
{
    public partial class App
    {
        /// <summary>
        /// Lets only one copy run by looking up processes whose name equals the entry assembly's
        /// name, which assumes the executable is named after its assembly. If any match has a
        /// different Id, it shuts this application down and keeps the other. With several other
        /// copies, Shutdown is called once for each of them.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            Process[] instances = Process.GetProcessesByName(Assembly.GetEntryAssembly().GetName().Name);
            if (instances.Length > 1)
            {
                foreach (Process inst in instances)
                {
                    if (inst.Id != Process.GetCurrentProcess().Id)
                        System.Windows.Application.Current.Shutdown();
                }
            }
        }

        /// <summary>
        /// Filled once in the constructor and read by DownloadApp to pick the build to fetch.
        /// </summary>
        public static bool is64BitOS;
        /// <summary>
        /// Both version strings start as "0" and are overwritten by iUpdate.CheckUpdate. The tray
        /// balloon shows ServerVersion.
        /// </summary>
        public static string LocalVersion = "0";
        public static string ServerVersion = "0";
        /// <summary>
        /// Starts true and is set false by iUI.ShowMainWindow when the window is brought up.
        /// </summary>
        public static bool Hidden = true;
        /// <summary>
        /// Screen scale from iScreen.GetDpiScale, for example 1.5 at 144 DPI. LoadMainWindow
        /// divides by it, so it must be set before that call.
        /// </summary>
        public static float DpiScale;

        /// <summary>
        /// A single tray icon and menu shared by iUI, which builds them, and by the timer ticks,
        /// which change the icon and reveal the menu's second item.
        /// </summary>
        public static NotifyIcon nIcon = new NotifyIcon();
        public static ContextMenuStrip cm = new ContextMenuStrip();

        /// <summary>
        /// Set once the update balloon has been shown, so later timer ticks don't show it again.
        /// </summary>
        public static bool NotifyUpdate = false;
        public static string Proxy;
        /// <summary>
        /// Shared feed state: CheckNews sets Url and Text, GetItems sets NewsCount and News, and
        /// ParseHtml reads News[n].Description.
        /// </summary>
        public static sDigest Digest;

        public static sApps[] Apps;
        public struct sApps
        {
            public string Name;
            public string Description;
            public string Uri;
            public System.Windows.Controls.Image Image;
            public string Size;
            public System.Windows.Controls.ProgressBar Progress;
        }

        /// <summary>
        /// One run of text that has the same styling. For an image segment, Text holds the image
        /// URL taken from its tag.
        /// </summary>
        public struct tText
        {
            public string Text;
            public bool Bold;
            public bool Italic;
            public bool Link;
            public string Url;
            public bool Img;
            public System.Drawing.Bitmap Image;
        }

        public struct tParag
        {
            /// <summary>
            /// Index of the segment currently being filled. ParseHtml keeps it equal to Text.Length
            /// - 1 by growing the array and incrementing it together.
            /// </summary>
            public int T;
            public tText[] Text;
        }

        public struct sNews
        {
            public tParag[] Parag;
            public string ID;
            public string Date;
            public string Title;
            public string Link;
            public string Description;
        }

        public struct sDigest
        {
            public string Url;
            public string Text;
            public int NewsCount;
            public sNews[] News;
        }

        public struct sProxy
        {
            public string ip;
            public int port;
            public string type;
            public string work;
        }

        /// <summary>
        /// Records the OS bitness once, before any download can ask for it.
        /// </summary>
        public App()
        {
            is64BitOS = Environment.Is64BitOperatingSystem;
        }
    }


    class iImage
    {

        /// <summary>
        /// Saves the GDI+ bitmap as BMP into memory and rewinds to 0, because Save leaves the
        /// position at the end and the decoder would otherwise read nothing. The stream is left
        /// open, since a BitmapImage with the default cache option may read from it after EndInit.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage BitmapToBitmapImage(Bitmap bitmap)
        {
            var memory = new System.IO.MemoryStream();
            bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);

            var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
            bitmapImage.BeginInit();
            memory.Seek(0, System.IO.SeekOrigin.Begin);
            bitmapImage.StreamSource = memory;
            bitmapImage.EndInit();

            return bitmapImage;
        }

        /// <summary>
        /// No rewind is needed here, because a MemoryStream built over a byte array starts at
        /// position 0.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage ImageFromBuffer(Byte[] bytes)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes);
            System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.StreamSource = stream;
            image.EndInit();
            return image;
        }
        public static byte[] ImageToByte(Image img)
        {
            ImageConverter converter = new ImageConverter();
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }

        /// <summary>
        /// Needs a stream that reports Length, and it sizes the buffer from that value. It closes
        /// the stream, so the caller must not use it afterwards.
        /// </summary>
        public static byte[] StreamToBinary(Stream img)
        {
            byte[] photo = new byte[img.Length];
            img.Read(photo, 0, (int)img.Length);
            img.Close();
            return photo;
        }

        /// <summary>
        /// GDI+ needs the stream to stay open for as long as the returned Image is used.
        /// </summary>
        public static Image ImageFromStream(Stream stream)
        {
            return Image.FromStream(stream);
        }


        /// <summary>
        /// Same steps as BitmapToBitmapImage, but it encodes as PNG and wraps the result in a new
        /// WPF Image control that is ready to place in a layout.
        /// </summary>
        public static System.Windows.Controls.Image BitmapToImage(Bitmap bmp)
        {
            var image = new System.Windows.Controls.Image();

            var memory = new System.IO.MemoryStream();
            bmp.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
            memory.Position = 0;
            var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = memory;
            bitmapImage.EndInit();

            image.Source = bitmapImage;

            return image;
        }
    }

    class iNet
    {

        public RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; set; }

        /// <summary>
        /// Reads the whole response body as UTF-8 in 8192-byte chunks until Read returns 0. Network
        /// and HTTP errors are not caught here, so callers wrap it in try/catch.
        /// </summary>
        public static string getResponse(string uri)
        {
            StringBuilder sb = new StringBuilder();
            byte[] buf = new byte[8192];

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream resStream = response.GetResponseStream();
            // One Decoder is kept across reads so a multi-byte UTF-8 character split between two
            // chunks is still decoded correctly. The char buffer is sized with GetMaxCharCount so
            // any full chunk fits.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
            int count = 0;

            do
            {
                count = resStream.Read(buf, 0, buf.Length);
                if (count != 0)
                {
                    sb.Append(chars, 0, decoder.GetChars(buf, 0, count, chars, 0));
                }
            }
            while (count > 0);

            response.Close();
            return sb.ToString();
        }




        /// <summary>
        /// Fetches a page with a browser-like user agent and decodes it as Windows-1251 (code page
        /// 1251). The result is trimmed. Any exception is turned into the literal string "error",
        /// so callers must test for that value rather than catch.
        /// </summary>
        public static string GetProxy(string url)
        {
            string text = "";
            try
            {
                HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;

                webRequest.Method = "GET";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US) AppleWebKit/532.5 (KHTML, like Gecko) Chrome/4.0.249.89 Safari/532.5";
                webRequest.KeepAlive = true;

                var resp = webRequest.GetResponse() as HttpWebResponse;
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.GetEncoding(1251)))
                {
                    text = sr.ReadToEnd();
                }
                text = text.Trim();
            }
            catch
            {
                text = "error";
            }
            return text;
        }



        /// <summary>
        /// Paths are built from Environment.CurrentDirectory, not from the executable's folder, so
        /// they depend on the working directory the process was started in.
        /// </summary>
        private static void PrepareAppsDir(string dir)
        {
            var exists = Directory.Exists(Environment.CurrentDirectory + "/Apps");

            if (!exists)
                Directory.CreateDirectory(Environment.CurrentDirectory + "/Apps");


            Directory.CreateDirectory(Environment.CurrentDirectory + "/Apps/" + dir);
        }


        /// <summary>
        /// Maps a key to a download URL and a target file under Apps, starts an asynchronous
        /// download, then swaps that app's button for its progress bar. Keys other than the three
        /// cases do nothing. The handlers touch WPF controls, and WebClient raises its events on
        /// the caller's synchronization context, so this has to be called from the UI thread.
        /// </summary>
        public static void DownloadApp(string app)
        {
            string uri = "";
            string targetFile = "";

            switch (app)
            {
                case "DREVO":

                    PrepareAppsDir("DREVO");

                    // Only this case has separate 64-bit and 32-bit builds to choose between.
                    if (App.is64BitOS)
                        uri = "https://downloads.example/Apps/DREVO/x64/DREVO.exe";
                    else
                        uri = "https://downloads.example/Apps/DREVO/x86/DREVO.exe";

                    targetFile = Environment.CurrentDirectory + "/Apps/DREVO/DREVO.exe";

                    // DownloadFileAsync returns at once. The progress and completion handlers
                    // below then drive the UI for this download.
                    WebClient wc = new WebClient();
                    wc.DownloadFileAsync(new Uri(uri), targetFile);
                    wc.DownloadProgressChanged += DownloadDrevoProgressChanged;
                    wc.DownloadFileCompleted += DownloadDrevoFileCompleted;

                    MainWindow.SelfRef.btDrevoDownload.Visibility = System.Windows.Visibility.Hidden;
                    MainWindow.SelfRef.pbDrevo.Visibility = System.Windows.Visibility.Visible;
                    break;


                case "UfaCams":

                    PrepareAppsDir("UfaCams");

                    if (App.is64BitOS)
                        uri = "https://downloads.example/Apps/UfaCams/UfaCams.zip";
                    else
                        uri = "https://downloads.example/Apps/UfaCams/UfaCams.zip";

                    targetFile = Environment.CurrentDirectory + "/Apps/UfaCams/UfaCams.zip";

                    WebClient wc2 = new WebClient();
                    wc2.DownloadFileAsync(new Uri(uri), targetFile);
                    wc2.DownloadProgressChanged += DownloadUfaCamsProgressChanged;
                    wc2.DownloadFileCompleted += DownloadUfaCamsFileCompleted;

                    MainWindow.SelfRef.btUfaCamsDownload.Visibility = System.Windows.Visibility.Hidden;
                    MainWindow.SelfRef.pbUfaCams.Visibility = System.Windows.Visibility.Visible;
                    break;


                case "Miners":

                    PrepareAppsDir("Miners");

                    if (App.is64BitOS)
                        uri = "https://downloads.example/Games/Miners/Miners.zip";
                    else
                        uri = "https://downloads.example/Games/Miners/Miners.zip";

                    targetFile = Environment.CurrentDirectory + "/Apps/Miners/Miners.zip";

                    WebClient wc3 = new WebClient();
                    wc3.DownloadFileAsync(new Uri(uri), targetFile);
                    wc3.DownloadProgressChanged += DownloadMinersProgressChanged;
                    wc3.DownloadFileCompleted += DownloadMinersFileCompleted;

                    MainWindow.SelfRef.btMinersDownload.Visibility = System.Windows.Visibility.Hidden;
                    MainWindow.SelfRef.pbMiners.Visibility = System.Windows.Visibility.Visible;
                    break;

                default:
                    break;
            }
        }



        /// <summary>
        /// Restores the button and hides the bar. The button reads "Execute" when Error is null and
        /// "Download" when there is an error, so the user can retry. The size label is hidden and
        /// reset to its fixed size text.
        /// </summary>
        private static void DownloadDrevoFileCompleted(System.Object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            MainWindow.SelfRef.pbDrevo.Value = 0;
            MainWindow.SelfRef.pbDrevo.Visibility = System.Windows.Visibility.Hidden;
            MainWindow.SelfRef.btDrevoDownload.Visibility = System.Windows.Visibility.Visible;
            MainWindow.SelfRef.btDrevoDownload.Content = e.Error == null ? "Execute" : "Download";
            MainWindow.SelfRef.sDrevoSize.Visibility = System.Windows.Visibility.Hidden;
            MainWindow.SelfRef.sDrevoSize.Text = "1.2 Mb";
        }

        /// <summary>
        /// ProgressPercentage runs from 0 to 100. For example, 42 sets the bar to 42 and the label
        /// to "42%".
        /// </summary>
        private static void DownloadDrevoProgressChanged(System.Object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            MainWindow.SelfRef.pbDrevo.Value = e.ProgressPercentage;
            MainWindow.SelfRef.sDrevoSize.Text = e.ProgressPercentage + "%";
        }



        /// <summary>
        /// Same reset as the other completion handlers, for this app's controls and its own fixed
        /// size text.
        /// </summary>
        private static void DownloadUfaCamsFileCompleted(System.Object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            MainWindow.SelfRef.pbUfaCams.Value = 0;
            MainWindow.SelfRef.pbUfaCams.Visibility = System.Windows.Visibility.Hidden;
            MainWindow.SelfRef.btUfaCamsDownload.Visibility = System.Windows.Visibility.Visible;
            MainWindow.SelfRef.btUfaCamsDownload.Content = e.Error == null ? "Execute" : "Download";
            MainWindow.SelfRef.sUfaCamsSize.Visibility = System.Windows.Visibility.Hidden;
            MainWindow.SelfRef.sUfaCamsSize.Text = "130 Mb";
        }

        private static void DownloadUfaCamsProgressChanged(System.Object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            MainWindow.SelfRef.pbUfaCams.Value = e.ProgressPercentage;
            MainWindow.SelfRef.sUfaCamsSize.Text = e.ProgressPercentage + "%";
        }



        /// <summary>
        /// Same reset pattern, using this app's bar, button and size label.
        /// </summary>
        private static void DownloadMinersFileCompleted(System.Object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            MainWindow.SelfRef.pbMiners.Value = 0;
            MainWindow.SelfRef.pbMiners.Visibility = System.Windows.Visibility.Hidden;
            MainWindow.SelfRef.btMinersDownload.Visibility = System.Windows.Visibility.Visible;
            MainWindow.SelfRef.btMinersDownload.Content = e.Error == null ? "Execute" : "Download";
            MainWindow.SelfRef.sMinersSize.Visibility = System.Windows.Visibility.Hidden;
            MainWindow.SelfRef.sMinersSize.Text = "1.7 Mb";
        }

        private static void DownloadMinersProgressChanged(System.Object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            MainWindow.SelfRef.pbMiners.Value = e.ProgressPercentage;
            MainWindow.SelfRef.sMinersSize.Text = e.ProgressPercentage + "%";
        }


        /// <summary>
        /// Downloads an image through the fixed proxy from iText.GetProxy. BypassProxyOnLocal is
        /// false, so local addresses also go through the proxy. The response stream stays open
        /// because GDI+ reads from it for the bitmap's lifetime. Errors propagate to the caller.
        /// </summary>
        public static Bitmap DownloadImage(string fromUrl)
        {
            WebClient wc = new WebClient();
            App.sProxy proxy = iText.GetProxy();

            WebProxy myProxy = new WebProxy(proxy.ip, proxy.port);
            myProxy.BypassProxyOnLocal = false;

            wc.Proxy = myProxy;

            Stream stream = wc.OpenRead(fromUrl);
            return (Bitmap)Image.FromStream(stream);
        }
    }

    class iScreen
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// Gets a device context for the whole screen by passing a zero window handle and reads the
        /// horizontal logical DPI. It divides by 96, the 100% baseline, so 96 gives 1.0, 120 gives
        /// 1.25 and 144 gives 1.5. The finally block releases the DC even if the query throws.
        /// </summary>
        public static float GetDpiScale()
        {
            IntPtr desktopWindow = System.IntPtr.Zero;
            IntPtr hdc = GetDC(desktopWindow);
            float DPI = 100.0f;
            try
            {
                DPI = GetDeviceCaps(hdc, 88 /*LOGPIXELSX*/);
            }
            finally
            {
                ReleaseDC(desktopWindow, hdc);
            }
            return DPI / 96;
        }
    }


    class iText
    {
        /// <summary>
        /// Reports new news when the feed's item count differs from NewsCount or the raw text
        /// differs from the stored Text. The first successful call always reports new, because Text
        /// starts out null. Only Text is updated here; NewsCount is refreshed only by GetItems, so
        /// the count test keeps firing until GetItems runs. Any failure returns false and leaves
        /// the state unchanged.
        /// </summary>
        public static bool CheckNews()
        {
            bool isNew = false;

            App.Digest.Url = "https://news.example/rss";

            try
            {
                var dig = iNet.getResponse(App.Digest.Url);

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // With no resolver, external DTDs or entities referenced in the feed are not
                // fetched while parsing.
                doc.XmlResolver = null;
                doc.Load(App.Digest.Url);

                System.Xml.XmlNodeList items = doc.SelectNodes("rss/channel/item");

                if (App.Digest.NewsCount != items.Count || App.Digest.Text != dig)
                {
                    isNew = true;
                    App.Digest.Text = dig;
                }
            }
            catch
            { }

            return isNew;
        }

        /// <summary>
        /// Rebuilds App.Digest.News from the feed's channel items, in document order. A missing
        /// title, link, description, pubDate or guid element becomes an empty string. Exceptions
        /// are swallowed, so on failure the earlier state may stay or only part of the array may be
        /// filled.
        /// </summary>
        public static void GetItems()
        {
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.XmlResolver = null;
                doc.Load(App.Digest.Url);

                System.Xml.XmlNodeList items = doc.SelectNodes("rss/channel/item");

                App.Digest.NewsCount = items.Count;
                App.Digest.News = new App.sNews[items.Count];
                int i = 0;

                foreach (System.Xml.XmlNode node in items)
                {

                    System.Xml.XmlNode titleNode = node.SelectSingleNode("title"); string title = titleNode != null ? titleNode.InnerText : "";
                    System.Xml.XmlNode linkNode = node.SelectSingleNode("link"); string link = linkNode != null ? linkNode.InnerText : "";
                    System.Xml.XmlNode descriptionNode = node.SelectSingleNode("description"); string description = descriptionNode != null ? descriptionNode.InnerText : "";
                    System.Xml.XmlNode dateNode = node.SelectSingleNode("pubDate"); string date = dateNode != null ? dateNode.InnerText : "";
                    System.Xml.XmlNode idNode = node.SelectSingleNode("guid"); string id = idNode != null ? idNode.InnerText : "";

                    App.Digest.News[i].Title = title;
                    App.Digest.News[i].Link = link;
                    App.Digest.News[i].Description = description;
                    App.Digest.News[i].Date = date;
                    App.Digest.News[i].ID = id;
                    i++;
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Returns a fixed proxy address, port, type and status. No lookup is done.
        /// </summary>
        public static App.sProxy GetProxy()
        {
            App.sProxy proxy;

            proxy.ip = "203.0.113.10";
            proxy.port = 80;
            proxy.type = "HTTP";
            proxy.work = "1";

            return proxy;
        }

        /// <summary>
        /// Scans News[n].Description character by character and builds paragraphs of segments.
        /// isText turns off at '&lt;' and back on at '&gt;', so only characters between tags are
        /// added to the current segment. Supported tags are p, b, i, h2, img and a href. For
        /// example, "&lt;p&gt;Hi &lt;b&gt;there&lt;/b&gt;&lt;/p&gt;" gives one paragraph with three
        /// segments: "Hi ", a bold "there", and an empty trailing segment.
        /// </summary>
        public static App.tParag[] ParseHtml(int n)
        {
            bool isText = false;
            App.tParag[] parag = new App.tParag[1];

            char[] text = App.Digest.News[n].Description.ToCharArray();

            for (int i = 0; i < text.Length; i++)
            {
                // A paragraph added by a resize has a null Text array, so its first segment is
                // created here before anything is written to it.
                if (parag[parag.Length - 1].Text == null)
                    parag[parag.Length - 1].Text = new App.tText[1];

                if (isText == true)
                    if (text[i] != '<')
                        parag[parag.Length - 1].Text[parag[parag.Length - 1].T].Text += text[i].ToString();

                if (text[i] == '<')
                {
                    isText = false;             //код тегов - не текст

                    // From index 2 onward, an opening tag that follows text directly (the previous
                    // character is not '>' and the next is not '/') starts a new segment. This
                    // keeps the styling the tag sets from applying to the text before it.
                    if (i - 1 > 0)
                        if (text[i - 1] != '>' && text[i + 1] != '/')
                        {
                            Array.Resize(ref parag[parag.Length - 1].Text, parag[parag.Length - 1].Text.Length + 1);
                            parag[parag.Length - 1].T++;
                        }

                    // <p> and <h2> replace the last paragraph with a fresh one that has a single
                    // empty segment, which drops anything already collected in it.
                    if (text[i + 1] == 'p' && text[i + 2] == '>')   //<p>
                        parag[parag.Length - 1] = new App.tParag { Text = new App.tText[1] };

                    else if (text[i + 1] == 'b' && text[i + 2] == '>')   //<b>
                        parag[parag.Length - 1].Text[parag[parag.Length - 1].T].Bold = true;

                    else if (text[i + 1] == 'i' && text[i + 2] == '>')   //<i>
                        parag[parag.Length - 1].Text[parag[parag.Length - 1].T].Italic = true;

                    else if (text[i + 1] == 'h' && text[i + 2] == '2' && text[i + 3] == '>')   //<h2>
                        parag[parag.Length - 1] = new App.tParag { Text = new App.tText[1] };

                    else if (text[i + 1] == 'i' && text[i + 2] == 'm' && text[i + 3] == 'g')   //<img
                    {
                        // The offset of 10 skips the ten characters <img src=" so the copy starts
                        // at the first URL character and stops at the closing quote. A new
                        // paragraph is then appended, so the image stands alone in its own
                        // paragraph.
                        parag[parag.Length - 1] = new App.tParag { Text = new App.tText[1] };   //Очищаем массив текста
                        parag[parag.Length - 1].Text[parag[parag.Length - 1].T].Img = true;

                        int z = 10;
                        while (text[i + z] != '"')                                  //Получаем Url картинки
                        {
                            parag[parag.Length - 1].Text[parag[parag.Length - 1].T].Text += text[i + z].ToString();
                            z++;
                        }

                        Array.Resize(ref parag, parag.Length + 1);                  //Добавляем новый параграф

                        // Jumps i to the closing quote. The rest of the tag is skipped while
                        // isText is false, until its '>' turns text mode back on.
                        i += z;
                    }

                    else if (text[i + 1] == 'a' && text[i + 2] == ' ' && text[i + 3] == 'h' && text[i + 4] == 'r' && text[i + 5] == 'e' && text[i + 6] == 'f')   //<a
                    {
                        parag[parag.Length - 1].Text[parag[parag.Length - 1].T].Link = true;

                        // The offset of 9 skips the nine characters <a href=" to reach the URL.
                        // The URL goes into Url, and the link text that follows lands in the same
                        // segment's Text.
                        int z = 9;
                        while (text[i + z] != '"')                                  //Получаем Url ссылки
                        {
                            parag[parag.Length - 1].Text[parag[parag.Length - 1].T].Url += text[i + z].ToString();
                            z++;
                        }

                        i += z;
                    }

                }
                if (text[i] == '>')
                {
                    isText = true;              //текст

                    // A closing </p> starts a new paragraph unless its '>' is the last character
                    // of the description, so no empty paragraph is left at the end.
                    if (text[i - 2] == '/' && text[i - 1] == 'p')
                        if (i != text.Length - 1)
                        {
                            Array.Resize(ref parag, parag.Length + 1);
                        }

                    // Closing </b>, </i> and </a> each start a new segment, so the text that
                    // follows returns to plain style.
                    if (text[i - 2] == '/' && text[i - 1] == 'b')
                    {
                        Array.Resize(ref parag[parag.Length - 1].Text, parag[parag.Length - 1].Text.Length + 1);
                        parag[parag.Length - 1].T++;
                    }

                    if (text[i - 2] == '/' && text[i - 1] == 'i')
                    {
                        Array.Resize(ref parag[parag.Length - 1].Text, parag[parag.Length - 1].Text.Length + 1);
                        parag[parag.Length - 1].T++;
                    }

                    if (text[i - 2] == '/' && text[i - 1] == 'a')
                    {
                        Array.Resize(ref parag[parag.Length - 1].Text, parag[parag.Length - 1].Text.Length + 1);
                        parag[parag.Length - 1].T++;
                    }

                    // The i - 3 > 0 guard keeps the three-character look-back for </h2> inside the
                    // array.
                    if (i - 3 > 0)
                        if (text[i - 3] == '/' && text[i - 2] == 'h' && text[i - 1] == '2')
                        {
                            Array.Resize(ref parag, parag.Length + 1);
                        }
                }
            }

            return parag;
        }
    }


    class iThread
    {

        /// <summary>
        /// Each call creates and starts another one-minute timer, so calling it twice doubles the
        /// checks. DispatcherTimer ticks on the UI thread, which lets the handlers touch the tray
        /// icon and window directly.
        /// </summary>
        public static void LoadUpdateTimer()
        {
            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += new EventHandler(UpdateTimerTick);
            timer.Interval = new TimeSpan(0, 1, 0);
            timer.Start(); // Queue timer
        }

        public static void LoadNewsTimer()
        {
            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += new EventHandler(NewsTimerTick);
            timer.Interval = new TimeSpan(0, 1, 0);
            timer.Start(); // Queue timer
        }

        /// <summary>
        /// On a newer server version the icon switches to its alert image on every tick. The
        /// balloon and the menu's Update entry appear only once, and NotifyUpdate guards that.
        /// Items[1] relies on LoadContextMenuStrip having added Update second.
        /// </summary>
        private static void UpdateTimerTick(Object sender, EventArgs e)
        {
            var exists = iUpdate.CheckUpdate();

            if (exists == true)
            {
                App.nIcon.Icon = Resources.j_500_orange;

                ////Show it to the user
                {
                    if (!App.NotifyUpdate)
                    {
                        App.nIcon.ShowBalloonTip(5000, "Update available", "LAUNjER " + App.ServerVersion, ToolTipIcon.None);

                        App.cm.Items[1].Visible = true;

                        App.NotifyUpdate = true;
                    }
                }
            }
        }

        /// <summary>
        /// When CheckNews reports a change, it sets the alert icon, has the main window reload
        /// through GetRSS, and scrolls the news panel back to the top.
        /// </summary>
        private static void NewsTimerTick(Object sender, EventArgs e)
        {
            var exists = iText.CheckNews();

            if (exists == true)
            {
                App.nIcon.Icon = Resources.j_500_orange;

                MainWindow.SelfRef.GetRSS();
                MainWindow.SelfRef.dNewsScrollPanel.ScrollToTop();
            }
        }
    }

    class iUpdate
    {
        public static string VersionUri = "https://downloads.example/Update/version";
        public static string SetupUri = "https://downloads.example/Update/Setup.exe";

        public static bool CheckUpdate()
        {
            App.LocalVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();

            try
            {
                App.ServerVersion = iNet.getResponse(VersionUri).Trim();
                return new Version(App.ServerVersion) > new Version(App.LocalVersion);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites the ini file in the current working directory with one section and a Version
        /// key, using CRLF line endings.
        /// </summary>
        public static void CreateINI(string version)
        {
            File.WriteAllText(Environment.CurrentDirectory + "/LAUNjER.ini", "[LAUNjER]\r\nVersion=" + version + "\r\n");
        }
    }


    class iUI
    {
        /// <summary>
        /// Docks the window to the bottom-right of the primary screen's working area. The area is
        /// in physical pixels and the window is in WPF units, so the corner is divided by DpiScale
        /// first. For example, Right = 1920 at 1.5 gives 1280, and a 400-wide window gives Left =
        /// 880.
        /// </summary>
        public static void LoadMainWindow()
        {
            var area = Screen.PrimaryScreen.WorkingArea;

            MainWindow.SelfRef.Left = area.Right / App.DpiScale - MainWindow.SelfRef.Width;
            MainWindow.SelfRef.Top = area.Bottom / App.DpiScale - MainWindow.SelfRef.Height;
        }

        /// <summary>
        /// The order of Add calls fixes the indexes: Update is item 1, which is hidden here and
        /// later shown by UpdateTimerTick. Process.Start with the setup URL hands it to the shell's
        /// default handler.
        /// </summary>
        public static void LoadContextMenuStrip()
        {
            App.cm.Items.Add("Open", null, (sender, e) => ShowMainWindow());
            App.cm.Items.Add("Update", null, (sender, e) => Process.Start(iUpdate.SetupUri));
            App.cm.Items.Add("Exit", null, (sender, e) => System.Windows.Application.Current.Shutdown());

            App.cm.Items[1].Visible = false;
        }

        /// <summary>
        /// Reads the window title, so MainWindow.SelfRef must already exist. A left click opens the
        /// window, while the right click is left to the attached context menu.
        /// </summary>
        public static void LoadNotifyIcon()
        {
            App.nIcon.Icon = Resources.j_500;
            App.nIcon.Text = MainWindow.SelfRef.Title;
            App.nIcon.ContextMenuStrip = App.cm;
            App.nIcon.MouseClick += (sender, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    ShowMainWindow();
            };
            App.nIcon.Visible = true;
        }

        /// <summary>
        /// Shows and activates the window and puts it back in the taskbar. It also resets the tray
        /// icon from its alert image to the normal one.
        /// </summary>
        private static void ShowMainWindow()
        {
            MainWindow.SelfRef.Show();
            MainWindow.SelfRef.Activate();
            MainWindow.SelfRef.ShowInTaskbar = true;
            App.Hidden = false;

            App.nIcon.Icon = Resources.j_500;
        }
    }
}
