// Working replacement of the event and action toolkit, written for this build: the component that runs an object's actions, and the extensions that reach it.
using System;
using System.Linq.Expressions;
using ActionSystem;
using UnityEngine;

/// <summary>Runs its object's actions by Time.unscaledDeltaTime on each Update, as the load's fade runs at time scale 0.</summary>
public class ObjectActions : MonoBehaviour
{
    /// <summary>Kept as the game sets it; no action waits on it (see Action.Sequence).</summary>
    public static bool Paused { get; set; }

    readonly ActionGroup m_Actions = new ActionGroup(false);

    public ActionGroup Actions => m_Actions;

    // Public: the session object is an asset that gets no Update, so its owner calls this itself.
    public void Update() => m_Actions.Update(Time.unscaledDeltaTime);
}

public static class ActionExtensions
{
    /// <summary>The root group of the object's ObjectActions, which is added when missing.</summary>
    public static ActionGroup GetActions(this GameObject gameObject)
        => (gameObject.GetComponent<ObjectActions>() ?? gameObject.AddComponent<ObjectActions>()).Actions;

    public static ActionGroup GetActions(this Component component) => component.gameObject.GetActions();

    /// <summary>A property or field of obj named by a member access such as o => o.color.</summary>
    public static PropertyDelegate<TProp> GetProperty<TObj, TProp>(this TObj obj, Expression<Func<TObj, TProp>> member)
        => PropertyDelegate<TProp>.FromExpression(obj, member);

    /// <summary>The alpha of the renderer's color.</summary>
    public static PropertyDelegate<float> GetAlphaProperty(this SpriteRenderer renderer)
        => new PropertyDelegate<float>(() => renderer.color.a, a =>
        {
            var color = renderer.color;
            color.a = a;
            renderer.color = color;
        });
}
