/*
 * Sets the text of this object's TextMeshPro text, or of its input field when there is none, when
 * the event fires. The change happens either at once or after a delay in an action sequence.
 */
using MileRel.OnEvent;
using ActionSystem;
using TMPro;
using UnityEngine;

namespace MileRel.Pelbelia.UEATResources.CustomOnEventScripts
{
  public class EditTextProTypographicOnEvent : EditOnEvent
  {
    [TextArea]
    public string NewText = "";
    private string ActualNewText;
    public float Delay = 0f;
    private TMP_Text Mesh;

    public override void Awake()
    {
      base.Awake();

      Mesh = GetComponent<TMP_Text>();
    }

    public override void OnEventFunc(EventData data)
    {
		ActualNewText = NewText;

		if (data is StringEvent stringEvent)
		{
			// A string event fills the {0} slot: "Gold: {0}" with the value 12 becomes "Gold: 12".
			ActualNewText = NewText.Replace("{0}", stringEvent.value);
		}

		if (Delay == 0f)
      {
        SetText();
        if (DispatchEvents)
          DispatchEvent();
        return;
      }

      var seq = Action.Sequence(Actions);
      Action.Delay(seq, Delay);
      // SetText reads the field only when it runs, so an event arriving before the delay ends
      // changes what this call writes.
      Action.Call(seq, SetText);

      EditChecks(seq);
    }

    private void SetText()
    {
      if (Mesh)
        Mesh.SetTextTypographic(ActualNewText);
      else
      {
        var MeshInput = GetComponent<TMP_InputField>();
        MeshInput.text = ActualNewText;
        MeshInput.ForceLabelUpdate();
      }
    }
  }
}
