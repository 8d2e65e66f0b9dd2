/*
 * One of the organisation's sites, with its contact details.
 */
namespace Integrate.SharedSchemas.LocalServiceApi.Demographic
{
    /// <summary>
    /// The address is held only as Street, Town and PostCode, with no house number or county. No
    /// format is kept for Phone, Fax or Email.
    /// </summary>
    public class Location : LocalServiceRecord
    {
        public string IntegrationLocationId { get; set; }
        public string LocationName { get; set; }
        public string Street { get; set; }
        public string Town { get; set; }
        public string PostCode { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
    }
}
