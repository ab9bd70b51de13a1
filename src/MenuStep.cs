/*
 * Creates a menu panel under the boot root and opens a MainMenu on it.
 */
using UnityEngine;

public class MenuStep : IBootStep
{
    public string Name
    {
        get
        {
            return "Menu";
        }
    }

    public void Run(BootContext ctx)
    {
        GameObject panel = new GameObject("[HUD] Menu");
        panel.transform.SetParent(ctx.Root.transform, false);
        panel.AddComponent<MainMenu>().Open();
    }
}
