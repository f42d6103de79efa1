/*
 * Sets both the base and the log configuration read modes to global-only when this background
 * configuration is constructed.
 */
namespace CompanionService.Config
{
    public class CompanionServiceBackgroundConfig : CompanionServiceConfig
    {
        public CompanionServiceBackgroundConfig()
        {
            this.baseReadConfigMode = ReadConfigMode.GlobalOnly;
            this.logReadConfigMode = ReadConfigMode.GlobalOnly;
        }
    }
}
