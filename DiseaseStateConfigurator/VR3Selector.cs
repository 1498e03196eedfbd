using System;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace DiseaseStateConfigurator
{
    public partial class VR3Selector : UserControl
    {
        /// <summary>
        /// Only a coerce callback is registered, so every value set, including from bindings, goes
        /// through OnCoerceVR3Src.
        /// </summary>
        public static readonly DependencyProperty VR3SrcProperty =
            DependencyProperty.Register("VR3Src", typeof(string), typeof(VR3Selector),
            new PropertyMetadata(default_src, null, OnCoerceVR3Src));


        /// <summary>
        /// A bare file name, looked up in the vars\scenarios folder under PathHandler.Path.
        /// </summary>
        private const string default_src = "Adult_Normal.vr3"; //Fallback-Source


        // Delay timer during DataContext-WPF-propertybased startup 
        private Timer update_waiter;


        /// <summary>
        /// Gets or sets the VR3Src property.
        /// </summary>
        [Description("Binds to the Image Source"), Category("Brush")]
        public string VR3Src
        {
            get { return (string)GetValue(VR3SrcProperty); }
            set { SetValue(VR3SrcProperty, value); }
        }


        public VR3Selector()
        {
            InitializeComponent();


            // The inner TextBox binds to VR3Src on this control, so the DataContext is set on the
            // inner grid only.
            selector.DataContext = this;

            // A one-shot, one-second delay used to re-apply the value after it has been coerced.
            update_waiter = new System.Timers.Timer(1000);
            update_waiter.Elapsed += Update_waiter_Elapsed;
            update_waiter.AutoReset = false;
        }


        // Wait 1 second until VR3Src is set to default, because at the beginning
        // OnVR3SrcChange is called without the existence of path work
        private void Update_waiter_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread, so the property is written through the
            // Dispatcher.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Writing the current value back triggers coercion again.
                VR3Src = VR3Src;
            }));
        }


        // Coerces VR3Src to be default again, if a file is selected that isnt in the query-folder.
        // Except during DataContext-startup, because of errors that would result from file-availability check.
        private static object OnCoerceVR3Src(DependencyObject sender, object data)
        {
            // Null becomes the default, and the timer re-applies the value one second later.
            if (data == null)
            {
                ((VR3Selector)sender).update_waiter.Start();
                return default_src;
            }

            // Used as the search pattern of GetFiles, so wildcard characters in the name would
            // match other files.
            string current_file = ((string)data);

            // Check if file exists in query folder
            if (System.IO.Directory.GetFiles(ASLFileHandler.PathHandler.Path + "\\vars\\scenarios\\", current_file).Length == 0)
            {
                // The message box is shown from inside coercion, on every rejected set.
                MessageBox.Show("The selected file isn't available", "WARNING", MessageBoxButton.OK);
                ((VR3Selector)sender).update_waiter.Start();
                // The timer is restarted so the default is re-applied through the property system.
                return default_src;
            }

            return data;
        }


        // Coerces VR3Src to be default again, if a file is selected that isnt in the query-folder.
        private static void OnVR3SrcChange(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            //if specifed model source is null then update it to the default
            if (e.NewValue == null)
            {
                ((VR3Selector)source).VR3Src = default_src;
            }
            else
            {
                string current_file = ((string)e.NewValue);
                // Check if file exists in query folder
                if (System.IO.Directory.GetFiles(ASLFileHandler.PathHandler.Path + "\\vars\\scenarios\\", current_file).Length == 0)
                {
                    MessageBox.Show("The selected file isn't available", "WARNING", MessageBoxButton.OK);
                    ((VR3Selector)source).VR3Src = default_src;
                }
            }
        }


        // OpenFileDialog to choose model file
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();


            dlg.DefaultExt = ".vr3";
            dlg.Filter = "Model Files|*.vr3; *.VR3";


            // Display OpenFileDialog by calling ShowDialog method
            bool? result = dlg.ShowDialog();


            // Get the selected file name
            if (result == true)
            {
                // Open document
                int i = dlg.FileName.LastIndexOf("\\");
                string filepath = dlg.FileName.Substring(0, i);
                string filename = dlg.FileName.Substring(i + 1, dlg.FileName.Length - i - 1);
                // Folder names are compared without regard to letter case, so a file picked in
                // scenarios itself is never copied onto itself.
                if (!string.Equals(filepath, ASLFileHandler.PathHandler.Path + @"\vars\scenarios", StringComparison.OrdinalIgnoreCase))
                {
                    // A file of the same name already in scenarios is replaced, so the model used
                    // is the one picked.
                    System.IO.File.Copy(dlg.FileName, ASLFileHandler.PathHandler.Path + @"\vars\scenarios\" + filename, true);
                }
                // Only the bare file name is stored; coercion then checks that it exists in
                // scenarios.
                VR3Src = filename;
            }
        }
   
    }
}
