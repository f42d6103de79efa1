/*
 * Holds public, reassignable handlers for notifications and password prompts; each starts as its
 * own ConsoleInteraction instance.
 */
using VeldaNix.LibCs;


namespace VeldaNix.DrariLio.Config
{
	public static class Interactions
	{
		public static INotificationInteraction NotificationInteraction = new ConsoleInteraction();
		public static IPasswordInteraction ConfigPasswordInteraction = new ConsoleInteraction();
		public static IPasswordInteraction KeySetPasswordInteraction = new ConsoleInteraction();
	}
}
