/*
 * A clinician who sees patients.
 */
namespace Integrate.SharedSchemas.LocalServiceApi.Demographic
{
    /// <summary>
    /// The type requires none of its fields: each is a free string and may be null.
    /// </summary>
    public class DoctorDemographics : LocalServiceRecord
    {
        public string IntegrationDoctorId { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
