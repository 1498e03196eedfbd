using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DiseaseStateDB;
using System.Data.Entity.Validation;
using System.Globalization;
using System.Windows.Data;

namespace DiseaseStateConfigurator
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // Create the view model
            viewModel = new MainWindowViewModel(this);
            // The ribbon grid and the three context menus each need the view model set explicitly.
            // A ContextMenu is not part of the window's visual tree, so it does not inherit a
            // DataContext.
            controlGrid.DataContext = viewModel;

            typeContext.DataContext = viewModel;
            stateContext.DataContext = viewModel;
            paramContext.DataContext = viewModel;


            // Subscribe for close event
            viewModel.CloseEvent += new EventHandler(Close);

            // DataGridContext has an empty body, so this subscription has no effect.
            patientTypeDataGrid.MouseRightButtonUp += viewModel.DataGridContext;
        }


        /// <summary>
        /// Create connection to data base
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Connect runs on Loaded, after InitializeComponent has created the resources it looks
            // up.
            viewModel.Connect();
        }

        private MainWindowViewModel viewModel;

        /// <summary>
        /// Close the window.
        /// </summary>
        /// <param name="sender">the window</param>
        /// <param name="e">close event</param>
        private void Close(object sender, EventArgs e)
        {
            // Calls Window.Close; a call to this class's own Close(object, EventArgs) would
            // recurse.
            base.Close();
        }

        /// <summary>
        /// Calls the selection handler of the view model for the specified data grid.
        /// </summary>
        /// <param name="sender">the datagrid</param>
        /// <param name="e">selection changed event</param>
        private void patientTypeDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            viewModel.PatientTypes_SelectionChanged(sender, e);
        }
    }

    /// <summary>
    /// Shows the module name of the variable whose ID is bound. The ConverterParameter must be the
    /// variables CollectionViewSource.
    /// </summary>
    public class IDToNameConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int variableId = System.Convert.ToInt32(value);
            
            string moduleName;
            System.Collections.ObjectModel.ObservableCollection<Variables> variableSource = 
                (((CollectionViewSource)parameter).Source as System.Collections.ObjectModel.ObservableCollection<Variables>);
            try
            {
                // First throws when no variable has this ID, for example on a new row.
                moduleName = variableSource.First(v => v.VariableID == variableId).Modules.Name;
            }
            catch {
                // No module is shown for an ID that matches no variable.
                moduleName = string.Empty;
            }
                       
            return moduleName;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
