/*
 * Keeps a dialogue bet variable within limits read from other variables. Every change goes through
 * SetBet, which clamps to the minimum and maximum and then caps at the player's cash.
 */
using MileRel.Pelbelia.Yarn;
using UnityEngine;
using Yarn;

namespace MileRel.Pelbelia.UI
{
    public class BetMenu : MonoBehaviour
    {
        public string BetVariable = "$CurrentBet";
        
        // since these are only used in this class, they don't
        // have to be public. Just let the Dialogue Designer
        // know what value to set
        string cashVariable   = "$Cash";
        string minBetVariable = "$MinBet";
        string maxBetVariable = "$MaxBet";
        
        public void SetMinBet() => SetBet(1);
        public void SetMaxBet() => SetBet((int)VariableStorage.GetVariable(cashVariable).AsNumber);

        public void AddToBet(int amount)
        {
            // If the lookup fails, the bet is built from whatever the out parameter leaves in
            // current.
            Value current       = new Value(1);
            VariableStorage.TryGetVariable(BetVariable, out current);
            int newBet          = (int)current.AsNumber + amount;
            SetBet(newBet);
        }

        public void SetBet(int newAmount)
        {
            int min = (int)VariableStorage.GetVariable(minBetVariable).AsNumber;
            int max = (int)VariableStorage.GetVariable(maxBetVariable).AsNumber;

            if (newAmount > max) newAmount = max;
            else if (newAmount < min) newAmount = min;

            // The cash cap comes after the range clamp, so low cash can push the bet under the
            // minimum: with min 100, max 500 and cash 60, a request of 50 becomes 100, then 60.
            newAmount = Mathf.Min(newAmount, (int)VariableStorage.GetVariable(cashVariable).AsNumber);
            VariableStorage.SetVariable(BetVariable, new Value(newAmount));
        }

        /// <summary>
        /// The opening bet of 300 still goes through the clamp, so a max of 200 stores 200.
        /// </summary>
        private void OnEnable() => SetBet(300);
    }
}
