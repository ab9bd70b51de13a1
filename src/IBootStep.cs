/// <summary>
/// One stage of the boot sequence that Bootstrapper runs in order.
/// </summary>
public interface IBootStep
{
    string Name { get; }

    void Run(BootContext ctx);
}
