/*
 * New contact details for a patient; fields left empty are not sent to the clinical system.
 */
namespace Integrate.SharedSchemas.Requests
{
    public class DemographicsUpdate
    {
        public string HouseNumber { get; set; }
        public string Road { get; set; }
        public string Town { get; set; }
        public string Postcode { get; set; }
        public string HomeTelephone { get; set; }
        public string WorkTelephone { get; set; }
        public string MobileTelephone { get; set; }
        public string Email { get; set; }
    }
}
