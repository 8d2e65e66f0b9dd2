/*
 * The service's running settings, with the integration's fixed name beside them.
 */
using Integrate.SharedSchemas;

namespace IntegrateSystmOneService
{
    public class SystmOneGlobalSettings : SharedGlobalSettings
    {
        public string IntegrationName => Constants.IntegrationName;
    }
}
