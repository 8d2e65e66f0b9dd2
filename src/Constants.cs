/*
 * Fixed integration name, plus the port number written into a blank settings template when none
 * exists.
 */
namespace IntegrateSystmOneService
{
    internal class Constants
    {
        public const string IntegrationName =  "SYSTMONE";
        public const int PortNumber = 7472;
    }
}
