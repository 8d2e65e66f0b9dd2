/*
 * Health answers given by a patient, each part turned into clinical codes for the patient's record.
 */
namespace Integrate.SharedSchemas.Requests
{
    public class HealthUpdate
    {
        /// <summary>
        /// Each part is its own object, so a request may carry some parts and leave the others
        /// null.
        /// </summary>
        public AsthmaUpdate Asthma { get; set; }
        public SmokingUpdate Smoking { get; set; }
        public DiabetesUpdate Diabetes { get; set; }
        public AlcoholUpdate Alcohol { get; set; }
    }

    public class AsthmaUpdate
    {
        public bool AsthmaState { get; set; }
        public bool AsthmaSleep { get; set; }
        public bool AsthmaDay { get; set; }
        public bool AsthmaActivities { get; set; }
    }

    public class SmokingUpdate
    {
        /// <summary>
        /// SmokingValue is an int, so it reads 0 both when the request says 0 and when it leaves
        /// the value out.
        /// </summary>
        public bool SmokingState { get; set; }
        /// <summary>Cigarettes a day.</summary>
        public int SmokingValue { get; set; }
        public bool SmokingAdvice { get; set; }
        /// <summary>
        /// SmokingExercise and, below, DiabetesWeight are strings, so the type checks neither their
        /// form nor their range.
        /// </summary>
        public string SmokingExercise { get; set; }
    }

    public class DiabetesUpdate
    {
        public bool DiabetesState { get; set; }
        public string DiabetesWeight { get; set; }
    }

    public class AlcoholUpdate
    {
        /// <summary>
        /// As with SmokingValue, an AlcoholValue missing from the request reads as 0.
        /// </summary>
        public bool AlcoholState { get; set; }
        /// <summary>Units a day.</summary>
        public int AlcoholValue { get; set; }
    }
}
