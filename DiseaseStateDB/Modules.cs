/*
 * A row of the Modules table, which Variables rows point at through ModuleID.
 */
using System.ComponentModel.DataAnnotations;

namespace DiseaseStateDB
{
    public class Modules
    {
        public int ModuleID { get; set; }
        [Required, StringLength(100)]
        public string Name { get; set; }
    }
}
