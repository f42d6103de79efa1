/*
 * A ConfigFile whose save always reports failure by returning false, without writing anything.
 */
using VeldaNix.LibCs;
using System.Resources;

namespace VeldaNix.SmartReader.Config
{
    public class CfgConfigFile : ConfigFile
    {
        public override bool SaveToFile(string FileName)
        {
            return false;
        }
    }
}
