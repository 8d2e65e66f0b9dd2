/*
 * A patient's details. Dob is dd/MM/yyyy; Sex is 1 male, 2 female.
 */
namespace Integrate.SharedSchemas.LocalServiceApi.Demographic
{
    public class PatientDemographics : LocalServiceRecord
    {
        public string IntegrationPatientId { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Dob is dd/MM/yyyy, while GetPatientRecord's DateOfBirth is yyyy-MM-dd, so the date must
        /// be reordered between them: 1980-03-07 becomes 07/03/1980.
        /// </summary>
        public string Dob { get; set; }
        /// <summary>
        /// Sex is "1" or "2" here, while the clinical record gives M or F.
        /// </summary>
        public string Sex { get; set; }
        public string Ethnicity { get; set; }
        public string HomeNumber { get; set; }
        public string WorkNumber { get; set; }
        public string MobileNumber { get; set; }
        public string Email { get; set; }
        public string HouseNumber { get; set; }
        public string Street { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string PostCode { get; set; }
    }
}
