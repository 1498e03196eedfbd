using System;
using System.Data.SqlClient;
using System.Data.Entity;
using System.Windows.Data;
using DiseaseStateDB;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows;
using System.Data.Entity.Validation;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace DiseaseStateConfigurator
{
    /// <summary>
    /// Owns the single Entity Framework context behind all three grids, the remove cascade (type,
    /// then its states, then their parameters) and the ribbon commands.
    /// </summary>
    class MainWindowViewModel
    {
        /// <summary>
        /// Initialize the application
        /// </summary>
        public MainWindowViewModel(Window MainWindow)
        {
            // The window is kept so the CollectionViewSource resources can be looked up by key
            // later. Connect must run after the window has loaded its resources.
            main_window = MainWindow;
            CreateSaveCommand();
            CreateRemoveCommand();
            CreateRestoreCommand();
            CreateCloseCommand();

            // Make sure, that database connection is alright
            string workingDirectory = Environment.CurrentDirectory;
            int i = workingDirectory.LastIndexOf("\\");
            // Same "Debug" folder trimming as in the selectors; the last 10 characters are
            // removed, for example "\bin\Debug".
            if (workingDirectory.Substring(i + 1, workingDirectory.Length - i - 1) == "Debug")
            {
                workingDirectory = workingDirectory.Substring(0, workingDirectory.Length - 10);
            }
            // Sets |DataDirectory| for the connection string. It must happen before the first
            // DiseaseStateEntities is created in Refresh.
            AppDomain.CurrentDomain.SetData("DataDirectory", workingDirectory);
            ASLFileHandler.PathHandler.Init();
        }


        /// <summary>
        /// This event should be raise if the window should close.
        /// </summary>
        public event EventHandler CloseEvent;


        /// <summary>
        /// Close the window
        /// </summary>
        /// <param name="e">a event arg</param>
        private void OnClose(EventArgs e)
        {
            // No subscriber means closing does nothing.
            if (CloseEvent != null)
            {
                CloseEvent(this, e);
            }
        }


        /// <summary>
        /// Commands for the ribbon buttons and shortcuts.
        /// </summary>
        public ICommand SaveCommand { get; internal set; }
        public ICommand RemoveCommand { get; internal set; }
        public ICommand RestoreCommand { get; internal set; }
        public ICommand CloseCommand { get; internal set; }


        /// <summary>
        /// Right click handler of the patient type datagrid.
        /// </summary>
        /// <param name="sender"> a datagrid </param>
        /// <param name="e">Mouse click</param>
        internal void DataGridContext(object sender, MouseButtonEventArgs e)
        {
        }


        // Database context
        private DiseaseStateEntities entities;

        // Create Sources for Datagrids
        private CollectionViewSource patientTypeViewSource;
        private CollectionViewSource variableViewSource;
        private CollectionViewSource moduleViewSource;


        // MainWindow instance needed for data refresh
        Window main_window;

        /// <summary>
        /// True only while RemoveExecute runs. It stops the selection and collection handlers,
        /// which fire as a side effect of the removal, from asking again and removing a second
        /// time.
        /// </summary>
        bool removing = false;


        /// <summary>
        /// initialize the view controller and connect to database
        /// </summary>
        public void Connect()
        {
            // set data sources to datagrids
            patientTypeViewSource = ((CollectionViewSource)main_window.FindResource("patientTypeViewSource"));
            variableViewSource = ((CollectionViewSource)main_window.FindResource("variableViewSource"));
            moduleViewSource = ((CollectionViewSource)main_window.FindResource("moduleViewSource"));
            // The first Refresh creates the context, so no remove or save may run before Connect.
            Refresh();
        }


        /// <summary>
        /// Refresh the table view to the actual entries of the database.
        /// </summary>
        private void Refresh()
        {
            // Dispose old lists
            if (entities != null) entities.Dispose();
            // A new context discards every unsaved change. This is what Restore relies on, and it
            // also happens after a successful save.
            entities = new DiseaseStateEntities();

            // Patient_Type table
            entities.PatientTypes.Load();
            // Local is the context's tracked ObservableCollection. Adding or removing rows in the
            // grid therefore adds or removes entities in the context directly.
            patientTypeViewSource.Source = entities.PatientTypes.Local;

            // Variables Table
            entities.Variables.Load();
            variableViewSource.Source = entities.Variables.Local;

            // Modules Table
            entities.Modules.Load();
            moduleViewSource.Source = entities.Modules.Local;
        }


        /// <summary>
        /// get the selected entry of patient type datagris and set it as data source
        /// to the patient type states datagrid.
        /// </summary>
        /// <param name="sender">a datagrid</param>
        /// <param name="e">selection event</param>
        public void PatientTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first newly selected type feeds the states grid.
            if (e.AddedItems.Count > 0)
            {
                PatientTypes item = e.AddedItems[0] as PatientTypes;
                if (item != null)
                {
                    ObservableCollection<States> States = item.States;
                    // Unsubscribing first keeps the handler attached exactly once, however often
                    // the same type is selected again.
                    States.CollectionChanged -= States_collection_CollectionChanged;
                    States.CollectionChanged += States_collection_CollectionChanged;
                    CollectionViewSource patientTypeStatesViewSource = ((CollectionViewSource)main_window.FindResource("patientTypeStatesViewSource"));
                    patientTypeStatesViewSource.Source = States;
                }
            }
            // Only a row the grid has deleted (its entity is marked Deleted in the current
            // context) counts as a removal; a plain deselection, or the old rows dropped when
            // Refresh replaces the source, do not.
            else if (e.RemovedItems[0] is PatientTypes && entities.Entry(e.RemovedItems[0]).State == EntityState.Deleted)
            {
                foreach (PatientTypes item in e.RemovedItems)
                {
                    RemoveType(item);
                }
            }
        }
        /// <summary>
        /// marks the deletion of a state if the state is dragged out of a patient type list.
        /// </summary>
        /// <param name="sender"> The data grid </param>
        /// <param name="e">The dragging event</param>
        public void States_collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only removals are handled. Adds, moves and resets pass through untouched.
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (States item in e.OldItems)
                {
                    RemoveState(item);
                }
            }
        }
        /// <summary>
        /// Removes Type from a patient type
        /// </summary>
        /// <param name="type">The patient type on which the remove function is called</param>
        private void RemoveType(PatientTypes type)
        {
            // Immutable types are never removed. The removing flag skips this path while
            // RemoveExecute is already handling the row.
            if (type.Immutable == 0 && !removing && RemoveDialog())
            {
                // Detached while the states are cleared, so each state removal does not re-enter
                // States_collection_CollectionChanged and ask again for every state.
                type.States.CollectionChanged -= States_collection_CollectionChanged;
                // Children go first: every state, and each state's parameters, is marked deleted
                // before the type itself. A type that keeps an immutable state stays.
                RemoveStates(type, true);
                if (type.States.Count == 0) entities.PatientTypes.Remove(type);
                // Reattached so later edits to this collection are still observed.
                type.States.CollectionChanged += States_collection_CollectionChanged;
            }
        }
        /// <summary>
        /// Force/Unforce remove of PatientTypes
        /// </summary>
        /// <param name="type">The patient type wich will be removed</param>
        /// <param name="Force">The flag, whether or not, if the user should be asked.</param>
        private void RemoveType(PatientTypes type, bool Force)
        {
            // With Force false the user is asked once for the whole type; the states and
            // parameters below it are then removed without further prompts.
            if (type.Immutable == 0)
            {
                if (!Force)
                {
                    if (RemoveDialog())
                    {
                        type.States.CollectionChanged -= States_collection_CollectionChanged;
                        RemoveStates(type, true);
                        if (type.States.Count == 0) entities.PatientTypes.Remove(type);
                        type.States.CollectionChanged += States_collection_CollectionChanged;
                    }
                }
                else
                {
                    type.States.CollectionChanged -= States_collection_CollectionChanged;
                    RemoveStates(type, true);
                    if (type.States.Count == 0) entities.PatientTypes.Remove(type);
                    type.States.CollectionChanged += States_collection_CollectionChanged;
                }
            }
        }
        /// <summary>
        /// Removes States from a Patient Type
        /// </summary>
        /// <param name="Type">The Patient Type the states will be removed from.</param>
        private void RemoveStates(PatientTypes Type)
        {
            if (RemoveDialog())
            {
                // This uses foreach, but RemoveState can shrink Type.States while the loop runs,
                // which modifies the collection being enumerated.
                foreach (States item in Type.States)
                {
                    RemoveState(item, true);
                }
            }
        }
        /// <summary>
        /// Force/Unforce remove of States of a Patient Type
        /// </summary>
        /// <param name="Type">The Patient Type the States will be removed from</param>
        /// <param name="Force">The flag, whether or not, if the user should be asked.</param>
        private void RemoveStates(PatientTypes Type, bool Force)
        {
            if (!Force)
            {
                if (RemoveDialog())
                {
                    // Each removal shrinks the collection, so the index moves on only past an
                    // immutable state, which is left in place.
                    int i = 0;
                    while (Type.States.Count > i)
                    {
                        if (Type.States[i].Immutable == 0) RemoveState(Type.States[i], true); else i++;
                    }
                }
            }
            else
            {
                int i = 0;
                while (Type.States.Count > i)
                {
                    if (Type.States[i].Immutable == 0) RemoveState(Type.States[i], true); else i++;
                }
            }
        }
        /// <summary>
        /// Removes a State.
        /// </summary>
        /// <param name="State">The state which will be removed.</param>
        private void RemoveState(States State)
        {
            // Called from the collection handler after the state has already left the list. An
            // immutable or unconfirmed state stays in the context.
            if (State.Immutable == 0 && !removing && RemoveDialog())
            {
                // Parameters are removed before their state so no parameter row keeps pointing at
                // a deleted state.
                RemoveParameters(State, true);
                entities.States.Remove(State);
            }
        }
        /// <summary>
        /// Force/Unforce the remove of a State
        /// </summary>
        /// <param name="State">The state which will be removed.</param>
        /// <param name="Force">The flag, whether or not, if the user should be asked.</param>
        private void RemoveState(States State, bool Force)
        {
            if (State.Immutable == 0)
            {
                if (!Force)
                {
                    if (RemoveDialog())
                    {
                        RemoveParameters(State, true);
                        entities.States.Remove(State);
                    }
                }
                else
                {
                    RemoveParameters(State, true);
                    entities.States.Remove(State);
                }
            }
        }
        /// <summary>
        /// Removes Parameters from a State.
        /// </summary>
        /// <param name="State">The State the Parameters will be removed from</param>
        private void RemoveParameters(States State)
        {
            if (State.Immutable == 0 && RemoveDialog())
            {
                // Relies on each Remove taking the parameter out of State.AffectedParameters.
                // Otherwise Count never reaches 0.
                while (State.AffectedParameters.Count > 0)
                {
                    entities.AffectedParameters.Remove(State.AffectedParameters[0]);
                }
            }
        }
        /// <summary>
        /// Force/Unforce remove of Parameters from a State
        /// </summary>
        /// <param name="State">The State the Parameters will be removed from</param>
        /// <param name="Force">The flag, whether or not, if the user should be asked.</param>
        private void RemoveParameters(States State, bool Force)
        {
            // Parameters of an immutable state are never removed, even when Force is true.
            if (State.Immutable == 0)
            {
                if (!Force)
                {
                    if (RemoveDialog())
                    {
                        while (State.AffectedParameters.Count > 0)
                        {
                            entities.AffectedParameters.Remove(State.AffectedParameters[0]);
                        }
                    }
                }
                else
                {
                    while (State.AffectedParameters.Count > 0)
                    {
                        entities.AffectedParameters.Remove(State.AffectedParameters[0]);
                    }
                }
            }
        }
        /// <summary>
        /// Opens a MessageBox to ask the user, if he is sure, that the element should be removed.
        /// </summary>
        private bool RemoveDialog()
        { 
            // Any answer other than Yes, including closing the box, counts as No.
            MessageBoxResult result = 
            MessageBox.Show(
                "Do you really want to delete this entry permanently?",
                "Confirmation",
                MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Save Command implementation
        /// </summary>
        private void CreateSaveCommand()
        {
            SaveCommand = new RelayCommand(o => SaveExecute());
        }


        /// <summary>
        /// Execute the save command
        /// </summary>
        public void SaveExecute()
        {
            MessageBoxResult result =
                MessageBox.Show(
                    "Do you want to save changes?",
                    "Confirmation",
                    MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // SaveChanges writes all pending adds, edits and deletes in one call.
                    entities.SaveChanges();
                    // Runs only if the save succeeded, so a failed save keeps the unsaved edits on
                    // screen.
                    Refresh();
                }
                catch (DbEntityValidationException ex)
                {
                    // Nothing was saved; the edits stay on screen to be corrected.
                    string message = "";
                    foreach (DbEntityValidationResult entry in ex.EntityValidationErrors)
                        foreach (DbValidationError error in entry.ValidationErrors)
                            message += error.ErrorMessage + "\n";
                    MessageBox.Show(message, "Changes not saved", MessageBoxButton.OK);
                }
                catch (System.Data.Entity.Infrastructure.DbUpdateException ex)
                {
                    // The database refused the changes, for example a parameter row with no
                    // variable chosen; nothing was saved.
                    MessageBox.Show(ex.GetBaseException().Message, "Changes not saved", MessageBoxButton.OK);
                }
            }
        }


        /// <summary>
        /// Remove Command implementation
        /// </summary>
        private void CreateRemoveCommand()
        {
            RemoveCommand = new RelayCommand(RemoveExecute);
        }


        /// <summary>
        /// Execute the remove command
        /// </summary>
        public void RemoveExecute(object sender)
        {
            // The command parameter is the MenuItem itself, bound through RelativeSource Self. Its
            // ContextMenu's PlacementTarget is the grid that was right-clicked.
            MenuItem item = sender as MenuItem;
            DataGrid dataGrid = ((ContextMenu)item.Parent).PlacementTarget as DataGrid;
            // Set before any removal so the selection and collection handlers triggered by it do
            // not act a second time.
            removing = true;
            if (dataGrid.SelectedItem is PatientTypes)
            {
                RemoveType((PatientTypes)dataGrid.SelectedItem, false);
            }
            else if (dataGrid.SelectedItem is States)
            {
                RemoveState((States)dataGrid.SelectedItem, false);
            }
            else if (dataGrid.SelectedItem is AffectedParameters)
            {
                // Parameters are removed without confirmation and without checking whether the
                // owning state is immutable.
                entities.AffectedParameters.Remove((AffectedParameters)dataGrid.SelectedItem);
            }
            // This reset is skipped if a removal throws, which leaves removing stuck at true.
            removing = false;
        }


        /// <summary>
        /// Restore Command implementation
        /// </summary>
        private void CreateRestoreCommand()
        {
            RestoreCommand = new RelayCommand(o => RestoreExecute());
        }


        /// <summary>
        /// Execute the restore command
        /// </summary>
        public void RestoreExecute()
        {
            MessageBoxResult result =
                MessageBox.Show(
                    "Do you want to restore the settings?",
                    "Confirmation",
                    MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes)
            {
                // Refresh rebuilds the context and drops every unsaved change.
                Refresh();
            }
        }


        /// <summary>
        /// Close window command implementation
        /// </summary>
        private void CreateCloseCommand()
        {
            CloseCommand = new RelayCommand(o => CloseExecute());
        }


        /// <summary>
        /// Execute the close window command
        /// </summary>
        public void CloseExecute()
        {
            MessageBoxResult result =
                MessageBox.Show(
                    "Do you really want to close?",
                    "Confirmation",
                    MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes)
            {
                // Closing only raises the event; the window subscribes and closes itself.
                OnClose(EventArgs.Empty);
            }
        }
    }
}
