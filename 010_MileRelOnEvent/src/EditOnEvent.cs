using ActionSystem;

namespace MileRel.OnEvent
{
    /// <summary>
    /// An OnEvent whose edit runs as a sequence in Actions. Its follow-up event goes out through
    /// EditChecks, or at the sequence's end where the subclass queues DispatchEvent itself.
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
        /// Dispatches at once unless DispatchOnFinish leaves it to the end of seq, so it never goes
        /// out twice.
        /// </summary>
        public void EditChecks(ActionSequence seq)
        {
            if (DispatchEvents && !DispatchOnFinish)
            {
                DispatchEvent();
            }
        }
    }
}
