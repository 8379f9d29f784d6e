// Stand-in for the Google Analytics event service, which is not rebuilt here: each event is
// only written to the program's log through Logger.
namespace BrilaLix.renviNo.Common
{
    public class GoogleAnalytics
    {
        public class Event
        {
            public string Category, Action, Label;
            public int Value;

            public Event(string category, string action, string label, int value)
            {
                Category = category;
                Action = action;
                Label = label;
                Value = value;
            }
        }

        public static void TrackEventAsync(Event evt, string account)
        {
            TrackEventAsync(null, evt, account);
        }

        public static void TrackEventAsync(string programName, Event evt, string account)
        {
            Logger.Info("GA event {0}/{1}/{2}/{3} from {4} to {5}",
                evt.Category, evt.Action, evt.Label, evt.Value, programName, account);
        }
    }
}
