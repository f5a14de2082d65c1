/*
 * Converts between Events and EventsWithData: the EventsWithData built here gets null as its
 * middle argument, and converting back keeps only the name and object.
 */
using MileRel.GameSession;

namespace MileRel.Pelbelia
{
    static class EventsExtensions
    {
        public static Events AsEvents(this EventsWithData eventsWithData)
        {
            return new Events(eventsWithData.EventName, eventsWithData.EventObject);
        }

        public static EventsWithData AsEventsWithData(this Events events)
        {
            return new EventsWithData(events.EventName, null, events.EventObject);
        }
    }
}
