using UnityEngine;

// Presents a bound well once per frame, after the well's own update.
[DefaultExecutionOrder(250)]
public class GravityWellView : MonoBehaviour
{
    /// <summary>
    /// Null until Bind is called; LateUpdate then draws nothing.
    /// </summary>
    GravityWell well;
    public void Bind(GravityWell source) { well = source; }

    void LateUpdate()
    {
        if (well != null && well.isActiveAndEnabled) well.Present();
    }
}
