// Stand-in for AMP's SDK (ModuleShared): the services the host hands to a plug-in, and the results it reads back.
namespace ModuleShared
{
    public interface IApplicationWrapper
    {
        /// <summary>The instance directory: the folder of the server that the panel manages.</summary>
        string BaseDirectory { get; }
    }

    public class ApplicationWrapper(string baseDirectory) : IApplicationWrapper
    {
        public string BaseDirectory { get; } = baseDirectory;
    }

    public class ActionResult
    {
        public bool Status { get; private init; }
        public string Reason { get; private init; } = "";

        public static ActionResult Success => new() { Status = true };

        public static ActionResult FailureReason(string reason) => new() { Status = false, Reason = reason };
    }

    public class EventArgs<T>(T value) : EventArgs
    {
        public T Value { get; } = value;
    }

    public interface IStoreCategory
    {
        string Name { get; }
        string Id { get; }
        string? Type { get; }
    }

    public record StoreCategoryVM(string Name, string Id, string? Type, string IconName, string ImageUrl, string IconSvg, string Description) : IStoreCategory;
}
