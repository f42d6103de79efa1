using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Config
{
    /// <summary>
    /// Implements access to a CFG file
    /// </summary>
    public class CfgConfigFile : ConfigFile
    {
        public override bool SaveToFile(string FileName)
        {
            return false;
        }
    }
}
