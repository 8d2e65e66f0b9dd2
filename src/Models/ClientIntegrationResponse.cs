/*
 * What every answer of the clinical system's client integration API holds in its Response element:
 * an error message when the function failed.
 */
namespace IntegrateSystmOneService.Models
{
    public class ClientIntegrationResponse
    {
        public string ErrorMessage { get; set; }
    }

    public class Address
    {
        public string HouseNumber { get; set; }
        public string Road { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string Postcode { get; set; }
        public string Fax { get; set; }
    }

    public class Identity
    {
        public string NhsNumber { get; set; }
        public string PseudoNumber { get; set; }
    }
}
