/*
 * A row of the AffectedParameters table: for one state (StateID) and one variable (VariableID),
 * three values, one each for mild, moderate and severe.
 */
namespace DiseaseStateDB
{
    public class AffectedParameters
    {
        public int AffectedParameterID { get; set; }
        public int StateID { get; set; }
        public int VariableID { get; set; }
        public double MildValue { get; set; }
        public double ModerateValue { get; set; }
        public double SevereValue { get; set; }
    }
}
