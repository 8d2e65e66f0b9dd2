/*
 * The answer to GetPatientRecord with the Demographics filter.
 */
using System.Xml.Serialization;

namespace IntegrateSystmOneService.Models
{
    /// <summary>
    /// This root name is shared with the other answers too, so the same XML would also read into
    /// their types.
    /// </summary>
    [XmlRoot("ClientIntegrationResponse")]
    public class GetPatientRecord
    {
        public PatientRecordResponse Response { get; set; }
    }

    public class PatientRecordResponse : ClientIntegrationResponse
    {
        /// <summary>
        /// Demographics is null when the answer has no Demographics element, for example one that
        /// carries only an ErrorMessage.
        /// </summary>
        public PatientRecordDemographics Demographics { get; set; }
    }

    public class PatientRecordDemographics
    {
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
        /// <summary>M or F.</summary>
        public string Sex { get; set; }
        /// <summary>yyyy-MM-dd</summary>
        public string DateOfBirth { get; set; }
        /// <summary>
        /// The ethnicity text sits one level down, at Ethnicity.Term, and Ethnicity itself is null
        /// when the element is absent.
        /// </summary>
        public Ethnicity Ethnicity { get; set; }
        public string HomeTelephone { get; set; }
        public string WorkTelephone { get; set; }
        public string MobileTelephone { get; set; }
        public string EmailAddress { get; set; }
        /// <summary>
        /// This reuses the shared Address type, so County and Fax are read here as well.
        /// </summary>
        public Address Address { get; set; }
    }

    public class Ethnicity
    {
        public string Term { get; set; }
    }
}
