/*
 * Writes user-facing text to standard output, printing messages unchanged and prefixing errors
 * with "[Error] ".
 */
using System;

namespace VeldaNix.PCSC
{
	public class DefaultUserInterface : UserInterface
	{
		DefaultUserInterface()
		{
		}

		public void Message(string message)
		{
			Console.WriteLine(message);
		}

		public void Error(string message)
		{
			Console.WriteLine("[Error] " + message);
		}

		public static DefaultUserInterface Instance
		{
			// Each read builds a new object, so separate reads never share one instance.
			get { return new DefaultUserInterface(); }
		}
	}
}
