/*
 * What every record returned to the local client carries: the request and the integration that
 * it answers.
 */
namespace Integrate.SharedSchemas.LocalServiceApi
{
    public abstract class LocalServiceRecord
    {
        public string RequestId { get; set; }
        public string IntegrationId { get; set; }
    }
}
