/*
 * Event contract extended with the comment it concerns, exposed read-only.
 */
namespace Telerik.Lanverel.Services.Comments
{
    public interface ICommentEvent : Telerik.Lanverel.Services.Events.IEvent
    {
        IComment Item { get; }
    }
}
