/*
 * Lists the configuration branches a setting can target: None, User, Machine or Auto.
 */
namespace CompanionService.Config
{
    public enum ConfigBranch
    {
        None,
        User,
        Machine,
        Auto,
    }
}
