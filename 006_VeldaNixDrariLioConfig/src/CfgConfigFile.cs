namespace VeldaNix.DrariLio.Config
{
    /// <summary>
    /// Reader for .CFG file format (old configuration file for SP302, DXS620, and Springprox)
    /// </summary>
    public class CfgConfigFile : ConfigFile
    {
        public override bool SaveToFile(string FileName)
        {
            return false;
        }
    }
}
