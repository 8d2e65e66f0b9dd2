/*
 * How an attempt to arrive a patient ended, as reported to the local client.
 */
namespace Integrate.SharedSchemas.LocalServiceApi.Responses
{
    public enum OutcomeCode
    {
        Failed = 0,
        Arrived = 1,
        PmsError = 2
    }
}
