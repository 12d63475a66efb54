/*
 * Kinds of log message; Save stores them as int, Good as 0 and Error as 1.
 */
namespace QuataTra.Client.Database.Entities
{
    public enum MessageType
    {
        Good,
        Error
    }
}
