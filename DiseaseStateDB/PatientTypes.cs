using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace DiseaseStateDB
{
    public class PatientTypes
    {
        public PatientTypes()
        {
            States = new ObservableCollection<States>();
        }

        public int PatientTypeID { get; set; }
        [Required, StringLength(100)]
        public string Name { get; set; }
        /// <summary>0: the user may remove the type; otherwise it is kept.</summary>
        public int Immutable { get; set; }

        public virtual ObservableCollection<States> States { get; set; }
    }
}
