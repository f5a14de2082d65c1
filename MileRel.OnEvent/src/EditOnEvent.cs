using ActionSystem;

namespace MileRel.OnEvent
{
    /// <summary>
    /// An OnEvent whose edit runs as a sequence in Actions. Its follow-up event goes out through
    /// EditChecks, at once or at the sequence's end.
    /// </summary>
    public class EditOnEvent : OnEvent
    {
        public bool DispatchEvents = true;
        public bool DispatchOnFinish;

        public ActionGroup Actions { get; private set; }

        public override void Awake()
        {
            base.Awake();
            delayedDispatch = true;
            Actions = this.GetActions();
        }

        /// <summary>
        /// Dispatches at once, or with DispatchOnFinish at the end of seq, as queued so far.
        /// </summary>
        public void EditChecks(ActionSequence seq)
        {
            if (DispatchEvents && DispatchOnFinish)
            {
                Action.Call(seq, DispatchEvent);
            }
            else if (DispatchEvents)
            {
                DispatchEvent();
            }
        }
    }
}
