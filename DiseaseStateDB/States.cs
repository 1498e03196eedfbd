/*
 * A row of the States table, tied to its patient type through PatientTypeID. Its
 * AffectedParameters collection holds the rows whose StateID matches. The Name is required, at
 * most 100 characters.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace DiseaseStateDB
{
    public class States
    {
        public States()
        {
            // Starts empty, so a new state can take parameters before it is saved, and code can
            // add to it without a null check.
            AffectedParameters = new ObservableCollection<AffectedParameters>();
        }

        public int StateID { get; set; }
        public int PatientTypeID { get; set; }
        [Required, StringLength(100)]
        public string Name { get; set; }
        /// <summary>0: the user may remove the state; otherwise it is kept.</summary>
        public int Immutable { get; set; }

        public virtual ObservableCollection<AffectedParameters> AffectedParameters { get; set; }
    }
}
