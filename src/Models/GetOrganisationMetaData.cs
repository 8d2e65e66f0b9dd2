/*
 * The answer to GetOrganisationMetaData: the organisation's users, sites and slot types.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IntegrateSystmOneService.Models
{
    /// <summary>
    /// The root name ClientIntegrationResponse is shared with the other answers, so the caller's
    /// choice of type decides how the document is read.
    /// </summary>
    [XmlRoot("ClientIntegrationResponse")]
    public class GetOrganisationMetaData
    {
        public OrganisationResponse Response { get; set; }
    }

    public class OrganisationResponse : ClientIntegrationResponse
    {
        /// <summary>
        /// XmlElement on a list reads repeated User elements that sit straight under Response, with
        /// no wrapping element. The list starts empty, so an answer with no users gives an empty
        /// list, not null.
        /// </summary>
        [XmlElement("User")]
        public List<OrganisationUser> User { get; set; } = new List<OrganisationUser>();

        [XmlElement("Site")]
        public List<OrganisationSite> Site { get; set; } = new List<OrganisationSite>();

        /// <summary>
        /// Each SlotType element yields the one string of its text.
        /// </summary>
        [XmlElement("SlotType")]
        public List<string> SlotType { get; set; } = new List<string>();
    }

    public class OrganisationUser
    {
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
        public string Username { get; set; }
        public string NationalId { get; set; }
        /// <summary>
        /// AccessRights starts as an empty object, so it is not null when the element is missing.
        /// Each Access element inside it adds one string.
        /// </summary>
        public AccessRights AccessRights { get; set; } = new AccessRights();
    }

    public class AccessRights
    {
        [XmlElement("Access")]
        public List<string> Access { get; set; } = new List<string>();
    }

    public class OrganisationSite
    {
        public string Name { get; set; }
        public string Telephone { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Address has no default value, so it stays null when a site has no Address element.
        /// </summary>
        public Address Address { get; set; }
    }
}
