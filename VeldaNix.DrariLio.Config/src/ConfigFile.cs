using VeldaNix.LibCs;
using VeldaNix.LibCs.Translations;


namespace VeldaNix.DrariLio.Config
{
	// Base class for classes that handle configuration files

	public abstract class ConfigFile
	{
		public abstract bool SaveToFile(string FileName);
	}
}
