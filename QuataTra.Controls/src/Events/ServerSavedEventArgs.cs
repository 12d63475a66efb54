/*
 * Defines two routed-event argument types and their matching handler delegates. One carries a
 * single message string and the other a server name and value. Each value is set once in the
 * constructor and exposed read-only.
 */
using System.Windows;

namespace QuataTra.Controls.Events
{
	/// <summary>
	/// The control below registers its bubbling save-result routed event with this handler shape,
	/// so its handlers receive MessageEventArgs.
	/// </summary>
	public delegate void MessageEventHandler(object sender, MessageEventArgs e);
	public delegate void ServerSavedEventHandler(object sender, ServerSavedEventArgs e);

	#region Message
	public class MessageEventArgs : RoutedEventArgs
	{
		private string message;

		public MessageEventArgs(RoutedEvent routedEvent, object source, string message)
			: base(routedEvent, source)
		{
			this.message = message;
		}

		public string Message
		{
			get
			{
				return this.message;
			}
		}
	}
	#endregion

	
		#region ServerSaved
	/// <summary>
	/// Both strings are stored as given, so null or empty names pass through unchanged.
	/// </summary>
	public class ServerSavedEventArgs : RoutedEventArgs
	{
		private string serverName;
		private string serverValue;

		public ServerSavedEventArgs(RoutedEvent routedEvent, object source, string serverName, string serverValue) : base(routedEvent, source)
		{
			this.serverName = serverName;
			this.serverValue = serverValue;
		}

		public string ServerName
        {
			get
			{
				return this.serverName;
			}
		}

		public string ServerValue
		{
			get
			{
				return this.serverValue;
			}
		}
	}
	#endregion
}
