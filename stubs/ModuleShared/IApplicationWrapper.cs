// Stand-in for the host SDK's application wrapper: the game server that the panel manages.
namespace ModuleShared
{
    public interface IApplicationWrapper
    {
        string BaseDirectory { get; }
    }

    public record ApplicationWrapper(string BaseDirectory) : IApplicationWrapper;
}
