/*
 * Describes one date for a character. The date's name is built from the character's initials and
 * the asset name. Setup, Start, End and Clear each start their matching dialogue node only if that
 * node exists, and each manages the variables that node relies on. After the world manager loads,
 * the date adds itself to the character's available dates unless it is disabled or already
 * flagged. End records completion and then autosaves once any running dialogue, time passage or
 * room load has finished. GetChance gives a weight of zero, a scripted value or one.
 */
using System.Collections.Generic;
using UnityEngine;
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.Yarn;
using Yarn;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[CreateAssetMenu(fileName = "DateInfo", menuName = "Settings/DateInfo", order = 8)]
    public class DateInfo : ScriptableObject
    {
	    private const string c_EnabledLockDateGroup = "EnabledLockDateGroup";
	    
	    public CharacterSettings Character;
	    
	    /// <summary>
	    /// Example: initials "AB" and asset "Picnic" give "AB_Date_Picnic", and with no Character
	    /// the result is "_Date_Picnic". The suffix properties below append to this name, as in
	    /// "AB_Date_Picnic_Setup".
	    /// </summary>
	    public string DateName
	    {
		    get
		    {
			    var format = "{0}_Date_{1}"; // Initials_Date_Name
			    var fmtInitials = "";
			    if (Character)
			    {
				    fmtInitials = Character.YarnInitials;
			    }
			    return string.Format(format, fmtInitials, name);
		    }
		    set {} // Fixes a conflict when Unity deserializes the scriptable objects
	    }

	    public string DateSetup => DateName + "_Setup";
	    public string DateClear => DateName + "_Clear";
	    public string DateEnd => DateName + "_End";

	    public bool Enabled = true;
	    public bool IsCompleted
	    {
		    get
		    {
			    WorldManager.Instance.CompletedDates.TryGetValue(DateName, out var value);
			    return value.AsBool;
		    }
	    }

	    [TextArea]
	    public string DynamicConditions;
	    
	    public bool LockDate = true;

	    public List<DateInfo> RequiredDates = new List<DateInfo>();

		public List<YarnComparison> Conditions = new List<YarnComparison>();

		/// <summary>
		/// Without a Character nothing is connected. Otherwise, connecting waits until the game
		/// session is ready.
		/// </summary>
		protected virtual void OnEnable()
		{
			if (!Character)
			{
				return;
			}
			
			MileRel.GameSession.Game.WhenGameSessionIsReady((s, e) =>
			{
				EventSystem.Connect(MileRel.GameSession.Game.GameSession, "WorldManagerLoaded", FillCharacterDates); 
			});
		}

		private void OnDisable()
		{
			EventSystem.Disconnect(MileRel.GameSession.Game.GameSession, "WorldManagerLoaded", FillCharacterDates);
		}

		/// <summary>
		/// A true "Date.&lt;DateName&gt;" variable keeps the date out of the character's available
		/// dates.
		/// </summary>
		public virtual void FillCharacterDates(EventData obj = null)
		{
			if (!Enabled)
			{
				return;
			}
			
			bool hasStateVariable = VariableStorage.TryGetVariable("Date." + DateName, out Value stateValue);

			if (hasStateVariable && stateValue.boolValue)
			{
				return;
			}
			
			Character.AvailableDates.Add(this);
		}

		public void Setup()
		{
			var setupName = DateSetup;
			
			if (DialogueManager.Instance.NodeExists(setupName))
			{
				DialogueManager.Instance.StartDialogue(setupName);
			}
			
			Character.LocalVariables.SetValue("LockDate", new Value(LockDate));
		}

		public void Start()
		{
			// CurrentDate is set before the node starts so the dialogue can read it.
			VariableStorage.SetVariable("CurrentDate", new Value(DateName));
			if (DialogueManager.Instance.NodeExists(DateName))
			{
				DialogueManager.Instance.StartDialogue(DateName);
			}
		}

		public void End()
		{
			if (DialogueManager.Instance.NodeExists(DateEnd))
			{
				DialogueManager.Instance.StartDialogue(DateEnd);
			}
			
			// Completion is recorded, and the date removed from the available list, before the
			// autosave attempt.
			WorldManager.Instance.CompletedDates.SetValue(DateName, new Value(true));
			Character.AvailableDates.Remove(this);
			
			OnAttemptAutosave();
		}

		/// <summary>
		/// A true DisableAutosave variable blocks saving. A running dialogue defers this whole
		/// check until DialogueClosed. Passing time or a room load instead defers the save straight
		/// to TimePassed or RoomLoaded, without rechecking.
		/// </summary>
		private void OnAttemptAutosave()
		{
			if (VariableStorage.TryGetVariable("DisableAutosave", out Value blockAutosaveValue) && blockAutosaveValue.AsBool)
				return;
				
			if (DialogueManager.Instance.IsDialogueRunning)
			{
				EventRoutine.Create(MileRel.GameSession.Game.GameSession, "DialogueClosed", OnAttemptAutosave);
				return;
			}
			
			if (WorldManager.PassingTime)
			{
				EventRoutine.Create(MileRel.GameSession.Game.GameSession, "TimePassed", SaveGameManager.Autosave);
				return;
			}

			if (RoomManager.IsRoomBeingLoaded)
			{
				EventRoutine.Create(MileRel.GameSession.Game.GameSession, "RoomLoaded", SaveGameManager.Autosave);
				return;
			}
			
			SaveGameManager.Autosave();
		}

		public void Clear()
		{
			var clearName = DateClear;
			
			if (DialogueManager.Instance.NodeExists(clearName))
			{
				DialogueManager.Instance.StartDialogue(clearName);
			}

			// Clears shared temporary date variables and the character locals that Setup and the
			// date dialogue use.
			WorldManager.Instance.DateTempVariables.Clear();
			
			VariableStorage.RemoveVariable("CurrentDate");
			Character.LocalVariables.RemoveValue("DateDialogue");
			Character.LocalVariables.RemoveValue("DateChoice");
			Character.LocalVariables.RemoveValue("LockDate");
		}

		/// <summary>
		/// Returns 0 if the date is disabled, already completed, has any incomplete required date,
		/// or fails any condition. Otherwise it returns the DynamicConditions result truncated to
		/// an int (2.7 gives 2), or 1 when that field is empty.
		/// </summary>
		public virtual int GetChance()
		{
			if (!Enabled)
			{
				return 0;
			}
			
			if (IsCompleted)
			{
				return 0;
			}

			foreach (var requirement in RequiredDates)
			{
				if (!requirement.IsCompleted)
				{
					return 0;
				}
			}

			foreach (var condition in Conditions)
			{
				if (!condition.Evaluate())
				{
					return 0;
				}
			}

			if (!string.IsNullOrEmpty(DynamicConditions))
			{
				return (int)DialogueManager.Instance.ExecuteStatement(DynamicConditions).AsNumber;
			}

			return 1;
		}
    }
}
