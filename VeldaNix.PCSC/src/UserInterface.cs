/*
 * Receives informational and error text, which DefaultUserInterface writes to the console.
 */
namespace VeldaNix.PCSC
{
	public interface UserInterface
	{
		void Message(string message);
		void Error(string message);
	}
}
