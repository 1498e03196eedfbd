/*
 * A row of the Variables table. Each belongs to one module, which the Modules property loads
 * through ModuleID.
 */
using System.ComponentModel.DataAnnotations;

namespace DiseaseStateDB
{
    public class Variables
    {
        public int VariableID { get; set; }
        [Required, StringLength(100)]
        public string Name { get; set; }
        public int ModuleID { get; set; }

        public virtual Modules Modules { get; set; }
    }
}
