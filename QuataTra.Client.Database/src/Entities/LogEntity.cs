/*
 * Log record that adds short text, full text and a message type to the inherited id and
 * timestamps.
 */
namespace QuataTra.Client.Database.Entities
{
    public class LogEntity : Entity
    {
        [EntityVisual("Short Text", true, 1)]
        public string ShortText { get; set; }

        [EntityVisual("Text", true, 2)]
        public string Text { get; set; }

        [EntityVisual("Type", true, 3)]
        public MessageType Type { get; set; }
    }
}
