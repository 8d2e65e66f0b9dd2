/*
 * The services of the integration suite, as named in their logs and settings.
 */
namespace Integrate.SharedSchemas
{
    public enum MivabexServices
    {
        SystmOne
    }
}
