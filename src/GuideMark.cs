// Leaves the same pip a samplable leaves, at a target the author names. Runtime only:
// add it to a beat and the arrow appears, remove it and the arrow goes. This is the
// whole "one screen of pointers" contract, two calls against the HUD's own Guide.
using UnityEngine;

/// <summary>
/// Set and Clear key on the same Transform, so target must not change between Mark and Clear.
/// Otherwise the old pip is left behind.
/// </summary>
public class GuideMark : MonoBehaviour
{
    [SerializeField] string title;
    [Tooltip("Empty means this object.")]
    [SerializeField] Transform target;

    public void Mark()
    {
        if (Guide.Current == null)
        {
            Debug.LogWarning(name + " has no guide pip yet.", this);
            return;
        }
        Transform aim = target != null ? target : transform;
        // An empty title falls back to the aimed object's name.
        Guide.Current.Set(aim, string.IsNullOrEmpty(title) ? aim.name : title);
    }

    public void Clear()
    {
        // Silent on no Guide, unlike Mark, because there is nothing to remove.
        if (Guide.Current == null)
            return;
        Transform aim = target != null ? target : transform;
        Guide.Current.Clear(aim);
    }
}
