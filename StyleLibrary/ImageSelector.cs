using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.IO;
using System.Timers;

namespace StyleLibrary
{
    /// <summary>
    /// Interaktionslogik für ImageSelector.xaml
    /// </summary>
    public partial class ImageSelector : UserControl
    {
        /// <summary>
        /// Resolves the folder that holds the Images directory, so a picked file can be compared
        /// against it and copied into it.
        /// </summary>
        public ImageSelector()
        {
            InitializeComponent();
            startupPath = Environment.CurrentDirectory;
            int i = startupPath.LastIndexOf("\\");
            // Checks only whether the last path segment is exactly "Debug"; any other working
            // directory is used unchanged.
            if (startupPath.Substring(i + 1, startupPath.Length - i - 1) == "Debug")
            {
                // Drops the last 10 characters. For example "C:\App\bin\Debug" becomes "C:\App",
                // which is right only when the segment before "Debug" is "bin".
                startupPath = startupPath.Substring(0, startupPath.Length - 10);
            }
            // The button's Image binds to ImageSrc on this control, so the DataContext is set on
            // the inner element and not on the whole UserControl. That leaves the control's own
            // DataContext free for whoever hosts it.
            Selector.DataContext = this;

            // One-shot one-second delay. AutoReset false means each Start fires Elapsed only once.
            update_waiter = new System.Timers.Timer(1000);
            update_waiter.Elapsed += Update_waiter_Elapsed;
            update_waiter.AutoReset = false;
        }


        // Wait 1 second until ImageSrc is set to default, because at the beginning
        // OnImageSrcChange is called without the existence of path work
        private void Update_waiter_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, and the dependency property may only be
            // touched on the UI thread, so the write goes through the Dispatcher.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Assigning the current value back is meant to push the value through the property
                // system again.
                ImageSrc = ImageSrc;
            }));
        }

        /// <summary>
        /// The value the property falls back to when nothing, or an unusable file, is set. It is
        /// relative to the startup folder.
        /// </summary>
        private static string default_src = "Images/Picture.png"; //Fallback-Source

        // Path to starting directory (where 'Images' and StyleLibrary etc. are located)
        private string startupPath;

        // Delay timer during DataContext-WPF-propertybased startup 
        private Timer update_waiter;

        /// <summary>
        /// Dependency Property
        /// </summary>
        public static readonly DependencyProperty ImageSrcProperty =
            DependencyProperty.Register("ImageSrc", typeof(string), typeof(ImageSelector), new PropertyMetadata(default_src, null, OnCoerceImageSrc));

        /// <summary>
        /// Gets or sets the ImageSrc property.
        /// </summary>
        [Description("Binds to the Image Source"), Category("Brush")]
        public string ImageSrc
        {
            get { return (string)GetValue(ImageSrcProperty); }
            set { SetValue(ImageSrcProperty, value); }
        }

        // Coerces ImageSrc to be default again, if a file is selected that isnt in the query-folder.
        // Except during DataContext-startup, because of errors that would result from 
        // file-availability check.
        private static object OnCoerceImageSrc(DependencyObject sender, object data)
        {
            if (data == null)
            {
                ((ImageSelector)sender).update_waiter.Start();
                return default_src;
            }

            string workdir = Environment.CurrentDirectory;
            if (workdir.Contains("C:\\Projects"))
            {
                return default_src;
            }
            int i = workdir.LastIndexOf("\\");

            string current_file= ((string)data);

            // Get Filename without file path
            i = current_file.LastIndexOf("\\");
            if (i == -1)
            {
                i = current_file.LastIndexOf("/");
            }
            current_file = current_file.Substring(i + 1, current_file.Length - i - 1);

            // Check if file exists in query folder
            if (Directory.GetFiles(workdir+"\\Images", current_file).Length == 0)
            {
                MessageBox.Show("The selected file isn't available", "WARNING", MessageBoxButton.OK);
                ((ImageSelector)sender).update_waiter.Start();
                return default_src;
            }

            return data;
        }


        // Coerces ImageSrc to be default again, if a file is selected that isnt in the query-folder.
        private static void OnImageSrcChange(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            //if specifed image source is null then update it to the default
            if (e.NewValue == null)
            {
                ((ImageSelector)source).ImageSrc = default_src;
            }
            else
            {
                string startupP = Environment.CurrentDirectory;
                int i = startupP.LastIndexOf("\\");
                if (startupP.Substring(i + 1, startupP.Length - i - 1) == "Debug")
                {
                    startupP = startupP.Substring(0, startupP.Length - 10);
                }
                string current_file = ((string)e.NewValue);

                // Get Filename without file path
                i = current_file.LastIndexOf("\\");
                if (i == -1)
                {
                    i = current_file.LastIndexOf("/");
                }
                current_file = current_file.Substring(i + 1, current_file.Length - i - 1);

                // Check if file exists in query folder
                if (Directory.GetFiles(startupP+"\\Images", current_file).Length == 0)
                {
                    MessageBox.Show("The selected file isn't available", "WARNING", MessageBoxButton.OK);
                    ((ImageSelector)source).ImageSrc = default_src;
                }
            }
        }


        // OpenFileDialog to choose Image file
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();


            dlg.DefaultExt = ".png";
            dlg.Filter = "Image Files|*.png; *.jpeg| PNG Files (*.png)|*.png|JPEG Files (*.jpeg)|*.jpeg|JPG Files (*.jpg)|*.jpg|GIF Files (*.gif)|*.gif";


            // Display OpenFileDialog by calling ShowDialog method
            bool? result = dlg.ShowDialog();


            // Get the selected file name
            if (result == true)
            {
                // Open document
                int i = dlg.FileName.LastIndexOf("\\");
                // The dialog always returns a full path, so a backslash is present and i is at
                // least 0.
                string filepath = dlg.FileName.Substring(0, i);
                string filename = dlg.FileName.Substring(i + 1, dlg.FileName.Length - i - 1);
                // Folder names are compared without regard to letter case, so a file picked in
                // Images itself is never copied onto itself.
                if (!string.Equals(filepath, startupPath + "\\Images", StringComparison.OrdinalIgnoreCase))
                {
                    // A file of the same name already in Images is replaced, so the image shown
                    // is the one picked.
                    File.Copy(dlg.FileName, startupPath + "\\Images\\" + filename, true);
                }
                // Stored as a relative path with a forward slash, which the Image binding resolves
                // against the application.
                ImageSrc = "Images/" + filename;
            }
        }
    }
}
